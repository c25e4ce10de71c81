/*
 * Treats two values as equal when they are the same reference, equal strings, or equal primitives;
 * any other distinct objects are unequal.
 */
using System;
using Zendazo.Runtime;

namespace QuameRio
{
    public static class ZendazoDataObject
    {
        public static bool ReferenceOrPrimitiveEquals(object a, object b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (a == null) return false;
            if (b == null) return false;

            if (a is string && b is string)
                return (string)a == (string)b;

            return (a.GetType().IsPrimitive && b.GetType().IsPrimitive && a.Equals(b));
        }
    }
}
