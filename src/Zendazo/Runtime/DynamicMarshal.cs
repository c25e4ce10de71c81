/*
 * Converts values between plain CLR types and the script's dynamic form. ValueToObject boxes each
 * integer, char and float overload as a double, passes booleans, strings and other objects through
 * unchanged, and rejects a Value argument outright. ObjectToValue<V> first unwraps a Value to its
 * dynamic payload and then tries an exact or assignable type match. Failing that, it coerces to
 * string, Boolean, Double or Value through Helpers, sends the other integral targets through the
 * Double conversion, and wraps a ZendazoMap or ZendazoList in a read-only generic adapter. Any
 * other pairing raises DynamicMarshalException naming both types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Zendazo;

namespace Zendazo.Runtime
{
    /// <summary>
    /// Raised by ObjectToValue when no conversion path exists from the runtime source type to the
    /// requested target type.
    /// </summary>
    public class DynamicMarshalException : Exception
    {
        public DynamicMarshalException(Type from, Type to)
            : base(string.Format("Cannot marshal from {0} to {1}", from, to))
        {
        }
    }

    public static class DynamicMarshal
    {
        #region ValueToObject
        /// <summary>
        /// Each numeric overload returns a boxed double, so script code sees a single number type;
        /// long and ulong values above 2^53 round to the nearest representable double in the cast.
        /// </summary>
        public static object ValueToObject(short key)
        {
            return (double)key;
        }
        public static object ValueToObject(sbyte key)
        {
            return (double)key;
        }
        public static object ValueToObject(char key)
        {
            return (double)key;
        }
        public static object ValueToObject(byte key)
        {
            return (double)key;
        }
        public static object ValueToObject(ushort key)
        {
            return (double)key;
        }
        public static object ValueToObject(long key)
        {
            return (double)key;
        }
        public static object ValueToObject(uint key)
        {
            return (double)key;
        }
        public static object ValueToObject(ulong key)
        {
            return (double)key;
        }
        public static object ValueToObject(float key)
        {
            return (double)key;
        }
        public static object ValueToObject(int key)
        {
            return (double)key;
        }
        /// <summary>
        /// Booleans stay booleans and are not turned into 0 or 1.
        /// </summary>
        public static object ValueToObject(bool key)
        {
            return key;
        }
        public static object ValueToObject(string key)
        {
            return key;
        }
        /// <summary>
        /// A Value is already in dynamic form, so this throws InvalidOperationException; overload
        /// resolution picks it over the object overload whenever the argument's static type is
        /// Value.
        /// </summary>
        public static object ValueToObject(Value key)
        {
            throw new InvalidOperationException();
        }
        /// <summary>
        /// Fallback for any other static type: the object comes back unchanged and is not
        /// unwrapped.
        /// </summary>
        public static object ValueToObject(object key)
        {
            return key;
        }
        #endregion

        #region ObjectToValue

        /// <summary>
        /// Because the Value check runs first, the branches below work on the unwrapped payload,
        /// and a null input or null payload yields default(V), e.g. 0 for int and null for string.
        /// </summary>
        public static V ObjectToValue<V>(object o)
        {
            if (o is Value)
            {
                o = ((Value)o).GetDynamicValue();
            }
            if (o == null)
            {
                return default(V);
            }
            // t is the runtime type of the unwrapped value, and every branch below tests it.
            var t = o.GetType();
            if (typeof(V) == t)
            {
                return (V)o;
            }
            else if (typeof(V).IsAssignableFrom(t))
            {
                // Covers base classes and interfaces: for V = object, for example, any instance is
                // returned without conversion.
                return (V)o;
            }
            else if (typeof(V) == typeof(string))
            {
                // String target: Boolean, Int32, Double and Value go through Helpers.ToString,
                // other numeric types are widened to double so they format as numbers, and
                // anything else uses its own ToString.
                if (t == typeof(Boolean))
                {
                    return (V)(object)Helpers.ToString((Boolean)o);
                }
                else if (t == typeof(Int32))
                {
                    return (V)(object)Helpers.ToString((Int32)o);
                }
                else if (t == typeof(Double))
                {
                    return (V)(object)Helpers.ToString((Double)o);
                }
                else if (t == typeof(Value))
                {
                    return (V)(object)Helpers.ToString((Value)o);
                }
                else if (Helpers.IsNumeric(t))
                {
                    return (V)(object)Helpers.ToString(Convert.ToDouble(o));
                }
                return (V)(object)o.ToString();
            }
            else if (typeof(V) == typeof(Boolean))
            {
                // Boolean target mirrors the string case and applies Helpers' truth rules to
                // numbers, strings and Values.
                if (t == typeof(Int32))
                {
                    return (V)(object)Helpers.ToBoolean((Int32)o);
                }
                else if (t == typeof(Double))
                {
                    return (V)(object)Helpers.ToBoolean((Double)o);
                }
                else if (t == typeof(String))
                {
                    return (V)(object)Helpers.ToBoolean((String)o);
                }
                else if (t == typeof(Value))
                {
                    return (V)(object)Helpers.ToBoolean((Value)o);
                }
                else if (Helpers.IsNumeric(t))
                {
                    return (V)(object)Helpers.ToBoolean(Convert.ToDouble(o));
                }
                // Any other non-null object is true unless it is Undefined, so an empty
                // ZendazoList converts to true.
                return (V)(object)!((o) is Undefined);
            }
            else if (typeof(V) == typeof(Double))
            {
                if (t == typeof(Int32))
                {
                    return (V)(object)Helpers.ToNumber((Int32)o);
                }
                else if (t == typeof(Boolean))
                {
                    return (V)(object)Helpers.ToNumber((Boolean)o);
                }
                else if (t == typeof(String))
                {
                    return (V)(object)Helpers.ToNumber((String)o);
                }
                else if (t == typeof(Value))
                {
                    return (V)(object)Helpers.ToNumber((Value)o);
                }
                else if (Helpers.IsNumeric(t))
                {
                    return (V)(object)Convert.ToDouble(o);
                }
                // Any remaining object counts as 1.0, or as 0.0 when it is Undefined.
                return (V)(object)((o) is Undefined ? 0.0 : 1.0);
            }
            else if (typeof(V) == typeof(Value))
            {
                // Value target: primitives are wrapped by the matching Value.Make overload, other
                // numerics are widened to double first, and any other object goes to the object
                // overload.
                if (o is Value)
                {
                    return (V)o;
                }
                else if (t == typeof(Boolean))
                {
                    return (V)(object)Value.Make((Boolean)o);
                }
                else if (t == typeof(Int32))
                {
                    return (V)(object)Value.Make((Int32)o);
                }
                else if (t == typeof(Double))
                {
                    return (V)(object)Value.Make((Double)o);
                }
                else if (t == typeof(Value))
                {
                    return (V)(object)Value.Make((Value)o);
                }
                else if (Helpers.IsNumeric(t))
                {
                    return (V)(object)Value.Make(Convert.ToDouble(o));
                }
                return (V)(object)Value.Make(o);
            }
            else if (typeof(V) == typeof(Int32))
            {
                // Narrower integer targets reuse the Double conversion and then cast, so fractions
                // truncate toward zero: 3.7 becomes 3 and -3.7 becomes -3.
                return (V)(object)(Int32)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(UInt32))
            {
                return (V)(object)(UInt32)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(Int16))
            {
                return (V)(object)(Int16)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(UInt16))
            {
                return (V)(object)(UInt16)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(Byte))
            {
                return (V)(object)(Byte)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(SByte))
            {
                return (V)(object)(SByte)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(Char))
            {
                // Char goes through UInt16, so the number becomes a UTF-16 code unit; 65.0, for
                // example, yields 'A'.
                return (V)(object)(Char)(UInt16)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(Int64))
            {
                return (V)(object)(Int64)ObjectToValue<Double>(o);
            }
            else if (typeof(V) == typeof(UInt64))
            {
                return (V)(object)(UInt64)ObjectToValue<Double>(o);
            }
            else if (o is ZendazoMap && typeof(V).IsGenericType && typeof(V).GetGenericTypeDefinition() == typeof(IDictionary<,>))
            {
                // A ZendazoMap requested as IDictionary<K,V> is wrapped rather than copied: an
                // IDictionary_Adapter is built by reflection from V's generic arguments.
                Type[] ts = typeof(V).GetGenericArguments();
                return (V)typeof(IDictionary_Adapter<,>).MakeGenericType(ts).GetConstructor(new[] { typeof(Binding), typeof(ZendazoMap) }).Invoke(new[] { null, o });
            }
            else if (o is ZendazoList && typeof(V).IsGenericType && typeof(V).GetGenericTypeDefinition() == typeof(IList<>))
            {
                // In the same way, a ZendazoList requested as IList<T> becomes an IList_Adapter<T>
                // view over that list.
                Type[] ts = typeof(V).GetGenericArguments();
                return (V)typeof(IList_Adapter<>).MakeGenericType(ts).GetConstructor(new[] { typeof(Binding), typeof(ZendazoList) }).Invoke(new[] { null, o });
            }
            else
            {
                // No path matched, e.g. a string requested as DateTime.
                throw new DynamicMarshalException(t, typeof(V));
            }
        }
        #endregion

    }
}
