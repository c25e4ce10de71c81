/*
 * Wraps a bool as a script Value. As a number it is 1 or 0, as a string "1" or "0" rather than
 * "true" or "false", and its dynamic value is the bool itself. Equality double-dispatches:
 * Op_eq_Value hands this bool to the other value's Op_eq_bool, so the other type's rules decide
 * the result.
 */
using System.Linq.Expressions;
using System.Diagnostics;

namespace Zendazo.Runtime
{
    public class BooleanValue : Value
    {
        private bool _b;
        public BooleanValue(bool b)
        {
            _b = b;
        }
        public override int GetHashCode()
        {
            return _b.GetHashCode();
        }
        public override double GetNumber()
        {
            if (!_b)
                return 0;
            return 1;
        }
        public override bool GetBoolean()
        {
            return _b;
        }

        public override string GetString()
        {
            if (!_b)
                return "0";
            return "1";
        }
        public override object GetObject()
        {
            // Returns a new Primitive built from the bool type rather than the bool;
            // GetDynamicValue is the member that yields the raw bool.
            return new Primitive(typeof(bool));
        }

        #region used by JSInterp
        public override object GetDynamicValue()
        {
            return _b;
        }
        #endregion

        #region == implementations
        internal override bool Op_eq_str(string b)
        {
            return Helpers.ToBoolean(b) == _b;
        }
        internal override bool Op_eq_double(double b)
        {
            return Helpers.ToBoolean(b) == _b;
        }
        internal override bool Op_eq_bool(bool b)
        {
            return _b == b;
        }
        internal override bool Op_eq_object(object o)
        {
            return (o != null) == _b;
        }
        internal override bool Op_eq_Value(Value r)
        {
            Debug.Assert(r != null);
            return r.Op_eq_bool(_b);
        }
        #endregion
    }
}
