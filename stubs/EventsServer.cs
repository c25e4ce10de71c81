// Stand-in for the analytics events server (remote, not to be had): on loopback, POST
// <Url>eventservice/1/events/push with {"events": [...], "branch": ...} (what EventsProxy sends) answers
// {"status": "Success", "results": {<user id>: <code>}} for the first user id of each event, with code Code
// (200 unless set); the events answered 200 are stored in Events.
using System;
using System.Collections.Generic;
using System.Text;
using Base;

namespace Stubs
{
    public class EventsServer : IDisposable
    {
        private readonly LoopbackHttpServer _http;

        public ushort Code = 200;
        public readonly List<JDictionary> Events = new List<JDictionary>();
        public int Requests;

        public EventsServer()
        {
            _http = new LoopbackHttpServer(_Handle);
        }

        // what EventsProxy.OverrideBaseUrl should say
        public string Url
        {
            get { return _http.BaseUrl; }
        }

        private void _Handle(System.Net.HttpListenerContext cx)
        {
            if (cx.Request.HttpMethod != "POST" || cx.Request.Url.AbsolutePath != "/eventservice/1/events/push")
            {
                LoopbackHttpServer.Respond(cx, 404, null, null);
                return;
            }
            var body = (JDictionary)JSON.JsonDecode(LoopbackHttpServer.ReadBody(cx.Request));
            var results = new JDictionary();
            lock (Events)
            {
                Requests++;
                foreach (JDictionary ev in body.GetOptList("events"))
                {
                    results[(string)((JList)ev["user_ids"])[0]] = Code;
                    if (Code == 200)
                        Events.Add(ev);
                }
            }
            var reply = new JDictionary { { "status", "Success" }, { "results", results } };
            LoopbackHttpServer.Respond(cx, 200, "application/json", Encoding.UTF8.GetBytes(JSON.JsonEncode(reply)));
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
