/*
 * Drives the application's start against the shared program of the "gui" collection: the shipped
 * UI program's label and button, window commands sent over IPC, a file URI handed to the backend,
 * settings read when the backend is initialized, and the choice of the UI program's language.
 * Tests that change settings or the thread's UI culture restore them in finally blocks, since
 * later tests share the same program. The last two tests start RalveVan.exe under mono with
 * XDG_DATA_HOME and TMPDIR inside a fresh temporary home, and check what the child process writes
 * to standard error and its exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Base;
using Eldelin;
using Eldelin.Client;
using QuameRio;
using Xunit;
using Zendazo;

// The start (src/Eldelin/Application.cs): the shipped UI program and its bindings loaded by ZendazoLoader into a window (Xvfb), the
// RootDesktop of Application.Main acting on what a second start sends over IPC, the backend it hands files to
// (the running program of the "gui" collection, tests/Running.cs).
[Collection("gui")]
public class StartTests
{
    /// <summary>
    /// Forwards to Running's helper so test bodies can call it unqualified.
    /// </summary>
    static void InitializeBackend()
    {
        Running.InitializeBackend();
    }

    static void WaitFor(Func<bool> done, int ms = 10000)
    {
        Running.WaitFor(done, ms);
    }

    /// <summary>
    /// The collection fixture xUnit passes in; every test of the "gui" collection gets the same
    /// instance, so window, backend and IPC channel state one test changes is seen by the next.
    /// </summary>
    readonly Running _app;

    public StartTests(Running app)
    {
        _app = app;
    }

    [Fact]
    public void Main_window_shows_the_branding_and_a_click_on_the_button_runs_its_action()
    {
        // label and button are globals of the shipped UI program, read from its script context's
        // global scope.
        var cx = _app.Root.LoadContext.ZendazoContext;
        var label = (LabelWidget)cx.GlobalScope.Get("label").GetObject();
        var button = (ButtonWidget)cx.GlobalScope.Get("button").GetObject();
        Assert.Equal("RalveVan", label.property_text);
        Assert.True(_app.Root.Window.Visible);
        // Layout happens on the GUI thread, so the test thread polls until the button has a width
        // before computing its centre.
        WaitFor(() => button.Size.Width > 0);

        _app.OnGui(() => {
            Assert.True(_app.Root.MainWindow.ReallyVisible);
            float x, y;
            // The button's centre in window coordinates: its real location plus half its size.
            button.GetRealLocation(out x, out y);
            x += button.Size.Width / 2;
            y += button.Size.Height / 2;
            var hits = RenderHelper.HitTest(_app.Root.Engine.RootRenNode, x, y);
            // The first hit must be the button itself, the topmost widget under that point.
            Assert.Same(button, hits[0].Widget);
            // A touch start and a touch done at the same point make a click; the button's action
            // then sets the label to Hello!.
            TouchNode.DoTouchStart(hits, new TouchStartEvent { X = x, Y = y, Hits = hits });
            TouchNode.DoTouchDone(hits, new TouchDoneEvent { X = x, Y = y, Hits = hits });
        });
        Assert.Equal("Hello!", label.property_text);
    }

    [Fact]
    public void Window_messages_of_a_second_start_change_the_running_window()
    {
        var w = _app.Root.Window;
        // No program hosts this channel, so SendMessage returns false.
        Assert.False(IPC.SendMessage(_app.Channel + "-nobody", "SHOW"));
        // The running program handles each command asynchronously, so the window state is polled;
        // TOGGLEFULLSCREEN then leaves the fullscreen that FULLSCREEN set.
        Assert.True(IPC.SendMessage(_app.Channel, "FULLSCREEN"));
        WaitFor(() => w.IsFullScreen);
        Assert.True(IPC.SendMessage(_app.Channel, "TOGGLEFULLSCREEN"));
        WaitFor(() => !w.IsFullScreen);
        // Hide runs on the GUI thread and Visible is false as soon as it returns; SHOW brings the
        // window back.
        _app.OnGui(() => w.Hide());
        Assert.False(w.Visible);
        Assert.True(IPC.SendMessage(_app.Channel, "SHOW"));
        WaitFor(() => w.Visible);
    }

    [Fact]
    public void A_file_uri_given_at_the_start_reaches_the_backend_as_a_path()
    {
        var song = Path.GetFullPath("song.flac");
        var broker = Eldelin.Broker.Modules.Core.Api;
        // OpenFile gets a file URI; the backend's last received command is open followed by the
        // local path, so the URI is turned back into a path before it is handed on.
        _app.OnGui(() => _app.Root.OpenFile(new Uri(song).ToString()));
        Assert.Equal("open " + song, broker.Received[broker.Received.Length - 1]);
    }

    [Fact]
    public void Apptype_setting_reaches_the_backend_config()
    {
        // The backend reads apptype when it is initialized, so each change is followed by
        // InitializeBackend; assigning null in finally clears the setting for later tests.
        var apptype = new EldelinSettings("apptype");
        try {
            apptype.String = "mobile";
            InitializeBackend();
            Assert.Equal(Eldelin.Broker.Api.AppType.Mobile, Eldelin.Broker.Modules.Core.Api.Config.AppType);
            apptype.String = "appliance";
            InitializeBackend();
            Assert.Equal(Eldelin.Broker.Api.AppType.Appliance, Eldelin.Broker.Modules.Core.Api.Config.AppType);
        }
        finally {
            apptype.String = null;
        }
    }

    [Fact]
    public void Selected_language_picks_the_UI_program_of_that_language_and_falls_back_to_english()
    {
        var selected = new EldelinSettings("selected_language");
        var culture = Thread.CurrentThread.CurrentUICulture;
        try {
            // A French UI culture shows that neither result comes from the thread's culture; the
            // finally restores it and clears the setting.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            string lang;
            selected.String = "de";
            Assert.Equal("RalveVan.de.broox", ApplicationCommon.PickLanguageZendazoX(selected, out lang));
            Assert.Equal("de", lang);
            selected.String = "xx";
            // An unknown code falls back to the English program and reports en, not the thread's
            // fr.
            Assert.Equal("RalveVan.en.broox", ApplicationCommon.PickLanguageZendazoX(selected, out lang));
            Assert.Equal("en", lang);
        }
        finally {
            selected.String = null;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }

    // Application.Main itself, in a process of its own (its settings and IPC channel in a temporary home).
    [Fact]
    public void Unknown_apptype_ends_the_start_with_exit_code_2()
    {
        // A settings folder under a fresh temporary home, with apptype set to a value the start
        // rejects; XDG_DATA_HOME below points the child at share inside that home, where the
        // folder lies.
        var home = Path.Combine(Path.GetTempPath(), "ralvevan-start-" + Guid.NewGuid().ToString("N"));
        var settings = Path.Combine(home, "share", "RalveVan", "Settings");
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, "apptype"), "bogus");
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalveVan.exe") + "\"") {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "share");
        psi.EnvironmentVariables["TMPDIR"] = home;
        using (var p = Process.Start(psi)) {
            // Standard error is read asynchronously while waiting, so a full pipe cannot hold up
            // the child before it exits.
            var log = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000), "still running");
            Assert.Contains("Unrecognized apptype 'bogus'", log.Result);
            Assert.Equal(2, p.ExitCode);
        }
    }

    // Application.Main in a process of its own, as a user starts it: the options turn on what they name; a second start
    // hands a relative media file path and a zalsabex:// URI to its backend, and -quit ends it.
    [Fact]
    public void Started_with_trace_options_it_traces_and_second_starts_hand_it_files_and_quit()
    {
        var home = Path.Combine(Path.GetTempPath(), "ralvevan-start-" + Guid.NewGuid().ToString("N"));
        // Builds the start info for one invocation; every invocation shares the same home, so
        // later starts find the first one's settings and IPC channel.
        Func<string, ProcessStartInfo> start = args => {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalveVan.exe") + "\" " + args) {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "share");
            psi.EnvironmentVariables["TMPDIR"] = home;
            return psi;
        };
        Directory.CreateDirectory(home);
        // The first start keeps running; its options make it log render, layout and perf timer
        // lines.
        using (var first = Process.Start(start("-perftimers -rendertrace -layouttrace"))) {
            var log = new System.Text.StringBuilder();
            // Lines arrive on another thread, so the buffer is locked both when appending and when
            // searching.
            first.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            first.BeginErrorReadLine();
            Func<string, bool> logged = text => { lock (log) return log.ToString().Contains(text); };
            // Waiting for all three kinds of trace line also means the first start is up before
            // any second start is sent.
            WaitFor(() => logged("[quamerio] render ") && logged("[quamerio] layout ") && logged("[pt] "), 60000);
            foreach (var args in new[] { "song.flac", "zalsabex://album/42" }) {
                var psi = start(args);
                // Each second start runs in home, so the relative song.flac resolves against it;
                // its standard error is read to the end before waiting, so it cannot block on a
                // full pipe.
                psi.WorkingDirectory = home;
                using (var second = Process.Start(psi)) {
                    second.StandardError.ReadToEnd();
                    Assert.True(second.WaitForExit(30000));
                }
            }
            // The first start's backend logs the relative file as an absolute path in home and the
            // zalsabex URI unchanged.
            WaitFor(() => logged("[broker] open " + Path.Combine(home, "song.flac")) && logged("[broker] open zalsabex://album/42"));
            // -quit ends this start with 0 and makes the first start log received QUIT and exit
            // with 0 as well.
            using (var second = Process.Start(start("-quit"))) {
                second.StandardError.ReadToEnd();
                Assert.True(second.WaitForExit(30000));
                Assert.Equal(0, second.ExitCode);
            }
            Assert.True(first.WaitForExit(30000), "still running after -quit");
            Assert.Equal(0, first.ExitCode);
            Assert.True(logged("received QUIT"));
        }
    }
}
