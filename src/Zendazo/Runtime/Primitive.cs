using System;

namespace Zendazo.Runtime
{
    // This is a hack in place until all the runtime code is compiled.
    // Many runtime methods expect Value inputs rather than objects, and a number of runtime methods for collections (if,while,etc)
    // don't want the subscript and property methods defined.
    // so the hack is that all the primitive classes take a Type as a parameter in the constructer.
    // so if you are calling a method on a Int, you can construct it as new Int(typeof(Int)) which
    // you can now treat as an Object, and the runtime system will throw errors when you try and use things like properties, subscripts, etc..
    public class Primitive : ScriptObject
    {
        /// <summary>
        /// Type named in the error raised by every property or subscript access.
        /// </summary>
        private Type _t;
        public Primitive(Type t)
        {
            _t = t;
        }

        public int property_count { get { return 0; } }

        public void subscript_set(object idx, object val)
        {
            Helpers.ThrowInvalidSubscript(_t);
        }

        public object subscript_get(object idx)
        {
            Helpers.ThrowInvalidSubscript(_t);
            // Reached only if ThrowInvalidSubscript returns.
            return null;
        }

        public void property_set(string name, object val)
        {
            Helpers.ThrowInvalidProperty(_t);
        }

        public object property_get(String name)
        {
            // Logs the property name and type before the error is raised.
            Console.WriteLine("ERROR tried access property named {0} on primitive type {1}/>>>{2}<<<", name, _t, ToString());
            Helpers.ThrowInvalidProperty(_t);
            return null;
        }

        /// <summary>
        /// Every Primitive prints as an empty string and hashes to 0. Equals is not overridden, so
        /// equality stays by reference.
        /// </summary>
        public override string ToString()
        {
            return "";
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }
}
