using System;
using System.IO;
using System.Text;

namespace Base
{
    // The clock the program reports times by.
    public static class RealTime
    {
        public static void Initialize()
        {
            Log.WriteDebug("[realtime] clock at {0:o}", UtcNow);
        }

        public static DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }

    public enum NetworkReachability
    {
        NotReachable,
        Reachable,
    }

    public class InvalidVersionException : Exception
    {
        public InvalidVersionException(string message) : base(message) { }
    }

    public static class ExceptionUtils
    {
        // The system facts a support report starts with.
        public static string SysInfoToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("App: " + Utils.AppNameWithModifier + " " + Eldelin.Debug.Version);
            sb.AppendLine("OS: " + Utils.OSVersion + " (" + Utils.Platform + (Environment.Is64BitOperatingSystem ? ", 64-bit" : "") + ")");
            sb.AppendLine("Runtime: " + (Type.GetType("Mono.Runtime") != null ? "Mono " : ".NET ") + Environment.Version);
            sb.AppendLine("Processors: " + Environment.ProcessorCount);
            sb.AppendLine("Machine: " + Environment.MachineName);
            sb.AppendLine("Time: " + DateTime.Now.ToString("o"));
            return sb.ToString();
        }
    }
}

namespace Base.IO
{
    public static class LongPathDirectory
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
