/*
 * Runtime helpers for a dynamically typed script language: conversions among string, number,
 * boolean and the runtime Value type, comparison operators, and errors for property or subscript
 * access on primitives. Strings become numbers through one invariant-culture parser, and booleans
 * become 1 and 0, so every typed overload below converts the same way. The comparison operators
 * come as one overload per pair of string, int, double, bool and Value, so a call site whose
 * operand types are known binds straight to the matching pair. The object-typed overloads handle
 * operands whose types are not known and order them through IComparable or numeric conversion. The
 * only shared state is three read-only zero-length arrays.
 */
using System;
using System.Text;
using System.Globalization;

namespace Zendazo.Runtime
{
    public static partial class Helpers
    {
        /// <summary>
        /// Zero-length arrays shared by every caller; with no elements there is nothing in them to
        /// change, so handing out the same instance needs no new allocation per call.
        /// </summary>
        public static readonly Object[] EmptyObjects = new Object[] { };
        public static readonly Value[]  EmptyValues = new Value[] { };
        public static readonly String[] EmptyStrings = new String[] { };

        /// <summary>
        /// Two's-complement complement, equal to -x - 1; for example 5 gives -6.
        /// </summary>
        public static int BitwiseNot(int x)
        {
            return ~x;
        }

        /// <summary>
        /// Unwraps a runtime Value into what GetDynamicValue returns for callers outside the
        /// runtime; null stays null and any other object passes through as it is.
        /// </summary>
        public static object MakeApiValue(object o)
        {
            if (o == null) return null;
            var v = o as Value;
            if (v != null)
                return v.GetDynamicValue();
            return o;
        }

        /// <summary>
        /// Object equality with no numeric conversion: after the reference and null checks the
        /// result is left.Equals(right), so a boxed int 1 and a boxed double 1.0 are unequal here,
        /// although the ordering operators below convert mixed types to numbers.
        /// </summary>
        public static bool Op_eq(Object left, object right)
        {
            if (left == right)
                return true;
            if (left == null && right == null)
                return true;
            if (left == null && right != null)
                return false;
            if (left != null && right == null)
                return false;

            return left.Equals(right);
        }

        /// <summary>
        /// Null maps to a fixed constant instead of throwing, so CompareTo can still order a null
        /// against a non-comparable object.
        /// </summary>
        public static int GetObjectHashCode(object o)
        {
            if (o == null)
                return 12345;
            return o.GetHashCode();
        }


        /// <summary>
        /// Ordering used by the object-typed Op_le, Op_ge, Op_lt and Op_gt. The same reference,
        /// including two nulls, gives 0. A null fails the IComparable test, so it falls into the
        /// non-comparable cases.
        /// </summary>
        private static int CompareTo(object left, object right)
        {
            if (left == right)
                return 0;

            var left_comparable = left as IComparable;
            var right_comparable = right as IComparable;

            // Neither side is IComparable: the order comes from hash codes, so it is stable for a
            // given pair but carries no meaning.
            if (left_comparable == null && right_comparable == null)
                return GetObjectHashCode(left).CompareTo(GetObjectHashCode(right));
            // A non-comparable value, null included, sorts before any comparable one.
            if (left_comparable == null && right_comparable != null)
                return -1;
            if (left_comparable != null && right_comparable == null)
                return 1;
            // Different runtime types are wrapped as Values and compared by the numbers those
            // Values yield.
            if (left.GetType() != right.GetType())
                return Value.MakeDynamic(left).GetNumber().CompareTo(Value.MakeDynamic(right).GetNumber());

            // Same type: the type's own IComparable order applies, so two strings compare as text;
            // "10" sorts before "9" because '1' comes before '9'.
            return left_comparable.CompareTo(right_comparable);
        }


        /// <summary>
        /// Bitwise exclusive or; for example 6 and 3 give 5.
        /// </summary>
        public static int Xor(int i, int j)
        {
            return i ^ j;
        }


