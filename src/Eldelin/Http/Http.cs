/*
 * Wraps the framework's HttpListener in a small request/response model. HttpServer keeps one
 * accept pending at a time and turns each incoming context into an HttpTransaction. It raises
 * HandleRequest either on the listener callback thread or through Post on a given
 * SynchronizationContext. HttpRequest reads the path, query, cookies and any urlencoded form body
 * when it is constructed. HttpResponse is answered once by Respond, which can gzip the body
 * through a temporary file; a broken send aborts the connection and raises the transaction's
 * Canceled event at most once.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

// The HTTP server under Cola, on the framework's HttpListener.
namespace Eldelin.Http
{
    public enum HttpStatusCode
    {
        Ok = 200,
        /// <summary>
        /// Both names stand for 200, so either spelling compiles; formatting 200 back to a name may
        /// give either one.
        /// </summary>
        OK = 200,
        PartialContent = 206,
        SeeOther = 303,
        NotModified = 304,
        PermanentRedirect = 308,
        NotFound = 404,
        MethodNotAllowed = 405,
        InternalServerError = 500
    }

    public enum HttpMethod
    {
        /// <summary>
        /// Any verb not listed, e.g. "PUT" or "DELETE"; parsing ignores case, so "get" becomes Get.
        /// </summary>
        Other,
        Get,
        Head,
        Post
    }

    // first byte and, for "bytes=first-last", the count
    public class HttpRange
    {
        public long Offset { get; set; }
        public long? Count { get; set; }
    }

    public class HttpContentRange
    {
        private readonly long _first, _last, _total;

        public HttpContentRange(long first, long last, long total)
        {
            _first = first;
            _last = last;
            _total = total;
        }

        public override string ToString()
        {
            // Last is inclusive: HttpContentRange(0, 99, 1000) gives "bytes 0-99/1000".
            return String.Format("bytes {0}-{1}/{2}", _first, _last, _total);
        }
    }

    // cookies, query or form values by name
    public class HttpDataDictionary : NameValueCollection
    {
    }

    public class HttpRequestHeaders
    {
        private readonly NameValueCollection _h;

        internal HttpRequestHeaders(NameValueCollection h)
        {
            _h = h;
        }

        public bool TryGetValue(string name, out string value)
        {
            value = _h[name];
            return value != null;
        }

        // a single "bytes=first-[last]" range; null for none, a suffix
        // range or several ranges (the whole entity is sent then)
        public HttpRange Range
        {
            get
            {
                string v;
                if (!TryGetValue("Range", out v) || !v.StartsWith("bytes="))
                    return null;
                string[] fl = v.Substring(6).Split('-');
                long first, last;
                // E.g. "bytes=0-9,20-29" splits into three parts and is refused; "bytes=-500"
                // fails here on its empty first part.
                if (fl.Length != 2 || !long.TryParse(fl[0], out first))
                    return null;
                // "bytes=500-" gives Offset 500 with no Count, meaning the rest of the entity.
                if (fl[1].Trim() == "")
                    return new HttpRange { Offset = first };
                if (!long.TryParse(fl[1], out last) || last < first)
                    return null;
                // Ends are inclusive: "bytes=100-199" gives Offset 100 and Count 100.
                return new HttpRange { Offset = first, Count = last - first + 1 };
            }
        }
    }

    public class HttpResponseHeaders
    {
        private readonly NameValueCollection _h = new NameValueCollection();

        public HttpContentRange ContentRange { get; set; }
        public long? ContentLength { get; set; }

        public void SetHeader(string name, string value)
        {
            _h[name] = value;
        }

        // for values made from names (file names, types): line breaks and
        // runs of blanks become one space
        public void SetNormalizedHeader(string name, string value)
        {
            // "a\r\n  b" becomes "a b", so a value can't split into extra header lines.
            _h[name] = Regex.Replace(value, @"\s+", " ");
        }

        internal string this[string name]
        {
            get { return _h[name]; }
        }

        internal void ApplyTo(HttpListenerResponse r)
        {
            foreach (string k in _h.AllKeys)
            {
                if (String.Equals(k, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    r.ContentType = _h[k];
                else
                    r.AddHeader(k, _h[k]);
            }
            // Content-Range is kept apart from the collection, so the indexer never sees it.
            if (ContentRange != null)
                r.AddHeader("Content-Range", ContentRange.ToString());
        }
    }

    public class HttpRequest
    {
        internal HttpRequest(HttpListenerRequest r)
        {
            // Percent escapes are decoded: "/a%20b" becomes "/a b".
            Path = Uri.UnescapeDataString(r.Url.AbsolutePath);
            HttpMethod m;
            Method = Enum.TryParse(r.HttpMethod, true, out m) ? m : HttpMethod.Other;
            RemoteEndPoint = r.RemoteEndPoint;
            Headers = new HttpRequestHeaders(r.Headers);
            Cookies = new HttpDataDictionary();
            foreach (Cookie c in r.Cookies)
                Cookies[c.Name] = c.Value;
            QueryData = new HttpDataDictionary();
            QueryData.Add(HttpUtility.ParseQueryString(r.Url.Query));
            PostData = new HttpDataDictionary();
            // Only urlencoded form bodies are read, and reading them consumes the input stream;
            // any other body leaves PostData empty.
            if (r.HasEntityBody && r.ContentType != null &&
                r.ContentType.StartsWith("application/x-www-form-urlencoded"))
            {
                using (var sr = new StreamReader(r.InputStream, r.ContentEncoding))
                    PostData.Add(HttpUtility.ParseQueryString(sr.ReadToEnd()));
            }
            Data = new HttpDataDictionary();
            // Query values go in first, then form values; a name present in both keeps both
            // values, so Data["x"] gives "1,2" for query x=1 and form x=2.
            Data.Add(QueryData);
            Data.Add(PostData);
        }

        public string Path { get; private set; }
        public HttpMethod Method { get; private set; }
        public EndPoint RemoteEndPoint { get; private set; }
        public HttpRequestHeaders Headers { get; private set; }
        public HttpDataDictionary Cookies { get; private set; }
        public HttpDataDictionary QueryData { get; private set; }
        public HttpDataDictionary PostData { get; private set; }
        // query and form values together
        public HttpDataDictionary Data { get; private set; }
    }

    public class HttpResponse
    {
        private readonly HttpTransaction _t;
        private readonly HttpServer _server;
        private readonly HttpListenerContext _cx;
        /// <summary>
        /// Stays 0 until the response is sent or aborted; Interlocked.Exchange lets only the first
        /// caller of Respond or Abort act.
        /// </summary>
        private int _done;

        internal HttpResponse(HttpTransaction t, HttpServer server, HttpListenerContext cx)
        {
            _t = t;
            _server = server;
            _cx = cx;
            Headers = new HttpResponseHeaders();
        }

        public HttpResponseHeaders Headers { get; private set; }

        public void SetHeader(string name, string value)
        {
            Headers.SetHeader(name, value);
        }

        public void Respond(HttpStatusCode code)
        {
            Respond(code, (Stream)null, 0);
        }

        public void Respond(HttpStatusCode code, string data)
        {
            // A Content-Type set by the caller is kept; the string is sent as UTF-8 bytes.
            if (data != null && Headers["Content-Type"] == null)
                SetHeader("Content-Type", "text/html; charset=utf-8");
            Respond(code, data == null ? null :
                    new MemoryStream(Encoding.UTF8.GetBytes(data)));
        }

        // sends the rest of s, and closes it
        public void Respond(HttpStatusCode code, Stream s)
        {
            // Needs a stream that reports Length and Position: 1000 bytes at position 200 sends
            // 800.
            Respond(code, s, s == null ? 0 : s.Length - s.Position);
        }

        // sends the next tocopy bytes of s (fewer if it ends first), and
        // closes it. A transaction is answered once; later calls only close s.
        public void Respond(HttpStatusCode code, Stream s, long tocopy)
        {
            Stream body = s;
            try
            {
                // A repeated call returns here, but the finally block still closes s.
                if (Interlocked.Exchange(ref _done, 1) == 1)
                    return;
                HttpListenerResponse r = _cx.Response;
                r.StatusCode = (int)code;
                // A preset Headers.ContentLength takes precedence over tocopy for the
                // Content-Length header, though only tocopy bytes are copied.
                long length = Headers.ContentLength ?? tocopy;
                string accept = _cx.Request.Headers["Accept-Encoding"];
                // Only 200 answers that have a body are gzipped, and only when Accept-Encoding
                // contains "gzip" anywhere in its text.
                if (s != null && _server.GZipContent && code == HttpStatusCode.Ok &&
                    accept != null && accept.Contains("gzip"))
                {
                    // The compressed size must be known before the headers go out, so the body is
                    // built in a temporary file that deletes itself when body is closed in
                    // finally.
                    body = new FileStream(
                        System.IO.Path.Combine(_server.TempDirectory ?? System.IO.Path.GetTempPath(),
                                               System.IO.Path.GetRandomFileName()),
                        FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096,
                        FileOptions.DeleteOnClose);
                    // leaveOpen keeps the file open; disposing the GZipStream writes the gzip
                    // trailer, so Length is read only afterwards.
                    using (var gz = new GZipStream(body, CompressionMode.Compress, true))
                        _Copy(s, gz, tocopy);
                    // The compressed size replaces both the header length and the copy count.
                    length = tocopy = body.Length;
                    body.Position = 0;
                    r.AddHeader("Content-Encoding", "gzip");
                }
                // Headers and ContentLength64 are set before any body byte is written, because
                // they can't change once output has started.
                Headers.ApplyTo(r);
                r.ContentLength64 = length;
                if (body != null)
                    _Copy(body, r.OutputStream, tocopy);
                r.Close();
            }
            catch (Exception)
            {
                // the connection broke (or the response could not be sent)
                try { _cx.Response.Abort(); } catch (Exception) { }
                // Canceled fires here at most once, a guard shared with Cancel through OnCanceled.
                _t.OnCanceled();
            }
            finally
            {
                if (s != null)
                    s.Close();
                if (body != null)
                    body.Close();
            }
        }

        internal void Abort()
        {
            // Only a response not yet answered is aborted; after Respond this does nothing.
            if (Interlocked.Exchange(ref _done, 1) == 0)
                _cx.Response.Abort();
        }

        private static void _Copy(Stream from, Stream to, long count)
        {
            byte[] buf = new byte[65536];
            int n;
            // Stops at count or at the end of from; e.g. a count of 100000 reads 65536 bytes, then
            // 34464.
            while (count > 0 &&
                   (n = from.Read(buf, 0, (int)Math.Min(buf.Length, count))) > 0)
            {
                to.Write(buf, 0, n);
                count -= n;
            }
        }
    }

    public class HttpTransaction
    {
        public event Action<HttpTransaction> Canceled;
        /// <summary>
        /// Becomes 1 once Canceled has fired, so a failed Respond and an explicit Cancel can't
        /// raise it twice.
        /// </summary>
        private int _canceled;

        internal HttpTransaction(HttpServer server, HttpListenerContext cx)
        {
            Response = new HttpResponse(this, server, cx);
            // The Request constructor reads the form body, so a failure here leaves _Handle
            // without a transaction, and the context is aborted.
            Request = new HttpRequest(cx.Request);
        }

        public HttpRequest Request { get; private set; }
        public HttpResponse Response { get; private set; }

        // drops the connection unanswered
        public void Cancel()
        {
            Response.Abort();
            // The event fires even when the response was already answered, since Abort does
            // nothing in that case.
            OnCanceled();
        }

        internal void OnCanceled()
        {
            if (Interlocked.Exchange(ref _canceled, 1) == 0 && Canceled != null)
                Canceled(this);
        }
    }

    public class HttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly SynchronizationContext _context;

        /// <summary>
        /// A transaction is answered only when its handler calls Respond or Cancel.
        /// </summary>
        public event Action<HttpTransaction> HandleRequest;

        // where gzipped responses are put together before sending
        public string TempDirectory { get; set; }

        // gzip 200 responses with a body for clients that accept it
        public bool GZipContent { get; set; }

        /// <summary>
        /// The port used in the prefixes, including the one picked when 0 was asked for.
        /// </summary>
        public int BoundPort { get; private set; }

        // port 0 takes a free port; addr null listens on all addresses.
        // HttpListener keeps its own backlog. With a context, requests are
        // handled through its Post, else on the listener's thread.
        public HttpServer(int port, int backlog, IPAddress addr,
                          SynchronizationContext context = null)
        {
            _context = context;
            if (port == 0)
            {
                // HttpListener prefixes need a concrete port, so a TcpListener on port 0 asks the
                // system for a free one and is then stopped.
                var probe = new TcpListener(addr ?? IPAddress.Any, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BoundPort = port;
            string host = addr == null || addr.Equals(IPAddress.Any) ? "*" :
                addr.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + addr + "]" : addr.ToString();
            _listener.Prefixes.Add("http://" + host + ":" + port + "/");
            // HttpListener matches the Host header: loopback is also "localhost"
            if (addr != null && IPAddress.IsLoopback(addr))
                _listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            // Only one accept is pending at a time; each _Accept call asks for the next.
            _listener.BeginGetContext(_Accept, null);
        }

        private void _Accept(IAsyncResult ar)
        {
            HttpListenerContext cx;
            try
            {
                cx = _listener.EndGetContext(ar);
                // The next accept starts before this request is handled, so a slow handler doesn't
                // stop new connections from being accepted.
                _listener.BeginGetContext(_Accept, null);
            }
            catch (Exception)
            {
                // closed
                return;
            }
            // Post queues the handler on the context; without a context it runs on the callback's
            // thread.
            if (_context != null)
                _context.Post(_ => _Handle(cx), null);
            else
                _Handle(cx);
        }

        private void _Handle(HttpListenerContext cx)
        {
            HttpTransaction t = null;
            try
            {
                t = new HttpTransaction(this, cx);
                if (HandleRequest != null)
                    HandleRequest(t);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[http] " + e);
                // Respond is ignored if the handler already answered; without a transaction there
                // is nothing to respond through, so the connection is dropped.
                if (t != null)
                    t.Response.Respond(HttpStatusCode.InternalServerError);
                else
                    cx.Response.Abort();
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the pending EndGetContext throw, which ends the accept
            // chain in _Accept.
            _listener.Close();
        }
    }
}
