/*
 * Gives access to the raw object that sits behind a script-facing wrapper.
 */
namespace Zendazo.Runtime
{
    public interface IObjectWrapper
    {
        object WrappedObject { get; }
    }
}
