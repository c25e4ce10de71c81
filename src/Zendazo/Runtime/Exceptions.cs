/*
 * Exception types for script runtime failures. All but ZendazoScriptException derive from
 * ZendazoRuntimeException and build a fixed message from the failing type, member, value or index.
 * ZendazoScriptException instead wraps an error, keeps its inner message and appends the script
 * stack frames gathered in StackFrames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Zendazo.Runtime
{
    public class ZendazoRuntimeException : Exception
    {
        public ZendazoRuntimeException(string message)
            : base(message)
        {
        }
    }

    // Where a script error passed: one frame per Interpreter.Run it unwound, innermost first.
    public class ZendazoStackFrame
    {
        public string File;
        public int Line;
        public int CodePtr;
        public int Offset;
        public string Name;
        public Scope Scope;

        public override string ToString()
        {
            return string.Format("{0}:{1} in {2} [{3:x6}:{4:x4}]", File, Line, Name, CodePtr, Offset);
        }
    }

    public class ZendazoScriptException : Exception
    {
        /// <summary>
        /// Filled by callers after construction; it starts empty, so Message is just the inner
        /// message until frames are added.
        /// </summary>
        private readonly List<ZendazoStackFrame> _frames = new List<ZendazoStackFrame>();

        /// <summary>
        /// inner must not be null: its Message is read to form the base message.
        /// </summary>
        public ZendazoScriptException(Exception inner)
            : base(inner.Message, inner)
        {
        }

        public List<ZendazoStackFrame> StackFrames
        {
            get { return _frames; }
        }

        public override string Message
        {
            // Rebuilt on each read, so frames added later still show; each goes on its own line
            // after "\n  at ", in list order.
            get
            {
                var sb = new StringBuilder(base.Message);
                foreach (var f in _frames)
                    sb.Append("\n  at ").Append(f);
                return sb.ToString();
            }
        }
    }

    public class InvalidPropertyException : ZendazoRuntimeException
    {
        public InvalidPropertyException(string message) : base(message) { }
    }

    public class InvalidSubscriptException : ZendazoRuntimeException
    {
        public InvalidSubscriptException(string message) : base(message) { }
    }

    public class TupleIndexOutOfBoundsException : ZendazoRuntimeException
    {
        public TupleIndexOutOfBoundsException(int length, int index)
            : base(string.Format("tuple index {0} out of bounds (length {1})", index, length)) { }
    }

    public class InvalidTypeBindingException : ZendazoRuntimeException
    {
        public InvalidTypeBindingException(Type type, string message)
            : base(string.Format("invalid binding of {0}: {1}", type, message)) { }
    }

    public class MethodNotFoundException : ZendazoRuntimeException
    {
        public MethodNotFoundException(Type type, string name, bool isconst)
            : base(string.Format("{0}method '{1}' not found on {2} for these arguments", isconst ? "const " : "", name, type)) { }
    }

    public class PropertyGetterNotFoundException : ZendazoRuntimeException
    {
        public PropertyGetterNotFoundException(Type type, string name)
            : base(string.Format("no readable property '{0}' on {1}", name, type)) { }
    }

    public class PropertySetterNotFoundException : ZendazoRuntimeException
    {
        public PropertySetterNotFoundException(Type type, string name)
            : base(string.Format("no writable property '{0}' on {1}", name, type)) { }
    }

    public class SubscriptGetterNotFoundException : ZendazoRuntimeException
    {
        public SubscriptGetterNotFoundException(Type type)
            : base(string.Format("{0} can't be read by subscript", type)) { }
    }

    public class SubscriptSetterNotFoundException : ZendazoRuntimeException
    {
        public SubscriptSetterNotFoundException(Type type)
            : base(string.Format("{0} can't be assigned by subscript", type)) { }
    }

    public class NotCallableException : ZendazoRuntimeException
    {
        public NotCallableException() : base("value is not callable") { }
    }

    public class ConversionFailedException : ZendazoRuntimeException
    {
        public ConversionFailedException(Value value, Type type)
            : base(string.Format("can't convert {0} to {1}", value, type)) { }
    }

    public class MissingBindingException : ZendazoRuntimeException
    {
        public MissingBindingException() : base("the bindings assembly has no adapter for this delegate type") { }
    }

    public class InvalidEnumeratorException : ZendazoRuntimeException
    {
        public InvalidEnumeratorException(string value)
            : base(string.Format("'{0}' is not enumerable", value)) { }
    }

    public class ArgumentNotFoundException : ZendazoRuntimeException
    {
        public ArgumentNotFoundException(string function, string parameter)
            : base(string.Format("argument '{0}' missing in call to {1}", parameter, function)) { }

        public ArgumentNotFoundException(MethodInfo method, string parameter)
            : this(method.DeclaringType + "." + method.Name, parameter) { }
    }
}
