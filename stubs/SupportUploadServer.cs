// Stand-in for the support upload server (remote, not to be had): on loopback, POST <Url> with form field
// name opens an upload of that name; PUT <Url>?name=<name> stores the body as that file (409 when no upload of
// that name is open). WaitForFile gives the first file whose name starts with a prefix, once it has arrived.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class SupportUploadServer : IDisposable
    {
        private readonly LoopbackHttpServer _http;
        private readonly HashSet<string> _open = new HashSet<string>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public SupportUploadServer()
        {
            _http = new LoopbackHttpServer(_Handle);
        }

        public string Url
        {
            get { return _http.BaseUrl + "upload"; }
        }

        private void _Handle(System.Net.HttpListenerContext cx)
        {
            var r = cx.Request;
            int status = 404;
            if (r.HttpMethod == "POST")
            {
                var name = HttpUtility.ParseQueryString(LoopbackHttpServer.ReadBody(r))["name"];
                lock (_files)
                    _open.Add(name);
                status = 200;
            }
            else if (r.HttpMethod == "PUT")
            {
                var body = new MemoryStream();
                r.InputStream.CopyTo(body);
                lock (_files)
                {
                    status = _open.Remove(r.QueryString["name"]) ? 200 : 409;
                    if (status == 200)
                        _files[r.QueryString["name"]] = body.ToArray();
                    Monitor.PulseAll(_files);
                }
            }
            LoopbackHttpServer.Respond(cx, status, null, null);
        }

        public KeyValuePair<string, byte[]> WaitForFile(string nameprefix, int timeoutms = 20000)
        {
            lock (_files)
            {
                var until = DateTime.UtcNow.AddMilliseconds(timeoutms);
                while (!_files.Keys.Any(x => x.StartsWith(nameprefix)) && DateTime.UtcNow < until)
                    Monitor.Wait(_files, 100);
                return _files.FirstOrDefault(x => x.Key.StartsWith(nameprefix));
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
