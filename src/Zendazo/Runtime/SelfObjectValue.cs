/*
 * A Value for an object reference. It reads as number 0, as boolean true and as a string built
 * from its runtime type name, and it is its own object and dynamic value.
 */
namespace Zendazo.Runtime
{
    public class SelfObjectValue : Value
    {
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
            return "[object " + GetType().FullName + "]";
        }

        public override object GetObject()
        {
            return this;
        }

        public override object GetDynamicValue()
        {
            return this;
        }

        /// <summary>
        /// Inside an instance method this is never null, so these equal any truthy string, any
        /// nonzero number and true. As an object or Value, only the same instance is equal.
        /// </summary>
        internal override bool Op_eq_str(string b) { return Helpers.ToBoolean(b) == (this != null); }
        internal override bool Op_eq_double(double b) { return (this != null) == (b != 0.0); }
        internal override bool Op_eq_bool(bool b) { return (this != null) == b; }
        internal override bool Op_eq_object(object o) { return this == o; }
        internal override bool Op_eq_Value(Value r) { return this == r; }
    }
}
