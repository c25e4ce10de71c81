/*
 * Holds one loaded program and the services around it: the loader over the byte image, member
 * binding, change notification and a global scope. Named directory objects are created on first
 * request and cached by namespace and key, custom value parsers are found by an attribute scan and
 * cached by type, and host code supplies dependencies by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zendazo.Runtime
{
    // One loaded .broox program: its image, global scope, member binding, change notification and injected dependencies.
    public class ZendazoContext
    {
        private readonly Dictionary<string, object> _dependencies = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        private readonly Dictionary<Type, ICustomValue> _customvalues = new Dictionary<Type, ICustomValue>();

        public ZendazoContext(byte[] broox, IEnumerable<string> asmsearchpaths, Assembly bindings)
        {
            // The loader is built first because the global-scope lookup below reads its Directory.
            Loader = new BrooxLoader(broox, asmsearchpaths);
            Binding = new Binding(this, bindings);
            NotificationDispatcher = new NotificationDispatcher(this);
            // The program's globals: the directory's ("", "global") scope, if it has one.
            BrooxScope globals;
            Loader.Directory.TryGetScope("", "global", out globals);
            GlobalScope = new Scope(this, null, globals, true);
        }

        public BrooxLoader Loader { get; private set; }

        public Binding Binding { get; private set; }

        internal NotificationDispatcher NotificationDispatcher { get; private set; }

        public Scope GlobalScope { get; private set; }

        // Values a [ZendazoConstructor] receives by parameter name (NEWOBJ_STATIC).
        public void InjectDependency(string name, object value)
        {
            // Setting a name again replaces the earlier value.
            _dependencies[name] = value;
        }

        public object GetDependency(string name)
        {
            object value;
            // An unknown name gives null rather than throwing.
            _dependencies.TryGetValue(name, out value);
            return value;
        }

        public void NotifyChanged(object o)
        {
            NotificationDispatcher.NotifyChanged(o);
        }

        // The ICustomValue class marked [ZendazoCustomValue(typeof(t))], looked for in the runtime's assembly, the bindings' and t's own.
        public ICustomValue GetICustomValue(Type t)
        {
            ICustomValue cv;
            // Only hits are cached; a type with no parser is scanned again, and throws again, on
            // each call.
            if (_customvalues.TryGetValue(t, out cv))
                return cv;
            // Assemblies are searched in this order and the first match wins; if t is defined in
            // one of the first two, that assembly is scanned twice.
            foreach (var asm in new[] { typeof(ZendazoContext).Assembly, Binding._bindingassembly, t.Assembly })
            {
                foreach (var c in asm.GetTypes())
                {
                    var attr = (ZendazoCustomValueAttribute)Attribute.GetCustomAttribute(c, typeof(ZendazoCustomValueAttribute));
                    if (attr != null && attr.Type == t)
                        return _customvalues[t] = (ICustomValue)Activator.CreateInstance(c);
                }
            }
            throw new ZendazoRuntimeException("no [ZendazoCustomValue] class for " + t);
        }

        // A named object of the program's directory; code entries run once (in the global scope) and their result is kept.
        public bool TryGetObject(string ns, string key, out object o)
        {
            // The newline separator keeps pairs apart, e.g. ("a b", "c") and ("a", "b c") give
            // different ids.
            var id = ns + "\n" + key;
            if (_objects.TryGetValue(id, out o))
                return true;
            BrooxObjectType type;
            int ptr;
            // Keys absent from the directory give false and are not cached.
            if (!Loader.Directory.TryGetPtr(ns, key, out type, out ptr))
                return false;
            switch (type)
            {
                case BrooxObjectType.Code:
                    // Runs in the global scope with no arguments, labelled ns, a space and key; if
                    // it throws, nothing is cached and the next call runs it again.
                    o = new Interpreter(this).Run(GlobalScope, Loader.GetCode(ptr), ArgList.Empty, ns + " " + key).GetDynamicValue();
                    break;
                case BrooxObjectType.Function:
                    o = new Function(this, GlobalScope, Loader.GetFunction(ptr));
                    break;
                case BrooxObjectType.String:
                    o = Loader.GetString(ptr);
                    break;
                default:
                    throw new InvalidBrooxException(string.Format("directory entry {0} {1} is a {2}, not an object", ns, key, type));
            }
            _objects[id] = o;
            return true;
        }
    }
}
