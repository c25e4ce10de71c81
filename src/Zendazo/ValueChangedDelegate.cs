/*
 * Handler for IEquation change notifications, which receives the changed equation.
 */
namespace Zendazo
{
    public delegate void ValueChangedDelegate(IEquation eq);
}
