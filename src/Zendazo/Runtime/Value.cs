/*
 * Abstract base of the runtime's values. Each subclass reports itself as a number, boolean,
 * string, object and dynamic value, and answers equality through the internal Op_eq_* methods. The
 * static Make overloads create values: null becomes the shared UndefinedValue, bools map to two
 * shared instances, and small ints come from a cache. MakeDynamic picks the overload that matches
 * a boxed object's runtime type, and ordering is always done on GetNumber.
 */
using System;

namespace Zendazo.Runtime
{
    public abstract class Value
    {
        public static readonly Value UndefinedValue = new UndefinedValue();
        public static readonly Value TrueValue = new BooleanValue(true);
        public static readonly Value FalseValue = new BooleanValue(false);

        public static Value Make(object o)
        {
            if (o == null) return UndefinedValue;
            return new ObjectValue(o);
        }

        public static Value Make(string s)
        {
            if (s == null) return UndefinedValue;
            return new StringValue(s);
        }

		public static Value MakeDynamic(object o)
		{
			if (o == null) return UndefinedValue;
			// The checks run in this order against the boxed type, and anything unmatched becomes
			// an ObjectValue through Make(object).
			if (o is Int32) return Make((Int32)o);
			if (o is UInt32) return Make((UInt32)o);
			if (o is Int16) return Make((Int16)o);
			if (o is UInt16) return Make((UInt16)o);
			if (o is Int64) return Make((Int64)o);
			if (o is UInt64) return Make((UInt64)o);
			if (o is byte) return Make((byte)o);
			if (o is sbyte) return Make((sbyte)o);
			if (o is char) return Make((char)o);
			if (o is Single) return Make((Single)o);
			if (o is double) return Make((double)o);
			if (o is bool) return Make((bool)o);
			if (o is string) return Make((string)o);
			return Make(o);
		}



        /// <summary>
        /// Holds NumberValue instances for 0 through 399. Each slot is filled on first use and
        /// reused afterwards, while Make(400) and Make(-1) allocate a new instance every time.
        /// </summary>
        static Value[] __icache = new Value[400];
        public static Value Make(int num)
        {
            if (num >= 0 && num < 400)
            {
                if (__icache[num] == null)
                    __icache[num] = new NumberValue(num);
                return __icache[num];
            }
            return new NumberValue(num);
        }

		public static Value Make(Int16 num)
		{
			return Make((int)num);
		}

		public static Value Make(UInt16 num)
		{
			return Make((int) num);
		}

		public static Value Make(char num)
		{
			return Make((int)num);
		}

		public static Value Make(byte num)
		{
			return Make((int)num);
		}

		public static Value Make(sbyte num)
		{
			return Make((int)num);
		}

		public static Value Make(Int64 num)
		{
			// Goes through double, so long values beyond 2^53 lose precision; for example,
			// 9007199254740993 becomes 9007199254740992.
			return Make((double)num);
		}

		public static Value Make(UInt64 num)
		{
			return Make((double)num);
		}

		public static Value Make(Single num)
		{
			return Make((double) num);
		}

		public static Value Make(double num)
        {
            return new NumberValue(num);
        }

        public static Value Make(bool b)
        {
            return b ? TrueValue : FalseValue;
        }

		public static Value Make(Value v)
		{
			return v;
		}




        public abstract double GetNumber();
        public abstract bool GetBoolean();
        public abstract string GetString();
        public abstract object GetObject();
        public abstract object GetDynamicValue();

       

        public override string ToString()
        {
            return GetString();
        }
        /// <summary>
        /// Compares by reference against the shared instance, so only that UndefinedValue counts as
        /// undefined.
        /// </summary>
        public bool IsUndefined { get { return UndefinedValue == this; } }

        internal bool Op_gt(string b)
        {
            return GetNumber() > Helpers.ToNumber(b);
        }

        internal bool Op_gt(bool b)
        {
            return GetNumber() > (b ? 1 : 0);
        }

        internal bool Op_gt(double b)
        {
            return GetNumber() > b;
        }


        internal bool Op_lt(string b)
        {
            return GetNumber() < Helpers.ToNumber(b);
        }

        internal bool Op_lt(bool b)
        {
            return GetNumber() < (b ? 1 : 0);
        }

        internal bool Op_lt(double b)
        {
            return GetNumber() < b;
        }


        /// <summary>
        /// These are defined as negations, so when GetNumber returns NaN, Op_ge and Op_le both
        /// return true.
        /// </summary>
        internal bool Op_ge(double b) { return Op_lt(b) == false; }
        internal bool Op_ge(bool b) { return Op_lt(b) == false; }
        internal bool Op_ge(string b) { return Op_lt(b) == false; }


        internal bool Op_le(string b) { return Op_gt(b) == false; }
        internal bool Op_le(bool b) { return Op_gt(b) == false; }
        internal bool Op_le(double b) { return Op_gt(b) == false; }

        internal abstract bool Op_eq_str(string b);
        internal abstract bool Op_eq_bool(bool b);
        internal abstract bool Op_eq_double(double b);
        internal abstract bool Op_eq_object(object o);
        internal abstract bool Op_eq_Value(Value r);


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }


        /// <summary>
        /// Another Value is compared through Op_eq_Value. Anything that is not a Value is unequal,
        /// even a string with the same text as a StringValue.
        /// </summary>
        public override bool Equals(object o)
        {
            var r = o as Value;
            if (r != null)
                return Op_eq_Value(r);
            return false;
        }

        protected Value()
        {
        }
    }
}
