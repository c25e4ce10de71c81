using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


using Base;
using Zendazo;
using QuameRio;

using Eldelin.Client;
using Eldelin.Client.Models;

using Color = System.Drawing.Color;
using ContentAlignment = System.Drawing.ContentAlignment;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Drawing.Image;
using Padding = System.Windows.Forms.Padding;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Eldelin
{
    public static class Application
    {
        private static Splash _splash;

        private static NvOptimusEnablementExporter __nexporter = new NvOptimusEnablementExporter();
        private static AmdPowerXpressRequestHighPerformanceExporter __aexporter = new AmdPowerXpressRequestHighPerformanceExporter();

        [STAThread]
        public static void Main(string[] argv)
        {
            ThreadPool.SetMinThreads(128, 128);
            Eldelin.Client.ApplicationCommon.Init(new string[] { "Cocoa", "OpenGL", "libHIDRemoteNative.dylib", "libSPMediaKeyTapNative.dylib" }, "RalveVan", "RalveVan");
            Updater.Instance.Product = "RalveVan";
            if (EldelinCommandLine.Get("perftimers") != null) {
                PT.Enabled = true;
            }

            var fullscreen = argv.Select(x => x.ToLower()).Any(x => (x == "-fullscreen" || x == "/fullscreen"));
            var maximize = argv.Select(x => x.ToLower()).Any(x => (x == "-maximize" || x == "/maximize"));
            var minimize = argv.Select(x => x.ToLower()).Any(x => (x == "-minimize" || x == "/minimize"));
            var togglefullscreen = argv.Select(x => x.ToLower()).Any(x => (x == "-togglefullscreen" || x == "/togglefullscreen"));

            var openmedia = argv.FirstOrDefault(x => x.Length > 0 && x[0] != '-' && x[0] != '/' && !x.ToLowerInvariant().EndsWith(".exe"));
            if (openmedia != null) {
                string ext = Path.GetExtension(openmedia).ToLower();
                if (Eldelin.Storage.StorageUtils.IsAudioFile(openmedia) && IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, "PLAYFILE:" + Path.GetFullPath(openmedia))) {
                    return;
                }
            }

            var quit = argv.Select(x => x.ToLower()).Any(x => (x == "-quit" || x == "/quit"));
            if(quit) {
                IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, "QUIT");
                return;
            }
            if (maximize && IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, "MAXIMIZE")) {
                return;
            }
            if (fullscreen && IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, "FULLSCREEN")) {
                return;
            }
            if (togglefullscreen && IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, "TOGGLEFULLSCREEN")) {
                return; 
            }

            Eldelin.Client.ApplicationCommon.SetRegistryKeysForOpeningZalsabexWithURIAndAppName("ralvevan", "RalveVan");

            Uri uri = null;
            if (argv.Length > 0 && Uri.TryCreate(argv[0], UriKind.Absolute, out uri)) {
                // Only honor zalsabex:// Uri's for now
                if (uri.Scheme.Equals("zalsabex", StringComparison.OrdinalIgnoreCase)) {
                    IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, String.Format("URI:{0}", uri));
                }
            }

            if (IPC.SendMessage(Base.Utils.AppName + "-main-host" + Base.Utils.AppNameModifier, "SHOW"))
            {
                return;
            }
           
            Bits.AddRequestPrefix("zalsabex.base.");
            try {
                Bits.UpdateIfUncached().Wait(1000);
            } 
            catch(Exception ex) {
                // fail if we're offline or can't reach server
            }

            ApplicationCommon.Init2(argv, true, "");

            string raatserverpath = Path.Combine(Base.Utils.ApplicationStartupPath, "RAATServer.exe");
            if (File.Exists(raatserverpath+"_new")) {
                foreach (var p in Process.GetProcessesByName("RAATServer")) {
                    try {
                        p.Kill();
                    }
                    catch {
                    }
                }

                try {
                    File.Delete(raatserverpath+"_old");
                }
                catch {
                }
                try {
                    File.Move(raatserverpath, raatserverpath+"_old");
                }
                catch {
                }
                try {
                    File.Move(raatserverpath+"_new",raatserverpath);
                }
                catch {
                }
            }

            string brooerror = null;

            PT.Start("init misc");
            ImageCache.Initialize(PathUtils.Combine(new string[] { Base.Utils.GetLocalApplicationDataDirectory(), "Cache", "brooimages" }), 512);
            EldelinSettings prop_selectedlang;
            prop_selectedlang = new EldelinSettings("selected_language");
            string zendazoX = ApplicationCommon.PickLanguageZendazoX(prop_selectedlang, out var broolang);
            global::QuameRio.Engine.GetDefaultLanguage = () => broolang;
            global::QuameRio.Engine.SaveDefaultLanguage = (String name) => {
                        prop_selectedlang.String = name;
                        Kart.LogState(196, name, false);
            };
            WinUtils.WindowHelper.ApplicationWillCreateWindow = true;
            System.Windows.Forms.Application.EnableVisualStyles ();
            PT.End();



            CreateSplash(!minimize);

            Window window;
            Engine engine;
            LoadContext loadcontext;
            engine = null;
            window = null;
            loadcontext = null;
            Task<Eldelin.Broker.Api.Root> brokertask = null;

            try {
                PT.Start("brokermessagescore.init()");
                BrokerMessagesCore.Init();
                PT.End();

                brokertask = Task.Run(() => InitializeBackend());
                PT.Start("initialize realtime");
                RealTime.Initialize();
                PT.End();

                Debug.WriteInfo("Loading zendazo project: {0}", zendazoX);
                bool result = false;
                PT.Start("brooloader load");
                try {
                    result = ZendazoLoader.Load((EldelinCommandLine.Get("rendertrace")!=null), zendazoX, "Zalsabex.Client.Desktop.bindings.dll", "ui", out engine, out window, out loadcontext, out brooerror);
                    Debug.WriteInfo("Loaded zendazo project: {0}, atlas: ui", zendazoX);
                }
                catch(Exception e) {
                    Debug.WriteWarning(e.ToString());
                    while (e.InnerException != null) {
                        e = e.InnerException;
                    }
                    if(e is QuameRio.BadOpenGLException) {
                        brooerror = ApplicationCommon.ErrorForOpenGL(e);
                    }
                    else {
                        brooerror = e.Message;
                    }
                }
                PT.End();
                if (!result) {
                    MessageBox.Show(_splash, brooerror, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    _splash.Close();
                    Base.Utils.Exit(4);
                }

                if (EldelinCommandLine.Get("layouttrace") != null) {
                    engine.LayoutTrace = true;
                }
            }
            catch(Exception ex) {
                Debug.WriteError("Error during startup: "+ex);
                throw;
            }

            engine.DeviceTarget.Post(()=>{
                brokertask.Wait();
                var root = new RootDesktopClient("RalveVan", window, engine, loadcontext);
                Thread.Sleep(1000);
                root.ShowWindow(fullscreen, maximize, minimize);
                if (minimize) { // the splash was never shown (CreateSplash(!minimize)): it has no handle to BeginInvoke on
                    if (uri != null) root.OpenFile(uri.ToString());
                    return;
                }
                _splash.BeginInvoke(new ThreadStart(()=>{
                    _splash.TopMost = true;
                    Thread.Sleep(1500);
                    _splash.Close();
                    if(uri != null) {
                        root.OpenFile(uri.ToString());
                    }              
                }));
            });

            engine.GuiMainLoop();
        }

        static void CreateSplash(bool show) {
            PT.Start("splash");
            string[] lines = new string[0];
            try {
                using (StreamReader sr = new StreamReader(Base.Utils.PathForResource("quotes.db.txt", false))) {
                    lines = sr.ReadToEnd().Split(new char[] {'\n'});
                }
            }
            catch {
            }
            if (lines.Length >= 2) {
                var l = new Random().Next(lines.Length/2);
                _splash = new Splash(lines[l*2], lines[l*2+1]);
            }
            else {
                _splash = new Splash(null, null);
            }
            if (show) {
                new Thread((ThreadStart) (() => {
                    System.Windows.Forms.Application.Run((Form) _splash);
                })) {
                    IsBackground = true
                }.Start();
            }
            PT.End();
        }

        static Eldelin.Broker.Api.Root InitializeBackend() {
            PT.Start("initialize backend");

            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            Eldelin.Broker.Api.AppType apptype = Eldelin.Broker.Api.AppType.Desktop;
            var apptype_str = ((EldelinRegistry) new EldelinSettings("apptype")) .String;
            if (!String.IsNullOrEmpty(apptype_str)) {
                switch(apptype_str) {
                    case "appliance": apptype = Eldelin.Broker.Api.AppType.Appliance; break;
                    case "mobile": apptype = Eldelin.Broker.Api.AppType.Mobile; break;
                    case "desktop": apptype = Eldelin.Broker.Api.AppType.Desktop; break;
                    default:
                        Log.WriteError("Unrecognized apptype '{0}'", apptype_str);
                        Base.Utils.Exit(2);
                        break;
                }
            }

            string product;
            bool alpha;
            alpha = Debug.IsDevEnvironmentOrBranch || Debug.Version.Branch=="alpha";
            product = "RalveVan";
            var bc = new Eldelin.Broker.Api.BrokerConfig(apptype) {
                Product = product,
                DeviceType = Eldelin.Broker.Api.DeviceType.Computer,
                SoodSupported = true,
                ServerSupported = true,
                ServerDefault = false,
                UpdateMetadataSupported = true,
                IHeartRadioSupported = false,
                DeezerSupported = false,
                RhapsodySupported = false,
                TuneInSupported = false,
                TidalSupported = !((EldelinRegistry) new EldelinSettings("disable_tidal")).Exists,
                AirPlaySupported = true,
                CrestronSupported = false,
                Control4Supported = false,
                ZalsabexApiSupported = false,
                BrokerMachineType = Eldelin.Broker.Api.BrokerConfig.RalveVanMachineType,
                SqueezeboxSupported = false,
                HQPlayerSupported = false,
                MQACoreDecoderSupported = false,
                MeridianStreamingSupported = false,
                MeridianStreamingDefault = false,
                ZalsabexReadySupported = true,
                RaatServerSupported = false,
                StartLocalRaatServer = false,
                SonosSupported = false,
                DspSettingsSupported = false,
                DevialetSupported = false,
                CastSupported = false,
                KefSupported = false,
                SongcastDirectSupported = false,
                MultichannelSupported = false,
                QobuzSupported = false,
                IsRalveVan = true
            };

            ZalsabexPush.InitInstance("broker", bc.UniqueId.ToString (), ZalsabexPush.CreateDefaultPushInfo ());
            PT.Start("start broker");
            Eldelin.Broker.Modules.Core.Create(bc, Base.Utils.Platform);
            Eldelin.Broker.Modules.Core.Init();
            PT.End();

            sw.Stop();
            Debug.WriteDebug("initialize backend in {0}ms", sw.ElapsedMilliseconds);

            PT.End();

            return Eldelin.Broker.Modules.Core.Api;
        }
    }

    public class RootDesktopClient : RootDesktop
    {
        public Import Import;

        public RootDesktopClient (string branding, Window w, Engine e, LoadContext lc) : base (branding, true, w, e, lc)
        {
            Import = new Import(this);
            LoadContext.ZendazoContext.GlobalScope.Set ("import", Import);
        }
    }

    public class Splash : Form
    {
        private Image _image;

        public class CustomLabel : Label
        {
            protected override void OnPaint(PaintEventArgs pe)
            {
                pe.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                base.OnPaint(pe);
            }
        }

        public Splash(string quote, string quoteauthor)
        {
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            var imgpath = Base.Utils.PathForResource("splash.png", false);
            if(imgpath != null) {
                _image = Image.FromFile(imgpath);
            }
            if(_image == null) {
                throw new Exception("failed to find splash.png");
            }

            // failing to set ShowInTaskbar to false prevents us from
            // opening MessageBox.Show() dialogs in front of us on Linux
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            TopMost = true;

            StartPosition = FormStartPosition.CenterScreen;

            Size = _image.Size;

            var label = new CustomLabel();
            Controls.Add(label);
            label.Text = quote + "\n\n" + quoteauthor;
            label.Dock = DockStyle.Bottom;
            label.Size = new Size(Size.Width, (int)(Size.Height * 0.25));
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Padding = new Padding(10, 3, 10, 6);
            label.Font = new Font("Arial", 14, FontStyle.Italic);        
            label.ForeColor = Color.FromArgb(255, 255, 255, 255);
            label.BackColor = Color.Transparent;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            e.Graphics.DrawImage(_image, new Rectangle(0, 0, Size.Width, Size.Height));
            if (TopMost) {
                TopMost = false;
            }
        }

        public new void Close()
        {
            _image.Dispose();
            _image = null;
            base.Close();
        }
    }

    // This class exports a symbol that NVidia's hybrid switching drivers look for to enable full
    // performance rendering. The class intentionally imports it in another way that CLRMD can pull
    // it out of the image post-compilation as the Visual Studio 2013 compiler will not emit export
    // directives despite you trying to tell it to do so with a [DllExport] directive. Please make
    // sure you do not remove either of these two cruft classes else you'll get the power saving
    // graphics card on gaming PC's.
    public class NvOptimusEnablementExporter
    {
        unsafe static NvOptimusEnablementExporter()
        {
            // This is being filled in hackily by tools\cli.optimus.export but does not need
            // to appear.
            NvOptimusEnablement = 0x1;
            if (!Base.Utils.IsWindows) return; // kernel32 is Windows only
#if !MACOS
            // Revoke Write Protection
            var me = Assembly.GetExecutingAssembly();
            IntPtr handle = IntPtr.Zero;
            if (GetModuleHandleEx(GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT, me.ManifestModule.Name, out handle))
            {
                var address = GetProcAddress(handle, "NvOptimusEnablement");
                if (address != IntPtr.Zero)
                {
                    uint old = 0;
                    if (VirtualProtect(address, 4, PAGE_READWRITE, out old))
                    {
                        var ptr = (uint*)address.ToPointer();
                        *ptr = NvOptimusEnablement;
                        VirtualProtect(address, 4, old, out old);
                    }
                }
                else
                {
                    Log.WriteWarning("You didn't hack the MSIL output!");
                }
            }
#endif
        }

        private static uint NvOptimusEnablement = 0x1;

#if !MACOS
        #region NativeMethods
        const uint PAGE_READWRITE = 0x04;
        const uint GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT = 0x00000002;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualProtect(
            IntPtr lpAddress,
            uint dwSize,
            uint flNewProtect,
            out uint lpflOldProtect);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr GetProcAddress(
            IntPtr hModule,
            string procName);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetModuleHandleEx(
            uint dwFlags,
            string lpModuleName,
            out IntPtr phModule);
        #endregion
#endif

        private static void NvOptimusEnablementExporter_DontCallThis()
        {
        }
    }

    public class AmdPowerXpressRequestHighPerformanceExporter
    {
        unsafe static AmdPowerXpressRequestHighPerformanceExporter()
        {
            // This is being filled in hackily by tools\cli.optimus.export but does not need
            // to appear.
            AmdPowerXpressRequestHighPerformance = 0x1;
            if (!Base.Utils.IsWindows) return; // kernel32 is Windows only
#if !MACOS
            // Revoke Write Protection
            var me = Assembly.GetExecutingAssembly();
            IntPtr handle = IntPtr.Zero;
            if (GetModuleHandleEx(GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT, me.ManifestModule.Name, out handle))
            {
                var address = GetProcAddress(handle, "AmdPowerXpressRequestHighPerformance");
                if (address != IntPtr.Zero)
                {
                    uint old = 0;
                    if (VirtualProtect(address, 4, PAGE_READWRITE, out old))
                    {
                        var ptr = (uint*)address.ToPointer();
                        *ptr = AmdPowerXpressRequestHighPerformance;
                        VirtualProtect(address, 4, old, out old);
                    }
                }
                else
                {
                    Log.WriteWarning("You didn't hack the MSIL output!");
                }
            }
#endif
        }

        private static uint AmdPowerXpressRequestHighPerformance = 0x1;

#if !MACOS
        #region NativeMethods
        const uint PAGE_READWRITE = 0x04;
        const uint GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT = 0x00000002;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualProtect(
            IntPtr lpAddress,
            uint dwSize,
            uint flNewProtect,
            out uint lpflOldProtect);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr GetProcAddress(
            IntPtr hModule,
            string procName);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetModuleHandleEx(
            uint dwFlags,
            string lpModuleName,
            out IntPtr phModule);
        #endregion
#endif

        private static void AmdPowerXpressRequestHighPerformanceExporter_DontCallThis()
        {
        }
    }
}
