/*
 * Supplies user-agent strings: fixed constants that mimic browsers and a media player, plus two
 * computed identifiers for this application that are built lazily and cached. The internal one is
 * a comma-separated "key=value" list, used by the updater's requests, and is rebuilt whenever
 * Debug.UserId changes. The external one is a name/version token followed by the app name and
 * platform, and it is never rebuilt after first use.
 */
using System;
using System.Text;

using Base;


namespace Eldelin
{
    public static class UserAgentStrings
    {
        public const string Firefox2="Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.1.9) Gecko/20071025 Firefox/2.0.0.9";
        public const string Firefox3="User-Agent: Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9) Gecko/2008052906 Firefox/3.0";
        public const string IE6="Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
        public const string IE7="User-Agent: Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; InfoPath.2; .NET CLR 3.5.21022)";
        public const string WMP11="Windows-Media-Player/11.0.6000.6344";

        private static string _internal;
        private static string _external;
        private static string _lastuserid;
        public static string ZalsabexInternal
        {
            get
            {
                // Only a change of user id triggers a rebuild. Changes to serial, version or OS
                // alone do not.
                if (_internal == null || _lastuserid != Debug.UserId)
                {
                    _lastuserid = Debug.UserId;
                    var sb = new StringBuilder();

                    // Example result: "serial=S,userid=U,version=1234-B,appname=A,os=X". The
                    // userid and appname fields are omitted when null, and dev environments send
                    // "version=dev".
                    sb.AppendFormat("serial={0}", Debug.SerialNumber);

                    if (Debug.UserId != null)
                    {
                        sb.AppendFormat(",userid={0}", Debug.UserId);
                    }
                    if (!Base.Utils.IsDevEnvironment)
                    {
                        sb.AppendFormat(",version={0}-{1}", Debug.Version.MachineValue, Debug.Version.Branch);
                    }
                    else
                    {
                        sb.AppendFormat(",version=dev");
                    }
                    if (Base.Utils.AppNameWithModifier != null)
                    {
                        sb.AppendFormat(",appname={0}", Base.Utils.AppNameWithModifier);
                    }

                    // Commas in the OS string become underscores so they cannot be read as field
                    // separators.
                    sb.AppendFormat(",os={0}", Base.Utils.OSVersion.Replace(",","_"));

                    _internal = sb.ToString();
                }

                return _internal;
            }
        }

        public static string ZalsabexExternal
        {
            get
            {
                // Built once. Later changes to the version, app name or platform are not picked
                // up.
                if (_external == null)
                {
                    var sb = new StringBuilder();
                    sb.Append("Zalsabex/");

                    // A positive machine version is used when present. Otherwise dev environments
                    // append "dev" and all others append "cloud". Example: 1234 gives "name/1234
                    // (App; Platform)".
                    if (Debug.Version.MachineValue > 0)
                        sb.Append(Debug.Version.MachineValue);
                    else if (Base.Utils.IsDevEnvironment)
                        sb.Append("dev");
                    else
                        sb.Append("cloud");

                    sb.AppendFormat(" (" + Base.Utils.AppNameWithModifier + "; " + Base.Utils.Platform + ")");
                    
                    _external = sb.ToString();
                }

                return _external;
            }
        }
    }
}
