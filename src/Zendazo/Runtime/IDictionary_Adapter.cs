/*
 * Presents a script map as a read-only generic dictionary for .NET callers. Each lookup wraps the
 * incoming key with Value.MakeDynamic and searches the map's _imp store, then converts any result
 * back to K or V through DynamicMarshal.ObjectToValue. Members that would change the contents, as
 * well as Contains and CopyTo, throw NotSupportedException, and IsReadOnly reports true.
 */
using System;
using System.Collections.Generic;
using Microsoft.Scripting;
using System.Collections;
using Zendazo;

namespace Zendazo.Runtime
{
    public class IDictionary_Adapter<K, V> : ImmutableScriptObject, IDictionary<K, V>
    {
        private Binding _binding;
        /// <summary>
        /// Backing map; every read goes to its _imp collection at call time, so this view reflects
        /// the map's current contents.
        /// </summary>
        private ZendazoMap _m;

        public IDictionary_Adapter(Binding binding, ZendazoMap m)
        {
            _m = m;
            _binding = binding;
        }

        public void Add(K key, V value)
        {
            throw new NotSupportedException();
        }

        public bool Remove(K key)
        {
            throw new NotSupportedException();
        }

        public bool Remove(KeyValuePair<K, V> item)
        {
            throw new NotSupportedException();
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public int Count
        {
            get { return _m._imp.Count; }
        }

        public bool ContainsKey(K key)
        {
            // The key is converted with Value.MakeDynamic so the search uses the same form as the
            // keys the map stores.
            return _m._imp.ContainsKey(Value.MakeDynamic(key));
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public void Add(KeyValuePair<K, V> item)
        {
            throw new NotSupportedException();
        }

        public bool Contains(KeyValuePair<K, V> item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(K key, out V value)
        {
            Value v;
            // The conversion to V runs only on a hit; on a miss the out value is default(V), for
            // example 0 for int or null for a reference type, and false is returned.
            if (_m._imp.TryGetValue(Value.MakeDynamic(key), out v))
            {
                value = DynamicMarshal.ObjectToValue<V>(v);
                return true;
            }
            value = default(V);
            return false;
        }

        public V this[K key]
        {
            get
            {
                // The key is not checked first, so a missing key gets whatever result the _imp
                // indexer gives.
                var v = _m._imp[Value.MakeDynamic(key)];
                return DynamicMarshal.ObjectToValue<V>(v);
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public ICollection<K> Keys
        {
            get
            {
                // A new list is built on every call, so the result is a snapshot: later map
                // changes do not appear in it, and edits to it do not reach the map.
                var k = new List<K>();

                foreach (var v in _m._imp.Keys)
                {
                    k.Add(DynamicMarshal.ObjectToValue<K>(v));
                }
                return k;
            }
        }

        public ICollection<V> Values
        {
            get
            {
                var k = new List<V>();

                foreach (var v in _m._imp.Values)
                {
                    k.Add(DynamicMarshal.ObjectToValue<V>(v));
                }
                return k;
            }
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            foreach (var x in _m._imp)
                yield return new KeyValuePair<K, V>(DynamicMarshal.ObjectToValue<K>(x.Key), DynamicMarshal.ObjectToValue<V>(x.Value));
        }

        /// <summary>
        /// The non-generic enumerator yields DictionaryEntry objects rather than KeyValuePair, with
        /// key and value already converted to K and V.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (var x in _m._imp)
                yield return new DictionaryEntry(DynamicMarshal.ObjectToValue<K>(x.Key), DynamicMarshal.ObjectToValue<V>(x.Value));
        }
    }
}
