/*
 * Exposes a CLR IList to scripts as a read-only object. Mutators throw ReadonlyObjectException,
 * and indexing returns null outside the list instead of throwing. clone, to_list and order_by
 * produce copies: clone returns a plain object array, while the other two return new ZendazoLists
 * whose items the Binding has converted. Enumeration yields the raw items without any conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Scripting;
using Microsoft.Scripting.Utils;
using System.Runtime.CompilerServices;
using Microsoft.Scripting.Runtime;
using Zendazo;

namespace Zendazo.Runtime
{
    public class IListWrapper : ImmutableScriptObject, IEnumerable, IObjectWrapper
    {
        private readonly IList _imp;
        private readonly Binding _binding;

        public IListWrapper(Binding binding, IList imp)
        {
            _binding = binding;
            _imp = imp;
        }

        public object WrappedObject
        {
            get { return _imp; }
        }

        public int property_count { get { return _imp.Count; } }

        public void method_add(object o)
        {
            throw new ReadonlyObjectException("add is not allowed on wrapped IList instances");
        }

        public void method_insert(int idx, object v)
        {
            throw new ReadonlyObjectException("insert is not allowed on wrapped IList instances");
        }

        public void method_remove_at(int idx)
        {
            throw new ReadonlyObjectException("remove_at is not allowed on wrapped IList instances");
        }

        public void method_clear()
        {
            throw new ReadonlyObjectException("clear is not allowed on wrapped IList instances");
        }

        /// <summary>
        /// The argument is compared against the raw CLR items with no conversion, so a boxed double
        /// 1.0 does not equal a boxed int 1.
        /// </summary>
        public bool method_contains(object o)
        {
            return _imp.Contains(o);
        }

        public int constmethod_index_of(object o)
        {
            return _imp.IndexOf(o);
        }

        public void subscript_set(int idx, object val)
        {
            throw new ReadonlyObjectException("subscript set is not allowed on wrapped IList instances");
        }

        /// <summary>
        /// Out-of-range indexes, negatives included, return null; unlike ZendazoList, -1 does not
        /// mean the last item.
        /// </summary>
        public object subscript_get(int idx)
        {
            if (idx >= _imp.Count || idx < 0) return null;
            return _imp[idx];
        }

        public override string ToString()
        {
            return _imp.ToString();
        }

        /// <summary>
        /// The copy is a plain object array, so it holds raw CLR items rather than script Values.
        /// </summary>
        public IList constmethod_clone()
        {
            var i = new object[_imp.Count];
            _imp.CopyTo(i, 0);
            return i;
        }

        /// <summary>
        /// Items are converted to Values before sorting, and the sign of the callback's result
        /// decides the order; List.Sort is unstable, so items that compare equal may swap.
        /// </summary>
        public ZendazoList constmethod_order_by(Func<Value, Value, int> comparison)
        {
            var i = new List<Value>(_imp.Count);
            foreach (var x in _imp) { i.Add(_binding.MakeDynamic(x)); }
            i.Sort((x, y) => comparison(x, y));
            return new ZendazoList(i);
        }

        /// <summary>
        /// Copies every item into a new mutable ZendazoList, and changes made to that list never
        /// reach the wrapped one.
        /// </summary>
        public ZendazoList constmethod_to_list()
        {
            var i = new List<Value>(_imp.Count);
            foreach (var x in _imp) { i.Add(_binding.MakeDynamic(x)); }
            return new ZendazoList(i);
        }

        /// <summary>
        /// Equality and hashing defer to the wrapped list.
        /// </summary>
        public override bool Equals(object obj)
        {
            return _imp.Equals(obj);
        }

        public override int GetHashCode()
        {
            return _imp.GetHashCode();
        }

        /// <summary>
        /// Unlike to_list, enumeration hands out the raw CLR items.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var x in _imp)
                yield return x;
        }
    }
}
