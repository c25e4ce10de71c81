using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin;

namespace Zalsabex.ServiceProxies
{
    // Base of the JSON web-service proxies. A call POSTs a JSON object to <base url><service>/<version>/<path>;
    // the base URL is the override's (when it gives one), else the one passed in, else the service's default.
    // The reply is a JSON object; a failed HTTP exchange, a body that is not JSON or a "status" other than
    // Success gives a failed result.
    public abstract class BaseProxy
    {
        private readonly string _defaulturl;
        private readonly int _version;
        private readonly string _servicename;
        private readonly Func<string> _overridebaseurl;
        private readonly string _baseurl;

        protected BaseProxy(string defaulturl, int version, string servicename, Func<string> overridebaseurl, string baseurl)
        {
            _defaulturl = defaulturl;
            _version = version;
            _servicename = servicename;
            _overridebaseurl = overridebaseurl;
            _baseurl = baseurl;
        }

        public string BaseUrl
        {
            // Evaluated on every call, so a changed override applies to the next request. Only
            // null falls through; an empty string from the override is used as is.
            get { return (_overridebaseurl == null ? null : _overridebaseurl()) ?? _baseurl ?? _defaulturl; }
        }

        protected virtual EasyHttp.Params DefaultParams()
        {
            return new EasyHttp.Params();
        }

        protected async Task<Result<JDictionary>> PostJSON(string path, JDictionary body, CancellationToken ctok)
        {
            var p = DefaultParams();
            p.Url = BaseUrl.TrimEnd('/') + "/" + _servicename + "/" + _version + "/" + path;
            p.Content = EasyHttp.ContentFromJSON(body);
            var r = await EasyHttp.PostAsync(p, ctok).ConfigureAwait(false);
            if (!r.IsSuccess)
                return new Result<JDictionary>(r.StatusCode >= 998 ? Status.NetworkError : HttpClient.HttpError, string.Format("[{0}] {1}: HTTP {2} {3}", _servicename, path, r.StatusCode, r.Text));
            JDictionary reply;
            try
            {
                // A body that is valid JSON but not an object throws InvalidCastException here and
                // is reported like unparseable text.
                reply = (JDictionary)JSON.JsonDecode(r.Text);
            }
            catch (Exception e)
            {
                return new Result<JDictionary>(Status.InvalidRemoteData, e.Message);
            }
            // A reply without "status" counts as success.
            var status = reply.GetOptString("status", Status.Success);
            if (status != Status.Success)
                return new Result<JDictionary>(status, reply.GetOptString("message"));
            return reply;
        }
    }
}
