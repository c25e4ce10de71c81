// Stand-in support: the small HTTP server (System.Net.HttpListener on 127.0.0.1, a free port) under the
// loopback stand-ins for remote servers (BitsServer, UpdateServer). Each request goes to one handler.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Action<HttpListenerContext> _handler;

        public int Port { get; private set; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public LoopbackHttpServer(Action<HttpListenerContext> handler)
        {
            _handler = handler;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            var t = new Thread(_Run) { IsBackground = true, Name = "loopback-http-" + Port };
            t.Start();
        }

        private void _Run()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext cx;
                try
                {
                    cx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        _handler(cx);
                    }
                    catch (Exception e)
                    {
                        try { Respond(cx, 500, "text/plain", Encoding.UTF8.GetBytes(e.ToString())); } catch (Exception) { }
                    }
                });
            }
        }

        public static string ReadBody(HttpListenerRequest r)
        {
            using (var sr = new StreamReader(r.InputStream, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static void Respond(HttpListenerContext cx, int status, string contenttype, byte[] body)
        {
            cx.Response.StatusCode = status;
            if (body != null && body.Length > 0)
            {
                cx.Response.ContentType = contenttype;
                cx.Response.ContentLength64 = body.Length;
                cx.Response.OutputStream.Write(body, 0, body.Length);
            }
            cx.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
