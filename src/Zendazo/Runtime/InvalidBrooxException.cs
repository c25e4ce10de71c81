/*
 * Raised when a broox image or the assemblies it references fail validation or resolution; the
 * second constructor keeps an inner cause.
 */
using System;

namespace Zendazo.Runtime
{
    public class InvalidBrooxException : Exception
    {
        public InvalidBrooxException(string s)
            : base(s)
        {
        }

        public InvalidBrooxException(string s, Exception inner)
            : base(s, inner)
        {
        }
    }
}
