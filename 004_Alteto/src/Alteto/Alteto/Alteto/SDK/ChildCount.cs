namespace Zendazo
{
    public enum ChildCount
    {
        ZeroOrMore,
        ZeroOrOne,
        One,
        OneOrMore,
    }
}
