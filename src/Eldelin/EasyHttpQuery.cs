/*
 * Sends one HTTP request through HttpWebRequest and turns each outcome into an HttpResult, except
 * cancellation by the caller, which is thrown as OperationCanceledException. Callers fill a Params
 * object with the URL, query pairs, headers and an optional Content body. QueryAsync appends the
 * query string, copies the settings onto the request, streams the body, then awaits the response.
 * Content subclasses keep their own headers, which QueryAsync maps onto the request, and multipart
 * content writes nested parts between boundaries. The only shared state is a counter that numbers
 * requests for log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Base;
using System.Diagnostics;

namespace Eldelin
{
    public class EasyHttp
    {
        /// <summary>
        /// Per-request options; null members are skipped when the request is built, and Trace
        /// starts as true so logging is on unless turned off.
        /// </summary>
        public class Params
        {
            public string Url { get; set; }
            public Dictionary<string, string> UrlQueryString { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            public Content Content { get; set; }
            public string AcceptType { get; set; }
            public string Authorization { get; set; }
            public DateTime? Date { get; set; }
            public string UserAgent { get; set; }
            public CookieContainer CookieJar { get; set; }
            public TimeSpan? TimeOut { get; set; }
            public bool Trace { get; set; }

            public Params()
            {
                Trace = true;
            }
        }

        /// <summary>
        /// The enum names double as HTTP verbs: QueryAsync upper-cases them, so Post becomes
        /// "POST".
        /// </summary>
        public enum HttpMethod
        {
            Post,
            Put,
            Get,
            Delete,
        }

        /// <summary>
        /// Incremented atomically so concurrent calls get distinct ids in their trace lines.
        /// </summary>
        static long _request_id;

        /// <summary>
        /// Timeouts and caller cancellation both work by aborting the request from a token
        /// callback, which makes the pending operation fail with WebException. The catch blocks
        /// tell the cause apart by checking the caller token first, then the timeout source. A
        /// caller cancel throws OperationCanceledException, a timeout returns status 998, an HTTP
        /// error response returns its real status, and other failures return 999 with the exception
        /// text.
        /// </summary>
        public static async Task<HttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken))
        {
            var request_id = Interlocked.Increment(ref _request_id);
            // Without p.TimeOut, POST and PUT get 600 s and GET and DELETE get 120 s; the
            // countdown starts when the source is created, so URL building and body upload count
            // against it.
            var default_timeout = (method==HttpMethod.Post || method==HttpMethod.Put) ? TimeSpan.FromSeconds(600) : TimeSpan.FromSeconds(120);
            var timeout = p.TimeOut ?? default_timeout;
            var timeout_cts = new CancellationTokenSource(timeout);
            var timer = new Stopwatch();
            timer.Start();

            // Set before the try so the catch blocks always have a value to log.
            string url = "<<Unassigned>>";
            try
            {
                url = p.Url;

                if (p.UrlQueryString != null)
                {
                    // Pairs with a null key or null value are dropped; if none remain, the URL is
                    // left unchanged.
                    var qs = p.UrlQueryString.Where(x => x.Key != null && x.Value != null).ToList();
                    if (qs.Count > 0)
                    {
                        if (url.IndexOf("?") >= 0)
                            url += "&";
                        else
                            url += "?";
                        url += string.Join("&", qs.Select(x => string.Format("{0}={1}", Utils.UrlEncode(x.Key), Utils.UrlEncode(x.Value))));
                    }
                }

                HttpWebRequest req;

                try
                {
                    // No abort callback is registered yet, so a token that is already canceled is
                    // caught here, before any request object exists.
                    canceltoken.ThrowIfCancellationRequested();
                    req = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                }
                catch (Exception e)
                {
                    if (p.Trace)
                    {
                        Base.Log.WriteError("[easyhttp] error parsing url: {0}\n{1}", url, e);
                    }
                    // Rethrown and then turned into a 999 result by the outer generic catch, since
                    // an invalid URI is not a WebException.
                    throw;
                }

                // The registrations are disposed when this block ends, so a token that fires after
                // the response has arrived no longer aborts the request.
                using (timeout_cts.Token.Register(() => req.Abort(), useSynchronizationContext: false))
                using (canceltoken.Register(() => req.Abort(), useSynchronizationContext: false))
                {
                    req.Method = method.ToString().ToUpper();
                    req.AutomaticDecompression = DecompressionMethods.GZip;

                    req.UserAgent = p.UserAgent ?? UserAgentStrings.ZalsabexExternal;

                    if (p.CookieJar != null)
                        req.CookieContainer = p.CookieJar;

                    if (p.Authorization != null)
                        req.Headers.Add("Authorization", p.Authorization);

                    if (p.Date != null)
                        req.Date = p.Date.Value;

                    if (p.AcceptType != null)
                        req.Accept = p.AcceptType;

                    if (p.Headers != null)
                    {
                        foreach (var header in p.Headers)
                        {
                            // Entries with a null key or value are skipped rather than passed to
                            // Headers.Add.
                            if (header.Key != null && header.Value != null)
                                req.Headers.Add(header.Key, header.Value);
                        }
                    }

                    if (p.Content != null)
                    {
                        if (p.Content.Headers != null)
                        {
                            foreach (var header in p.Content.Headers)
                            {
                                if (header.Key != null && header.Value != null)
                                {
                                    // Content-Type and Content-Length go through the request's
                                    // properties because HttpWebRequest rejects them as restricted
                                    // headers in Headers.Add; every other content header is added
                                    // as-is. Lower-casing makes the match case-insensitive.
                                    switch (header.Key.ToLower())
                                    {
                                        case "content-type":
                                            req.ContentType = header.Value;
                                            break;
                                        case "content-length":
                                            // Convert.ToInt64 throws on a non-numeric value, which
                                            // ends in the generic catch as a 999 result.
                                            req.ContentLength = Convert.ToInt64(header.Value);
                                            break;
                                        default:
                                            req.Headers.Add(header.Key, header.Value);
                                            break;
                                    }
                                }
                            }
                        }

                        // Only requests with a body log a start line; requests without one log
                        // only when they complete.
                        if (p.Trace)
                        {
                            Base.Log.WriteDebug("[easyhttp] [{0}] {1} to {2}", request_id, req.Method, req.RequestUri);
                        }

                        {
                            canceltoken.ThrowIfCancellationRequested();
                            // The body is written before the response is requested, and disposing
                            // the stream completes the upload. An exception from the content's
                            // CopyToStreamAsync ends in the generic catch.
                            using (var req_stream = await Task.Factory.FromAsync(req.BeginGetRequestStream, req.EndGetRequestStream, req))
                                await p.Content.CopyToStreamAsync(req_stream);
                        }
                    }
                    else
                    {
                        if (method == HttpMethod.Post || method == HttpMethod.Put)    // we need the Content-Length header even if our content is length 0
                            req.ContentLength = 0;
                    }

                    // This is the last explicit check; after it, only the abort callbacks react to
                    // cancellation.
                    canceltoken.ThrowIfCancellationRequested();
                    // HttpWebRequest reports 4xx and 5xx statuses as a WebException carrying the
                    // response, so only success-range responses arrive here.
                    var ret = new HttpResult((HttpWebResponse)await Task.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, req));
                    timer.Stop();
                    if (p.Trace)
                    {
                        Base.Log.WriteDebug("[easyhttp] [{0}] {1} to {2} returned after {3} ms, status code: {4}", request_id, req.Method, req.RequestUri, timer.ElapsedMilliseconds, ret.StatusCode);
                    }
                    return ret;
                }
            }
            catch (OperationCanceledException)
            {
                // Placed ahead of the generic catch so ThrowIfCancellationRequested failures
                // propagate instead of becoming a 999 result.
                throw;
            }
            catch (WebException we)
            {
                // An abort by the caller's token surfaces as a WebException; it is rethrown as
                // OperationCanceledException with the original as inner exception.
                if (canceltoken.IsCancellationRequested)
                {
                    if (p.Trace)
                    {
                        Base.Log.WriteDebug("[easyhttp] [{3}] {0} to {1} canceled after {2} ms", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
                    }
                    throw new OperationCanceledException(we.Message, we, canceltoken);
                }

                // A timeout abort is returned as a result rather than thrown, so callers see
                // status 998 instead of an exception.
                if (timeout_cts.IsCancellationRequested)
                {
                    if (p.Trace)
                    {
                        Base.Log.WriteDebug("[easyhttp] [{3}] {0} to {1} timed out after {2} ms", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
                    }

                    // 998 arbitrarily chosen as return as this is in minority use range (> 900)
                    return new HttpResult("Request canceled using cancellation token", statuscode: 998);
                } 

                // Error statuses such as 404 arrive here with the server's response attached and
                // are returned like a normal response.
                if (we.Response != null)
                {
                    var ret = new HttpResult((HttpWebResponse)we.Response);
                    if (p.Trace)
                    {
                        Base.Log.WriteDebug("[easyhttp] [{4}] {0} to {1} returned after {2} ms, status code: {3}", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, ret.StatusCode, request_id);
                    }
                    return ret;
                }
                // 999 arbitrarily chosen as return as this is in minority use range (> 900)
                if (p.Trace)
                {
                    Base.Log.WriteException(String.Format("[easyhttp] [{0}] {1} {2} web exception without response: ", request_id, method.ToString(), url), we);

                }
                // Failures with no response, such as connection errors, are returned with the full
                // exception text as the message.
                return new HttpResult(we.ToString(), statuscode: 999);
            }
            catch (Exception e)
            {
                if (p.Trace)
                {
                    Base.Log.WriteException("[easyhttp] " + method.ToString() + " " + url + " exception: ", e);
                }
                // Any other failure, such as an invalid URL or an unreadable Content-Length,
                // becomes a 999 result.
                return new HttpResult(e.ToString(), statuscode: 999);
            }
        }

        /// <summary>
        /// Shorthands for QueryAsync with a fixed method; PUT and DELETE must call QueryAsync
        /// directly.
        /// </summary>
        public static async Task<HttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken))
        { 
            return await QueryAsync(HttpMethod.Get, p, token);
        }

        public static async Task<HttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken))
        { 
            return await QueryAsync(HttpMethod.Post, p, token);
        }

        /// <summary>
        /// Base for request bodies: each instance owns a header dictionary that QueryAsync copies
        /// onto the request, and subclasses write their bytes in CopyToStreamAsync.
        /// </summary>
        public abstract class Content
        {
            public Dictionary<string, string> Headers { get; set; }

            long? _contentlength;
            public long? ContentLength
            {
                get { return _contentlength; }
                // Keeps the Content-Length header in step with the property: a value writes it as
                // decimal text, and null removes it.
                protected set
                {
                    _contentlength = value;
                    if (_contentlength != null)
                        Headers["Content-Length"] = _contentlength.Value.ToString();
                    else
                        Headers.Remove("Content-Length");
                }
            }

            /// <summary>
            /// Headers is created first so the ContentLength setter in subclass constructors can
            /// write into it.
            /// </summary>
            protected Content(string contenttype = null)
            {
                Headers = new Dictionary<string, string>();
                if (contenttype != null)
                    Headers["Content-Type"] = contenttype;
            }

            public abstract Task CopyToStreamAsync(Stream dest);
        }

        /// <summary>
        /// Builds a multipart body from nested Content parts written in insertion order; it sets no
        /// Content-Length of its own.
        /// </summary>
        public class MultiPartContent : Content, IEnumerable<Content>
        {
            string _boundary;
            List<Content> _contents = new List<Content>();

            public MultiPartContent(string contenttype = null)
                : base(null)
            {
                // The "N" format gives 32 hex digits with no hyphens, used as the boundary string.
                _boundary = Guid.NewGuid().ToString("N");
				// The base gets null and Content-Type is set here because the boundary parameter
				// must be appended; the default type is multipart/mixed.
				Headers["Content-Type"] = String.Format("{0}; boundary=\"{1}\"", contenttype??"multipart/mixed", _boundary);
            }

            public void Add(Content content)
            {
                _contents.Add(content);
            }

            public void Remove(Content content)
            {
                _contents.Remove(content);
            }

            public void RemoveAt(int idx)
            {
                _contents.RemoveAt(idx);
            }

            public Content this[int idx]
            {
                get { return _contents[idx]; }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public IEnumerator<Content> GetEnumerator()
            {
                return _contents.GetEnumerator();
            }

            /// <summary>
            /// Each part is written as CRLF "--boundary" CRLF, one "Name: value" line per header, a
            /// blank line, then the part's own bytes. After the last part comes CRLF "--boundary--"
            /// CRLF; with no parts, only that closing delimiter is written.
            /// </summary>
            public async override Task CopyToStreamAsync(Stream dest)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var content in _contents)
                {
                    sb.AppendFormat("\r\n--{0}\r\n", _boundary);
                    foreach (var header in content.Headers)
                        sb.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
                    sb.Append("\r\n");
                    var buf = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    await dest.WriteAsync(buf, 0, buf.Length);

                    await content.CopyToStreamAsync(dest);

                    // Cleared so the next part's preamble does not repeat this one's.
                    sb.Clear();
                }
                sb.AppendFormat("\r\n--{0}--\r\n", _boundary);
                {
                    var buf = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                    await dest.WriteAsync(buf, 0, buf.Length);
                }
                sb.Clear();
            }
        }

        public class MultiPartFormContent : MultiPartContent
        {
            public MultiPartFormContent(string contenttype = "multipart/form-data")
                : base(contenttype)
            { }

            /// <summary>
            /// The field name is inserted unquoted and the filename in double quotes; any existing
            /// Content-Disposition on the part is replaced.
            /// </summary>
            public void Add(Content content, string name, string filename = null)
            {
                if (filename == null)
                    content.Headers["Content-Disposition"] = string.Format("form-data; name={0}", name);
                else
                    content.Headers["Content-Disposition"] = string.Format("form-data; name={0}; filename=\"{1}\"", name, filename);

                Add(content);
            }
        }

        class StreamContent : Content
        {
            Stream _stream;

            protected StreamContent()
                : base(null)
            { }

            public StreamContent(Stream stream, string contenttype=null)
                : base(contenttype)
            {
                _stream = stream;
                // The length is what remains from the current position, e.g. a 100-byte stream at
                // position 40 gives 60; non-seekable streams get no Content-Length header.
                if (stream.CanSeek)
                    ContentLength = stream.Length-stream.Position;
            }

            public override async Task CopyToStreamAsync(Stream dest)
            {
                // Copies from the stream's current position to its end; the source stream is not
                // disposed here.
                await _stream.CopyToAsync(dest);
            }
        }

        class BytesContent : Content
        {
            byte[] _data;
            int _offset;
            int _length;

            protected BytesContent()
                : base(null)
            { }

            /// <summary>
            /// Sends data from offset for length bytes and always sets Content-Length to length.
            /// </summary>
            public BytesContent(byte[] data, int offset, int length, string contenttype = null)
                : base(contenttype)
            {
                _data = data;
                _offset = offset;
                _length = length;
                ContentLength = _length;
            }

            public async override Task CopyToStreamAsync(Stream dest)
            {
                await dest.WriteAsync(_data, _offset, _length);
            }
        }

        public static Content ContentFromBytes(byte[] buf, int offset = 0, int count = -1, string contenttype = null)
        {
            // A count of -1 means "to the end": a 10-byte buffer with offset 4 gives count 6.
            if (count == -1)
                count = buf.Length - offset;
            return new BytesContent(buf, offset, count, contenttype);
        }

        public static Content ContentFromString(string str, string contenttype = null)
        {
            // Encoded as UTF-8 without a byte-order mark, so Content-Length is the byte count, not
            // the character count.
            return ContentFromBytes(System.Text.Encoding.UTF8.GetBytes(str), 0, -1, contenttype);
        }

        public static Content ContentFromStream(Stream s, string contenttype = null)
        {
            return new StreamContent(s, contenttype);
        }

        public static Content ContentFromPostForm(IEnumerable<KeyValuePair<string, string>> vals)
        {
            var sb = new System.Text.StringBuilder();
            // Keys and values are escaped with Uri.EscapeDataString and joined with &, e.g. {a: "x
            // y"} gives "a=x%20y"; a null key or value makes EscapeDataString throw.
            foreach (var kv in vals)
            {
                if (sb.Length > 0)
                    sb.Append('&');
                sb.AppendFormat("{0}={1}", Uri.EscapeDataString(kv.Key), Uri.EscapeDataString(kv.Value));
            }
            return ContentFromString(sb.ToString(), "application/x-www-form-urlencoded");
        }

        /// <summary>
        /// Arguments alternate name and value; an odd count throws, and pairs where either item is
        /// null are dropped.
        /// </summary>
        public static Content ContentFromPostForm(params string[] p)
        {
            if (p.Length % 2 != 0)
                throw new Exception("passed odd number of args");

            var l = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < p.Length; i += 2)
            {
                if (p[i] != null && p[i + 1] != null)
                    l.Add(new KeyValuePair<string, string>(p[i], p[i + 1]));
            }

            return ContentFromPostForm(l);
        }

        public static Content ContentFromJSON(Base.JDictionary j)
        {
            // Serializes the dictionary with ToOneLine and sends it as UTF-8 with type
            // application/json.
            return ContentFromString(j.ToOneLine(), "application/json");
        }
    }
}
