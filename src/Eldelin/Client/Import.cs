using System;
using System.IO;
using System.Linq;

using Zendazo.Runtime;

namespace Eldelin.Client
{
    // The script global `import`: brings music into the library (the Broker): a folder, or the track files of
    // this user's iTunes library.
    public class Import : ScriptObject
    {
        public Import(RootDesktop root)
        {
        }

        public bool property_itunes_installed
        {
            get { return ITunes.IsITunesInstalled(); }
        }

        // The iTunes library XML found for this user, or null.
        public string property_itunes_xml
        {
            get { return ITunes.GetITunesXmlPath(); }
        }

        public void method_add_folder(string path)
        {
            // A relative path is resolved against the current directory before it reaches the
            // library.
            Eldelin.Broker.Modules.Core.Api.AddFolder(Path.GetFullPath(path));
        }

        // Gives how many track files it handed to the library.
        public int method_import_itunes()
        {
            var xml = ITunes.GetITunesXmlPath();
            if (xml == null) {
                return 0;
            }
            // The paths are taken into an array so they are enumerated once and the count returned
            // is exactly what was imported.
            var files = ITunes.GetPathsFromITunesXml(xml).ToArray();
            Eldelin.Broker.Modules.Core.Api.Import(files);
            return files.Length;
        }
    }
}
