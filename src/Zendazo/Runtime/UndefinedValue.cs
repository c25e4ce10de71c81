/*
 * The undefined Value. It reads as 0, false and the empty string, has null as its dynamic value,
 * and equals "", 0, false and null.
 */
namespace Zendazo.Runtime
{
    public class UndefinedValue : Value
    {
        public override double GetNumber()
        {
            return 0;
        }

        public override bool GetBoolean()
        {
            return false;
        }

        public override string GetString()
        {
            return "";
        }

        public override object GetObject()
        {
            return Undefined.Instance;
        }

        public override object GetDynamicValue()
        {
            return null;
        }

        internal override bool Op_eq_str(string b) { return b == ""; }
        internal override bool Op_eq_double(double b) { return b == 0.0; }
        internal override bool Op_eq_bool(bool b) { return b == false; }
        internal override bool Op_eq_object(object o) { return o == null; }
        /// <summary>
        /// Asks the other Value whether it equals null. Two UndefinedValues are therefore equal,
        /// but a StringValue "" is not, even though Op_eq_str("") on this value is true.
        /// </summary>
        internal override bool Op_eq_Value(Value r) { return r.Op_eq_object(null); }

        public override int GetHashCode() { return 12345; }
    }
}
