/*
 * Converts any boxed object to an int, double, bool or string by testing its exact runtime type
 * against a fixed list, and leaves the rules it shares with the rest of the runtime to Helpers.
 * Value instances are handled first. ToInteger and ToString look at the result of GetDynamicValue,
 * while ToNumber and ToBoolean call the Value's own GetNumber or GetBoolean. Strings are parsed
 * with Helpers.StringToNumber, and any other reference type counts as 1 or true. A value type
 * outside the list, such as decimal or an enum, ends in InvalidCastException.
 */
using System;
using System.Globalization;

namespace Zendazo.Runtime
{
	public static class Coerce
	{
		public static int ToInteger(object o)
		{
			if (o == null) return 0;

			// Unwrapping first sends a StringValue on to the string branch below, where it is
			// parsed. An UndefinedValue yields null and so gets the 0 at the next check.
			if (o is Value)
				o = ((Value)o).GetDynamicValue();

			if (o == null) return 0;

			var t = o.GetType();

			if (t == typeof(Value))
				return (int)((Value)o).GetNumber();

			if (t.IsValueType)
			{
				if (t == typeof(double)) 
					return Helpers.ToInteger((double)o);
				if (t == typeof(Boolean))
					return Helpers.ToInteger((Boolean)o);
				if (t == typeof(int))
					return (int)o;
				if (t == typeof(byte)) 
					return (byte)o;
				if (t == typeof(sbyte))
					return (sbyte)o;
				if (t == typeof(short))
					return (short)o;
				if (t == typeof(ushort))
					return (ushort)o;
				// In an unchecked context these narrowing casts keep only the low 32 bits, so uint
				// 4294967295 becomes -1.
				if (t == typeof(long)) 
					return (int)(long)o;
				if (t == typeof(ulong))
					return (int)(ulong)o;
				if (t == typeof(uint))
					return (int)(uint)o;
				if (t == typeof(char))
					return (char)o;
				if (t == typeof(Single))
					return (int)(Single)o;
			}
			else
			{
				// "3.7" parses to 3.7 and truncates to 3, and text that does not parse becomes 0.
				if (t == typeof(string)) return (int)Helpers.StringToNumber((string)o);
				if (t == null) return 0;
				// Any other object counts as 1, including a SelfObjectValue, whose dynamic value
				// is itself.
				return 1;
			}
			throw new InvalidCastException("I don't know how to coerce " + o.GetType().Name + " to int");
		}

		public static double ToNumber(object o)
		{

			// o must not be null, because GetType is called before any test.
			var t = o.GetType();
			if (o is Value)
				return ((Value) o).GetNumber();

			if (t.IsValueType)
			{
				if (t == typeof(double)) return (double) o;
				if (t == typeof(Boolean)) return Helpers.ToNumber((bool) o);
				if (t == typeof(int)) return (int) o;
				if (t == typeof(byte)) return (byte) o;
				if (t == typeof(sbyte)) return (sbyte) o;
				if (t == typeof(short)) return (short) o;
				if (t == typeof(ushort)) return (ushort) o;
				if (t == typeof(long)) return (long) o;
				// ulong converts to double, so values above 2^53 can round to the nearest
				// representable double.
				if (t == typeof(ulong)) return (ulong) o;
				if (t == typeof(uint)) return (uint) o;
				if (t == typeof(char)) return (char) o;
				if (t == typeof(Single)) return (Single) o;
			} 
			else
			{
				if (t == typeof (string)) return Helpers.StringToNumber((string)o);
				if (t == null) return 0.0;
				return 1.0;
			}
			throw new InvalidCastException("I don't know how to coerce " + o.GetType().Name + " to double");
		}

		public static bool ToBoolean(object o)
		{
			var t = o.GetType();
			if (o is Value)
				return ((Value) o).GetBoolean();

			if (t.IsValueType)
			{
				if (t == typeof (Boolean)) return (Boolean) o;
				if (t == typeof (double)) return Helpers.ToBoolean((double) o);
				if (t == typeof (int)) return (int) o != 0;
				if (t == typeof (byte)) return (byte) o != 0;
				if (t == typeof (sbyte)) return (sbyte) o != 0;
				if (t == typeof (short)) return (short) o != 0;
				if (t == typeof (ushort)) return (ushort) o != 0;
				if (t == typeof (long)) return (long) o != 0;
				if (t == typeof (ulong)) return (ulong) o != 0;
				if (t == typeof (uint)) return (uint) o != 0;
				if (t == typeof (char)) return (char) o != 0;
				if (t == typeof (Single)) return (Single) o != 0;
			} 
			else
			{
				// Truthiness goes through the numeric parse, so "abc" and "0.0" are false and "2"
				// is true.
				if (t == typeof (string)) return Helpers.StringToNumber((string)o) != 0;
				if (t == null) return false;
				return true;
			}
			throw new InvalidCastException("I don't know how to coerce " + o.GetType().Name + " to bool");
		}

		public static string ToString(object o)
		{
			var t = o.GetType();
			// Strings are returned as they are, before any other test.
			if (t == typeof(string)) return (string)o;
			if (o is Value)
			{
				// An undefined Value gives null here, whereas Helpers.ToString gives "undefined"
				// for a null argument.
				return ((Value)o).GetDynamicValue() == null ? null : ((Value)o).GetString();
			}

			if (t.IsValueType)
			{
				if (t == typeof(Boolean)) return Helpers.ToString((Boolean)o);
				if (t == typeof(double)) return Helpers.ToString((double)o);
				if (t == typeof(int)) return Helpers.ToString((int)o);
				if (t == typeof(byte)) return ((byte)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(sbyte)) return ((sbyte)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(short)) return ((short)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(ushort)) return ((ushort)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(long)) return ((long)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(ulong)) return ((ulong)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(uint)) return ((uint)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(char)) return ((char)o).ToString(CultureInfo.InvariantCulture);
				if (t == typeof(Single)) return ((Single)o).ToString(CultureInfo.InvariantCulture);
			}

			// Reference types, and value types not in the list, fall through to Helpers.ToString,
			// which calls an ordinary object's own ToString.
			return Helpers.ToString(o);
		}

	}
}
