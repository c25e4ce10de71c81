/*
 * Immutable, serializable value pair with read-only accessors. ToString renders "(first, second)"
 * and throws if a reference-type component is null.
 */
using System;

namespace Eldelin
{
    [Serializable]
    public struct Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second)
        {
            _first = first;
            _second = second;
        }

        public TFirst First
        {
            get { return _first; }
        }

        public TSecond Second
        {
            get { return _second; }
        }

        public override string ToString()
        {
            return "(" + _first.ToString() + ", " + _second.ToString() + ")";
        }

        private TFirst _first;
        private TSecond _second;
    }
}
