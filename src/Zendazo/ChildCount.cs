namespace Zendazo
{
    /// <summary>
    /// The type of ZendazoChildObjectAttribute.Count.
    /// </summary>
    public enum ChildCount
    {
        ZeroOrMore,
        ZeroOrOne,
        One,
        OneOrMore,
        // members QuameRio declares its widgets with (compiler metadata, not read at run time)
        Required,
        Exactly1,
        _1,
        Two,
        Zero,
    }
}
