/*
 * Presents a script list as a read-only generic IList<T>. Reads index the list's _imp store
 * directly and convert each element to T with DynamicMarshal.ObjectToValue. IndexOf and Contains
 * instead wrap the item with Value.MakeDynamic, so the search compares stored values. Mutating
 * members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Scripting;
using System.Collections;
using Zendazo;

namespace Zendazo.Runtime
{
    public class IList_Adapter<T> : ImmutableScriptObject, IList<T>
    {
        private Binding _binding;
        private ZendazoList _l;

        public IList_Adapter(Binding binding, ZendazoList l)
        {
            _l = l;
            _binding = binding;
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }

        public void Add(T item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Enumerating this adapter hands over elements already converted to T; if the array is
            // too short, the assignment throws partway, leaving earlier slots written.
            foreach (var v in this)
            {
                array[arrayIndex++] = v;
            }
        }

        public int IndexOf(T item)
        {
            return _l._imp.IndexOf(Value.MakeDynamic(item));
        }

        public T this[int index]
        {
            get
            {
                // The index is passed unchanged to _imp, with no range check at this level.
                return DynamicMarshal.ObjectToValue<T>(_l._imp[index]);
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool Contains(T item)
        {
            return _l._imp.Contains(Value.MakeDynamic(item));
        }

        public int Count
        {
            get { return _l._imp.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (var x in _l._imp)
                yield return DynamicMarshal.ObjectToValue<T>(x);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Gives the same sequence as the generic enumerator, with each element converted to T
            // and then boxed as object.
            foreach (var x in _l._imp)
                yield return DynamicMarshal.ObjectToValue<T>(x);
        }
    }
}
