// Stand-in for the update server (remote, not to be had): on loopback, publishes one release per branch.
// GET /update/?v=2&...&version=<machine version>&branch=<branch> answers 200 with key=value lines
// (updateurl, machineversion, displayversion, branch, priority, type, changelog last) when the published
// release of that branch is newer than the caller's version, else 204; GET /files/<name> serves the installer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Stubs
{
    public class UpdateServer : IDisposable
    {
        public class Release
        {
            public int MachineVersion;
            public string DisplayVersion;
            public string Priority = "Normal";
            public string Type = "Full";
            public string Changelog = "";
            public string InstallerName;
            public byte[] Installer;
        }

        private readonly LoopbackHttpServer _http;
        private readonly Dictionary<string, Release> _releases = new Dictionary<string, Release>();

        public UpdateServer()
        {
            _http = new LoopbackHttpServer(_Handle);
        }

        // what Bits "zalsabex.broker.update_url" should say
        public string UpdateUrl
        {
            get { return _http.BaseUrl + "update/"; }
        }

        public void Publish(string branch, Release r)
        {
            lock (_releases)
                _releases[branch] = r;
        }

        private void _Handle(System.Net.HttpListenerContext cx)
        {
            var path = cx.Request.Url.AbsolutePath;
            if (path == "/update/" || path == "/update")
            {
                var q = cx.Request.QueryString;
                int version;
                int.TryParse(q["version"], NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
                Release r;
                lock (_releases)
                    _releases.TryGetValue(q["branch"] ?? "", out r);
                if (r == null || r.MachineVersion <= version)
                {
                    LoopbackHttpServer.Respond(cx, 204, null, null);
                    return;
                }
                var sb = new StringBuilder();
                sb.Append("updateurl=" + _http.BaseUrl + "files/" + Uri.EscapeDataString(r.InstallerName) + "\n");
                sb.Append("machineversion=" + r.MachineVersion + "\n");
                sb.Append("displayversion=" + r.DisplayVersion + "\n");
                sb.Append("branch=" + q["branch"] + "\n");
                sb.Append("priority=" + r.Priority + "\n");
                sb.Append("type=" + r.Type + "\n");
                sb.Append("changelog=" + r.Changelog + "\n");
                LoopbackHttpServer.Respond(cx, 200, "text/plain", Encoding.UTF8.GetBytes(sb.ToString()));
                return;
            }
            if (path.StartsWith("/files/"))
            {
                var name = Uri.UnescapeDataString(path.Substring("/files/".Length));
                lock (_releases)
                {
                    foreach (var r in _releases.Values)
                    {
                        if (r.InstallerName == name)
                        {
                            LoopbackHttpServer.Respond(cx, 200, "application/octet-stream", r.Installer);
                            return;
                        }
                    }
                }
            }
            LoopbackHttpServer.Respond(cx, 404, null, null);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
