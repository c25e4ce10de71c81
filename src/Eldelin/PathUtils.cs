/*
 * Folds path segments left to right through Path.Combine. An empty array throws, and a rooted
 * segment discards the segments before it.
 */
using System.IO;
using System.Security.Cryptography;

namespace Eldelin
{
    public class PathUtils
    {
        public static string Combine(params string[] parts)
        {
            var ret = parts[0];

            for (int i = 1; i < parts.Length; i++)
                ret = Path.Combine(ret, parts[i]);

            return ret;
        }
    }
}
