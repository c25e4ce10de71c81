using System;
using System.Globalization;
using System.IO;

namespace Base
{
    // A named value kept in a file under the local application data directory:
    // EldelinRegistry.Get(ns, key) under Database/Registry, EldelinSettings(name) under Settings.
    public class EldelinRegistry
    {
        private readonly string _path;

        protected EldelinRegistry(string path)
        {
            _path = path;
        }

        public static EldelinRegistry Get(string ns, string key)
        {
            var dir = Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Database", "Registry");
            if (!string.IsNullOrEmpty(ns))
                dir = Path.Combine(dir, Uri.EscapeDataString(ns));
            return new EldelinRegistry(Path.Combine(dir, Uri.EscapeDataString(key)));
        }

        public bool Exists
        {
            get { return File.Exists(_path); }
        }

        // null when not set
        public string String
        {
            get { return Exists ? File.ReadAllText(_path) : null; }
            set
            {
                if (value == null)
                {
                    File.Delete(_path);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, value);
                if (File.Exists(_path))
                    File.Delete(_path);
                File.Move(tmp, _path);
            }
        }

        // 0 when not set
        public int Int
        {
            get
            {
                int v;
                return int.TryParse(String, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
            }
            set { String = value.ToString(CultureInfo.InvariantCulture); }
        }
    }

    public class EldelinSettings : EldelinRegistry
    {
        public EldelinSettings(string name)
            : base(Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Settings", Uri.EscapeDataString(name)))
        {
        }
    }
}
