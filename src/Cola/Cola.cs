/*
 * A small HTTP routing layer over Eldelin.Http. A Server keeps a list of routes, wraps each
 * incoming HttpTransaction in a Transaction, picks the first route whose rule matches the request
 * path, wraps that handler with the registered RouteWrappers and calls it. Built-in routes serve
 * single files or whole directories through RouteFileHelper, which handles conditional requests,
 * byte ranges, HEAD and caching headers. When Run uses the event loop, the HTTP server is given an
 * EventLoop's SynchronizationContext, so handlers are dispatched one at a time on the thread that
 * called Run. WorkQueue is the blocking queue that the loop drains.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Eldelin.Http;
using HttpStatusCode = Eldelin.Http.HttpStatusCode;

namespace Cola
{
    /// <summary>
    /// Read-only view over the groups of a regex match, handed to handlers through Transaction.R
    /// after a regex route is chosen.
    /// </summary>
    public class RegexGroupProxy
    {
        private Match _m;
        internal RegexGroupProxy(Match m)
        {
            _m = m;
        }
        public string this[int idx]
        {
            // The integer index is shifted by one so that 0 is the first capturing group, not the
            // whole match; for pattern "^/user/(\d+)$" on "/user/42", this[0] is "42".
            get { return _m.Groups[idx+1].Value; }
        }
        public string this[string idx]
        {
            // A name that is not a group in the pattern yields an unsuccessful group whose Value
            // is the empty string, not an exception.
            get { return _m.Groups[idx].Value; }
        }
    }
    
    /// <summary>
    /// Per-request handle passed to route handlers: it forwards to the underlying HttpTransaction's
    /// request and response, carries the regex groups of the chosen route, and relays cancellation.
    /// </summary>
    public class Transaction
    {
        public event Action<Transaction> Canceled;
        
        private HttpTransaction _transaction;
        
        public Transaction(Server s, HttpTransaction t)
        {
            Server = s;
            _transaction = t;
            // Subscribers to this class's Canceled event receive the wrapper, not the inner
            // transaction.
            _transaction.Canceled += ev_canceled;
            // Ids come from one static counter that starts at 0 and is shared by every Server in
            // the process, so the first transaction gets 0, the next 1, and so on.
            Id = __id++;
        }

        private void ev_canceled (HttpTransaction tx)
        {
            // Set before raising the event so Canceled handlers already see IsCanceled as true.
            IsCanceled = true;
            if (Canceled != null)
                Canceled(this);
        }
        
        public IPAddress GetClientAddress()
        {
            string xfor;
            if (Request.Headers.TryGetValue("X-Forwarded-For", out xfor))
            {
                string[] ip = xfor.Split(new Char[] {','}, StringSplitOptions.RemoveEmptyEntries);
                IPAddress addr;
                if (ip.Length > 0 && ip[0] != null && IPAddress.TryParse(ip[0].Trim(), out addr))
                {
                    return addr;
                }
            }
            // The cast requires the request's remote endpoint to be an IPEndPoint.
            return ((IPEndPoint)Request.RemoteEndPoint).Address;
        }
        
        public string GetClientAddressChain()
        {
            string xfor;
            string ret;
            if (Request.Headers.TryGetValue("X-Forwarded-For", out xfor))
            {
                ret = xfor + ", " + ((IPEndPoint)Request.RemoteEndPoint).Address.ToString();
            }
            else
            {
                ret = ((IPEndPoint)Request.RemoteEndPoint).Address.ToString();
            }
            return ret;
        }
        
        public Server Server
        {
            get;
            private set;
        }

        public HttpRequest Request
        {
            get { return _transaction.Request; }
        }
        public HttpResponse Response
        {
            get { return _transaction.Response; }
        }
        
        public string Path
        {
            get { return Request.Path; }
        }

        public HttpDataDictionary C
        {
            get { return Request.Cookies; }
        }
        public HttpDataDictionary Q
        {
            get { return Request.QueryData; }
        }
        public HttpDataDictionary P
        {
            get { return Request.PostData; }
        }
        public HttpDataDictionary D
        {
            get { return Request.Data; }
        }
        /// <summary>
        /// Set by _Route only when a regex route is chosen; for every other route type it stays
        /// null.
        /// </summary>
        public RegexGroupProxy R
        {
            get;
            internal set;
        }
        
        public bool IsCanceled
        {
            get;
            private set;
        }
        
        public long Id
        {
            get;
            private set;
        }
        private static long __id;
        
        public HttpTransaction UnderlyingTransaction
        {
            get { return _transaction; }
        }

        /// <summary>
        /// IsCanceled is not set here; it changes only when the inner transaction raises its
        /// Canceled event.
        /// </summary>
        public void Cancel()
        {
            this._transaction.Cancel();
        }
    }
    
    /// <summary>
    /// Routes are checked in the order they were added. Every Respond overload is virtual, so a
    /// subclass can intercept all responses sent by the built-in handlers.
    /// </summary>
    public class Server : IDisposable
    {
        private HttpServer _server;
        private EventLoop _loop;
        
        // set this to a number of seconds to use with
        // RouteDirectory-derived routes
        public int FileMaxAge
        {
            get;
            set;
        }
        
        // the local path where we'll find files. this doesn't map
        // to any uri and will not be handled by routes configured
        // here
        public string Root
        {
            get;
            private set;
        }

        // set this to true to transparently gzip all content before sending
        // to the client, provided that they said they could accept compressed
        // data
        public bool GZipContent
        {
            get;
            set;
        }
        
        public string TempDirectory
        {
            get;
            set;
        }

        public Server(string root)
        {
            Root = root;
        }
        
        /// <summary>
        /// Exact-path route whose handler serves one fixed file, whatever the request, via
        /// RouteFileHelper with MIME type detected from the file name.
        /// </summary>
        public void RouteFile(string path, string file)
        {
            _routes.Add(
                new Route
                {
                    Type = RouteType.Exact,
                    Handler = t => { RouteFileHelper(t, file); },
                    Match = path
                });
        }

        /// <summary>
        /// Prefix route that maps the rest of the request path onto files under directory, e.g.
        /// RouteDirectory("/static", "www") serves "/static/css/a.css" from www/css/a.css.
        /// </summary>
        public void RouteDirectory(string path, string directory)
        {
            _routes.Add(
                new Route
                {
                    Type = RouteType.StartsWith,
                    Handler = t => _RouteDirectory(t, path, directory),
                    Match = path
                });
        }

        public void RouteStartsWith(string path, RouteHandler cb)
        {
            _routes.Add(
                new Route
                {
                    Type = RouteType.StartsWith,
                    Handler = cb,
                    Match = path
                });
        }

        public void RouteExact(string path, RouteHandler cb)
        {
            _routes.Add(
                new Route
                {
                    Type = RouteType.Exact,
                    Handler = cb,
                    Match = path
                });
        }
        
        /// <summary>
        /// Regex.Match is unanchored, so the pattern matches anywhere in the path unless it carries
        /// its own ^ and $.
        /// </summary>
        public void RouteRegex(string pattern, RouteHandler cb)
        {
            _routes.Add(
                new Route
                {
                    Type = RouteType.Regex,
                    Handler = cb,
                    Match = pattern
                });
        }
        
        /// <summary>
        /// Matches every path and stops the scan, so any route added after it is unreachable.
        /// </summary>
        public void RouteAll(RouteHandler cb)
        {
            _routes.Add(
                new Route
                {
                    Type = RouteType.All,
                    Handler = cb
                });
        }

        public void Dispose()
        {
            // Each field is released once and then nulled, so a second Dispose does nothing.
            if (_loop != null)
            {
                // Stopping the loop lets a Run call that is blocked inside the loop return.
                _loop.Stop();
                _loop = null;
            }
            if (_server != null)
            {
                _server.Dispose();
                _server = null;
            }
        }
        
        public void AddRouteWrapper(RouteWrapper wrapper)
        {
            _wrappers.Add(wrapper);
        }

        /// <summary>
        /// Serves a file, or a caller-supplied stream, with caching and range support. mimetype
        /// overrides detection from the file name, and filename adds an attachment
        /// Content-Disposition. With file null there is no existence check and no date headers. The
        /// stream belongs to this method: it is closed on HEAD, on unsupported methods and on
        /// errors, and otherwise handed to Respond.
        /// </summary>
        public void RouteFileHelper(Transaction t, string file,
                                    string mimetype = null,
                                    Stream datastream = null, 
                                    string filename = null)
        {
            FileInfo fi = null;
            if (file != null)
                fi = new FileInfo(file);
            
            // A null file skips the existence check; a missing file falls through to the 404 at
            // the end.
            if (fi == null || fi.Exists)
            {
                if (fi != null)
                {
                    try
                    {
                        string mod_since;
                        // One second of slack allows for HTTP dates having whole-second precision:
                        // a file written at 10:00:00.500 against a header of 10:00:00 compares
                        // 10:00:00.500 < 10:00:01 and gets 304 Not Modified. A header that fails
                        // to parse is logged and the full response is sent.
                        if (t.Request.Headers
                            .TryGetValue("If-Modified-Since",
                                         out mod_since) &&
                            fi.LastWriteTimeUtc < DateTime.Parse(mod_since, null,
                                System.Globalization.DateTimeStyles.AdjustToUniversal)
                                .AddSeconds(1))
                        {
                            Respond(t, HttpStatusCode.NotModified);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // this shouldn't happen, but if it somehow does, continue
                        // serving the response rather than returning an internal
                        // server error.
                        Console.Error.WriteLine("[cola] Error handling " +
                                                "If-Modified-Since: " + e);
                    }
                }

                try
                {
                    // Advertises byte ranges, which the GET branch below honours.
                    t.Response.Headers.SetHeader("Accept-Ranges", "bytes");
                    // Zero or negative leaves Cache-Control out; 3600 yields "max-age=3600,
                    // must-revalidate". This applies to every file served here, not only to
                    // directory routes.
                    if (FileMaxAge > 0)
                    {
                        t.Response.Headers.SetHeader(
                            "Cache-Control", 
                            String.Format("max-age={0}, must-revalidate", 
                            FileMaxAge));
                    }
                    if (fi != null)
                    {
                        // "R" is the RFC 1123 form HTTP uses, the same form that If-Modified-Since
                        // is parsed from above.
                        t.Response.Headers.SetHeader("Last-Modified",
                            fi.LastWriteTimeUtc.ToString("R"));
                    }

                    if (datastream == null)
                    {
                        // Let us open the file ourselves rather than trying to
                        // give transfer of ownership to cola (and somehow 
                        // trying to make it as robust as always having it 
                        // opened every time).  Specifically make sure other
                        // programs trying to delete the file can do so, we don't
                        // want to stop another process because we are holding
                        // a stream open.
                        datastream = File.Open(file,
                                               FileMode.Open,
                                               FileAccess.Read,
                                               FileShare.ReadWrite |
                                               FileShare.Delete);
                    }

                    if (mimetype != null)
                    {
                        t.Response.Headers.SetNormalizedHeader(
                                "Content-Type",
                                mimetype);
                    }
                    else
                    {
                        t.Response.Headers.SetNormalizedHeader(
                                "Content-Type",
                                MimeTypes.GetMimeType(file));
                    }

                    if (filename != null)
                    {
                        t.Response.Headers.SetNormalizedHeader(
                                "Content-Disposition",
                                "attachment; filename=\"" +
                                filename + "\"");
                    }
                    
                    // HEAD reports the length without a body, so the stream is closed here.
                    if (t.Request.Method == HttpMethod.Head)
                    {
                        t.Response.Headers.ContentLength = datastream.Length;
                        datastream.Close();
                        Respond(t, HttpStatusCode.Ok);
                    }
                    else if (t.Request.Method == HttpMethod.Get)
                    {
                        HttpRange range = t.Request.Headers.Range;
                        
                        if (range != null)
                        {
                            // Example: for a 1000-byte file with Offset 100 and Count 50, the
                            // stream seeks to 100, available is min(900, 50) = 50, Content-Range
                            // is 100-149/1000 and Content-Length is 50. Without Count it runs to
                            // the end: 100-999/1000 with 900 bytes.
                            datastream.Position = range.Offset;
                            long available = datastream.Length -
                                             datastream.Position;

                            if (range.Count != null)
                                available = Math.Min(available, 
                                                     range.Count.Value);
                            
                            t.Response.Headers.ContentRange = 
                                new HttpContentRange(
                                    range.Offset,
                                    range.Offset + available - 1,
                                    datastream.Length);
                            
                            t.Response.Headers.ContentLength = available;

                            // With a Count, the copy passed to Respond is limited to that many
                            // bytes; otherwise Respond copies to the end of the stream.
                            if (range.Count != null)
                            {
                                Respond(t, HttpStatusCode.PartialContent, 
                                        datastream, range.Count.Value);
                            }
                            else
                            {
                                Respond(t, HttpStatusCode.PartialContent,
                                        datastream);
                            }
                        }
                        else
                        {
                            Respond(t, HttpStatusCode.Ok, datastream);
                        }
                    }
                    else
                    {
                        // Any other method gets 405 with an Allow header naming the two supported
                        // ones.
                        datastream.Close();
                        t.Response.SetHeader("Allow", "GET, HEAD");
                        Respond(t, HttpStatusCode.MethodNotAllowed);
                    }
                }
                catch
                {
                    // Any failure while opening or answering ends as 500, including File.Open
                    // throwing when file is null and no stream was given; the stream is closed if
                    // it was already obtained.
                    if (datastream != null)
                        datastream.Close();
                    Respond(t, HttpStatusCode.InternalServerError);
                }
            }
            else
            {
                Respond(t, HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// Strips the route prefix and all leading slashes before combining, because Path.Combine
        /// returns its second argument unchanged when that argument is rooted. E.g. route "/files"
        /// with request "/files//x/y.txt" leaves "x/y.txt".
        /// </summary>
        private void _RouteDirectory(Transaction t, string path, string dir)
        {
            path = t.Request.Path.Substring(path.Length);
            while (path.StartsWith("/"))
                path = path.Substring(1);
            string file = System.IO.Path.Combine(dir, path);
            // Paths that resolve outside dir, such as "../../secret", get the same 404 as a
            // missing file.
            if (!IsWithinDirectory(dir, file))
            {
                Respond(t, HttpStatusCode.NotFound);
                return;
            }
            RouteFileHelper(t, file);
        }

        /// <summary>
        /// Resolves both paths to absolute form; an empty dir means the current directory, and
        /// trailing separators are trimmed so "/srv/www/" and "/srv/www" give the same base.
        /// Appending a separator before the prefix test stops "/srv/www2/a" from matching base
        /// "/srv/www", while the equality case accepts the directory itself. The comparison is
        /// ordinal, hence case-sensitive.
        /// </summary>
        private static bool IsWithinDirectory(string dir, string file)
        {
            string basedir = System.IO.Path.GetFullPath(
                String.IsNullOrEmpty(dir) ? "." : dir)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar,
                         System.IO.Path.AltDirectorySeparatorChar);
            string full = System.IO.Path.GetFullPath(file);
            return full == basedir ||
                   full.StartsWith(basedir +
                       System.IO.Path.DirectorySeparatorChar,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// One registered rule. Match holds the path or the pattern and is not used for All.
        /// </summary>
        internal class Route
        {
            internal RouteType Type;
            internal string Match;
            internal RouteHandler Handler;
        }

        // route handlers are invoked on the thread running the eventloop
        public delegate void RouteHandler(Transaction t);

        internal enum RouteType
        {
            All,
            Regex,
            Exact,
            StartsWith
        }
        /// <summary>
        /// Scanned in insertion order on every request; the first matching route wins.
        /// </summary>
        private List<Route> _routes = new List<Route>();

        // these wrappers will be invoked after all routing operations, in the
        // opposite order of insertion (first in last out). they
        // take precedence over any route.
        public delegate RouteHandler RouteWrapper(RouteHandler rh);
        /// <summary>
        /// Example: with wrapper A added before B, each request runs B(A(handler)), so B's code
        /// runs around A's.
        /// </summary>
        private List<RouteWrapper> _wrappers = new List<RouteWrapper>();
        
        /// <summary>
        /// Runs cb on the loop thread and waits for it. Throws when Run was called without the
        /// event loop, or before Run, since _loop is then null.
        /// </summary>
        public void Send(SendOrPostCallback cb, object state)
        {
            if (_loop != null)
            {
                _loop.Send(cb, state);
            }
            else
            {
                throw new Exception("cola is not using an eventloop, " +
                                    "so Send()/Post() don't make sense");
            }
        }
        
        /// <summary>
        /// Queues cb on the loop without waiting; it fails under the same conditions as Send.
        /// </summary>
        public void Post(SendOrPostCallback cb, object state)
        {
            if (_loop != null)
            {
                _loop.Post(cb, state);
            }
            else
            {
                throw new Exception("cola is not using an eventloop, " +
                                    "so Send()/Post() don't make sense");
            }
        }

        /// <summary>
        /// With the event loop, this call blocks inside _loop.Run until Stop or Dispose stops the
        /// loop; without it, the method returns right after Start.
        /// </summary>
        public void Run(bool useeventloop = true,
                        IPAddress addr = null,
                        int port = 0)
        {
            if (useeventloop)
            {
                _loop = new EventLoop();
                _server = new HttpServer(port,
                                         100,
                                         addr,
                                         _loop.SynchronizationContext);
            }
            else
            {
                if (_loop != null)
                {
                    _loop.Stop();
                    _loop = null;
                }
                _server = new HttpServer(port,
                                         100,
                                         addr);
            }

            // These settings are copied once here, so changing TempDirectory or GZipContent after
            // Run has no effect on the running server.
            if (TempDirectory != null)
            {
                _server.TempDirectory = TempDirectory;
            }

            _server.GZipContent = GZipContent;

            // Each request gets a fresh Transaction and is routed with error catching on.
            _server.HandleRequest += delegate(HttpTransaction con)
            {
                _Route(new Transaction(this, con), true);
            };
            
            _server.Start();
            
            if (_loop != null)
                _loop.Run();
        }
        
        public int BoundPort
        {
            // Reads through to the running server, so it needs Run to have created one.
            get { return _server.BoundPort; }
        }

        /// <summary>
        /// Unlike Dispose, this dereferences _server without a null check, so it needs a prior Run.
        /// </summary>
        public void Stop()
        {
            if (_loop != null)
            {
                _loop.Stop();
                _loop = null;
            }
            _server.Dispose();
            _server = null;
        }

        /// <summary>
        /// Every response sent by the helpers in this class goes through these overloads.
        /// </summary>
        public virtual void Respond(Transaction t, HttpStatusCode code)
        {
            t.Response.Respond(code);
        }

        public virtual void Respond(Transaction t, HttpStatusCode code,
                                    Stream s)
        {
            t.Response.Respond(code, s);
        }

        public virtual void Respond(Transaction t, HttpStatusCode code,
                                    Stream s, long tocopy)
        {
            t.Response.Respond(code, s, tocopy);
        }

        public virtual void Respond(Transaction t, HttpStatusCode code,
                                    string data = null)
        {
            t.Response.Respond(code, data);
        }

        /// <summary>
        /// Redirects "/docs" to "/docs/" with 308, which keeps the request method.
        /// </summary>
        public void RespondAddSlash(Transaction t)
        {
            t.Response.SetHeader("Location", t.Path + "/");
            Respond(t, HttpStatusCode.PermanentRedirect);
        }

        /// <summary>
        /// Drops the last character of the path, expected to be the slash: "/docs/" becomes
        /// "/docs".
        /// </summary>
        public void RespondRemoveSlash(Transaction t)
        {
            t.Response.SetHeader("Location",
                t.Path.Substring(0, t.Path.Length - 1));
            Respond(t, HttpStatusCode.PermanentRedirect);
        }

        /// <summary>
        /// 303 See Other makes the client fetch path with GET.
        /// </summary>
        public void RespondRedirect(Transaction t, string path)
        {
            t.Response.SetHeader("Location", path);
            Respond(t, HttpStatusCode.SeeOther);
        }

        /// <summary>
        /// With catcherrors false, exceptions from wrappers and handlers reach the caller instead
        /// of becoming a 500.
        /// </summary>
        protected virtual void _Route(Transaction t, bool catcherrors)
        {
            RouteHandler handler = null;
            // determine which route to use

            Match regexmatch = null;
            foreach (Route r in _routes)
            {
                if (r.Type == RouteType.All)
                {
                    handler = r.Handler;
                    break;
                }
                else if (r.Type == RouteType.Exact)
                {
                    if (t.Request.Path != r.Match)
                        continue;
                    handler = r.Handler;
                    break;
                }
                else if (r.Type == RouteType.StartsWith)
                {
                    if (!t.Request.Path.StartsWith(r.Match))
                        continue;
                    handler = r.Handler;
                    break;
                }
                else
                {
                    // regex
                    regexmatch = Regex.Match(t.Request.Path, r.Match);
                    // A failed regex leaves t.R untouched and the scan continues; R is set only
                    // for the match that is used.
                    if (regexmatch.Success)
                    {
                        t.R = new RegexGroupProxy(regexmatch);
                        handler = r.Handler;
                        break;
                    }
                }
            }
            // An unmatched path gets 404 before the wrappers are applied, so wrappers never see
            // such requests.
            if (handler == null)
            {
                Respond(t, HttpStatusCode.NotFound);
                return;
            }

            if (catcherrors)
            {
                try
                {
                    // Wrappers are reapplied on every request, so each wrapper builds a new
                    // handler chain per call.
                    foreach (RouteWrapper rw in _wrappers)
                    {
                        handler = rw(handler);
                    }
                    handler(t);
                }
                catch(Exception e)
                {
                    // The exception is logged to stderr and the client gets 500.
                    Console.Error.WriteLine(
                        "Exception in transaction handler:");
                    Console.Error.WriteLine(e);
                    Respond(t, HttpStatusCode.InternalServerError);
                }
            }
            else
            {
                foreach (RouteWrapper rw in _wrappers)
                {
                    handler = rw(handler);
                }
                handler(t);
            }
        }
    }

    /// <summary>
    /// Blocking FIFO guarded by a monitor on the inner queue: producers pulse one waiter per item,
    /// and consumers wait while the queue is empty.
    /// </summary>
    internal class WorkQueue<T>
    {
        private Queue<T> _q = new Queue<T>();
        public void Enqueue(T data)
        {
            lock (_q)
            {
                _q.Enqueue(data);
                Monitor.Pulse(_q);
            }
        }
        
        public int Count
        {
            get
            {
                lock (_q)
                    return _q.Count;
            }
        }

        /// <summary>
        /// Blocks until an item is available. Count is checked again after each wake because
        /// another consumer may have taken the item first.
        /// </summary>
        public void Dequeue(out T ret)
        {
            lock (_q)
            {
                if (_q.Count > 0)
                {
                    ret = _q.Dequeue();
                    return;
                }
                        
                do
                {
                    if (Monitor.Wait(_q)) // await pulse
                    {
                        if (_q.Count > 0)
                        {
                            ret = _q.Dequeue();
                            return;
                        }
                    }
                }
                while (true);
            }
        }
        
        /// <summary>
        /// Returns true with an item, or false with default(T). It waits at most once: a zero or
        /// negative timeout does not wait, and a wake that finds the queue emptied by another
        /// consumer returns false without waiting out the remaining time.
        /// </summary>
        public bool Dequeue(out T ret,
                            TimeSpan towait)
        {
            ret = default(T);
            lock (_q)
            {
                if (_q.Count > 0)
                {
                    ret = _q.Dequeue();
                    return true;
                }
                        
                // simple one-shot
                if (towait > new TimeSpan(0))
                {
                    if (Monitor.Wait(_q, towait))
                    {
                        if (_q.Count > 0)
                        {
                            ret = _q.Dequeue();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The copy is taken under the lock, so callers can enumerate it while producers keep
        /// adding.
        /// </summary>
        public IEnumerable<T> WorkItemsSnapshot
        {
            get
            {
                lock (_q)
                    return new List<T>(_q);
            }
        }
    }

    /// <summary>
    /// Single-consumer callback loop: Post and Send enqueue work from any thread, and the thread
    /// calling Run executes it in order. Send blocks its caller until the callback has run, and
    /// Stop releases any such waiters.
    /// </summary>
    public class EventLoop
    {
        public EventLoop()
        {
            _cx = new EventLoopSynchronizationContext(this);
        }
        
        /// <summary>
        /// Queues postme so it is the first item dispatched once Run starts.
        /// </summary>
        public EventLoop(Action postme) : this()
        {
            Post(postme);
        }

        /// <summary>
        /// Event is set only for Send items; Post items leave it null.
        /// </summary>
        private struct SendOrPostWrapper
        {
            public object State;
            public SendOrPostCallback Callback;
            public ManualResetEvent Event;
        }
        private WorkQueue<SendOrPostWrapper> _q = 
            new WorkQueue<SendOrPostWrapper>();

        /// <summary>
        /// The event is set in finally so a Send caller is released even if its callback throws;
        /// the exception then propagates out of Run and ends the loop.
        /// </summary>
        private void _Dispatch(ref SendOrPostWrapper ret)
        {
            try
            {
                ret.Callback(ret.State);
            }
            finally
            {
                if (ret.Event != null)
                    ret.Event.Set();
            }
        }

        /// <summary>
        /// Guards _shutdown changes and _pendingsends, which links Stop to senders still waiting.
        /// </summary>
        private readonly object _lock = new object();
        private List<ManualResetEvent> _pendingsends = 
            new List<ManualResetEvent>();

        public void Run()
        {
            // Installing the context on this thread lets Send, and the context's own Send, detect
            // calls made from the loop thread, and lets code that captures the current context
            // post back here.
            SynchronizationContext.SetSynchronizationContext(_cx);
            try
            {
                while (!_shutdown)
                {
                    SendOrPostWrapper nextitem;
                    _q.Dequeue(out nextitem);
                    // Checked after the blocking Dequeue because Stop wakes the loop with an empty
                    // callback; that item and anything still queued are dropped, not run.
                    if (_shutdown) return;
                    _Dispatch(ref nextitem);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        public SynchronizationContext SynchronizationContext
        {
            get { return _cx; }
        }

        private readonly SynchronizationContext _cx;
        private bool _shutdown;

        /// <summary>
        /// Returns at once if already stopped. Otherwise it sets the flag and frees blocked Send
        /// callers, who return even though their callbacks may not run. It then posts a no-op to
        /// unblock the Dequeue in Run.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_shutdown)
                    return;
                _shutdown = true;
                foreach (ManualResetEvent ev in _pendingsends)
                {
                    // we can't leave anyone waiting at shutdown, this
                    // could deadlock
                    ev.Set();
                }
            }
            // enqueue something into the EventLoop to wake it up if it's
            // still alive so it can exit
            Post(delegate { });
        }

        public void Post(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                throw new ArgumentNullException("callback");

            _q.Enqueue(
                    new SendOrPostWrapper
                    { 
                        Callback = callback,
                        State = state
                    });
        }

        public void Send(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                throw new ArgumentNullException("callback");

            // Running inline on the loop thread avoids a deadlock: the loop would otherwise wait
            // for an item that only it can dispatch.
            if (SynchronizationContext.Current == _cx)
            {
                callback(state);
                return;
            }

            SendOrPostWrapper w = new SendOrPostWrapper
                                    {
                                        Event = new ManualResetEvent(false),
                                        Callback = callback,
                                        State = state
                                    };

            // Registering the event under the same lock Stop uses means either Stop sees it and
            // sets it, or this call sees _shutdown and returns without running the callback.
            lock (_lock)
            {
                if (_shutdown)
                    return;
                _pendingsends.Add(w.Event);
            }

            _q.Enqueue(w);

            // Returns when the callback finishes or when Stop sets the event.
            w.Event.WaitOne();
            
            lock (_lock)
            {
                _pendingsends.Remove(w.Event);
            }
        }

        /// <summary>
        /// Adapters for parameterless callbacks; state is passed as null.
        /// </summary>
        public void Post(Action handler)
        {
            Post((_) => handler(), null);
        }

        public void Send(Action handler)
        {
            Send((_) => handler(), null);
        }

        /// <summary>
        /// Forwards SynchronizationContext calls to the owning loop, so anything scheduled through
        /// this context runs on the loop thread.
        /// </summary>
        public class EventLoopSynchronizationContext :
            SynchronizationContext
        {
            private readonly EventLoop _loop;

            public EventLoopSynchronizationContext(EventLoop loop)
            {
                _loop = loop;
            }

            /// <summary>
            /// A copy is a new instance on the same loop. It is not equal to the original, so its
            /// Send falls through to the loop's own check against the loop's context.
            /// </summary>
            public override SynchronizationContext CreateCopy()
            {
                return new EventLoopSynchronizationContext(_loop);
            }

            public override
            void Post(SendOrPostCallback d, object state)
            {
                _loop.Post(d, state);
            }

            public override
            void Send(SendOrPostCallback d, object state)
            {
                // Runs inline when this instance is already current, for the same deadlock reason
                // as EventLoop.Send.
                if (Current == this)
                {
                    d(state);
                    return;
                }
                _loop.Send(d, state);
            }
        }
    }
}
