/*
 * Keeps items in a growable array with a running count and compares them by object reference. Add
 * appends without checking for duplicates and grows the array. Remove fills the gap with the last
 * item, so order is not kept. Enumeration, Sort, equality and hashing all work over the first
 * _count slots only. Because FastSet is a struct, copying one copies just the array reference and
 * the count, so Clone is the way to get an independent array. ComparisonComparer adapts a
 * Comparison delegate for Array.Sort.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace QuameRio
{
    public struct FastSet<T> : IEnumerable<T>
    {
        public int Count
        {
            get { return _count; }
        }

        /// <summary>
        /// Resets only the count; the array is kept so later adds reuse its capacity.
        /// </summary>
        public void Clear()
        {
            _count = 0;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>)this).GetEnumerator();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            for (int n = 0; n < _count; n++) {
                yield return _l[n];
            }
        }

        public void Add(T a)
        {
            // Casting both sides to object makes this a reference comparison, so for a reference
            // type it rejects null.
            if (((object)a) == ((object)default(T)))
                throw new Exception("adding default item to fastset");

            if (_l == null)
                _l = new T[8];

            // Capacity starts at 8 and doubles when full: the ninth add copies into 16 slots, and
            // the seventeenth into 32.
            if (_count == _l.Length) {
                T[] nl = new T[_l.Length * 2];
                for (int n = 0; n < _count; n++) {
                    nl[n] = _l[n];
                }
                _l = nl;
            }

            _l[_count++] = a;
        }

        public void Remove(T a)
        {
            if (((object)a) == ((object)default(T)))
                throw new Exception("removing default item from fastset");

            for (int n = 0; n < _count; n++) {
                if (((object)_l[n]) == ((object)a)) {
                    // Moves the last item into the freed slot, so removal costs nothing after the
                    // search but reorders items; an absent item leaves the set unchanged.
                    _l[n] = _l[_count - 1];
                    _count--;
                    return;
                }
            }
        }

        public override int GetHashCode()
        {
            // The XOR of identity hashes ignores order, matching Equals, which also ignores order.
            int ret = _count;
            for (int n = 0; n < _count; n++) {
                ret ^= RuntimeHelpers.GetHashCode(_l[n]);
            }
            return ret;
        }

        public override bool Equals(object obj)
        {
            if(!(obj is FastSet<T>)){
                return false;
            }
            FastSet<T> other = (FastSet<T>)obj;
            if (other.Count != Count) {
                return false;
            }

            for (int n = 0; n < _count; n++) {
                bool found = false;
                for (int m = 0; m < other._count; m++) {
                    if (((object)_l[n]) == ((object)other._l[m])) {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    return false;
            }

            return true;
        }

        public void Sort(Comparison<T> compare)
        {
            for(int n=0; n<_count; n++){
                if(((object)_l[n]) == ((object)default(T)))
                    throw new Exception("sorting fastset that has a default item");
            }

            // With _count 0 the check loop does nothing, so a set that never had an item reaches
            // this return with a null array.
            if (_l == null)
                return;

            Array.Sort(_l, 0, _count, new ComparisonComparer<T>(compare));
        }

        public FastSet<T> Clone()
        {
            FastSet<T> ret = new FastSet<T>();
            ret._count = _count;
            if (_l != null) {
                ret._l = new T[_l.Length];
                _l.CopyTo(ret._l, 0);
            }
            return ret;
        }

        T[] _l;
        int _count;
    }

    public class ComparisonComparer<T> : IComparer<T>
    {
        private readonly Comparison<T> _comparison;

        public ComparisonComparer(Comparison<T> comparison)
        {
            _comparison = comparison;
        }

        public int Compare(T x, T y)
        {
            return _comparison(x, y);
        }
    }
}
