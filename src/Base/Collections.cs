using System;
using System.Collections.Generic;

namespace Base
{
    public static class EmptyArray<T>
    {
        public static readonly T[] Instance = new T[0];
    }

    public static class DictionaryExtensions
    {
        public static bool TryGetValueIgnoringCase<TValue>(this IDictionary<string, TValue> d, string key, out TValue value)
        {
            if (d.TryGetValue(key, out value))
                return true;
            foreach (var kv in d)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = kv.Value;
                    return true;
                }
            }
            value = default(TValue);
            return false;
        }
    }
}
