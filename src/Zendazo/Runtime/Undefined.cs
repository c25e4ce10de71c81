/*
 * Singleton script value that absorbs every operation. Property and subscript writes are ignored,
 * and reads return the same instance, so chained access on it stays Undefined. It prints as an
 * empty string, hashes to 0 and enumerates as empty.
 */
using System;

namespace Zendazo.Runtime
{
    public class Undefined : ScriptObject, System.Collections.IEnumerable
    {
        static public Undefined Instance = new Undefined();

        /// <summary>
        /// The private constructor keeps Instance as the only object, so a reference comparison
        /// identifies it.
        /// </summary>
        private Undefined() { }

        public int property_count { get { return 0; } }

        public void subscript_set(object idx, object val)
        {
        }

        public object subscript_get(object idx)
        {
            return this;
        }

        public void property_set(string name, object val)
        {
        }

        public object property_get(String name)
        {
            return this;
        }

        public override string ToString()
        {
            return "";
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            // yield break makes foreach over this value run zero iterations instead of failing.
            yield break;
        }
    }
}
