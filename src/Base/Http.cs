using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Eldelin;

namespace Base
{
    // A finished HTTP exchange: status code and body. Status 998 (timeout) and 999 (no response) carry
    // the error text as body.
    public class HttpResult
    {
        public int StatusCode { get; private set; }
        public byte[] Body { get; private set; }

        // Reads the whole response, then disposes it.
        public HttpResult(HttpWebResponse response)
        {
            using (response)
            {
                StatusCode = (int)response.StatusCode;
                using (var s = response.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    Body = ms.ToArray();
                }
            }
        }

        public HttpResult(string message, int statuscode)
        {
            StatusCode = statuscode;
            Body = Encoding.UTF8.GetBytes(message ?? "");
        }

        public bool IsSuccess
        {
            get { return StatusCode >= 200 && StatusCode < 300; }
        }

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    // Callback-style HTTP on EasyHttp: the body of a 2xx reply goes through parser; the callback runs on the
    // caller's thread (see CallingThread).
    public static class HttpClient
    {
        public const string HttpError = "HttpError";

        public static void GET<T>(string url, Func<ByteBuffer, Result<T>> parser, ResultCallback<T> cb, Dictionary<string, string> headers = null, string useragent = null)
        {
            _Query(EasyHttp.HttpMethod.Get, new EasyHttp.Params { Url = url, Headers = headers, UserAgent = useragent }, parser, cb);
        }

        public static void POST<T>(string url, ByteBuffer body, Func<ByteBuffer, Result<T>> parser, ResultCallback<T> cb, Dictionary<string, string> headers = null, string contenttype = null, string useragent = null)
        {
            var content = EasyHttp.ContentFromBytes(body.Data, 0, body.Length, contenttype);
            _Query(EasyHttp.HttpMethod.Post, new EasyHttp.Params { Url = url, Headers = headers, UserAgent = useragent, Content = content }, parser, cb);
        }

        private static async void _Query<T>(EasyHttp.HttpMethod method, EasyHttp.Params p, Func<ByteBuffer, Result<T>> parser, ResultCallback<T> cb)
        {
            var ccontext = CallingThread.Current;
            Result<T> result;
            try
            {
                var r = await EasyHttp.QueryAsync(method, p).ConfigureAwait(false);
                if (r.IsSuccess)
                    result = parser(ByteBuffer.Get(r.Body));
                else if (r.StatusCode >= 998)
                    result = new Result<T>(Status.NetworkError, r.Text);
                else
                    result = new Result<T>(HttpError, string.Format("HTTP {0}: {1}", r.StatusCode, r.Text));
            }
            catch (Exception e)
            {
                result = new Result<T>(Status.NetworkError, e.ToString());
            }
            ccontext.Post(() => cb(result));
        }
    }
}
