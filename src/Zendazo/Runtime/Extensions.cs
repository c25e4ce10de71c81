/*
 * Reads a stream's full length into one array, looping because Read may return fewer bytes than
 * asked for. A return of zero before the array is full throws IOException.
 */
using System.IO;

namespace Zendazo.Runtime
{
    public static class Extensions
    {
        public static byte[] ReadToEnd(this Stream s)
        {
            var b = new byte[s.Length];
            var left = b.Length;
            while (left > 0)
            {
                var c = s.Read(b, b.Length - left, left);
                if (c <= 0)
                    throw new IOException("short read");
                left -= c;
            }
            return b;
        }
    }
}
