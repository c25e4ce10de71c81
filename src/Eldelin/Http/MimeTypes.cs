/*
 * Maps a file path's extension to a Content-Type string through one static lookup table. Any
 * extension the table lacks gets a generic binary type.
 */
using System;
using System.Collections.Generic;

namespace Eldelin.Http
{
    // Content-Type by file extension
    public static class MimeTypes
    {
        /// <summary>
        /// The comparer ignores case, so ".PNG" and ".Png" both find "image/png".
        /// </summary>
        private static readonly Dictionary<string, string> _types =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".html", "text/html" },
                { ".htm", "text/html" },
                { ".css", "text/css" },
                { ".js", "application/javascript" },
                { ".json", "application/json" },
                { ".txt", "text/plain" },
                { ".xml", "text/xml" },
                { ".png", "image/png" },
                { ".jpg", "image/jpeg" },
                { ".jpeg", "image/jpeg" },
                { ".gif", "image/gif" },
                { ".svg", "image/svg+xml" },
                { ".ico", "image/x-icon" },
                { ".woff", "font/woff" },
                { ".ttf", "font/ttf" },
                { ".mp3", "audio/mpeg" },
                { ".flac", "audio/flac" },
                { ".m4a", "audio/mp4" },
                { ".zip", "application/zip" },
            };

        public static string GetMimeType(string path)
        {
            string type;
            // GetExtension keeps the leading dot and returns only the last extension, so
            // "a.tar.gz" looks up ".gz". A path with no extension gives an empty string, which is
            // never a key.
            if (path != null &&
                _types.TryGetValue(System.IO.Path.GetExtension(path), out type))
                return type;
            // Returned for a null path, a missing extension or an extension not in the table.
            return "application/octet-stream";
        }
    }
}
