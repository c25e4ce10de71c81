using System;
using System.Collections.Generic;
using System.IO;

using Base;

namespace Eldelin
{
    // Numbered program states (e.g. 196: the UI language picked), logged as they change.
    public static class Kart
    {
        // flag: its meaning is unknown (the only caller passes false)
        public static void LogState(int state, string value, bool flag)
        {
            // The flag is not used; only the state and value are logged.
            Log.WriteInfo("[kart] state {0}: {1}", state, value);
        }
    }

    // The Broker's message types are registered by the Broker itself; the program has none of its own to add.
    public static class BrokerMessagesCore
    {
        public static void Init()
        {
        }
    }
}

namespace Eldelin.WinUtils
{
    public static class WindowHelper
    {
        // Set before the program makes its first window.
        public static bool ApplicationWillCreateWindow { get; set; }
    }
}

namespace Eldelin.Storage
{
    public static class StorageUtils
    {
        static readonly HashSet<string> _audioextensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".mp3", ".flac", ".wav", ".wave", ".aif", ".aiff", ".aifc", ".m4a", ".m4b", ".mp4", ".aac", ".alac",
            ".ogg", ".oga", ".opus", ".wma", ".ape", ".wv", ".mpc", ".dsf", ".dff", ".mka",
        };

        // By the file name's extension.
        public static bool IsAudioFile(string path)
        {
            // GetExtension keeps the dot and the set ignores case, so "Song.MP3" matches; a path
            // without an extension never matches.
            return _audioextensions.Contains(Path.GetExtension(path));
        }
    }
}
