/*
 * Wraps a double as a script Value. It is truthy when nonzero, and its string form uses the
 * invariant culture, so 1.5 prints as "1.5" in every locale. Equality double-dispatches through
 * Op_eq_Value to the other value's Op_eq_double.
 */
using System.Linq.Expressions;
using System.Diagnostics;
using System.Globalization;

namespace Zendazo.Runtime
{
    public class NumberValue : Value
    {
        private double _d;
        public NumberValue(double d)
        {
            _d = d;
        }
        public override int GetHashCode()
        {
            return _d.GetHashCode();
        }

        public override double GetNumber()
        {
            return _d;
        }

        /// <summary>
        /// NaN != 0 is true, so NaN counts as true here.
        /// </summary>
        public override bool GetBoolean()
        {
            return (_d != 0);
        }

        public override string GetString()
        {
            return _d.ToString(CultureInfo.InvariantCulture);
        }
        public override object GetObject()
        {
            return new Primitive(typeof(double));
        }

        #region used by JSInterp
        public override object GetDynamicValue()
        {
            return _d;
        }
        #endregion
        #region == implementations
        internal override bool Op_eq_str(string b)
        {
            return Helpers.ToNumber(b) == _d;
        }
        /// <summary>
        /// Plain IEEE comparison: NaN equals nothing, not even itself.
        /// </summary>
        internal override bool Op_eq_double(double b)
        {
            return _d == b;
        }
        internal override bool Op_eq_bool(bool b)
        {
            return Helpers.ToBoolean(_d) == b;
        }
        /// <summary>
        /// A non-null object equals this number exactly when the number is truthy by
        /// Helpers.ToBoolean.
        /// </summary>
        internal override bool Op_eq_object(object o)
        {
            return (o != null) == Helpers.ToBoolean(_d);
        }
        internal override bool Op_eq_Value(Value r)
        {
            Debug.Assert(r != null);
            return r.Op_eq_double(_d);
        }
        #endregion
    }
}
