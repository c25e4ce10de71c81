/*
 * Presents a CLR IDictionary to scripts as a read-only object. Each mutating entry point throws
 * ReadonlyObjectException. Reads return null for missing keys instead of failing, and enumeration
 * yields ZendazoKeyValuePair tuples whose key and value the Binding has converted. The wrapped
 * dictionary itself stays reachable through WrappedObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Scripting;
using Microsoft.Scripting.Utils;
using System.Runtime.CompilerServices;
using Microsoft.Scripting.Runtime;
using Zendazo;

namespace Zendazo.Runtime
{
    /// <summary>
    /// Thrown by the wrappers whenever script code tries to change a wrapped CLR collection.
    /// </summary>
    public class ReadonlyObjectException : Exception
    {
        public ReadonlyObjectException(string s) : base(s) { }
    }

    public class IDictionaryWrapper : ImmutableScriptObject, IEnumerable, IObjectWrapper
    {
        private readonly IDictionary _imp;
        /// <summary>
        /// Converts raw keys and values into script Values, but only during enumeration.
        /// </summary>
        private readonly Binding _binding;

        public IDictionaryWrapper(Binding binding, IDictionary imp)
        {
            _binding = binding;
            _imp = imp;
        }

        public object WrappedObject
        {
            get { return _imp; }
        }

        public int property_count { get { return _imp.Count; } }

        public void method_add(object k, object v)
        {
            throw new ReadonlyObjectException("add is not allowed on wrapped IDictionary instances");
        }

        public bool method_remove(object k)
        {
            throw new ReadonlyObjectException("remove is not allowed on wrapped IDictionary instances");
        }

        public void method_clear()
        {
            throw new ReadonlyObjectException("clear is not allowed on wrapped IDictionary instances");
        }

        public void property_set(string idx, object val)
        {
            throw new ReadonlyObjectException("property set is not allowed on wrapped IDictionary instances");
        }

        /// <summary>
        /// A property name is looked up as a string key, and a KeyNotFoundException from the
        /// dictionary becomes null.
        /// </summary>
        public object property_get(string idx)
        {
            try
            {
                return _imp[idx];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public void subscript_set(object idx, object val)
        {
            throw new ReadonlyObjectException("subscript set is not allowed on wrapped IDictionary instances");
        }

        public object subscript_get(object idx)
        {
            // Script numbers arrive as doubles, so a key is tried as an int first: subscript 2.0
            // finds an int key 2, and 2.5 is also tried as 2. If that int key is absent, or the
            // lookup throws KeyNotFoundException, the original key is tried next.
            if (idx.GetType() == typeof(double))
            {
                try
                {
                    if (_imp.Contains((int)(double)idx))
                        return _imp[(int)(double)idx];
                }
                catch (KeyNotFoundException)
                {
                }
            }
            try
            {
                return _imp[idx];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// ToString, GetHashCode and Equals all defer to the wrapped dictionary, so Equals compares
        /// that dictionary with obj as given.
        /// </summary>
        public override string ToString()
        {
            return _imp.ToString();
        }

        public override int GetHashCode()
        {
            return _imp.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return _imp.Equals(obj);
        }

        /// <summary>
        /// Each DictionaryEntry becomes a ZendazoKeyValuePair, with the Binding converting both
        /// halves.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (DictionaryEntry x in _imp)
            {
                yield return new ZendazoKeyValuePair(_binding.MakeDynamic(x.Key), _binding.MakeDynamic(x.Value));
            }
        }
    }
}
