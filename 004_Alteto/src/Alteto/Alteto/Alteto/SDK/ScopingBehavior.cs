namespace Zendazo
{
    public enum ScopingBehavior
    {
        Default,
        Scoped,
        Unscoped,
        DefaultScoped,
        DefaultUnscoped,
    }
}