        /// <summary>
        /// Null has no runtime type, so it reports typeof(NullPlaceHolder) as a marker type.
        /// </summary>
        public static Type GetSystemType(Object o)
        {
            if (o != null) return o.GetType();
            return typeof(NullPlaceHolder);
        }

        public static bool Op_ne(Object left, object right)
        {
            return !Op_eq(left, right);
        } 

        public static bool Op_le(Object left, object right)
        {
            return CompareTo(left, right) <= 0;
        }

        public static bool Op_ge(Object left, object right)
        {
            return CompareTo(left, right) >= 0;
        }
        
        public static bool Op_lt(Object left, object right)
        {
            return CompareTo(left, right) < 0;
        }

        public static bool Op_gt(Object left, object right)
        {
            return CompareTo(left, right) > 0;
        }

        /// <summary>
        /// Script string form of a boxed value. Null becomes "undefined", doubles go through
        /// ToString(double), and booleans become "1" or "0" to match ToString(bool). Any other type
        /// uses its own ToString.
        /// </summary>
        public static string ToString(Object p)
        {
            if (p == null) return "undefined";


            if (p is Double)
                return ToString((double)p);
            if (p is String)
                return (String)p;
            if (p is Boolean)
                return (((Boolean)p) == false) ? "0" : "1";

            return p.ToString();
        }

        /// <summary>
        /// Parses the number a string holds, or 0 if it holds none. a must not be null, because
        /// a.Length is read first. Leading '0' characters are removed before parsing, so "007"
        /// parses "7" as 7 and "0.5" parses ".5" as 0.5.
        /// </summary>
        public static double StringToNumber(string a)
        {
            int i = 0;
            int len = a.Length;

            for (i = 0; i < len; i++)
            {
                if (a[i] != '0')
                    break;
            }

            double result;
            // NumberStyles.Float allows a sign, a decimal point, an exponent, and leading and
            // trailing white space, but not thousands separators. So "1,000" fails and yields 0.
            // An all-zero string such as "000" leaves "", which fails to parse and also yields 0.
            if (!double.TryParse(i == 0 ? a : a.Substring(i), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out result))
                return 0;
            return result;
        }

        /// <summary>
        /// Always throws. t must not be null. Strings are named "string", any type IsNumeric
        /// accepts is named "number", and other types are named by their full type name.
        /// </summary>
        public static void ThrowInvalidProperty(Type t)
        {
            var actual_type = t.FullName;
            if (t == typeof(string)) actual_type = "string";
            else if (IsNumeric(t)) actual_type = "number";
            else if (t == typeof(bool)) actual_type = "boolean";

            throw new InvalidPropertyException("Property access on " + actual_type + " value is not allowed");
        }

        /// <summary>
        /// Same naming as ThrowInvalidProperty, but raises InvalidSubscriptException for indexing a
        /// primitive.
        /// </summary>
        public static void ThrowInvalidSubscript(Type t)
        {
            var actual_type = t.FullName;
            if (t == typeof(string)) actual_type = "string";
            else if (IsNumeric(t)) actual_type = "number";
            else if (t == typeof(bool)) actual_type = "boolean";

            throw new InvalidSubscriptException("Subscript on " + actual_type + " value is not allowed");
        }


        public static double ToNumber(String a)
        {
            return StringToNumber(a);
        }

        public static double ToNumber(bool a)
        {
            return a ? 1 : 0;
        }

        public static double ToNumber(int a)
        {
            return (double)a;
        }

        public static double ToNumber(Value a)
        {
            return a.GetNumber();
        }


        /// <summary>
        /// Parses with StringToNumber and then casts, which truncates toward zero: "3.7" gives 3
        /// and "-3.7" gives -3.
        /// </summary>
        public static int ToInteger(String a)
        {
            return (int)ToNumber(a);
        }

        public static int ToInteger(bool a)
        {
            return a ? 1 : 0;
        }

        /// <summary>
        /// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public static int ToInteger(double a)
        {
            return (int)a;
        }

        public static int ToInteger(Value a)
        {
            return (int)a.GetNumber();
        }


