/*
 * Starts a debug HTTP server under /zendazo on port 6700 that renders inspection pages for the
 * engine. The route wrapper posts every handler's work to engine.DeviceTarget. Any startup
 * exception is logged as a warning rather than thrown, which leaves _server possibly unset.
 */
using System;
using System.IO;
using Eldelin.Http;
using Base;
using Cola;
using QuameRio;
using InspectTemplates;

namespace Zendazo {
	public class ZendazoInspect {
		Server _server;

		int _port = 6700;

		public ZendazoInspect(Engine engine) {
			try {
				_server = new Server("/zendazo");
				_server.GZipContent = true;
				_server.TempDirectory = Path.GetTempPath();
				_server.AddRouteWrapper((cb)=>(t)=>
							engine.DeviceTarget.Post(()=>cb(t)));
				_server.RouteExact(_server.Root, (t) => {
						_server.RespondAddSlash(t);
					});
				_server.RouteExact(_server.Root+"/", (t) => {
						_server.Respond(t, HttpStatusCode.OK, new inspect_root() {
								Engine = engine,
								HttpRoot = _server.Root,
								HttpData = _makedata(t)
								}.Render());
					});
				_server.RouteExact(_server.Root+"/api/broowidgets", (t) => {
						_server.Respond(t, HttpStatusCode.OK, new inspect_broowidgets() {
								Engine = engine,
								HttpRoot = _server.Root,
								HttpData = _makedata(t)
								}.Render());
					});
				Log.WriteInfo("Zendazo Debug Web GUI ready at http://localhost:{0}/zendazo/", _port);
				_server.Run(false, null, _port);
			} catch (Exception e) {
				Log.WriteWarning("Zendazo Debug Web GUI failed to start: "+e);
			}
		}

		/// <summary>
		/// Copies each key of t.D and its value into a JDictionary, which the templates receive as
		/// HttpData.
		/// </summary>
		JDictionary _makedata(Transaction t) {
			var d = new JDictionary();
			foreach(var k in t.D.AllKeys) {
				d[k] = t.D[k];
			}
			return d;
		}
	}
}
