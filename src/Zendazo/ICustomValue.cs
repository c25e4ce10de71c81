/*
 * Parses text into bytes and rebuilds an object or display text from a byte range.
 */
namespace Zendazo
{
    public interface ICustomValue
    {
        bool TryParse(string text, out byte[] bs);
        object Instantiate(byte[] bs, int off, int count);
        string PrettyPrint(byte[] bs, int off, int count);
    }
}
