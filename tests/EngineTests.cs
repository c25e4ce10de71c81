/*
 * These tests drive the shared running program on its GUI thread through `_app.OnGui`. Each test
 * builds a window from script assembly text with `NewWindow`, which also fills `_cx` and `_lc`,
 * then adds widgets and draws a frame. It then checks pixels read back as packed 0xRRGGBB ints, or
 * the script globals that clicks change. One test serves a PNG from a loopback HTTP server and
 * waits outside `OnGui` until the download lands. Another reads the widget tree from the
 * inspection page over HTTP. Tests in the same xUnit collection run one at a time, so they can
 * share the single `Running` fixture.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using QuameRio;
using Xunit;
using Zendazo;
using Zendazo.Runtime;
using Zendazo.Tools;

// The engine of the running program (tests/Running.cs), with a script context and a LoadContext (the shipped ui atlas)
// made as ZendazoLoader makes them; frames drawn by Mesa under Xvfb are read back from the X window.
[Collection("gui")]
public class EngineTests : IDisposable
{
	// A click action that counts into the global "clicks".
	internal const string Program = @"
scope clickscope
  args
end
code clicked
  LOAD_DYNAMIC ""clicks"" r0
  LIT_INT 1 r1
  OP_ADD r0 r1 r2
  STORE_DYNAMIC ""clicks"" r2
  RETURN_UNDEFINED
end
code init_clicks
  LIT_INT 0 r0
  RETURN r0
end
scope global
  clicks init_clicks
end
code main
  LIT_ACTION clickscope clicked r0
  RETURN r0
end
entry """" global global
entry """" main main";

	/// <summary>
	/// The shared fixture that owns the GUI thread, engine, root window and frame capture.
	/// </summary>
	readonly Running _app;
	/// <summary>
	/// `_cx` and `_lc` are set only through the out parameters of `NewWindow`, so they are null
	/// until a test calls it on the GUI thread.
	/// </summary>
	ZendazoContext _cx;
	LoadContext _lc;
	/// <summary>
	/// The last window a test opened; `Dispose` hides it so it does not show in the next test's
	/// frames.
	/// </summary>
	WindowWidget _win;

	public EngineTests(Running app)
	{
		_app = app;
	}

	public void Dispose()
	{
		// Tests that never called `NewWindow` leave this null and skip the GUI call.
		if (_win != null)
			_app.OnGui(() => _win.Visible = false);
	}

	// On the GUI thread: the program's window, over the running program's own (Running.NewWindow).
	WindowWidget NewWindow(string program = Program)
	{
		// The assignment records the window for `Dispose` and returns it in one step.
		return _win = _app.NewWindow(program, typeof(Engine).Assembly, out _cx, out _lc);
	}

	static PointF Center(Widget w)
	{
		// Adds half the size to the on-screen location, e.g. a 16x16 widget at (10, 20) gives (18,
		// 28).
		float x, y;
		w.GetRealLocation(out x, out y);
		return new PointF(x + w.Size.Width / 2, y + w.Size.Height / 2);
	}

	[Fact]
	public void A_frame_shows_a_solid_background_an_atlas_icon_and_a_line_of_text()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var icon = new ImageWidget(_app.Engine, _lc);
			icon.Image = "logo";
			win.AddChild(icon, null, "topleft", new NullSize(16, 16));
			var label = new LabelWidget(_app.Engine, _lc);
			label.__fontprop = "test";
			label.__textcolorprop = "#ffffff";
			label.__textprop = "HHHH";
			win.AddChild(label, null, "middlecenter", new NullSize(200, 40));
			_app.Frame();

			// The pixel 2 px in from the bottom-right corner lies outside both widgets, so it must
			// show the solid red background.
			var area = _app.Root.Window.RenderAreaSize;
			Assert.Equal(0xff0000, _app.Pixel(area.Width - 2, area.Height - 2));
			var ic = Center(icon);
			Assert.Equal(0x00a0ff, _app.Pixel(ic.X, ic.Y));
			float lx, ly;
			label.GetRealLocation(out lx, out ly);
			// Scans one row through the label's vertical middle; "HHHH" in white must light at
			// least 4 pixels across it.
			int white = 0;
			for (float x = lx; x < lx + label.Size.Width; x++)
				if (_app.Pixel(x, ly + label.Size.Height / 2) == 0xffffff)
					white++;
			Assert.True(white >= 4, "white text pixels across the label: " + white);
		});
	}

	[Fact]
	public void A_diagonal_gradient_and_a_tiled_image_file_draw_as_their_drawables_say()
	{
		// Writes a 4x4 lime PNG to a fixed temp path for the tiled drawable to load.
		var png = Path.Combine(Path.GetTempPath(), "ralvevan-tests-tile.png");
		using (var bmp = new Bitmap(4, 4)) {
			using (var g = Graphics.FromImage(bmp))
				g.Clear(Color.Lime);
			bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
		}
		_app.OnGui(() => {
			var win = NewWindow();
			// "3-7": colour1 at the corner where the "2-8" gradient's colour1 edge meets the "6-4" one's (vertex 1)
			_lc.DrawableCache["test_gradient"] = new GradientColorDrawable(_lc) { __brooonly_MyColor1 = "#ff0000", __brooonly_MyColor2 = "#0000ff", Direction = "3-7" };
			// a file name without the "~/" prefix is a resource path (here an absolute one)
			_lc.DrawableCache["test_tile"] = new ImageDrawable(_lc) { __brooonly_Image = png, __brooonly_MyColor = "#ffffff", Gravity = "tiled" };
			var gradient = new ImageWidget(_app.Engine, _lc);
			gradient.Image = "test_gradient";
			win.AddChild(gradient, null, "topleft", new NullSize(64, 64));
			var tile = new ImageWidget(_app.Engine, _lc);
			tile.Image = "test_tile";
			win.AddChild(tile, new Padding(0, 0, 0, 100), "topleft", new NullSize(32, 32));
			_app.Frame();

			// Samples near the top-right and bottom-left corners of the 64x64 gradient placed
			// top-left: the first must be mostly red (red channel above 0xc0, blue below 0x40),
			// the second mostly blue.
			int topright = _app.Pixel(62, 1), bottomleft = _app.Pixel(1, 62);
			Assert.True(topright >> 16 > 0xc0 && (topright & 0xff) < 0x40, topright.ToString("x6"));
			Assert.True(bottomleft >> 16 < 0x40 && (bottomleft & 0xff) > 0xc0, bottomleft.ToString("x6"));
			// The tile's centre must show the PNG's lime.
			var c = Center(tile);
			Assert.Equal(0x00ff00, _app.Pixel(c.X, c.Y));
		});
	}

	[Fact]
	public void A_click_on_the_window_runs_the_action_of_the_widget_under_it()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var label = new LabelWidget(_app.Engine, _lc);
			label.__fontprop = "test";
			label.__textprop = "click me";
			object action;
			// The entry "main" returns the `LIT_ACTION` value, the action that adds 1 to "clicks".
			Assert.True(_cx.TryGetObject("", "main", out action));
			label.ClickAction = (IAction)action;
			win.AddChild(label, null, "middlecenter", new NullSize(100, 40));
			_app.Frame();

			// (4, 4) lies away from the label centred in the window, so "clicks" stays at its
			// initial 0; a click at the label centre runs the action once and gives 1.
			_app.Click(new PointF(4, 4));
			Assert.Equal(0.0, _cx.GlobalScope.Get("clicks").GetNumber());
			_app.Click(Center(label));
			Assert.Equal(1.0, _cx.GlobalScope.Get("clicks").GetNumber());
		});
	}

	[Fact]
	public void A_dynamic_image_from_a_url_is_drawn_and_kept_in_the_image_cache_under_its_ETag()
	{
		// A fresh directory per run keeps images cached by earlier runs from satisfying the first
		// request.
		ImageCache.Initialize(Path.Combine(Path.GetTempPath(), "ralvevan-tests-images-" + Guid.NewGuid().ToString("n")), 16);
		byte[] png;
		using (var bmp = new Bitmap(4, 4))
		using (var ms = new MemoryStream()) {
			using (var g = Graphics.FromImage(bmp))
				g.Clear(Color.Lime);
			bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			png = ms.ToArray();
		}
		// The handler counts every request and answers a request carrying the "v1" ETag with 304;
		// any other request gets the PNG with that ETag and `max-age=0`, so the cached copy
		// expires immediately.
		int requests = 0, revalidated = 0;
		using (var server = new Stubs.LoopbackHttpServer(cx => {
			requests++;
			if (cx.Request.Headers["If-None-Match"] == "\"v1\"") {
				revalidated++;
				Stubs.LoopbackHttpServer.Respond(cx, 304, null, null);
				return;
			}
			cx.Response.Headers["ETag"] = "\"v1\"";
			cx.Response.Headers["Cache-Control"] = "max-age=0";
			Stubs.LoopbackHttpServer.Respond(cx, 200, "image/png", png);
		})) {
			var url = server.BaseUrl + "cover.png";
			// the ImageSpec literal a UI program gives a dynamicimage's "image"
			var literal = string.Concat(System.Text.Encoding.UTF8.GetBytes(url + ",64").Select(b => b.ToString("x2")));
			DynamicImageWidget image = null;
			_app.OnGui(() => {
				var win = NewWindow(Program + @"
type imagespec ""QuameRio.ImageSpec, RalveVan"" token
code cover
  LIT_CUSTOMVAL imagespec " + literal + @" r0
  RETURN r0
end
entry """" cover cover");
				object spec;
				Assert.True(_cx.TryGetObject("", "cover", out spec));
				image = new DynamicImageWidget(_app.Engine, _lc);
				image._ScaleMode = (int)ImageScaleMode.Stretch;
				image._Image = spec;
				win.AddChild(image, null, "middlecenter", new NullSize(40, 40));
			});
			// Polls until the widget has loaded its image, before drawing the frame.
			Running.WaitFor(() => image.property_dynamic_image != null);
			_app.OnGui(() => {
				_app.Frame();
				var c = Center(image);
				Assert.Equal(0x00ff00, _app.Pixel(c.X, c.Y));
				});
			// Drawing the widget fetched the image exactly once.
			Assert.Equal(1, requests);
			// expired at once (max-age=0): asked again with the cached ETag, answered 304, read from the image cache
			Assert.Equal(png, new UrlImageSpec(url, 64).GetImageStream().ReadToEnd());
			Assert.Equal(1, revalidated);
		}
	}

	[Fact]
	public void The_inspect_page_on_port_6700_serves_the_widget_tree_of_the_running_program()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var label = new LabelWidget(_app.Engine, _lc);
			label.Name = "greeting";
			label.__fontprop = "test";
			label.__textprop = "hello";
			win.AddChild(label, null, "middlecenter", new NullSize(100, 40));
		});
		// With redirects off, the response is the redirect itself, so its `Location` header can be
		// checked.
		var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://localhost:6700/zendazo");
		request.AllowAutoRedirect = false;
		using (var response = (System.Net.HttpWebResponse)request.GetResponse())
			Assert.EndsWith("/zendazo/", response.Headers["Location"]);
		using (var wc = new System.Net.WebClient()) {
			Assert.Contains("Zendazo Inspection Tool", wc.DownloadString("http://localhost:6700/zendazo/"));
			var tree = wc.DownloadString("http://localhost:6700/zendazo/api/broowidgets");
			// The tree comes back HTML-escaped, so the widget's tag appears as "&lt;label";
			// ">100x40<" is the size given to `AddChild`.
			Assert.Contains("&lt;label", tree);
			Assert.Contains("greeting", tree);
			Assert.Contains(">100x40<", tree);
		}
	}
}
