/*
 * Tests the desktop client's background work against local test servers and temporary folders.
 * EventManager keeps reported events in a queue on disk and drops them only after a flush the
 * server accepts. HttpCache answers with a stored body and ETag and evicts by recency within a
 * size limit. ITunes picks the newest library XML and turns its Location URLs into file paths.
 * ClientSupport answers push commands by zipping files and uploading them to the given URL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Base;
using Eldelin;
using Eldelin.Client;
using ICSharpCode.SharpZipLib.Zip;
using Stubs;
using Xunit;
using Zalsabex.Analytics;

// The desktop client's background parts: analytics events (LevelDb queue, events server stand-in), HttpCache, the
// iTunes library XML, and ClientSupport's push commands (push channel and upload server stand-ins).
public class DesktopTests
{
    /// <summary>
    /// Runs before the first test in the class, so every Utils call these tests make sees the
    /// "-tests" app name modifier.
    /// </summary>
    static DesktopTests()
    {
        Utils.AppNameModifier = "-tests";
    }

    static string TempDir()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call names a fresh folder
        // and no two tests share files; each test deletes its own folder at the end.
        var dir = Path.Combine(Path.GetTempPath(), "ralvevan-desktop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Runs a flush on this thread: what the flush (an async void) posts back to its caller's context runs here
    // until the flush has finished.
    class FlushContext : SynchronizationContext
    {
        /// <summary>
        /// Callbacks posted by the flush, run one at a time by the loop in Flush on the calling
        /// thread.
        /// </summary>
        readonly BlockingCollection<Action> _q = new BlockingCollection<Action>();
        /// <summary>
        /// Set only by the action OperationCompleted queues, so it is written and read on the test
        /// thread alone and turns true only after every callback posted before completion has run.
        /// </summary>
        bool _done;

        public override void Post(SendOrPostCallback d, object state) { _q.Add(() => d(state)); }
        /// <summary>
        /// An async void method reports its end through OperationCompleted on the context it
        /// captured; queuing the flag change instead of setting it keeps it behind callbacks
        /// already waiting.
        /// </summary>
        public override void OperationCompleted() { _q.Add(() => _done = true); }

        public static void Flush(EventManager em)
        {
            var cx = new FlushContext();
            // Must be installed before em.Flush starts, because the async void method captures the
            // current context when it begins; its continuations then come back through Post.
            SetSynchronizationContext(cx);
            try
            {
                em.Flush();
                Action a;
                // Pumps until the completion marker has run; if nothing arrives for 20 seconds
                // TryTake returns false and the loop ends early, which the assertion below turns
                // into a failure instead of a hang.
                while (!cx._done && cx._q.TryTake(out a, 20000))
                    a();
            }
            finally
            {
                // Cleared in finally so a throwing flush does not leave this context on the test
                // thread.
                SetSynchronizationContext(null);
            }
            Assert.True(cx._done, "flush did not finish");
        }
    }

    /// <summary>
    /// With the server answering 503 the event stays queued; a new EventManager over the same
    /// folder finds it and sends it once the server answers 200; after a second restart it is gone
    /// from the queue.
    /// </summary>
    [Fact]
    public void Events_are_sent_and_leave_the_queue_only_once_the_server_stored_them_and_survive_a_restart()
    {
        var dir = TempDir();
        using (var server = new EventsServer())
        {
            EventsProxy.OverrideBaseUrl = server.Url;
            var em = new EventManager(dir);
            em.AddUserId("zalsabex:u1");
            em.SetSuperProperty("app", "ralvevan");
            // genres is null; the assertions below look only at app, tracks and tags.
            em.Report(new Event { Type = "app.start", Properties = { { "tracks", 3 }, { "tags", new[] { "a", "b" } }, { "genres", (string[])null } } });

            server.Code = 503;
            FlushContext.Flush(em);
            // One request was made and refused, so nothing was stored and the event must still be
            // in the queue on disk.
            Assert.Equal(1, server.Requests);
            Assert.Empty(server.Events);

            em.Dispose();
            // Reopening the same folder shows the event was kept on disk, not only in the disposed
            // manager's memory.
            em = new EventManager(dir);
            server.Code = 200;
            FlushContext.Flush(em);
            var ev = Assert.Single(server.Events);
            Assert.Equal("app.start", ev["type"]);
            Assert.Equal(new object[] { "zalsabex:u1" }, (JList)ev["user_ids"]);
            var props = (JDictionary)ev["properties"];
            // Property keys carry a type suffix: the super property app arrives as app:STRING, the
            // int 3 as tracks:INTEGER holding a long, the string array as tags:STRING_REPEATED.
            Assert.Equal("ralvevan", props["app:STRING"]);
            Assert.Equal(3L, props["tracks:INTEGER"]);
            Assert.Equal(new object[] { "a", "b" }, (JList)props["tags:STRING_REPEATED"]);

            em.Dispose();
            em = new EventManager(dir);
            FlushContext.Flush(em);
            // The third flush still makes a request, bringing the count to 3, yet Events keeps one
            // entry, so the accepted event was not sent again.
            Assert.Equal(3, server.Requests);
            Assert.Single(server.Events);
            em.Dispose();
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void HttpCache_returns_a_cached_response_with_its_ETag_and_evicts_the_least_recently_used_past_its_size()
    {
        var dir = TempDir();
        // With the size limit passed as 1, two 400000-byte bodies fit and a third forces an
        // eviction, as the assertions below show.
        var cache = new HttpCache(Path.Combine(dir, "http.db"), 1);
        string etag;
        ByteBuffer content;
        cache.PutCachedRequest("http://a/1", "\"v1\"", null, ByteBuffer.Get(new byte[400000]));
        // Only a/2 gets a freshness span of one hour; a/1 has none, so a hit on it hands back its
        // ETag for revalidation.
        cache.PutCachedRequest("http://a/2", "\"v2\"", TimeSpan.FromHours(1), ByteBuffer.Get(new byte[400000]));
        Assert.True(cache.TryGetCachedRequest("http://a/2", out etag, out content));
        Assert.Null(etag); // fresh for an hour: nothing to revalidate
        // Reading a/1 after a/2 makes a/1 the most recently used, which is why a/2 and not a/1
        // goes when a/3 is added.
        Assert.True(cache.TryGetCachedRequest("http://a/1", out etag, out content));
        Assert.Equal("\"v1\"", etag);
        Assert.Equal(400000, content.Length);

        // full: a/2, the least recently used, goes; then replacing a/1 (the oldest) by a larger body evicts a/3
        // (a/1's old size must not be taken off twice)
        cache.PutCachedRequest("http://a/3", null, null, ByteBuffer.Get(new byte[400000]));
        cache.PutCachedRequest("http://a/1", "\"v1b\"", null, ByteBuffer.Get(new byte[700000]));
        // Only a/1 remains: 700000 plus a/3's 400000 bytes passes a limit that two 400000-byte
        // bodies fit within.
        var kept = new[] { "1", "2", "3" }.Where(x => cache.TryGetCachedRequest("http://a/" + x, out etag, out content)).ToArray();
        Assert.Equal(new[] { "1" }, kept);
        cache.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ITunes_reads_the_track_paths_of_the_newest_library_xml()
    {
        var dir = TempDir();
        // The older file is back-dated by a day, so the test expects the more recently written
        // file to win whatever its name.
        File.WriteAllText(Path.Combine(dir, "iTunes Library.xml"), "<string>file:///old.mp3</string>");
        File.SetLastWriteTimeUtc(Path.Combine(dir, "iTunes Library.xml"), DateTime.UtcNow.AddDays(-1));
        // Covers each conversion a Location needs: %20 becomes a space, + stays a plus, the
        // localhost host is dropped, and &#38;, &amp; and &#39; become & and '; the Name value x
        // is not returned, so only Location strings count.
        File.WriteAllText(Path.Combine(dir, "iTunes Music Library.xml"),
            "<dict>\n\t<key>Location</key><string>file:///home/u/Music/A%20B/c+d.mp3</string>\n" +
            "\t<key>Name</key><string>x</string>\n\t<key>Location</key><string>file://localhost/Users/u/e.m4a</string>\n" +
            "\t<key>Location</key><string>file://localhost/home/u/Music/Simon%20&#38;%20Garfunkel/07%20Mrs.%20Robinson.mp3</string>\n" +
            "\t<key>Location</key><string>file://localhost/home/u/Music/Rock%20&amp;%20Roll%20Ain&#39;t.mp3</string>\n</dict>\n");
        var xml = ITunes.GetITunesXmlPath(dir);
        Assert.Equal("iTunes Music Library.xml", Path.GetFileName(xml));
        Assert.Equal(new[] { "/home/u/Music/A B/c+d.mp3", "/Users/u/e.m4a", "/home/u/Music/Simon & Garfunkel/07 Mrs. Robinson.mp3",
            "/home/u/Music/Rock & Roll Ain't.mp3" }, ITunes.GetPathsFromITunesXml(xml).ToArray());
        Directory.Delete(dir, true);
    }

    static string[] ZipEntries(byte[] zip)
    {
        // Entry names in the order the archive lists them, read from the uploaded bytes in memory.
        using (var z = new ZipFile(new MemoryStream(zip)))
            return z.Cast<ZipEntry>().Select(e => e.Name).ToArray();
    }

    [Fact]
    public void Push_commands_upload_zips_of_the_iTunes_xml_and_of_logs_and_settings()
    {
        // Works in the real local app data and iTunes folders of the user running the tests.
        var appdata = Utils.GetLocalApplicationDataDirectory();
        var temp = Path.Combine(appdata, "Temp");
        if (Directory.Exists(temp))
            Directory.Delete(temp, true);
        Directory.CreateDirectory(Path.Combine(appdata, "Logs"));
        Directory.CreateDirectory(Path.Combine(appdata, "Settings"));
        File.WriteAllText(Path.Combine(appdata, "Logs", "desktop-test.txt"), "log");
        // A log whose name starts with an underscore, which the logs upload must leave out.
        File.WriteAllText(Path.Combine(appdata, "Logs", "_desktop-test.txt"), "not for upload");
        File.WriteAllText(Path.Combine(appdata, "Settings", "desktop-test"), "setting");
        var itunesdir = ITunes.GetStandardITunesLibraryPath();
        // If the standard iTunes folder is missing, walks up to its outermost missing ancestor;
        // with only the parent present, made is the iTunes folder itself. The finally block
        // deletes just that, and nothing when the folder already existed.
        var made = Directory.Exists(itunesdir) ? null : itunesdir; // the outermost folder the test makes
        while (made != null && !Directory.Exists(Path.GetDirectoryName(made)))
            made = Path.GetDirectoryName(made);
        // The GUID keeps the test's XML apart from any library file already in the folder.
        var xml = Path.Combine(itunesdir, "iTunes Library " + Guid.NewGuid().ToString("N") + ".xml");
        Directory.CreateDirectory(itunesdir);
        File.WriteAllText(xml, "<string>file:///a.mp3</string>");
        // The name state:1.json comes back as Client/state_1.json in the logs zip, so the colon is
        // replaced there.
        ClientSupport.AddClientFilesDelegate(() => new[] { Tuple.Create("Client", "state:1.json", new byte[] { 1 }) });
        ClientSupport.Init(false);
        // c1 is the client id that shows in the uploaded names iTunesXML-c1- and Logs-c1-.
        ZalsabexPush.InitInstance("broker", "c1", ZalsabexPush.CreateDefaultPushInfo());
        try
        {
            using (var upload = new SupportUploadServer())
            {
                Assert.True(PushChannel.Send("zalsabex", "upload_itunesxml2", new JDictionary { { "url", upload.Url } }));
                var file = upload.WaitForFile("iTunesXML-c1-");
                Assert.EndsWith(".zip", file.Key);
                // The iTunes zip holds only the XML file, at its top level under its own name.
                Assert.Equal(new[] { Path.GetFileName(xml) }, ZipEntries(file.Value));

                Assert.True(PushChannel.Send("zalsabex", "upload_logs_and_settings2", new JDictionary { { "url", upload.Url } }));
                var entries = ZipEntries(upload.WaitForFile("Logs-c1-").Value);
                // system_info.txt must come first; logs go under ZalsabexLogs/ and settings under
                // ZalsabexSettings/.
                Assert.Equal("system_info.txt", entries[0]);
                Assert.Contains("ZalsabexLogs/desktop-test.txt", entries);
                Assert.DoesNotContain("ZalsabexLogs/_desktop-test.txt", entries);
                Assert.Contains("ZalsabexSettings/desktop-test", entries);
                Assert.Contains("Client/state_1.json", entries);
            }
        }
        finally
        {
            // Only the XML file and the folders this test created are removed.
            File.Delete(xml);
            if (made != null)
                Directory.Delete(made, true);
        }
    }
}
