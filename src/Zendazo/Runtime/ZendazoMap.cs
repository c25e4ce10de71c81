/*
 * Script dictionary mapping Value keys to Value values, backed by a .NET Dictionary, so key
 * matching uses Value's own equality and hash. Each write that changes contents calls Dirty on
 * _container when one is set. Clear and remove call it only when something actually changed, while
 * set calls it every time. Equality compares sizes and then each value by script equality.
 * Enumeration yields ZendazoKeyValuePair objects.
 */
using System.Collections.Generic;
using System.Text;

namespace Zendazo.Runtime
{
    public class ZendazoMap : ScriptObject, System.Collections.IEnumerable
    {
        internal Dictionary<Value, Value> _imp;

        public ZendazoMap()
        {
            _imp = new Dictionary<Value, Value>();
        }

        /// <summary>
        /// Names and values are paired by index, so vals must be at least as long as names; a
        /// repeated name keeps its last value.
        /// </summary>
        public ZendazoMap(string[] names, Value[] vals)
            : this()
        {
            for (int i = 0; i < names.Length; i++)
            {
                _imp[Value.Make(names[i])] = vals[i];
            }
        }

        internal ZendazoMap(Dictionary<Value, Value> imp)
        {
            // The dictionary copy constructor gives the new map its own table, so adding or
            // removing keys does not affect the source, but the Value objects themselves are
            // shared.
            _imp = new Dictionary<Value, Value>(imp);
        }

        public ZendazoMap constmethod_clone()
        {
            return new ZendazoMap(this._imp);
        }

        public int property_count { get { return _imp.Count; } }

        /// <summary>
        /// Dirty is signalled only when a key was actually removed; removing an absent key returns
        /// false with no side effect.
        /// </summary>
        public bool method_remove(Value k)
        {
            if (_imp.Remove(k))
            {
                if (_container != null)
                    _container.Dirty();
                return true;
            }
            return false;
        }

        public void method_clear()
        {
            // Clearing an empty map is a no-op and does not mark the container dirty.
            if (_imp.Count > 0)
            {
                _imp.Clear();
                if (_container != null)
                    _container.Dirty();
            }
        }

        /// <summary>
        /// Named property writes store under the string converted with Value.Make, so m.x and
        /// m["x"] refer to the same entry.
        /// </summary>
        public void property_set(string sidx, Value val)
        {
            _imp[Value.Make(sidx)] = val;
            if (_container != null)
            {
                _container.Dirty();
            }
        }

        public void subscript_set(Value idx, Value val)
        {
            _imp[idx] = val;
            if (_container != null)
            {
                _container.Dirty();
            }
        }

        /// <summary>
        /// A missing name reads as Value.UndefinedValue.
        /// </summary>
        public Value property_get(string sidx)
        {
            Value ret;
            if (_imp.TryGetValue(Value.Make(sidx), out ret))
            {
                return ret;
            }
            return Value.UndefinedValue;
        }

        public bool constmethod_contains(Value idx)
        {
            return _imp.ContainsKey(idx);
        }

        /// <summary>
        /// Unlike property_get, a missing subscript key returns null rather than the undefined
        /// value.
        /// </summary>
        public Value subscript_get(Value idx)
        {
            Value ret;
            if (_imp.TryGetValue(idx, out ret))
            {
                return ret;
            }
            return null;
        }

        public override bool Equals(object obj)
        {
            var o = obj as ZendazoMap;
            if (o == null)
            {
                return false;
            }

            // Equal counts plus every key of this map being found in the other means both maps
            // hold the same key set.
            if (o.property_count != this.property_count)
            {
                return false;
            }

            foreach (var kv in _imp)
            {
                var key = kv.Key;
                var val = kv.Value;
                Value val2;
                if (!o._imp.TryGetValue(key, out val2))
                {
                    return false;
                }
                // Values are compared with script equality (Op_eq), while keys use the
                // dictionary's own key equality.
                if (!Helpers.Op_eq(val, val2))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// XOR of every key and value hash does not depend on enumeration order, so maps with the
        /// same pairs inserted in different orders hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = 0;
            foreach (var kv in _imp)
            {
                ret ^= kv.Key.GetHashCode();
                ret ^= kv.Value.GetHashCode();
            }
            return ret;
        }

        /// <summary>
        /// Renders as {k:v,k2:v2} in dictionary enumeration order; an empty map gives "{}".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (var kv in _imp)
            {
                if (first) { first = false; } else { sb.Append(","); }
                sb.Append(Helpers.ToString(kv.Key));
                sb.Append(":");
                sb.Append(Helpers.ToString(kv.Value));
            }
            sb.Append('}');
            return sb.ToString();
        }




        /// <summary>
        /// Each entry is wrapped in a new ZendazoKeyValuePair; changing the map during enumeration
        /// makes the dictionary enumerator throw InvalidOperationException.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            using (var kvp = _imp.GetEnumerator())
            {
                while (kvp.MoveNext())
                {
                    yield return new ZendazoKeyValuePair(kvp.Current.Key, kvp.Current.Value);
                }
            }
        }

    }
}
