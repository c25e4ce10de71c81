using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

using Base;

namespace Eldelin.Client
{
    // The start steps every client program shares (Application.Main calls them in order).
    public static class ApplicationCommon
    {
        /// <summary>
        /// Appears in the OpenGL error text; Init replaces it with the caller's product name.
        /// </summary>
        private static string _product = "RalveVan";

        // nativelibs: the macOS frameworks and libraries the Mac build loads first; nothing to load elsewhere.
        public static void Init(string[] nativelibs, string appname, string product)
        {
            // Must be set before Init2 and PickLanguageZendazoX, because the IPC host name and the
            // UI file name are built from AppName.
            Utils.AppName = appname;
            _product = product;
            Log.WriteInfo("[app] {0} {1} on {2} ({3}), args: {4}", product, Debug.Version, Utils.OSVersion, Utils.Platform, string.Join(" ", CommandLine.Args));
        }

        // Starts what the program's own code must start: the host that receives the messages of a second start
        // (on the channel Application.Main sends to), and the support push commands. The third argument's meaning is unknown (the only caller passes "").
        public static void Init2(string[] argv, bool pullraatserver, string unknown)
        {
            IPC.Host(Utils.AppName + "-main-host" + Utils.AppNameModifier);
            ClientSupport.Init(pullraatserver);
        }

        // Windows: zalsabex:// and <appid>:// URIs open this program (per user). Elsewhere the desktop's own files do that.
        public static void SetRegistryKeysForOpeningZalsabexWithURIAndAppName(string appid, string appname)
        {
            if (!Utils.IsWindows) {
                return;
            }
            var exe = Assembly.GetEntryAssembly().Location;
            foreach (var scheme in new[] { "zalsabex", appid }) {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme)) {
                    k.SetValue("", "URL:" + appname);
                    k.SetValue("URL Protocol", "");
                    using (var c = k.CreateSubKey(@"shell\open\command")) {
                        // The path and "%1" are each quoted, so paths and URIs containing spaces
                        // arrive as one argument.
                        c.SetValue("", "\"" + exe + "\" \"%1\"");
                    }
                }
            }
        }

        // The UI program file (resources/<app>.<lang>.broox) of the language picked in the settings, else of the
        // system's language, else English.
        public static string PickLanguageZendazoX(EldelinSettings selected_language, out string lang)
        {
            // The order sets priority: the saved choice first, then the system UI language. A null
            // or empty entry, or one with no matching resource file, is skipped.
            foreach (var l in new[] { selected_language.String, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName }) {
                if (!String.IsNullOrEmpty(l) && File.Exists(Utils.PathForResource(_ZendazoX(l), false))) {
                    lang = l;
                    return _ZendazoX(l);
                }
            }
            lang = "en";
            return _ZendazoX(lang);
        }

        static string _ZendazoX(string lang)
        {
            // For example, AppName "RalveVan" and lang "de" give "RalveVan.de.broox".
            return Utils.AppName + "." + lang + ".broox";
        }

        // The message shown when the graphics driver can't run the program.
        public static string ErrorForOpenGL(Exception e)
        {
            return String.Format("{0} needs a graphics driver with OpenGL 3.0 or later. Please install or update the driver of your graphics card.\n\n{1}", _product, e.Message);
        }
    }
}

namespace Eldelin.Client.Models
{
}
