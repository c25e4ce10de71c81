using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using QuameRio;
using Xunit;
using Zendazo;
using Zendazo.Runtime;
using Zendazo.Tools;
using RectangleF = QuameRio.RectangleF;

// The engine as ZendazoLoader puts it together (DeviceTarget, Engine, script context, LoadContext with the shipped ui atlas),
// drawn by Mesa under Xvfb; pixels are read back from the X window.
public class EngineTests
{
	// A click action that counts into the global "clicks".
	const string Program = @"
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

	internal class Fixture
	{
		public DeviceTarget Device;
		public Window Window;
		public Engine Engine;
		public ZendazoContext Cx;
		public LoadContext LoadContext;

		public Fixture(string program = Program)
		{
			Device = new DeviceTarget(out Window);
			Engine = new Engine(Device, Window);
			Cx = new ZendazoContext(BrooxAssembler.Assemble(program), new[] { "QuameRio" }, typeof(Engine).Assembly);
			LoadContext = new LoadContext(Engine, Cx);
			LoadContext.LoadAtlasByName("ui");
			Cx.InjectDependency("engine", Engine);
			Cx.InjectDependency("loadcontext", LoadContext);
			Cx.GlobalScope.Set("ui", new UiScriptObject(LoadContext));
			Engine.AddFontDefinition(new TextFont(Engine, "text", "regular", 24));
			Window.WindowSize = new SizeF(320, 240);
			Window.Show();
			Render(); // Mesa takes the window's size at a swap
		}

		// A toplevel window filling the native one, with a red background.
		public WindowWidget NewWindow()
		{
			var win = new WindowWidget(Engine, LoadContext);
			win.__sizeprop = Window.RenderAreaSize;
			win.Background = "#ff0000";
			win.Visible = true;
			return win;
		}

		// A press and release at x, y of the native window, as WinForms reports them.
		public void Click(PointF p)
		{
			var form = typeof(OpenGlWindow).GetField("_win", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
			var args = new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0) };
			typeof(System.Windows.Forms.Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
			typeof(System.Windows.Forms.Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		class StopLoop : Exception
		{
		}

		// Runs the program's main loop (DeviceTarget.GuiMainLoop) until done() holds, for at most 10 s.
		public void RunUntil(Func<bool> done)
		{
			var deadline = DateTime.UtcNow.AddSeconds(10);
			Device.RegisterFrameCall(now => {
				if (done() || DateTime.UtcNow > deadline)
					throw new StopLoop();
				return true;
			});
			try {
				Engine.GuiMainLoop();
			} catch (StopLoop) {
			}
			Assert.True(done(), "the main loop timed out");
		}

		public void Render()
		{
			Engine.ForceRender();
			System.Windows.Forms.Application.DoEvents();
		}
	}

	[DllImport("libX11.so.6")]
	static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint w, uint h, ulong planes, int format);
	[DllImport("libX11.so.6")]
	static extern ulong XGetPixel(IntPtr image, int x, int y);
	[DllImport("libX11.so.6")]
	static extern int XDestroyImage(IntPtr image);

	// The 0xRRGGBB pixel at x, y (window pixels) of the X window the engine drew into.
	internal static int Pixel(Window w, float x, float y)
	{
		var x11 = Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms");
		var display = (IntPtr)x11.GetField("DisplayHandle", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
		var img = XGetImage(display, ((OpenGlWindow)w).Handle, (int)x, (int)y, 1, 1, ~0UL, 2);
		var p = (int)(XGetPixel(img, 0, 0) & 0xffffff);
		XDestroyImage(img);
		return p;
	}

	static PointF Center(Widget w)
	{
		float x, y;
		w.GetRealLocation(out x, out y);
		return new PointF(x + w.Size.Width / 2, y + w.Size.Height / 2);
	}

	[Fact]
	public void A_frame_shows_a_solid_background_an_atlas_icon_and_a_line_of_text()
	{
		var f = new Fixture();
		var win = f.NewWindow();
		var icon = new ImageWidget(f.Engine, f.LoadContext);
		icon.Image = "logo";
		win.AddChild(icon, null, "topleft", new NullSize(16, 16));
		var label = new LabelWidget(f.Engine, f.LoadContext);
		label.__fontprop = "text";
		label.__textcolorprop = "#ffffff";
		label.__textprop = "HHHH";
		win.AddChild(label, null, "middlecenter", new NullSize(200, 40));
		f.Render();

		Assert.Equal(0xff0000, Pixel(f.Window, f.Window.RenderAreaSize.Width - 2, f.Window.RenderAreaSize.Height - 2));
		var ic = Center(icon);
		Assert.Equal(0x00a0ff, Pixel(f.Window, ic.X, ic.Y));
		float lx, ly;
		label.GetRealLocation(out lx, out ly);
		Assert.True(label.Size.Width > 40 && label.Size.Height > 10, "label measured " + label.Size);
		int white = 0;
		for (float x = lx; x < lx + label.Size.Width; x++)
			if (Pixel(f.Window, x, ly + label.Size.Height / 2) == 0xffffff)
				white++;
		Assert.True(white >= 4, "white text pixels across the label: " + white);
	}

	[Fact]
	public void A_click_on_the_window_runs_the_action_of_the_widget_under_it()
	{
		var f = new Fixture();
		var win = f.NewWindow();
		var label = new LabelWidget(f.Engine, f.LoadContext);
		label.__fontprop = "text";
		label.__textprop = "click me";
		object action;
		Assert.True(f.Cx.TryGetObject("", "main", out action));
		label.ClickAction = (IAction)action;
		win.AddChild(label, null, "middlecenter", new NullSize(100, 40));
		f.Render();

		f.Click(new PointF(4, 4));
		Assert.Equal(0.0, f.Cx.GlobalScope.Get("clicks").GetNumber());
		f.Click(Center(label));
		Assert.Equal(1.0, f.Cx.GlobalScope.Get("clicks").GetNumber());
	}

	[Fact]
	public void A_dynamic_image_from_a_url_is_drawn_and_kept_in_the_image_cache_under_its_ETag()
	{
		ImageCache.Initialize(Path.Combine(Path.GetTempPath(), "ralvevan-tests-images-" + Guid.NewGuid().ToString("n")), 16);
		byte[] png;
		using (var bmp = new Bitmap(4, 4))
		using (var ms = new MemoryStream()) {
			using (var g = Graphics.FromImage(bmp))
				g.Clear(Color.Lime);
			bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			png = ms.ToArray();
		}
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
			var f = new Fixture(Program + @"
type imagespec ""QuameRio.ImageSpec, RalveVan"" token
code cover
  LIT_CUSTOMVAL imagespec " + literal + @" r0
  RETURN r0
end
entry """" cover cover");
			object spec;
			Assert.True(f.Cx.TryGetObject("", "cover", out spec));
			var win = f.NewWindow();
			var image = new DynamicImageWidget(f.Engine, f.LoadContext);
			image._ScaleMode = (int)ImageScaleMode.Stretch;
			image._Image = spec;
			win.AddChild(image, null, "middlecenter", new NullSize(40, 40));
			f.RunUntil(() => image.property_dynamic_image != null);
			f.Render();

			var c = Center(image);
			Assert.Equal(0x00ff00, Pixel(f.Window, c.X, c.Y));
			Assert.Equal(1, requests);
			// expired at once (max-age=0): asked again with the cached ETag, answered 304, read from the image cache
			Assert.Equal(png, new UrlImageSpec(url, 64).GetImageStream().ReadToEnd());
			Assert.Equal(1, revalidated);
		}
	}
}
