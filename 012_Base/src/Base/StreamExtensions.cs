using System;
using System.IO;

namespace Base
{
    public static class StreamExtensions
    {
        // All remaining bytes of a stream.
        public static byte[] ReadToEnd(this Stream s)
        {
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    public static class TextUtils
    {
        // Trims white space; null stays null.
        public static string TrimText(string s)
        {
            return s == null ? null : s.Trim();
        }
    }
}
