using System;
using Base;

namespace Eldelin
{
    // Logging for the Eldelin parts (forwards to Base.Log) and who/what is running: user, serial, version.
    public static class Debug
    {
        public static string UserId { get; set; }
        public static string SerialNumber { get; set; }

        // Machine version from the assembly version (major*1000000 + minor*1000 + build); 0 for an unstamped build.
        public static Base.Version Version { get; set; } = _AssemblyVersion();

        public static bool IsDevEnvironmentOrBranch
        {
            // Also true for an unstamped assembly, whose branch is "dev".
            get { return Utils.IsDevEnvironment || Version.Branch == "dev"; }
        }

        public static void WriteTrace(string fmt, params object[] args) { Log.WriteTrace(fmt, args); }
        public static void WriteDebug(string fmt, params object[] args) { Log.WriteDebug(fmt, args); }
        public static void WriteInfo(string fmt, params object[] args) { Log.WriteInfo(fmt, args); }
        public static void WriteWarning(string fmt, params object[] args) { Log.WriteWarning(fmt, args); }
        public static void WriteError(string fmt, params object[] args) { Log.WriteError(fmt, args); }

        private static Base.Version _AssemblyVersion()
        {
            var v = typeof(Debug).Assembly.GetName().Version;
            var machine = v.Major * 1000000 + v.Minor * 1000 + v.Build;
            // Only an all-zero major, minor and build give 0, which makes the branch "dev".
            return new Base.Version(machine, v.ToString(), machine > 0 ? "release" : "dev");
        }
    }
}
