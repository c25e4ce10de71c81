/*
 * A scope that can also be executed through Run.
 */
namespace Zendazo
{
    public interface IRunnableScope : IScope
    {
        void Run();
    }
}
