/*
 * Pairs two non-null objects, an inside one and an outside one, as a single Value. Hashing,
 * GetDynamicValue and equality with objects use the inside object, while GetString and GetObject
 * use the outside one. The number and boolean views are fixed at 0 and true.
 */
using System;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

namespace Zendazo.Runtime
{
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Not all exceptions will have this problem")]
    public class WrappedObjectValue : Value
    {
        private object _inside;
        private object _outside;

        /// <summary>
        /// Both objects are required and a null throws ArgumentException, so the other members use
        /// them without checks.
        /// </summary>
        public WrappedObjectValue(object inside, object outside)
        {
            if (inside == null || outside == null)
                throw new ArgumentException();
            _inside = inside;
            _outside = outside;
        }

        public override double GetNumber()
        {
            return 0;
        }
        public override bool GetBoolean()
        {
            return true;
        }
        public override string GetString()
        {
            return _outside.ToString();
        }
        public override int GetHashCode()
        {
            return _inside.GetHashCode();
        }
        public override object GetObject()
        {
            return _outside;
        }

        #region used by JSInterp
        public override object GetDynamicValue()
        {
            return _inside;
        }
        #endregion
        #region == implementations
        /// <summary>
        /// These three ignore both objects; the result depends only on whether the primitive is
        /// truthy.
        /// </summary>
        internal override bool Op_eq_str(string b)
        {
            return Helpers.ToBoolean(b);
        }
        internal override bool Op_eq_double(double b)
        {
            return (b != 0);
        }
        internal override bool Op_eq_bool(bool b)
        {
            return b;
        }
        /// <summary>
        /// == between object operands is reference equality, so only the same inside instance
        /// matches.
        /// </summary>
        internal override bool Op_eq_object(object o)
        {
            return _inside == o;
        }
        internal override bool Op_eq_Value(Value r)
        {
            return r.Op_eq_object(_inside);
        }
        #endregion
    }
}