        /// <summary>
        /// "1" is true and "0" is false without parsing. Any other string is true only if
        /// StringToNumber gives a nonzero value, so "2" is true while "abc", "", "00" and "0.0" are
        /// false.
        /// </summary>
        public static bool ToBoolean(string s)
        {
            return s == "1" || (s != "0" && ToNumber(s) != 0);
        }

        public static bool ToBoolean(int s)
        {
            return s != 0;
        }

        public static bool ToBoolean(double s)
        {
            return s != 0;
        }

        public static bool ToBoolean(Value s)
        {
            return s.GetBoolean();
        }


        public static string ToString(bool s)
        {
            return s == true ? "1" : "0";
        }

        public static string ToString(int s)
        {
            return s.ToString(NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Whole values print without a decimal part: 3.0 gives "3" by way of the long cast, and
        /// 2.5 gives "2.5". NaN is not equal to its own truncation, so it takes the double
        /// formatting path.
        /// </summary>
        public static string ToString(double s)
        {
            var i = Math.Truncate(s);
            return i == s ? ((long)s).ToString(NumberFormatInfo.InvariantInfo) : s.ToString(NumberFormatInfo.InvariantInfo);
        }

        public static string ToString(Value s)
        {
            return s.GetString();
        }




        public static bool Op_eq(double a, double b) { return a == b; }
        public static bool Op_eq(int a, int b) { return a == b; }
        public static bool Op_eq(bool a, bool b) { return a == b; }
        /// <summary>
        /// Ordinary string equality with no numeric parsing, so "1.0" and "1" are unequal even
        /// though Op_ge and Op_le on the same two strings are both true.
        /// </summary>
        public static bool Op_eq(string a, string b) { return a == b; }

        public static bool Op_eq(double a, int b) { return a == b; }
        public static bool Op_eq(int a, double b) { return a == b; }

        /// <summary>
        /// A bool compared with anything else converts the other side to a boolean, not the bool to
        /// a number. So Op_eq(2.0, true) is true, and Op_eq(true, "abc") is false because "abc"
        /// converts to false.
        /// </summary>
        public static bool Op_eq(bool a, string b) { return ToBoolean(b) == a; }
        public static bool Op_eq(double a, bool b) { return ToBoolean(a) == b; }
        public static bool Op_eq(string a, bool b) { return ToBoolean(a) == b; }
        public static bool Op_eq(int a, bool b) { return ToBoolean(a) == b; }
        public static bool Op_eq(bool a, double b) { return ToBoolean(b) == a; }
        public static bool Op_eq(bool a, int b) { return ToBoolean(b) == a; }

        /// <summary>
        /// A number compared with a string parses the string with StringToNumber, so any
        /// unparseable string equals 0: Op_eq(0.0, "abc") is true.
        /// </summary>
        public static bool Op_eq(double a, string b) { return a == ToNumber(b); }
        public static bool Op_eq(string a, double b) { return ToNumber(a) == b; }
        public static bool Op_eq(string a, int b) { return b == ToNumber(a); }
        public static bool Op_eq(int a, string b) { return a == ToNumber(b); }



        /// <summary>
        /// Equality with a Value on either side goes to the Value's own typed method, with the
        /// Value as receiver whichever argument it is. int operands widen to double first.
        /// </summary>
        public static bool Op_eq(Value a, string b) { return a.Op_eq_str(b); }
        public static bool Op_eq(Value a, bool b) { return a.Op_eq_bool(b); }
        public static bool Op_eq(Value a, int b) { return a.Op_eq_double(b); }
        public static bool Op_eq(Value a, double b) { return a.Op_eq_double(b); }
        public static bool Op_eq(string b, Value a) { return a.Op_eq_str(b); }
        public static bool Op_eq(int b, Value a) { return a.Op_eq_double(b); }
        public static bool Op_eq(double b, Value a) { return a.Op_eq_double(b); }
        public static bool Op_eq(bool b, Value a) { return a.Op_eq_bool(b); }
        public static bool Op_eq(Value a, Value b) { return a.Op_eq_Value(b); }
        
        // NE
        public static bool Op_ne(double a, double b) { return Op_eq(a, b) == false; }
        /// <summary>
        /// Each inequality is the negation of the matching Op_eq, so it keeps that overload's
        /// conversion rules. With NaN, for example, Op_eq(double, double) is false, so Op_ne is
        /// true.
        /// </summary>
        public static bool Op_ne(double a, int b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(double a, bool b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(double a, string b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(string a, double b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(string a, int b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(string a, bool b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(string a, string b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(int a, double b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(int a, int b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(int a, bool b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(int a, string b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(bool a, double b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(bool a, int b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(bool a, bool b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(bool a, string b) { return Op_eq(a, b) == false; }


        /// <summary>
        /// The reversed-argument overloads swap the operands back to Op_eq(Value, x), which is
        /// valid because equality does not depend on operand order.
        /// </summary>
        public static bool Op_ne(Value a, string b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(Value a, bool b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(Value a, int b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(Value a, double b) { return Op_eq(a, b) == false; }
        public static bool Op_ne(string b, Value a) { return Op_eq(a, b) == false; }
        public static bool Op_ne(int b, Value a) { return Op_eq(a, b) == false; }
        public static bool Op_ne(double b, Value a) { return Op_eq(a, b) == false; }
        public static bool Op_ne(bool b, Value a) { return Op_eq(a, b) == false; }
        public static bool Op_ne(Value a, Value b) { return Op_eq(a, b) == false; }


        // GT
        public static bool Op_gt(double a, double b) { return a > b; }
		/// <summary>
		/// Ordering converts both sides to numbers: a bool is 1 or 0 and a string goes through
		/// StringToNumber. Unlike equality, this means Op_gt(2.0, true) compares 2 &gt; 1, and
		/// Op_gt("10", "9") compares 10 &gt; 9.
		/// </summary>
		public static bool Op_gt(double a, int b) { return a > b; }
		public static bool Op_gt(double a, bool b) { return a > (b ? 1 : 0); }
		public static bool Op_gt(double a, string b) { return a > ToNumber(b); }
		public static bool Op_gt(string a, double b) { return ToNumber(a) > b; }
		public static bool Op_gt(string a, int b) { return ToNumber(a) > b; }
		public static bool Op_gt(string a, bool b) { return ToNumber(a) > (b ? 1 : 0); }
		public static bool Op_gt(string a, string b) { return ToNumber(a) > ToNumber(b); }
		public static bool Op_gt(int a, double b) { return a > b; }
		public static bool Op_gt(int a, int b) { return a > b; }
		public static bool Op_gt(int a, bool b) { return a > (b ? 1 : 0); }
		public static bool Op_gt(int a, string b) { return a > ToNumber(b); }
		public static bool Op_gt(bool a, double b) { return (a ? 1 : 0) > b; }
		public static bool Op_gt(bool a, int b) { return (a ? 1 : 0) > b; }
		public static bool Op_gt(bool a, bool b) { return (a ? 1 : 0) > (b ? 1 : 0); }
		public static bool Op_gt(bool a, string b) { return (a ? 1 : 0) > ToNumber(b); }


		/// <summary>
		/// With the Value on the left, the Value's own comparison method decides. With the Value on
		/// the right, the code compares against its GetNumber result directly. A Value right
		/// operand of a Value is passed as its number.
		/// </summary>
		public static bool Op_gt(Value a, string b) { return a.Op_gt(b); }
		public static bool Op_gt(Value a, bool b) { return a.Op_gt(b); }
		public static bool Op_gt(Value a, int b) { return a.Op_gt((double)b); }
		public static bool Op_gt(Value a, double b) { return a.Op_gt(b); }
		public static bool Op_gt(string b, Value a) { return ToNumber(b) > a.GetNumber(); }
		public static bool Op_gt(int b, Value a) { return b > a.GetNumber(); }
		public static bool Op_gt(double b, Value a) { return b > a.GetNumber(); }
		public static bool Op_gt(bool b, Value a) { return ToNumber(b) > a.GetNumber(); }
		public static bool Op_gt(Value a, Value b) { return a.Op_gt(b.GetNumber()); }


        // LT
        public static bool Op_lt(double a, double b) { return a < b; }
        /// <summary>
        /// Same numeric conversions as the greater-than group, with the test reversed.
        /// </summary>
        public static bool Op_lt(double a, int b) { return a < b; }
        public static bool Op_lt(double a, bool b) { return a < (b ? 1 : 0); }
        public static bool Op_lt(double a, string b) { return a < ToNumber(b); }
        public static bool Op_lt(string a, double b) { return ToNumber(a) < b; }
        public static bool Op_lt(string a, int b) { return ToNumber(a) < b; }
        public static bool Op_lt(string a, bool b) { return ToNumber(a) < (b ? 1 : 0); }
        public static bool Op_lt(string a, string b) { return ToNumber(a) < ToNumber(b); }
        public static bool Op_lt(int a, double b) { return a < b; }
        public static bool Op_lt(int a, int b) { return a < b; }
        public static bool Op_lt(int a, bool b) { return a < (b ? 1 : 0); }
        public static bool Op_lt(int a, string b) { return a < ToNumber(b); }
        public static bool Op_lt(bool a, double b) { return (a ? 1 : 0) < b; }
        public static bool Op_lt(bool a, int b) { return (a ? 1 : 0) < b; }
        public static bool Op_lt(bool a, bool b) { return (a ? 1 : 0) < (b ? 1 : 0); }
        public static bool Op_lt(bool a, string b) { return (a ? 1 : 0) < ToNumber(b); }


        /// <summary>
        /// Same dispatch as the Value overloads of Op_gt: the Value's own method when it is on the
        /// left, its GetNumber result when it is on the right.
        /// </summary>
        public static bool Op_lt(Value a, string b) { return a.Op_lt(b); }
        public static bool Op_lt(Value a, bool b) { return a.Op_lt(b); }
        public static bool Op_lt(Value a, int b) { return a.Op_lt((double)b); }
        public static bool Op_lt(Value a, double b) { return a.Op_lt(b); }
        public static bool Op_lt(string b, Value a) { return ToNumber(b) < a.GetNumber(); }
        public static bool Op_lt(int b, Value a) { return b < a.GetNumber(); }
        public static bool Op_lt(double b, Value a) { return b < a.GetNumber(); }
        public static bool Op_lt(bool b, Value a) { return ToNumber(b) < a.GetNumber(); }
        public static bool Op_lt(Value a, Value b) { return a.Op_lt(b.GetNumber()); }


        // GE
        public static bool Op_ge(double a, double b) { return a >= b; }
		/// <summary>
		/// Same numeric conversions as Op_gt, with equality counted as a match. Op_ge("1.0", "1")
		/// therefore holds even though the two strings are not Op_eq.
		/// </summary>
		public static bool Op_ge(double a, int b) { return a >= b; }
		public static bool Op_ge(double a, bool b) { return a >= (b ? 1 : 0); }
		public static bool Op_ge(double a, string b) { return a >= ToNumber(b); }
		public static bool Op_ge(string a, double b) { return ToNumber(a) >= b; }
		public static bool Op_ge(string a, int b) { return ToNumber(a) >= b; }
		public static bool Op_ge(string a, bool b) { return ToNumber(a) >= (b ? 1 : 0); }
		public static bool Op_ge(string a, string b) { return ToNumber(a) >= ToNumber(b); }
		public static bool Op_ge(int a, double b) { return a >= b; }
		public static bool Op_ge(int a, int b) { return a >= b; }
		public static bool Op_ge(int a, bool b) { return a >= (b ? 1 : 0); }
		public static bool Op_ge(int a, string b) { return a >= ToNumber(b); }
		public static bool Op_ge(bool a, double b) { return (a ? 1 : 0) >= b; }
		public static bool Op_ge(bool a, int b) { return (a ? 1 : 0) >= b; }
		public static bool Op_ge(bool a, bool b) { return (a ? 1 : 0) >= (b ? 1 : 0); }
		public static bool Op_ge(bool a, string b) { return (a ? 1 : 0) >= ToNumber(b); }


		/// <summary>
		/// Same dispatch as the Value overloads of Op_gt, with the inclusive test.
		/// </summary>
		public static bool Op_ge(Value a, string b) { return a.Op_ge(b); }
		public static bool Op_ge(Value a, bool b) { return a.Op_ge(b); }
		public static bool Op_ge(Value a, int b) { return a.Op_ge((double)b); }
		public static bool Op_ge(Value a, double b) { return a.Op_ge(b); }
		public static bool Op_ge(string b, Value a) { return ToNumber(b) >= a.GetNumber(); }
		public static bool Op_ge(int b, Value a) { return b >= a.GetNumber(); }
		public static bool Op_ge(double b, Value a) { return b >= a.GetNumber(); }
		public static bool Op_ge(bool b, Value a) { return ToNumber(b) >= a.GetNumber(); }
		public static bool Op_ge(Value a, Value b) { return a.Op_ge(b.GetNumber()); }


		// LE
		public static bool Op_le(double a, double b) { return a <= b; }
		/// <summary>
		/// Mirror of Op_ge: numeric conversion of strings and booleans, with equality included.
		/// </summary>
		public static bool Op_le(double a, int b) { return a <= b; }
		public static bool Op_le(double a, bool b) { return a <= (b ? 1 : 0); }
		public static bool Op_le(double a, string b) { return a <= ToNumber(b); }
		public static bool Op_le(string a, double b) { return ToNumber(a) <= b; }
		public static bool Op_le(string a, int b) { return ToNumber(a) <= b; }
		public static bool Op_le(string a, bool b) { return ToNumber(a) <= (b ? 1 : 0); }
		public static bool Op_le(string a, string b) { return ToNumber(a) <= ToNumber(b); }
		public static bool Op_le(int a, double b) { return a <= b; }
		public static bool Op_le(int a, int b) { return a <= b; }
		public static bool Op_le(int a, bool b) { return a <= (b ? 1 : 0); }
		public static bool Op_le(int a, string b) { return a <= ToNumber(b); }
		public static bool Op_le(bool a, double b) { return (a ? 1 : 0) <= b; }
		public static bool Op_le(bool a, int b) { return (a ? 1 : 0) <= b; }
		public static bool Op_le(bool a, bool b) { return (a ? 1 : 0) <= (b ? 1 : 0); }
		public static bool Op_le(bool a, string b) { return (a ? 1 : 0) <= ToNumber(b); }


		/// <summary>
		/// Same dispatch as the Value overloads of Op_gt, with the inclusive less-than test.
		/// </summary>
		public static bool Op_le(Value a, string b) { return a.Op_le(b); }
		public static bool Op_le(Value a, bool b) { return a.Op_le(b); }
		public static bool Op_le(Value a, int b) { return a.Op_le((double)b); }
		public static bool Op_le(Value a, double b) { return a.Op_le(b); }
		public static bool Op_le(string b, Value a) { return ToNumber(b) <= a.GetNumber(); }
		public static bool Op_le(int b, Value a) { return b <= a.GetNumber(); }
		public static bool Op_le(double b, Value a) { return b <= a.GetNumber(); }
		public static bool Op_le(bool b, Value a) { return ToNumber(b) <= a.GetNumber(); }
		public static bool Op_le(Value a, Value b) { return a.Op_le(b.GetNumber()); }
        
        

        /// <summary>
        /// Only these twelve primitive types match, and bool and char are among them. Because of
        /// that, ThrowInvalidProperty and ThrowInvalidSubscript report a bool operand as "number".
        /// </summary>
        public static bool IsNumeric(Type type)
        {
            return 
                type == typeof(double) ||
                type == typeof(int) ||
                type == typeof(bool) ||
                type == typeof(long) ||
                type == typeof(float) ||
                type == typeof(ulong) ||
                type == typeof(short) ||
                type == typeof(byte) ||
                type == typeof(char) ||
                type == typeof(uint) ||
                type == typeof(sbyte) ||
                type == typeof(ushort);
        }
    }
}
