/*
 * Unit tests that drive Base's HTTP client, service proxy, updater, machine id, thread pool,
 * progress log, tool lookup and Bits configuration against loopback HTTP servers created inside
 * each test and disposed when it ends. The updater tests chain three pieces: an UpdateServer
 * publishes one release per branch, a BitsServer serves a configuration whose update_url key
 * points at it, and PointBitsAt makes Bits fetch that configuration before the updater scans.
 * Updater events are pushed into a small blocking queue and taken in the order they were raised,
 * so a test waits for each callback instead of polling. Updater.Instance, Bits, CommandLine.Args,
 * static events and environment variables are process-wide state, so tests remove their handlers
 * or restore values in finally blocks. Installing runs inside a separate AppDomain, with values
 * passed in and out through SetData and GetData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin;
using Stubs;
using Xunit;

// Base's utilities (EasyHttp, ServiceProxyBase, Updater, MachineId, FIFOThreadPool, ProgressLogger, tool
// descriptors) and the Base library the rest of the program rests on. Servers are loopback stand-ins started here.
public class BaseTests
{
    /// <summary>
    /// Runs once, before any test in this class touches the registry, Bits or the cache paths.
    /// </summary>
    static BaseTests()
    {
        UseTestAppData();
    }

    // Keeps the tests' registry and caches in a folder of their own, with no Bits cache from an earlier run.
    static void UseTestAppData()
    {
        // Set before the cache path is built on the next line, so the bits.json deleted there is
        // the one the tests use.
        Utils.AppNameModifier = "-tests";
        var bitscache = Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Cache", "bits.json");
        if (File.Exists(bitscache))
            File.Delete(bitscache);
    }

    // A loopback server answering each request with a JSON echo of it.
    static LoopbackHttpServer EchoServer()
    {
        // Every request, whatever its method or path, gets back a JSON object of what arrived, so
        // a test can inspect what the client actually sent.
        return new LoopbackHttpServer(cx =>
        {
            var r = cx.Request;
            var echo = new JDictionary
            {
                { "method", r.HttpMethod },
                { "path", r.Url.AbsolutePath },
                { "query", r.Url.Query },
                { "contenttype", r.ContentType },
                { "useragent", r.UserAgent },
                { "x-test", r.Headers["X-Test"] },
                { "body", LoopbackHttpServer.ReadBody(r) },
            };
            // Only "/missing" answers 404. The GET test uses it to show that a non-2xx reply comes
            // back as a StatusCode in the result rather than faulting the task.
            var status = r.Url.AbsolutePath == "/missing" ? 404 : 200;
            LoopbackHttpServer.Respond(cx, status, "application/json", Encoding.UTF8.GetBytes(JSON.JsonEncode(echo)));
        });
    }

    /// <summary>
    /// Throws an InvalidCastException if the reply body is not a JSON object.
    /// </summary>
    static JDictionary Echo(HttpResult r)
    {
        return (JDictionary)JSON.JsonDecode(r.Text);
    }

    [Fact]
    public void EasyHttp_GET_sends_query_and_headers_and_returns_status_and_body()
    {
        using (var server = EchoServer())
        {
            // The URL already carries "?x=1". The expected "?x=1&q=a%20b%26c" shows that the extra
            // parameters are appended with "&", a space becomes %20, "&" becomes %26, and the
            // null-valued "skip" is left out entirely.
            var r = EasyHttp.GetAsync(new EasyHttp.Params
            {
                Url = server.BaseUrl + "items?x=1",
                UrlQueryString = new Dictionary<string, string> { { "q", "a b&c" }, { "skip", null } },
                Headers = new Dictionary<string, string> { { "X-Test", "yes" } },
            }).Result;
            Assert.Equal(200, r.StatusCode);
            var e = Echo(r);
            Assert.Equal("GET", e["method"]);
            Assert.Equal("?x=1&q=a%20b%26c", e["query"]);
            Assert.Equal("yes", e["x-test"]);
            Assert.StartsWith("Zalsabex/", (string)e["useragent"]);

            Assert.Equal(404, EasyHttp.GetAsync(new EasyHttp.Params { Url = server.BaseUrl + "missing" }).Result.StatusCode);
        }
    }

    [Fact]
    public void EasyHttp_POST_sends_form_and_JSON_bodies()
    {
        using (var server = EchoServer())
        {
            // ContentFromPostForm takes alternating names and values. "A&B" has to arrive escaped
            // as A%26B, or the server would split it into two fields.
            var form = Echo(EasyHttp.PostAsync(new EasyHttp.Params { Url = server.BaseUrl, Content = EasyHttp.ContentFromPostForm("name", "A&B", "n", "1") }).Result);
            Assert.Equal("POST", form["method"]);
            Assert.Equal("application/x-www-form-urlencoded", form["contenttype"]);
            Assert.Equal("name=A%26B&n=1", form["body"]);

            var json = Echo(EasyHttp.PostAsync(new EasyHttp.Params { Url = server.BaseUrl, Content = EasyHttp.ContentFromJSON(new JDictionary { { "a", 1 }, { "b", new JList { "x", true } } }) }).Result);
            Assert.Equal("application/json", json["contenttype"]);
            var sent = (JDictionary)JSON.JsonDecode((string)json["body"]);
            // JSON numbers decode as long, so the expected value is 1L, not the int 1.
            Assert.Equal(1L, sent["a"]);
            Assert.Equal(new object[] { "x", true }, ((JList)sent["b"]).ToArray());
        }
    }

    [Fact]
    public void EasyHttp_multipart_upload_arrives_as_form_parts()
    {
        using (var server = EchoServer())
        {
            var mp = new EasyHttp.MultiPartFormContent();
            mp.Add(EasyHttp.ContentFromString("hello", "text/plain"), "note");
            mp.Add(EasyHttp.ContentFromBytes(Encoding.UTF8.GetBytes("PK-data")), "file", "logs.zip");
            var r = EasyHttp.PostAsync(new EasyHttp.Params { Url = server.BaseUrl + "upload", Content = mp }).Result;
            Assert.Equal(200, r.StatusCode);
            var e = Echo(r);
            var ct = (string)e["contenttype"];
            // The multipart Content-Type header must stay on one line. The boundary is read from
            // after "boundary=" (nine characters), with any quotes trimmed.
            Assert.StartsWith("multipart/form-data; boundary=", ct);
            Assert.DoesNotContain("\n", ct);
            var boundary = ct.Substring(ct.IndexOf("boundary=") + 9).Trim('"');
            var body = (string)e["body"];
            // Each part is expected to carry Content-Type, Content-Length and Content-Disposition
            // headers in that order, then a blank line and the body. Here the length is 5, for
            // "hello".
            Assert.Contains("--" + boundary + "\r\nContent-Type: text/plain\r\nContent-Length: 5\r\nContent-Disposition: form-data; name=note\r\n\r\nhello", body);
            // The file part carries its quoted filename, and the body ends with the boundary
            // followed by "--".
            Assert.Contains("Content-Disposition: form-data; name=file; filename=\"logs.zip\"\r\n\r\nPK-data\r\n--" + boundary + "--", body);
        }
    }

    [Fact]
    public void EasyHttp_reports_refused_connection_as_999_and_timeout_as_998()
    {
        int port;
        // Takes a free port and closes the server at once, so the request that follows finds
        // nothing listening and is expected to report 999.
        using (var s = new LoopbackHttpServer(cx => { }))
            port = s.Port;
        Assert.Equal(999, EasyHttp.GetAsync(new EasyHttp.Params { Url = "http://127.0.0.1:" + port + "/" }).Result.StatusCode);

        // The handler sleeps 3000 ms, ten times the 300 ms client timeout, so the request is
        // expected to give 998 instead of the eventual 200.
        using (var slow = new LoopbackHttpServer(cx => { Thread.Sleep(3000); LoopbackHttpServer.Respond(cx, 200, null, null); }))
            Assert.Equal(998, EasyHttp.GetAsync(new EasyHttp.Params { Url = slow.BaseUrl, TimeOut = TimeSpan.FromMilliseconds(300) }).Result.StatusCode);
    }

    /// <summary>
    /// Turns the proxy's callback-style GET and POST into Tasks that tests can wait on through
    /// Result.
    /// </summary>
    class TestProxy : ServiceProxyBase
    {
        public List<string> ErrorStatuses = new List<string>();
        public TestProxy(string url) : base("testservice", url, "test-agent") { }
        /// <summary>
        /// Locked because proxy callbacks and the test thread can both touch the list.
        /// </summary>
        protected override void OnErrorStatus(Status status) { lock (ErrorStatuses) ErrorStatuses.Add(status.ToString()); }

        /// <summary>
        /// The params after the parser are alternating names and values. Get("user", ..., "id", 7)
        /// sends id=7.
        /// </summary>
        public Task<Result<T>> Get<T>(string endpoint, Func<JDictionary, T> parser, params object[] ps)
        {
            var tcs = new TaskCompletionSource<Result<T>>();
            GET(endpoint, ps, parser, r => tcs.SetResult(r));
            return tcs.Task;
        }

        public Task<Result> Post(string endpoint, params object[] ps)
        {
            var tcs = new TaskCompletionSource<Result>();
            // The cast fixes the lambda's delegate type to ResultCallback, so it binds to that
            // form of POST.
            POST(endpoint, ps, (ResultCallback)(r => tcs.SetResult(r)));
            return tcs.Task;
        }
    }

    [Fact]
    public void ServiceProxyBase_GET_and_POST_read_the_status_field()
    {
        using (var server = new LoopbackHttpServer(cx =>
        {
            var body = LoopbackHttpServer.ReadBody(cx.Request);
            string reply;
            // The reply to /svc/user joins the id query value with the User-Agent. "7-test-agent"
            // therefore proves both that GET parameters go in the query string and that the agent
            // given to the constructor is sent.
            if (cx.Request.Url.AbsolutePath == "/svc/user")
                reply = JSON.JsonEncode(new JDictionary { { "status", "Success" }, { "name", cx.Request.QueryString["id"] + "-" + cx.Request.UserAgent } });
            else if (cx.Request.Url.AbsolutePath == "/svc/login")
                reply = JSON.JsonEncode(new JDictionary { { "status", body.Contains("password=secret") ? "Success" : "BadPassword" } });
            else
                reply = "not json";
            LoopbackHttpServer.Respond(cx, 200, "application/json", Encoding.UTF8.GetBytes(reply));
        }))
        {
            var proxy = new TestProxy(server.BaseUrl + "svc/");
            var user = proxy.Get("user", j => j.GetString("name"), "id", 7).Result;
            Assert.True(user.IsSuccess);
            Assert.Equal("7-test-agent", user.Value);

            Assert.True(proxy.Post("login", "user", "me", "password", "secret").Result.IsSuccess);
            var bad = proxy.Post("login", "user", "me", "password", "wrong").Result;
            Assert.False(bad.IsSuccess);
            Assert.Equal("BadPassword", bad.Status.ToString());
            // Distinct allows OnErrorStatus to fire more than once, but BadPassword must be the
            // only status it ever reported. The successful calls must report nothing.
            Assert.Equal(new[] { "BadPassword" }, proxy.ErrorStatuses.Distinct());

            // The server replies "not json" to this path, which the proxy is expected to turn into
            // InvalidRemoteData rather than an exception.
            var garbage = proxy.Get("other", j => j, "ids", new[] { 1, 2 }).Result;
            Assert.Equal(Status.InvalidRemoteData, garbage.Status.ToString());
        }
    }

    /// <summary>
    /// The installer is a shell script that writes its arguments into installed-&lt;version&gt;.txt
    /// beside itself. For version 401 the names are setup-401.sh and installed-401.txt, and the
    /// display version is "1.401".
    /// </summary>
    static UpdateServer.Release MakeRelease(int version)
    {
        return new UpdateServer.Release
        {
            MachineVersion = version,
            DisplayVersion = "1." + version,
            Priority = "High",
            Changelog = "fixes\nmore fixes",
            InstallerName = "setup-" + version + ".sh",
            Installer = Encoding.UTF8.GetBytes("#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/installed-" + version + ".txt\"\n"),
        };
    }

    /// <summary>
    /// Registers the prefix the update_url key sits under, then waits for the fetch, so the key is
    /// present before any scan reads it.
    /// </summary>
    static void PointBitsAt(string url)
    {
        Bits.ServerUrl = url;
        Bits.AddRequestPrefix("zalsabex.broker.");
        Bits.Update().Wait();
    }

    [Fact]
    public void Updater_ScanOnce_finds_an_update_through_the_Bits_update_url_or_none()
    {
        using (var updates = new UpdateServer())
        using (var bits = new BitsServer(new JDictionary { { "zalsabex.broker.update_url", updates.UpdateUrl } }))
        {
            PointBitsAt(bits.Url);
            // Only "stable" gets a release. "beta" has none, so a scan on that branch gets 204.
            updates.Publish("stable", MakeRelease(205));
            var updater = Updater.Instance;
            // Callbacks may arrive on other threads; Take blocks until the next event arrives, in
            // the order the events were raised.
            var got = new BlockingCollection();
            UpdateAvailableDelegate avail = u => got.Add(u);
            UpdateNotNeededDelegate none = () => got.Add("none");
            ScanFailedDelegate failed = e => got.Add(e);
            updater.UpdateAvailable += avail;
            updater.UpdateNotNeeded += none;
            updater.ScanFailed += failed;
            try
            {
                // 200 is below the published 205, so the server answers 200 with the release lines
                // and UpdateAvailable fires with their values.
                updater.ScanOnce("serial1", null, "ralvevan", "stable", new Base.Version(200, "1.200", "stable"));
                var u = Assert.IsAssignableFrom<Update>(got.Take());
                Assert.Equal(205, u.Version.MachineValue);
                Assert.Equal("1.205", u.Version.DisplayValue);
                Assert.Equal(UpdatePriority.High, u.Priority);
                Assert.False(u.IsDownloaded);

                // 205 is not greater than 205, so the server answers 204 and UpdateNotNeeded fires
                // instead.
                updater.ScanOnce("serial1", null, "ralvevan", "stable", new Base.Version(205, "1.205", "stable"));
                Assert.Equal("none", got.Take());
                updater.ScanOnce("serial1", null, "ralvevan", "beta", new Base.Version(205, "1.205", "stable"));
                Assert.Equal("none", got.Take());
            }
            finally
            {
                // Updater.Instance outlives the test, so its handlers are removed or later tests
                // would push into this queue.
                updater.UpdateAvailable -= avail;
                updater.UpdateNotNeeded -= none;
                updater.ScanFailed -= failed;
            }
        }
    }

    [Fact]
    public void Updater_ScanInBackground_reports_each_newer_version_once()
    {
        using (var updates = new UpdateServer())
        using (var bits = new BitsServer(new JDictionary { { "zalsabex.broker.update_url", updates.UpdateUrl } }))
        {
            PointBitsAt(bits.Url);
            updates.Publish("stable", MakeRelease(301));
            var updater = Updater.Instance;
            updater.ResetUpdate();
            var got = new BlockingCollection();
            UpdateAvailableDelegate avail = u => got.Add(u.Version.MachineValue);
            UpdateNotNeededDelegate none = () => got.Add("none");
            updater.UpdateAvailable += avail;
            updater.UpdateNotNeeded += none;
            try
            {
                // The callback fills in what each scan sends and returns true so the scan
                // proceeds. It is called again every 100 ms.
                updater.ScanInBackground((out string serial, out string userid, out string product, out string branding, out string branch, out Base.Version version) =>
                {
                    serial = "s"; userid = "u"; product = "RalveVan"; branding = "ralvevan"; branch = "stable";
                    version = new Base.Version(300, "1.300", "stable");
                    return true;
                }, TimeSpan.FromMilliseconds(100));
                Assert.Equal(301, got.Take());
                // The next scan finds 301 again but reports it as not needed, so each version is
                // announced only once.
                Assert.Equal("none", got.Take());
                updates.Publish("stable", MakeRelease(302));
                object next;
                // Scans that run before the new publish also report "none". They are skipped until
                // the 302 report arrives.
                while ((next = got.Take()) as string == "none") { }
                Assert.Equal(302, next);
            }
            finally
            {
                // Replaces the scanner with one that returns false and runs hourly, so the
                // background scan stops reaching this test's server and handlers.
                updater.ScanInBackground((out string a, out string b, out string c, out string d, out string e, out Base.Version v) => { a = b = c = d = e = null; v = null; return false; }, TimeSpan.FromHours(1));
                updater.UpdateAvailable -= avail;
                updater.UpdateNotNeeded -= none;
            }
        }
    }

    // Installing replaces the running program, so it runs in an AppDomain whose entry program is a copy.
    [Fact]
    public void Updater_downloads_and_installs_an_update_and_clears_old_versions()
    {
        // A fresh folder per test, so parallel or repeated runs cannot see each other's files.
        var dir = Path.Combine(Path.GetTempPath(), "ralvevan-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The assembly that holds WinVersion is copied as app.exe. Install runs it as the
            // entry program of a new AppDomain, so the updater treats this copy as the program to
            // replace.
            File.Copy(typeof(WinVersion).Assembly.Location, Path.Combine(dir, "app.exe"));
            // A leftover *.exe_old file and the numbered folder "17" are both expected to be gone
            // after the install.
            File.WriteAllText(Path.Combine(dir, "stale.exe_old"), "");
            Directory.CreateDirectory(Path.Combine(dir, "17"));
            Assert.Equal("completed", Install(dir, MakeRelease(401)));
            Assert.False(File.Exists(Path.Combine(dir, "stale.exe_old")));
            Assert.False(Directory.Exists(Path.Combine(dir, "17")));
            // The replaced program is expected to be kept as app.exe_old.
            Assert.True(File.Exists(Path.Combine(dir, "app.exe_old")));
            // The script records its arguments, so this checks the silent, no-shortcut flags
            // passed to the installer.
            Assert.Equal("/S /NOSHORTCUTS", File.ReadAllText(Path.Combine(dir, "installed-401.txt")).Trim());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Updater_puts_the_program_back_when_the_installer_fails()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralvevan-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            File.Copy(typeof(WinVersion).Assembly.Location, Path.Combine(dir, "app.exe"));
            var release = MakeRelease(402);
            // An installer exiting with status 3 must produce InstallFailed. app.exe must then
            // still exist, with no app.exe_old left behind.
            release.Installer = Encoding.UTF8.GetBytes("#!/bin/sh\nexit 3\n");
            Assert.StartsWith("install failed", Install(dir, release));
            Assert.True(File.Exists(Path.Combine(dir, "app.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "app.exe_old")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    // Publishes the release and runs the updater in an AppDomain whose entry program is dir/app.exe; what it reported.
    static string Install(string dir, UpdateServer.Release release)
    {
        using (var updates = new UpdateServer())
        using (var bits = new BitsServer(new JDictionary { { "zalsabex.broker.update_url", updates.UpdateUrl } }))
        {
            updates.Publish("stable", release);
            // Uses the current setup information so the new domain can load the test assemblies.
            var domain = AppDomain.CreateDomain("updater-install", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Runs app.exe's entry point so that this domain's entry assembly is the copy in
                // dir. Statics are per domain, so the values used afterwards are passed with
                // SetData.
                domain.ExecuteAssembly(Path.Combine(dir, "app.exe"));
                domain.SetData("bits", bits.Url);
                domain.SetData("tmpdir", dir);
                // DoCallBack takes a static method, so all input arrives through the domain's data
                // slots and the outcome is read back from "result".
                domain.DoCallBack(InstallInThisDomain);
                return (string)domain.GetData("result");
            }
            finally
            {
                // Unloading throws away the domain's Updater, Bits and event handlers. The servers
                // are disposed afterwards by the usings.
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>
    /// Runs inside the install domain, where every static starts fresh. That is why the app name
    /// modifier and Bits are set again here.
    /// </summary>
    static void InstallInThisDomain()
    {
        var d = AppDomain.CurrentDomain;
        Utils.AppNameModifier = "-tests";
        // Environment variables belong to the whole process, not the domain, so the variable is
        // cleared again on the last line.
        Environment.SetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR", (string)d.GetData("tmpdir"));
        PointBitsAt((string)d.GetData("bits"));
        var updater = Updater.Instance;
        var oldfile = Path.Combine((string)d.GetData("tmpdir"), "stale.exe_old");
        // Waits up to 100 × 50 ms = 5 s for stale.exe_old to disappear before scanning. When the
        // file is absent from the start, the loop does not wait at all.
        for (int i = 0; i < 100 && File.Exists(oldfile); i++)
            Thread.Sleep(50);
        var got = new BlockingCollection();
        // The chain runs scan, download, install. Every outcome that ends it pushes one string,
        // and the first of these becomes the result.
        updater.UpdateAvailable += u => updater.DownloadUpdate(u);
        updater.UpdateNotNeeded += () => got.Add("no update");
        updater.ScanFailed += e => got.Add("scan failed " + e);
        updater.DownloadFailed += (u, e) => got.Add("download failed " + e);
        updater.DownloadCompleted += u => updater.InstallUpdate(u);
        updater.InstallCompleted += u => got.Add(u.IsInstalled ? "completed" : "not installed");
        updater.InstallFailed += (u, e) => got.Add("install failed " + e);
        updater.ScanOnce("s", "u", "ralvevan", "stable", new Base.Version(400, "1.400", "stable"));
        d.SetData("result", got.Take());
        Environment.SetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR", null);
    }

    [Fact]
    public void OutOfBandUpdateNotifier_raises_a_scan_on_HTTP_560()
    {
        // Only "/old" answers with status 560; every other path answers 404.
        using (var server = new LoopbackHttpServer(cx => LoopbackHttpServer.Respond(cx, cx.Request.Url.AbsolutePath == "/old" ? 560 : 404, "text/plain", Encoding.UTF8.GetBytes("update!"))))
        {
            int raised = 0;
            Action onscan = () => Interlocked.Increment(ref raised);
            OutOfBandUpdateNotifier.UpdateScanRequired += onscan;
            try
            {
                var notfound = Assert.Throws<WebException>(() => WebRequest.Create(server.BaseUrl + "other").GetResponse());
                // A 404 must not count as an update notice, so the event is raised only by the 560
                // reply.
                Assert.False(OutOfBandUpdateNotifier.Check(notfound));
                var we = Assert.Throws<WebException>(() => WebRequest.Create(server.BaseUrl + "old").GetResponse());
                Assert.True(OutOfBandUpdateNotifier.Check(we));
                Assert.Equal(1, raised);
            }
            finally
            {
                OutOfBandUpdateNotifier.UpdateScanRequired -= onscan;
            }
        }
    }

    // With no cached id and no WMI (Mono), the id comes from the first network card not blacklisted.
    [Fact]
    public void MachineId_comes_from_the_first_usable_network_card_and_is_cached()
    {
        // The cached id is removed from both registry keys, so GetMachineId has to derive it again
        // from the network cards.
        var software = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true);
        software.CreateSubKey("Windows-SLS").DeleteValue("physical_address", false);
        var eldelin = software.OpenSubKey("Eldelin", true);
        if (eldelin != null)
            eldelin.DeleteValue("physical_address", false);
        // Repeats the derivation the test expects: Ethernet, GigabitEthernet and Wireless80211
        // cards in enumeration order, each MAC address written as hyphenated hex and turned into a
        // Guid by StringToGuid.
        var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet
                || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
            .Select(n => Utils.StringToGuid(BitConverter.ToString(n.GetPhysicalAddress().GetAddressBytes()))).ToList();
        var args = CommandLine.Args;
        // With two or more cards, the first is blacklisted on the command line, so the id is
        // expected to come from the second.
        if (nics.Count > 1)
            CommandLine.Args = new[] { "-blacklistmachineid=" + nics[0] };
        Guid id;
        try
        {
            id = MachineId.GetMachineId();
        }
        finally
        {
            // Restored before any assertion, so a failure cannot leave the blacklist in place for
            // other tests.
            CommandLine.Args = args;
        }
        // On a host with no such card, only the caching is checked.
        if (nics.Count > 0)
            Assert.Equal(nics.Count > 1 ? nics[1] : nics[0], id);
        Assert.Equal(id, MachineId.GetMachineId());
        // The cached id is stored as a string under Windows-SLS.
        Assert.Equal(id.ToString(), software.OpenSubKey("Windows-SLS").GetValue("physical_address"));
    }

    [Fact]
    public void FIFOThreadPool_runs_work_in_order_and_reports_failures()
    {
        var done = new List<int>();
        var errors = new List<Exception>();
        var finished = new ManualResetEventSlim();
        // A single worker, so the items run one at a time in the order they were queued.
        using (var pool = new FIFOThreadPool(1))
        {
            pool.UnhandledException += e => errors.Add(e);
            for (int i = 0; i < 5; i++)
            {
                int n = i;
                pool.Enqueue(() => done.Add(n));
            }
            // The exception goes to UnhandledException, and the pool keeps running the items after
            // it.
            pool.Enqueue(() => { throw new InvalidOperationException("boom"); });
            // work posted to the calling thread from inside the pool comes back to the pool
            pool.Enqueue(() => CallingThread.Current.Post(() => finished.Set()));
            Assert.True(finished.Wait(5000));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, done);
            Assert.IsType<InvalidOperationException>(Assert.Single(errors));
            // 8 = five adds, the throwing item, the posting item and the callback it posted back
            // to the pool.
            Assert.Equal(8, pool.AllTimeStats.WorkItemsProcessed);
        }
    }

    [Fact]
    public void ProgressLogger_keeps_the_final_count_for_the_next_estimate()
    {
        ProgressLogger.Begin("scan", "tracks");
        ProgressLogger.Update("scan", "tracks", 10);
        // The final count is kept under the key "progress_scan|tracks", i.e. the name and the unit
        // joined by "|".
        ProgressLogger.End("scan", "tracks", 42);
        Assert.Equal(42, EldelinRegistry.Get("", "progress_scan|tracks").Int);
        // A second Begin for the same name and unit, with no End in between, must throw.
        Assert.Throws<InvalidOperationException>(() => { ProgressLogger.Begin("twice", "x"); ProgressLogger.Begin("twice", "x"); });
    }

    [Fact]
    public void Tool_descriptors_find_the_program_on_the_PATH()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralvevan-tools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // An empty file with the tool's name is enough for the test. The folder is appended at
            // the end of PATH.
            var exe = Path.Combine(dir, Utils.IsWindows ? "bsort.exe" : "bsort");
            File.WriteAllText(exe, "");
            Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + Path.PathSeparator + dir);
            Assert.True(BSortInfo.Found);
            Assert.Equal(exe, BSortInfo.Exe);
            Assert.Equal(dir, BSortInfo.Dir);
            // A name found nowhere on PATH must give Found false rather than throw.
            Assert.False(new ToolInfo("no-such-tool-here", ToolInfo.ExecutableType.Native).Found);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Bits_fetches_registered_prefixes_once_then_reads_its_cache()
    {
        var blacklist = new JDictionary { { "blacklist", new JList { new JDictionary { { "machine_id", "x" } } } } };
        // Only the "bitstest.a." prefix is registered before the fetch, so "bitstest.b.n" is never
        // fetched and reads as the default given.
        using (var bits = new BitsServer(new JDictionary { { "bitstest.a.url", "http://a/" }, { "bitstest.a.blacklist", blacklist }, { "bitstest.b.n", "1" } }))
        {
            Bits.ServerUrl = bits.Url;
            Bits.AddRequestPrefix("bitstest.a.");
            Bits.UpdateIfUncached().Wait();
        }
        Assert.Equal("http://a/", Bits.Get("bitstest.a.url").GetString("default"));
        Assert.Equal("x", Bits.Get("bitstest.a.blacklist").GetJDictionary().GetOptList("blacklist").Cast<JDictionary>().Single().GetOptString("machine_id"));
        Assert.Equal("default", Bits.Get("bitstest.b.n").GetString("default"));
        // Every registered prefix is already cached, so nothing is requested from the server,
        // which is already gone.
        Bits.UpdateIfUncached().Wait(); // cached: the server is gone, nothing to fetch
        Bits.AddRequestPrefix("bitstest.b.");
        // The new prefix is uncached, so a fetch starts against the closed server. It fails, and
        // Wait wraps the failure in an AggregateException.
        Assert.Throws<AggregateException>(() => Bits.UpdateIfUncached().Wait());
    }

    // a small blocking queue (Take waits up to 20 s)
    class BlockingCollection
    {
        readonly System.Collections.Concurrent.BlockingCollection<object> _q = new System.Collections.Concurrent.BlockingCollection<object>();
        public void Add(object o) { _q.Add(o); }
        public object Take()
        {
            object o;
            // Fails the test with a message after 20000 ms instead of hanging forever.
            Assert.True(_q.TryTake(out o, 20000), "timed out waiting for an event");
            return o;
        }
    }
}
