/*
 * Counted, indexed object list whose Changed event hands subscribers the source.
 */
namespace System
{
    public delegate void DataSourceChangedDelegate(IDataSource ds);

    public interface IDataSource
    {
        int Count { get; }
        object this[int i] { get; }
        event DataSourceChangedDelegate Changed;
    }
}
