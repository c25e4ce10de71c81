/*
 * Tests of the Cola server on loopback: routing order, file and directory serving, redirects,
 * compression, and its event loop. Each test builds a Server, adds routes, calls Run on port 0 or
 * a probed port, and sends plain HttpWebRequests through Fetch. Fetch turns error statuses into
 * ordinary results and throws only when no reply comes at all.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cola;
using Xunit;
using HttpStatusCode = Eldelin.Http.HttpStatusCode;

// The Cola HTTP server framework (src/Cola/Cola.cs) over Eldelin.Http, on loopback.
public class ColaTests
{
    // A request with no automatic redirect; error statuses come back as replies too.
    static (int status, WebHeaderCollection headers, string body) Fetch(string url, string method = "GET",
        Action<HttpWebRequest> setup = null, string form = null)
    {
        var rq = (HttpWebRequest)WebRequest.Create(url);
        rq.Method = method;
        // Redirects are not followed, so the 303 and 308 statuses and their Location headers stay
        // visible to the test.
        rq.AllowAutoRedirect = false;
        rq.KeepAlive = false;
        rq.Timeout = 10000;
        if (setup != null)
            setup(rq);
        if (form != null)
        {
            rq.ContentType = "application/x-www-form-urlencoded";
            var b = Encoding.UTF8.GetBytes(form);
            using (var s = rq.GetRequestStream())
                s.Write(b, 0, b.Length);
        }
        HttpWebResponse r;
        try
        {
            r = (HttpWebResponse)rq.GetResponse();
        }
        catch (WebException e) when (e.Response != null)
        {
            r = (HttpWebResponse)e.Response;
        }
        using (r)
        using (var sr = new StreamReader(r.GetResponseStream()))
            return ((int)r.StatusCode, r.Headers, sr.ReadToEnd());
    }

    static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "cola-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void Routes_match_in_order_with_regex_groups_data_wrappers_redirects_and_404()
    {
        using (var s = new Server("/root"))
        {
            // Registered before the prefix route, so "/a" answers here and only longer paths like
            // "/ab" reach the next one.
            s.RouteExact("/a", t => s.Respond(t, HttpStatusCode.Ok, "exact " + t.GetClientAddress() + " " + t.C["k"]));
            s.RouteStartsWith("/a", t => s.Respond(t, HttpStatusCode.Ok, "prefix " + t.Path));
            // R[0] is expected to be the first capture ("12"), not the whole match. D is expected
            // to hold x from the query and y from the form; P holds the posted y.
            s.RouteRegex(@"^/u/(\d+)/(?<name>\w+)$",
                t => s.Respond(t, HttpStatusCode.Ok, t.R[0] + " " + t.R["name"] + " " + t.D["x"] + " " + t.D["y"] + " " + t.P["y"]));
            s.RouteExact("/dir", t => s.RespondAddSlash(t));
            s.RouteExact("/gone/", t => s.RespondRemoveSlash(t));
            s.RouteExact("/go", t => s.RespondRedirect(t, "/a"));
            s.RouteExact("/boom", t => { throw new InvalidOperationException(); });
            // Added after the routes, yet the header appears on "/a", so the wrapper applies to
            // the routes already registered.
            s.AddRouteWrapper(h => t => { t.Response.SetHeader("X-Wrapped", "yes"); h(t); });
            s.GZipContent = true;
            s.Run(false, IPAddress.Loopback, 0);
            var url = "http://localhost:" + s.BoundPort;

            var r = Fetch(url + "/a", setup: rq =>
            {
                rq.Headers["X-Forwarded-For"] = "10.1.2.3, 10.0.0.1";
                rq.Headers["Cookie"] = "k=v";
            });
            // The client address is the first entry of X-Forwarded-For, and t.C reads the cookie
            // k.
            Assert.Equal((200, "exact 10.1.2.3 v"), (r.status, r.body));
            Assert.Equal("yes", r.headers["X-Wrapped"]);
            Assert.Equal("prefix /ab", Fetch(url + "/ab").body);
            Assert.Equal("12 bob 1 2 2", Fetch(url + "/u/12/bob?x=1", "POST", form: "y=2").body);
            // "x" does not match \d+, so no route applies and the reply is 404.
            Assert.Equal(404, Fetch(url + "/u/x/bob").status);
            Assert.Equal(404, Fetch(url + "/nothing").status);
            Assert.Equal(500, Fetch(url + "/boom").status);

            r = Fetch(url + "/dir");
            Assert.Equal((308, "/dir/"), (r.status, r.headers["Location"]));
            r = Fetch(url + "/gone/");
            Assert.Equal((308, "/gone"), (r.status, r.headers["Location"]));
            r = Fetch(url + "/go");
            Assert.Equal((303, "/a"), (r.status, r.headers["Location"]));

            // gzip only for clients that accept it
            Assert.Equal("gzip", Fetch(url + "/ab", setup: rq => rq.Headers["Accept-Encoding"] = "gzip").headers["Content-Encoding"]);
            Assert.Equal("prefix /ab", Fetch(url + "/ab", setup: rq => rq.AutomaticDecompression = DecompressionMethods.GZip).body);
        }
    }

    [Fact]
    public void File_route_serves_ranges_and_conditional_GET_and_refuses_other_methods()
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "a.txt");
        File.WriteAllText(file, "0123456789");
        // HTTP dates have whole seconds, so Last-Modified drops the 500 ms.
        File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 2, 3, 4, 5, 500, DateTimeKind.Utc));
        using (var s = new Server(dir))
        {
            s.RouteFile("/f", file);
            s.Run(false, IPAddress.Loopback, 0);
            var url = "http://127.0.0.1:" + s.BoundPort + "/f";

            var r = Fetch(url);
            Assert.Equal((200, "0123456789", "text/plain"), (r.status, r.body, r.headers["Content-Type"]));
            Assert.Equal("Thu, 02 Jan 2020 03:04:05 GMT", r.headers["Last-Modified"]);
            Assert.Equal("bytes", r.headers["Accept-Ranges"]);

            var lastmod = DateTime.Parse(r.headers["Last-Modified"]);
            // The same second gives 304; one second earlier gives the full 200.
            Assert.Equal(304, Fetch(url, setup: rq => rq.IfModifiedSince = lastmod).status);
            Assert.Equal(200, Fetch(url, setup: rq => rq.IfModifiedSince = lastmod.AddSeconds(-1)).status);

            r = Fetch(url, setup: rq => rq.AddRange(2, 4));
            Assert.Equal((206, "234", "bytes 2-4/10"), (r.status, r.body, r.headers["Content-Range"]));
            r = Fetch(url, setup: rq => rq.AddRange(7));
            Assert.Equal((206, "789", "bytes 7-9/10"), (r.status, r.body, r.headers["Content-Range"]));
            // The end 20 is past the 10-byte file, so it is clipped to 9 and two bytes come back.
            r = Fetch(url, setup: rq => rq.AddRange(8, 20));
            Assert.Equal((206, "89", "bytes 8-9/10"), (r.status, r.body, r.headers["Content-Range"]));

            r = Fetch(url, "HEAD");
            Assert.Equal((200, "", "10"), (r.status, r.body, r.headers["Content-Length"]));
            r = Fetch(url, "POST", form: "x=1");
            // Any method other than GET or HEAD gets 405, with the allowed methods listed.
            Assert.Equal((405, "GET, HEAD"), (r.status, r.headers["Allow"]));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Directory_route_serves_files_below_it_and_nothing_outside()
    {
        var dir = TempDir();
        var root = Path.Combine(dir, "root");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "sub", "b c.css"), "body{}");
        File.WriteAllText(Path.Combine(dir, "secret.txt"), "secret");
        using (var s = new Server(root))
        {
            s.FileMaxAge = 60;
            s.RouteDirectory("/files", root);
            s.Run(false, IPAddress.Loopback, 0);
            var url = "http://127.0.0.1:" + s.BoundPort;

            // %20 is decoded to a space, and the Content-Type comes from the .css extension.
            var r = Fetch(url + "/files/sub/b%20c.css");
            Assert.Equal((200, "body{}", "text/css"), (r.status, r.body, r.headers["Content-Type"]));
            Assert.Equal("max-age=60, must-revalidate", r.headers["Cache-Control"]);
            Assert.Equal(404, Fetch(url + "/files/sub/none.css").status);
            // "/files.." is not the "/files" folder, so nothing is served there and secret.txt in
            // the parent folder stays unreachable.
            Assert.Equal(404, Fetch(url + "/files../secret.txt").status);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Event_loop_runs_handlers_and_Send_Post_on_its_thread_until_Stop()
    {
        // Grabs a free port and releases it, so the server's Run on the loop thread can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var s = new Server(".");
        Thread loop = null;
        // a handler runs on the loop: a Send from it runs at once
        s.RouteExact("/send", t => s.Send(_ => s.Respond(t, HttpStatusCode.Ok, "sent"), null));
        s.RouteAll(t =>
        {
            bool onloop = Thread.CurrentThread == loop;
            // answered later, from a callback posted to the loop
            s.Post(_ => s.Respond(t, HttpStatusCode.Ok, onloop + " " + (Thread.CurrentThread == loop) + " " + t.Path), null);
        });
        // Run with true blocks on this thread, which becomes the loop thread that runs handlers
        // and callbacks.
        loop = new Thread(() => s.Run(true, IPAddress.Loopback, port));
        loop.Start();

        (int status, WebHeaderCollection headers, string body) r = default;
        // Retries for up to 50 × 100 ms while the loop starts. Until it listens, Fetch throws
        // because there is no response.
        for (int i = 0; i < 50; i++)
        {
            try
            {
                r = Fetch("http://localhost:" + port + "/any/path");
                break;
            }
            catch (WebException)
            {
                Thread.Sleep(100);
            }
        }
        // Both "True"s show that the handler and the callback it posted ran on the loop thread.
        Assert.Equal((200, "True True /any/path"), (r.status, r.body));
        r = Fetch("http://localhost:" + port + "/send");
        Assert.Equal((200, "sent"), (r.status, r.body));

        Thread sent = null;
        // Called from the test thread, Send runs the callback on the loop and has finished by the
        // time it returns.
        s.Send(_ => sent = Thread.CurrentThread, null);
        Assert.Same(loop, sent);

        s.Stop();
        Assert.True(loop.Join(5000));
        // Once the loop has stopped, Post must throw exactly Exception.
        Assert.Throws<Exception>(() => s.Post(_ => { }, null));
    }
}
