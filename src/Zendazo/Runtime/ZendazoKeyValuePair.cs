/*
 * A two-slot tuple with the key at index 0 and the value at index 1, read through property_key and
 * property_val.
 */
using Zendazo;

namespace Zendazo.Runtime
{
    public class ZendazoKeyValuePair : ZendazoTuple
    {
        public ZendazoKeyValuePair(Value key, Value val)
            : base(new [] { key, val })
        {
        }

        public Value property_key { get { return subscript_get(0); } }
        public Value property_val { get { return subscript_get(1); } }
    }
}
