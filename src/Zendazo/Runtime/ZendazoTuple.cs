/*
 * A fixed-length tuple of script Values. subscript_get and subscript_set check bounds and throw
 * TupleIndexOutOfBoundsException. Equality compares members pairwise with Helpers.Op_eq, and
 * hashing folds the members' hashes together. The object indexer and InternalValues expose each
 * member's unwrapped dynamic payload.
 */
using System;
using System.Linq;
using Zendazo;

namespace Zendazo.Runtime
{
    public class ZendazoTuple : ITuple
    {
        private readonly Value[] _members;

        /// <summary>
        /// The params array is kept rather than copied, so a caller that passes an explicit array
        /// shares it with the tuple.
        /// </summary>
        public ZendazoTuple(params Value[] members)
        {
            _members = members;
        }

        public Value subscript_get(int idx)
        {
            if (idx < 0 || idx >= _members.Length)
                throw new TupleIndexOutOfBoundsException(_members.Length, idx);
            return _members[idx];
        }

        /// <summary>
        /// Members can be replaced in place, but the length never changes.
        /// </summary>
        public void subscript_set(int idx, Value val)
        {
            if (idx < 0 || idx >= _members.Length)
                throw new TupleIndexOutOfBoundsException(_members.Length, idx);
            _members[idx] = val;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ZendazoTuple))
            {
                return false;
            }
            ZendazoTuple t = (ZendazoTuple)obj;
            if (t._members.Length != _members.Length)
                return false;
            for (int i = 0; i < _members.Length; ++i)
            {
                if (!Helpers.Op_eq(t._members[i], _members[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Folds each member's hash into the result with Helpers.Xor, starting from 0.
        /// </summary>
        public override int GetHashCode()
        {
            int h = 0;
            foreach (var x in _members)
            {
                h = Helpers.Xor(h, Helpers.GetObjectHashCode(x));
            }
            return h;
        }

        /// <summary>
        /// Unlike subscript_get, this indexer has no bounds check of its own and returns the
        /// unwrapped payload instead of the Value.
        /// </summary>
        public object this[int i]
        {
            get
            {
                return _members[i].GetDynamicValue();
            }
        }

        protected override object[] InternalValues
        {
            get
            {
                return _members.Select(x => x.GetDynamicValue()).ToArray();
            }
        }

        /// <summary>
        /// Members are joined by commas with no surrounding brackets, unlike ZendazoList.ToString.
        /// </summary>
        public override string ToString()
        {
            return String.Join(",", _members.Select(x => Helpers.ToString(x)));
        }
    }
}
