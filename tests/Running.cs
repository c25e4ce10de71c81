using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Base;
using Eldelin;
using Eldelin.Client;
using QuameRio;
using Xunit;
using Zendazo;
using Zendazo.Tools;
using Action = System.Action;

// The tests that draw run in one collection over one running program: what Application.Main starts (backend, IPC host on a
// channel of the tests, the shipped UI program in its window through ZendazoLoader, the main loop on a GUI thread of its
// own). One program for all: GL belongs to its GUI thread, and every engine serves the inspect page on port 6700 (the
// first keeps the port). Run alone: starting the backend starts the push client anew, which other tests hold.
[CollectionDefinition("gui", DisableParallelization = true)]
public class GuiCollection : ICollectionFixture<Running>
{
}

public class Running
{
    /// <summary>
    /// A channel unique to this run, so a second start sent by a test reaches this host and no
    /// other.
    /// </summary>
    public readonly string Channel = "RalveVan-tests-" + Guid.NewGuid().ToString("N");
    public RootDesktopClient Root;

    public Engine Engine { get { return Root.Engine; } }

    public Running()
    {
        Utils.AppNameModifier = "-tests";
        InitializeBackend();
        // The IPC host starts before the GUI, so messages sent after the constructor returns have
        // a receiver.
        IPC.Host(Channel);
        Exception error = null;
        var ready = new ManualResetEventSlim();
        // The window is loaded on the same thread that later runs the main loop, since GL belongs
        // to that thread.
        var gui = new Thread(() => {
            try {
                Engine engine;
                QuameRio.Window window;
                LoadContext lc;
                string err;
                if (!ZendazoLoader.Load(false, "RalveVan.en.broox", "Zalsabex.Client.Desktop.bindings.dll", "ui", out engine, out window, out lc, out err))
                    throw new Exception(err);
                Root = new RootDesktopClient("RalveVan", window, engine, lc);
                Root.ShowWindow(false, false, false);
            }
            catch (Exception e) {
                error = e;
            }
            // Set on failure too, so the constructor never waits forever. The error is rethrown on
            // the test thread below.
            ready.Set();
            if (error == null)
                Root.Engine.GuiMainLoop();
        });
        // Background, so the GUI thread does not keep the test process alive at exit.
        gui.IsBackground = true;
        gui.Start();
        ready.Wait();
        if (error != null)
            throw error;
    }

    public static void InitializeBackend()
    {
        // Not public, hence reflection. Tests call it again to apply changed settings.
        typeof(Eldelin.Application).GetMethod("InitializeBackend", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    // Runs a on the GUI thread, between frames.
    public void OnGui(Action a)
    {
        Exception error = null;
        // The check below relies on Send having run a before returning. Errors are carried back so
        // assertions inside a fail the calling test.
        Root.Engine.DeviceTarget.Send(_ => {
            try {
                a();
            }
            catch (Exception e) {
                error = e;
            }
        }, null);
        if (error != null)
            throw error;
    }

    public static void WaitFor(Func<bool> done, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms)
            Thread.Sleep(20);
        // done() is checked once more, so a state reached right at the timeout still passes.
        Assert.True(done(), "timed out");
    }

    // On the GUI thread: a script program's context and LoadContext (the ui atlas) over the running engine, made as
    // ZendazoLoader makes them, with the font "test"; and a toplevel window filling the native one, red.
    public WindowWidget NewWindow(string program, Assembly bindings, out Zendazo.Runtime.ZendazoContext cx, out LoadContext lc)
    {
        cx = new Zendazo.Runtime.ZendazoContext(BrooxAssembler.Assemble(program), new[] { "QuameRio" }, bindings);
        lc = new LoadContext(Engine, cx);
        lc.LoadAtlasByName("ui");
        cx.InjectDependency("engine", Engine);
        cx.InjectDependency("loadcontext", lc);
        Engine.AddFontDefinition(new TextFont(Engine, "test", "regular", 24));
        var win = new WindowWidget(Engine, lc);
        // The window widget takes the size of the native render area.
        win.__sizeprop = Root.Window.RenderAreaSize;
        win.Background = "#ff0000";
        win.Visible = true;
        return win;
    }

    // On the GUI thread: draws now, twice (Mesa takes a new window size at a swap, and other tests resize the window).
    public void Frame()
    {
        Engine.ForceRender();
        Engine.ForceRender();
        System.Windows.Forms.Application.DoEvents();
    }

    // On the GUI thread: a press and release at p of the native window, as WinForms reports them.
    public void Click(PointF p)
    {
        // The form behind the window is private. The protected mouse handlers are called on it
        // directly, with no real input.
        var form = typeof(OpenGlWindow).GetField("_win", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Root.Window);
        var args = new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0) };
        typeof(System.Windows.Forms.Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        typeof(System.Windows.Forms.Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    [DllImport("libX11.so.6")]
    static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint w, uint h, ulong planes, int format);
    [DllImport("libX11.so.6")]
    static extern ulong XGetPixel(IntPtr image, int x, int y);
    [DllImport("libX11.so.6")]
    static extern int XDestroyImage(IntPtr image);

    // On the GUI thread, after a frame: the 0xRRGGBB pixel at x, y of the X window the engine drew into.
    public int Pixel(float x, float y)
    {
        var x11 = Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms");
        var display = (IntPtr)x11.GetField("DisplayHandle", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
        // A 1x1 image with all planes; 2 is the X11 ZPixmap format. The mask keeps the low 24
        // bits.
        var img = XGetImage(display, ((OpenGlWindow)Root.Window).Handle, (int)x, (int)y, 1, 1, ~0UL, 2);
        var p = (int)(XGetPixel(img, 0, 0) & 0xffffff);
        XDestroyImage(img);
        return p;
    }
}
