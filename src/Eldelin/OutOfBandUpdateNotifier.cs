/*
 * Recognises the nonstandard HTTP status 560 from a web service. When it is seen, the code logs a
 * warning, raises UpdateScanRequired and returns true. Any other status, or a WebException that
 * has no HTTP response, returns false.
 */
using System;
using System.Net;

namespace Eldelin
{
    public static class OutOfBandUpdateNotifier
    {
        public static event Action UpdateScanRequired;

        public static bool Check(WebException we)
        {
            var r = we.Response as HttpWebResponse;
            return (r != null) && Check(r.StatusCode);
        }

        public static bool Check(HttpStatusCode statuscode)
        {
            // Copying the handler first means a subscriber detaching after the null check cannot
            // null it before the call.
            var us = UpdateScanRequired;
            if ((HttpStatusCode)560 == statuscode)
            {
                Base.Log.WriteWarning("[base/updater] A Zalsabex web service said we are badly in need of update! (560)");
                if (us != null) us();
                return true;
            }
            return false;
        }
    }
}
