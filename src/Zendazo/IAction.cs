/*
 * Creates a new runnable scope each time CreateScope is called.
 */
namespace Zendazo
{
    public interface IAction
    {
        IRunnableScope CreateScope();
    }
}
