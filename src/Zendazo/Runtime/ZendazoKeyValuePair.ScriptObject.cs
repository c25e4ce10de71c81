/*
 * Read-only key/value pair for script code, exposing exactly two properties, "key" and "value",
 * which is why property_count is 2. Both properties are fixed at construction. Assigning either
 * one throws ZendazoRuntimeException, and any other property name goes to the invalid-property
 * helper. Subscript reads and writes are always rejected.
 */
namespace Zendazo.Runtime
{
    public class ZendazoKeyValuePair : ScriptObject
    {
        public int property_count { get { return 2; } }

        private readonly Value _key;
        private readonly Value _value;

        public ZendazoKeyValuePair(Value key, Value value)
        {
            _key = key;
            _value = value;
        }

        public Value property_get(string name)
        {
            switch (name)
            {
                case "key": return _key;
                case "value": return _value;
                default:
                    Helpers.ThrowInvalidProperty(this.GetType(), name);
                    return null;
            }
        }

        /// <summary>
        /// Known names are rejected as immutable; unknown names get the same invalid-property error
        /// as reads.
        /// </summary>
        public void property_set(string name, Value value)
        {
            switch (name)
            {
                case "key":
                case "value":
                    throw new ZendazoRuntimeException(string.Format("Properties of {0} are immutable", this.GetType().FullName));
                default:
                    Helpers.ThrowInvalidProperty(this.GetType(), name);
                    break;
            }
        }

        /// <summary>
        /// Pairs cannot be indexed; the return after the throw helper only satisfies the compiler's
        /// return rule.
        /// </summary>
        public Value subscript_get(Value val)
        {
            Helpers.ThrowInvalidSubscript(this.GetType());
            return null;
        }

        public void subscript_set(Value idx, Value val)
        {
            Helpers.ThrowInvalidSubscript(this.GetType());
        }
    }
}
