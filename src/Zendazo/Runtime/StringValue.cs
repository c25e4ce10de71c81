/*
 * Wraps a string as a Value. Its number comes from an invariant-culture parse that falls back to
 * 0, and its boolean is true for any non-empty text. Equality with numbers or booleans converts
 * the text through Helpers.
 */
using System;
using System.Globalization;

namespace Zendazo.Runtime
{
    public class StringValue : Value
    {
        String _s;
        public StringValue(String s)
        {
            _s = s;
        }

        public override double GetNumber()
        {
            double result;
            if (!double.TryParse(_s, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out result))
                return 0;
            return result;
        }

        public override int GetHashCode()
        {
            return _s.GetHashCode();
        }

        public override bool GetBoolean()
        {
            // Only emptiness counts here, so "0" reads as true. Op_eq_bool uses Helpers.ToBoolean
            // instead, and under that rule "0" equals false.
            return _s != "";
        }

        public override string GetString()
        {
            return _s;
        }

        public override object GetObject()
        {
            return new Primitive(typeof(string));
        }

        public override object GetDynamicValue()
        {
            return _s;
        }

        internal override bool Op_eq_str(string b)
        {
            return _s == b;
        }

        internal override bool Op_eq_double(double b)
        {
            return Helpers.ToNumber(_s) == b;
        }

        internal override bool Op_eq_bool(bool b)
        {
            return Helpers.ToBoolean(_s) == b;
        }

        internal override bool Op_eq_object(object o)
        {
            return o is string && ((string) o) == _s;
        }

        internal override bool Op_eq_Value(Value r)
        {
            // Passes this string to the other Value, so the other side's Op_eq_str rules decide
            // the result.
            return r.Op_eq_str(_s);
        }
    }
}
