using System;
using System.IO;

namespace Base
{
    // Program log: every line goes to <local app data>/Logs/<app>_log.txt and to stderr.
    public static class Log
    {
        public enum Level { Trace, Debug, Info, Warning, Error }

        private static readonly object _lock = new object();
        private static StreamWriter _file;
        private static bool _fileopenfailed;

        public static void WriteTrace(string fmt, params object[] args) { Write(Level.Trace, fmt, args); }
        public static void WriteDebug(string fmt, params object[] args) { Write(Level.Debug, fmt, args); }
        public static void WriteInfo(string fmt, params object[] args) { Write(Level.Info, fmt, args); }
        public static void WriteWarning(string fmt, params object[] args) { Write(Level.Warning, fmt, args); }
        public static void WriteError(string fmt, params object[] args) { Write(Level.Error, fmt, args); }

        public static void WriteException(string msg, Exception e)
        {
            Write(Level.Error, "{0} {1}", msg, e);
        }

        public static string LogFilePath
        {
            get { return Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Logs", Utils.AppNameWithModifier + "_log.txt"); }
        }

        public static void Write(Level level, string fmt, params object[] args)
        {
            string msg = (args == null || args.Length == 0) ? fmt : string.Format(fmt, args);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level.ToString().ToLowerInvariant(), msg);
            lock (_lock)
            {
                Console.Error.WriteLine(line);
                if (_file == null && !_fileopenfailed)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                        _file = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
                        _file.AutoFlush = true;
                    }
                    catch (Exception)
                    {
                        _fileopenfailed = true;
                    }
                }
                if (_file != null)
                    _file.WriteLine(line);
            }
        }
    }
}
