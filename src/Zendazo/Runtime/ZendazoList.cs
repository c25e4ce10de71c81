/*
 * A mutable script list backed by a List<Value>. After a method_ member changes the list, it marks
 * the owning _container dirty and then raises Changed. Most constmethod_ members leave the list
 * alone and return a value or a new list, but add_for_listcomp, add_consthack and insert_consthack
 * do mutate it. Negative indexes count from the end in subscript access, insert and remove_at, and
 * writing past the end pads the gap with nulls. As an IDataSource, the list hands out unwrapped
 * payloads by index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zendazo;

namespace Zendazo.Runtime
{
    public class ZendazoList : ScriptObject, IEnumerable, IDataSource
    {
        /// <summary>
        /// Internal so that the adapters and ByValue can read it directly; changing it from outside
        /// skips the dirty marking and Changed.
        /// </summary>
        internal List<Value> _imp;
        /// <summary>
        /// Created on the first read of property_by_value and reused after that.
        /// </summary>
        private ByValue _byval;

        public ZendazoList()
        {
            _imp = new List<Value>();
        }

        /// <summary>
        /// ToList copies vals, so later changes to the source do not affect this list, but the
        /// Value objects themselves are shared.
        /// </summary>
        public ZendazoList(IList<Value> vals)
        {
            _imp = vals.ToList();
        }

        /// <summary>
        /// clone and to_list are the same shallow copy: each gets its own backing list but holds
        /// the same Value objects.
        /// </summary>
        public ZendazoList constmethod_clone()
        {
            return new ZendazoList(_imp);
        }

        public ZendazoList constmethod_to_list()
        {
            return new ZendazoList(_imp);
        }

        public ZendazoList constmethod_concat(ZendazoList other)
        {
            return new ZendazoList(_imp.Concat(other._imp).ToList());
        }

        public int property_count { get { return _imp.Count; } }
        /// <summary>
        /// top and last return the same item, and on an empty list top, last and first all yield
        /// null.
        /// </summary>
        public Value property_top { get { if (_imp.Count == 0) return null; return _imp[_imp.Count - 1]; } }
        public Value property_last { get { if (_imp.Count == 0) return null;  return _imp[_imp.Count - 1]; } }
        public Value property_first { get { if (_imp.Count == 0) return null; return _imp[0]; } }

        public void method_push(Value o)
        {
            method_add(o);
        }

        /// <summary>
        /// Appends without marking the container dirty and without raising Changed, unlike
        /// method_add.
        /// </summary>
        public void constmethod_add_for_listcomp(Value o)
        {
            _imp.Add(o);
        }

        /// <summary>
        /// Despite the constmethod prefix, this goes through method_add and therefore notifies.
        /// </summary>
        public void constmethod_add_consthack(Value o)
        {
            method_add(o);
        }

        /// <summary>
        /// The item is stored before the container is dirtied and the listeners run, so handlers
        /// already see it.
        /// </summary>
        public void method_add(Value o)
        {
            _imp.Add(o);
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
        }

        /// <summary>
        /// Popping an empty list returns null and sends no notification.
        /// </summary>
        public Value method_pop()
        {
            if (_imp.Count == 0) return null;
            var x = _imp[_imp.Count - 1];
            _imp.RemoveAt(_imp.Count - 1);
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
            return x;
        }

        public void constmethod_insert_consthack(int idx, Value v)
        {
            method_insert(idx, v);
        }

        /// <summary>
        /// A negative idx counts from the end: -1 on a 3-item list becomes 2, so v goes in before
        /// the last item. An index at or past the end pads with nulls and then stores v; insert(5,
        /// v) on 3 items leaves 3 and 4 null and puts v at 5. An index still negative after
        /// adjustment, such as -5 on 3 items, reaches List.Insert and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void method_insert(int idx, Value v)
        {
            if (idx < 0)
            {
                idx = _imp.Count + idx;
            }
            if (idx >= _imp.Count)
            {
                while (idx >= _imp.Count)
                {
                    _imp.Add(null);
                }
                _imp[idx] = v;
            }
            else
            {
                _imp.Insert(idx, v);
            }
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
        }

        /// <summary>
        /// Removes only the first equal item, and Changed fires even when nothing matched.
        /// </summary>
        public void method_remove(Value o)
        {
            _imp.Remove(o);
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
        }

        /// <summary>
        /// Uses the same negative-index rule as insert; an index still out of range is ignored
        /// without notification.
        /// </summary>
        public void method_remove_at(int idx)
        {
            if (idx < 0)
            {
                idx = _imp.Count + idx;
            }
            if (idx < 0 || idx >= _imp.Count)
            {
                return;
            }
            _imp.RemoveAt(idx);
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
        }

        public int constmethod_index_of(Value o)
        {
            return _imp.IndexOf(o);
        }

        /// <summary>
        /// An empty list returns early, so no notification fires.
        /// </summary>
        public void method_clear()
        {
            if (_imp.Count == 0) return;
            _imp.Clear();
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
        }

        /// <summary>
        /// Fisher-Yates shuffle in place, driven by the supplied generator: i walks down from
        /// Count-1 to 1, and j = (int)(next_double * (i + 1)), so 0.5 with i = 3 picks j = 2.
        /// </summary>
        public ZendazoList method_randomize_seed(Zendazo.Lib.MathRandom rng)
        {
            for (int i = _imp.Count; i > 1; )
            {
                --i;
                int j = (int)(rng.constmethod_next_double() * (i + 1));
                var t = _imp[j];
                _imp[j] = _imp[i];
                _imp[i] = t;
            }
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
            return this;
        }

        /// <summary>
        /// The same in-place shuffle, but using a new unseeded Random, so no caller-supplied seed
        /// controls the order.
        /// </summary>
        public ZendazoList method_randomize()
        {
            Random rng = new Random();
            for (int i = _imp.Count; i > 1; )
            {
                --i;
                int j = rng.Next(i + 1);
                var t = _imp[j];
                _imp[j] = _imp[i];
                _imp[i] = t;
            }
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
            return this;
        }

        /// <summary>
        /// Shuffles a copy and returns it; the original list and its listeners are untouched.
        /// </summary>
        public ZendazoList constmethod_randomized()
        {
            var i2 = new List<Value>(_imp);
            Random rng = new Random();
            for (int i = i2.Count; i > 1; )
            {
                --i;
                int j = rng.Next(i + 1);
                var t = i2[j];
                i2[j] = i2[i];
                i2[i] = t;
            }
            return new ZendazoList(i2);
        }

        /// <summary>
        /// Like randomized, but with Random(seed), so the same seed and input give the same order
        /// on the same runtime.
        /// </summary>
        public ZendazoList constmethod_randomized_seed(int seed)
        {
            var i2 = new List<Value>(_imp);
            Random rng = new Random(seed);
            for (int i = i2.Count; i > 1; )
            {
                --i;
                int j = rng.Next(i + 1);
                var t = i2[j];
                i2[j] = i2[i];
                i2[i] = t;
            }
            return new ZendazoList(i2);
        }

        /// <summary>
        /// Copies items into ret recursively. While level is above 0, a Value whose payload is
        /// enumerable and not a string is expanded, and each nesting uses one level; any other
        /// Value is kept as it is. Non-Value items, null padding included, are wrapped with
        /// Value.MakeDynamic. With level 1, [[1,[2]],3] becomes [1,[2],3].
        /// </summary>
        private void _Flatten(int level, IEnumerable i, List<Value> ret)
        {
            foreach (var x in i)
            {
                var v = x as Value;
                if (v != null)
                {
                    var y = v.GetDynamicValue();
                    if (level > 0 && y is IEnumerable && !(y is string))
                    {
                        _Flatten(level - 1, (IEnumerable)y, ret);
                    }
                    else
                    {
                        ret.Add(v);
                    }
                }
                else
                {
                    ret.Add(Value.MakeDynamic(x));
                }
            }
        }

        /// <summary>
        /// Level 0 returns a plain copy, and a negative level also flattens nothing.
        /// </summary>
        public ZendazoList constmethod_flatten(int level)
        {
            var r = new List<Value>();
            _Flatten(level, _imp, r);
            return new ZendazoList(r);
        }

        /// <summary>
        /// Reverses in place and returns this list for chaining; an empty list returns without
        /// notifying.
        /// </summary>
        public ZendazoList method_reverse()
        {
            if (_imp.Count == 0) return this;
            _imp.Reverse();
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
            return this;
        }

        /// <summary>
        /// Sorts a copy using the script comparison; List.Sort is unstable, so items that compare
        /// equal may change their relative order.
        /// </summary>
        public ZendazoList constmethod_order_by(Func<Value, Value, int> comparison)
        {
            var i = new List<Value>(_imp);
            i.Sort((x, y) => comparison(x, y));
            return new ZendazoList(i);
        }

        /// <summary>
        /// Relies on Value's Equals and GetHashCode to detect duplicates.
        /// </summary>
        public ZendazoList constmethod_distinct()
        {
            return new ZendazoList(_imp.Distinct().ToList());
        }

        public ZendazoList constmethod_map(Func<Value, Value> mapper)
        {
            return new ZendazoList(_imp.Select(x => mapper(x)).ToList());
        }

        /// <summary>
        /// Left fold starting from v, so an empty list returns v unchanged.
        /// </summary>
        public Value constmethod_reduce(Value v, Func<Value, Value, Value> mapper)
        {
            foreach (var x in _imp)
            {
                v = mapper(v, x);
            }
            return v;
        }

        /// <summary>
        /// Tests v.Equals(item), so the comparison used is v's own Equals.
        /// </summary>
        public bool constmethod_contains(Value v)
        {
            return _imp.Any(x => v.Equals(x));
        }

        /// <summary>
        /// Gives lookup by value through ByValue, created on first use.
        /// </summary>
        public ByValue property_by_value { get { if (_byval == null) _byval = new ByValue(this); return _byval; } }

        /// <summary>
        /// A negative idx counts from the end, and writing past the end pads with nulls: setting
        /// index 4 on a 2-item list leaves 2 and 3 null. An index still negative after adjustment,
        /// such as -3 on 2 items, reaches the List indexer and throws.
        /// </summary>
        public void subscript_set(int idx, Value val)
        {
            if (idx < 0)
            {
                idx = _imp.Count + idx;
            }
            while (idx >= _imp.Count)
            {
                _imp.Add(null);
            }
            _imp[idx] = val;
            if (_container != null)
            {
                _container.Dirty();
            }
            if (Changed != null)
            {
                Changed(this);
            }
        }

        /// <summary>
        /// Reads never throw: -1 gives the last item, and any index that is still outside the list
        /// after adjustment gives null.
        /// </summary>
        public Value subscript_get(int idx)
        {
            if (idx < 0)
            {
                idx = _imp.Count + idx;
            }
            if (idx < 0 || idx >= _imp.Count)
            {
                return null;
            }
            return _imp[idx];
        }

        /// <summary>
        /// Compares element by element with Helpers.Op_eq, so list equality follows that operator
        /// rather than Value.Equals; a non-list, or a list of different length, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var x = obj as ZendazoList;
            if (x == null) return false;
            if (x.property_count != property_count) return false;
            for (int i = 0; i < property_count; ++i)
            {
                var lhs = _imp[i];
                var rhs = x._imp[i];
                if (!Helpers.Op_eq(lhs, rhs))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// take and skip clamp the way LINQ does: on 3 items, take(10) returns all 3 and skip(10)
        /// returns an empty list, while a negative n takes nothing and skips nothing.
        /// </summary>
        public ZendazoList constmethod_take(int n)
        {
            return new ZendazoList(_imp.Take(n).ToList());
        }

        public ZendazoList constmethod_skip(int n)
        {
            return new ZendazoList(_imp.Skip(n).ToList());
        }

        /// <summary>
        /// XORs the item hashes, substituting a fixed constant for null padding, so the result does
        /// not depend on item order: [a,b] and [b,a] hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int h = 0;
            foreach (var v in _imp)
            {
                if (v == null)
                {
                    h ^= 12345;
                }
                else
                {
                    h ^= v.GetHashCode();
                }
            }
            return h;
        }

        /// <summary>
        /// Indexer view for lookup by value: subscript_get returns the first stored item that
        /// IndexOf reports equal to o, or null when there is none.
        /// </summary>
        public class ByValue
        {
            private ZendazoList _l;
            public ByValue(ZendazoList l)
            {
                _l = l;
            }

            public Value subscript_get(Value o)
            {
                var idx = _l._imp.IndexOf(o);
                if (idx == -1)
                    return null;
                return _l._imp[idx];
            }
        }

        /// <summary>
        /// Renders the items inside brackets, separated by commas with no spaces, each through
        /// Helpers.ToString.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("[");
            bool first = true;
            foreach (var v in _imp)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(",");
                }
                sb.Append(Helpers.ToString(v));
            }
            sb.Append(']');
            return sb.ToString();
        }


        /// <summary>
        /// Yields the stored Values, null padding included.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var x in _imp)
                yield return x;
        }

        /// <summary>
        /// Raised once per notifying mutation, after the container is dirtied, with this list as
        /// its argument.
        /// </summary>
        public event DataSourceChangedDelegate Changed;


        #region IDataSource Members

        /// <summary>
        /// IDataSource access unwraps each Value to its dynamic payload; null padding and
        /// out-of-range indexes both yield null.
        /// </summary>
        object IDataSource.this[int idx]
        {
            get { var v = subscript_get(idx); return v == null ? null : v.GetDynamicValue(); }
        }

        public int Count
        {
            get { return _imp.Count; }
        }

        #endregion
    }
}
