using System;
using System.Linq;

namespace Base
{
    public static class CommandLine
    {
        // The program's arguments (without the program itself).
        public static string[] Args { get; set; } = Environment.GetCommandLineArgs().Skip(1).ToArray();
    }

    // Named options on the command line: "-name" or "/name" gives "", "-name=value" gives value, absent gives null.
    public static class EldelinCommandLine
    {
        public static string Get(string name)
        {
            foreach (var arg in CommandLine.Args)
            {
                if (arg.Length < 2 || (arg[0] != '-' && arg[0] != '/'))
                    continue;
                var a = arg.TrimStart('-', '/');
                var eq = a.IndexOf('=');
                var key = eq < 0 ? a : a.Substring(0, eq);
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                    return eq < 0 ? "" : a.Substring(eq + 1);
            }
            return null;
        }
    }

    public enum DeviceClass
    {
        Desktop,
        Computer = Desktop,
        Phone,
    }
}
