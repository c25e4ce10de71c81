using System;
using System.IO;

namespace Base
{
    // Finds an external program: beside the exe, in its resources/ folder, then on the PATH.
    public class ToolInfo
    {
        public enum ExecutableType
        {
            Native,
        }

        public string Exe { get; private set; }

        public string Dir
        {
            get { return Exe == null ? null : Path.GetDirectoryName(Exe); }
        }

        public bool Found
        {
            get { return Exe != null; }
        }

        public ToolInfo(string name, ExecutableType type)
        {
            var file = Utils.IsWindows ? name + ".exe" : name;
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in Utils.ResourceSearchPaths)
            {
                if (_TryDir(dir, file))
                    return;
            }
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                if (dir.Length > 0 && _TryDir(dir, file))
                    return;
            }
        }

        private bool _TryDir(string dir, string file)
        {
            var p = Path.Combine(dir, file);
            if (!File.Exists(p))
                return false;
            Exe = Path.GetFullPath(p);
            return true;
        }
    }
}
