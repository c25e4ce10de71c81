using System;

namespace Zendazo
{
    // Typed template handed to widgets (LIT_TEMPLATE wraps Zendazo.Runtime.Template.Instantiate).
    public class Template<T>
    {
        private readonly Func<object> _instantiate;

        public Template(Func<object> instantiate)
        {
            _instantiate = instantiate;
        }

        /// <summary>
        /// Throws InvalidCastException if the factory returns another type. Null passes when T is a
        /// reference type.
        /// </summary>
        public T Instantiate()
        {
            return (T)_instantiate();
        }
    }
}
