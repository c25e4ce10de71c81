namespace Zendazo
{
    /// <summary>
    /// Members take their numeric values from their order, so inserting one shifts every member
    /// after it.
    /// </summary>
    public enum ScopingBehavior
    {
        Default,
        Scoped,
        Unscoped,
        DefaultScoped,
        DefaultUnscoped,
        // members 001 declares its widgets with (compiler metadata, not read at run time)
        WithParent,
        Global,
        Inherit,
        LocalScopeOnly,
        NewScope,
        Explicit,
    }
}
