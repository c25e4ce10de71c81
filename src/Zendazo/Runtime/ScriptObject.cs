namespace Zendazo.Runtime
{
    // Base of objects scripts see; equations subscribe to a mutable one through _container (NotificationDispatcher).
    public abstract class ScriptObject
    {
        internal NotificationContainer _container;

        /// <summary>
        /// True unless overridden; ImmutableScriptObject returns false.
        /// </summary>
        public virtual bool IsMutable
        {
            get { return true; }
        }
    }

    public abstract class ImmutableScriptObject : ScriptObject
    {
        public override bool IsMutable
        {
            get { return false; }
        }
    }

    public abstract class ITuple
    {
        protected abstract object[] InternalValues { get; }
    }

    // Stands for the type of a null value (Helpers.GetSystemType).
    public sealed class NullPlaceHolder
    {
    }
}
