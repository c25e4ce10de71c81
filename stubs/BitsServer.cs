// Stand-in for the Bits config server (remote, not to be had): on loopback, answers
// GET /?prefix=a&prefix=b with a JSON object of the configured values whose keys start with one of the
// prefixes (all values when no prefix is given), the protocol Base.Bits.Update reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Base;

namespace Stubs
{
    public class BitsServer : IDisposable
    {
        private readonly LoopbackHttpServer _http;
        private readonly JDictionary _values;

        public BitsServer(JDictionary values)
        {
            _values = values;
            _http = new LoopbackHttpServer(_Handle);
        }

        public string Url
        {
            get { return _http.BaseUrl; }
        }

        private void _Handle(System.Net.HttpListenerContext cx)
        {
            var prefixes = cx.Request.QueryString.GetValues("prefix") ?? new string[0];
            var reply = new JDictionary();
            lock (_values)
            {
                foreach (var kv in _values)
                {
                    var key = (string)kv.Key;
                    if (prefixes.Length == 0 || prefixes.Any(key.StartsWith))
                        reply[key] = kv.Value;
                }
            }
            LoopbackHttpServer.Respond(cx, 200, "application/json", Encoding.UTF8.GetBytes(JSON.JsonEncode(reply)));
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
