using System;

using Base;
using QuameRio;
using Zendazo.Runtime;

namespace Eldelin.Client
{
    // The desktop program's root: the native window with the UI program's main window in it (the script global
    // `root`), the messages a second start sends to the running instance, and the files and URIs given to open,
    // which go to the backend (the Broker).
    public class RootDesktop
    {
        public RootDesktop(string branding, bool handlemessages, Window w, Engine e, LoadContext lc)
        {
            Branding = branding;
            Window = w;
            Engine = e;
            LoadContext = lc;
            // The UI program's scripts reach this object as the global `root`.
            lc.ZendazoContext.GlobalScope.Set("root", this);
            if (handlemessages) {
                // IPC calls handlers on its own threads, so the message is posted to the engine's
                // thread. Setting the handler also delivers any messages received before now.
                IPC.SetHandler(m => Engine.DeviceTarget.Post(() => OnMessage(m)));
            }
        }

        public string Branding { get; private set; }
        public Window Window { get; private set; }
        public Engine Engine { get; private set; }
        public LoadContext LoadContext { get; private set; }

        // The UI program's main window: what its ("", "main") entry makes, the first time the window is shown.
        public WindowWidget MainWindow { get; private set; }

        public void ShowWindow(bool fullscreen, bool maximize, bool minimize)
        {
            if (MainWindow == null) {
                object main;
                // The main entry is looked up only on the first call. Later calls reuse
                // MainWindow.
                if (!LoadContext.ZendazoContext.TryGetObject("", "main", out main)) {
                    throw new InvalidBrooxException("the UI program has no main");
                }
                // Throws InvalidCastException when main isn't a WindowWidget.
                MainWindow = (WindowWidget)main;
            }
            Window.Title = Branding;
            // Fullscreen wins over maximize when both are asked for.
            if (fullscreen) {
                Window.FullScreen();
            }
            else if (maximize) {
                Window.Maximize();
            }
            Window.Show();
            // Minimize comes after Show, so the window still appears (minimized) in the system.
            if (minimize) {
                Window.Minimize();
            }
        }

        // root.add_font(name, fontname, size): a font the UI program's widgets name, from the engine's font source.
        public void method_add_font(string name, string fontname, int size)
        {
            Engine.AddFontDefinition(new TextFont(Engine, name, fontname, size));
        }

        // A media file (path or file: URI) or a zalsabex:// URI.
        public void OpenFile(string uri)
        {
            Uri u;
            if (Uri.TryCreate(uri, UriKind.Absolute, out u) && u.IsFile) {
                uri = u.LocalPath;
            }
            Eldelin.Broker.Modules.Core.Api.Open(uri);
        }

        // What a second start sends (Application.Main), acted on in the engine's thread.
        void OnMessage(string message)
        {
            Log.WriteInfo("[root] message {0}", message);
            // Prefixes are tested before the exact names; the rest after the colon is passed on as
            // is.
            if (message.StartsWith("PLAYFILE:")) {
                OpenFile(message.Substring("PLAYFILE:".Length));
                return;
            }
            if (message.StartsWith("URI:")) {
                OpenFile(message.Substring("URI:".Length));
                return;
            }
            switch (message) {
                case "SHOW":
                    Window.BringToFront();
                    break;
                case "QUIT":
                    Window.ForceClose();
                    break;
                case "MAXIMIZE":
                    // Maximizing is skipped when already maximized, but the window is brought to
                    // front in both cases.
                    if (!Window.IsMaximized) {
                        Window.Maximize();
                    }
                    Window.BringToFront();
                    break;
                case "FULLSCREEN":
                    if (!Window.IsFullScreen) {
                        Window.FullScreen();
                    }
                    Window.BringToFront();
                    break;
                case "TOGGLEFULLSCREEN":
                    // Unlike the other commands, toggling doesn't bring the window to front.
                    if (Window.IsFullScreen) {
                        Window.Restore();
                    }
                    else {
                        Window.FullScreen();
                    }
                    break;
                default:
                    Log.WriteWarning("[root] unknown message {0}", message);
                    break;
            }
        }
    }
}
