/*
 * Starts the runtime by creating the device target and window, then finding the bindings assembly
 * and the broox script in the first resource search path that holds each. It builds the script
 * context on a pool thread while the Engine is constructed on the calling thread. Once both exist,
 * it creates the LoadContext, loads the named atlas and publishes the engine, the load context and
 * several script objects into the context. A missing file returns false with err set, and a
 * failure building the script context throws.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Base;
using QuameRio;
using Imagoo;
using Zendazo.Runtime;

namespace Zendazo {
	public class ZendazoLoader {
		public static bool Load(bool rendertrace, string brooxfile, string bindingsdllfile, string atlasname, 
			out Engine engine, out QuameRio.Window window, out LoadContext loadcontext, out string err) {

			engine = null;
			window = null;
			loadcontext = null;
			err = null;

			PT.Start("ZendazoLoader.Load");
			PT.Start("Creating OpenGL Device Target");
			var device = new DeviceTarget(out window);
			PT.End();
			PT.Start("Loading Binding Assembly");
			string bindingspath = null;
			foreach(var rp in Base.Utils.ResourceSearchPaths) {
				if(File.Exists(Path.Combine(rp, bindingsdllfile))) {
					bindingspath = Path.Combine(rp, bindingsdllfile);
					break;
				}
			}
			if(bindingspath == null) {
				err = string.Format("File not found: {0} -- we searched: {1}", bindingsdllfile, string.Join(";", Base.Utils.ResourceSearchPaths));
				return false;
			}
			Assembly bindingsasm = Assembly.LoadFrom(bindingspath);
			PT.End();
			PT.Start("Resolving broox path");
			string brooxpath = null;
			foreach(var rp in Base.Utils.ResourceSearchPaths) {
				if(File.Exists(Path.Combine(rp, brooxfile))) {
					brooxpath = Path.Combine(rp, brooxfile);
					break;
				}
			}
			if(brooxpath == null) {
				err = string.Format("File not found: {0} -- we searched: {1}", brooxfile, string.Join(";", Base.Utils.ResourceSearchPaths));
				return false;
			}
			PT.End();
			ZendazoContext cx = null;
			Exception bce = null;
			// The wait handle joins the two threads. The worker sets it in finally, so WaitOne
			// returns whether or not construction threw, and cx and bce are only read after that.
			using(var mre = new ManualResetEvent(false)) {
				ThreadPool.QueueUserWorkItem((a)=> {
						try {
							PT.Start("Constructing Script Context");
							cx = new ZendazoContext(File.Open(brooxpath, FileMode.Open, FileAccess.Read, FileShare.Read).ReadToEnd(),
								new string[] { "QuameRio" }, bindingsasm);
							PT.End();
						} catch(Exception e) {
							bce = e;
						} finally {
							mre.Set();
						}
					});
				PT.Start("creating Engine");
				engine = new Engine(device, window);
				engine.RenderTrace = rendertrace;
				PT.End();
				PT.Start("waiting for script context");
				mre.WaitOne();
				if(bce != null) {
					throw new Exception("failed to create script context", bce);
				}
				if(cx == null) {
					throw new InvalidOperationException();
				}
				// The LoadContext needs both the engine and the finished script context, so it
				// cannot be created before the wait.
				loadcontext = new LoadContext(engine, cx, null);
				loadcontext.LoadAtlasByName(atlasname);
				PT.End();
			}
			PT.Start("setting up script context");
			cx.InjectDependency("engine", engine);
			cx.InjectDependency("loadcontext", loadcontext);
			// Scripts reach these objects by global name: ui, os, droo, and zendazo for the
			// context itself.
			cx.GlobalScope.Set("ui", new UiScriptObject(loadcontext));
			cx.GlobalScope.Set("os", new OsScriptObject(engine));
			cx.GlobalScope.Set("droo", new Droo(loadcontext));
			cx.GlobalScope.Set("zendazo", cx);
			PT.End();
			PT.End();
			return true;
		}
	}
}
