/*
 * Singleton that asks a web endpoint for newer builds, downloads the installer and runs it,
 * reporting every stage through events. ScanOnce and ScanInBackground call
 * WebUpdate.CheckForUpdate on a worker or timer thread and post the outcome back through the
 * caller's captured context. DownloadUpdate and InstallUpdate take the returned Update through an
 * asynchronous download to a temp file and a silent installer run. Before installing, the running
 * executable is renamed with an "_old" suffix, and it is restored on failure. When the singleton
 * is first created, those backups and stale numeric version directories are deleted. Query
 * parameters added with SetVar are shared by every later check.
 */
using Base;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Version = Base.Version;

namespace Eldelin
{
    public class Updater
    {
        /// <summary>
        /// The nested Singleton class creates the instance on first access, so the constructor's
        /// cleanup pass runs once per process.
        /// </summary>
        public static Updater Instance
        {
            get { return Singleton.i; }
        }

        /// <summary>
        /// ScanOnce sends this as the product parameter. ScanInBackground ignores it and uses the
        /// product returned by its callback instead.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Background scan timer. Each ScanInBackground call disposes the previous timer and
        /// replaces it.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Highest version already announced by the background scan, so the same update is not
        /// announced on every tick. ResetUpdate clears it, and ScanOnce neither reads nor sets it.
        /// </summary>
        private Version _lastupdateversion;

        /// <summary>
        /// Removes leftovers of earlier installs on a worker thread so that construction does not
        /// block. It deletes files next to the entry assembly whose names end in "_old" (the
        /// backups InstallUpdate makes). It also deletes subdirectories whose names parse as an
        /// integer other than the running machine version.
        /// </summary>
        private Updater()
        {
            ThreadUtil.QueueUserWorkItem(delegate(object oi)
            {
                try
                {
                    var loc = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                    Log.WriteDebug("looking for *_old files in: {0}", loc);
                    foreach (var f in Directory.GetFiles(loc))
                    {
                        if (f.EndsWith("_old"))
                        {
                            Log.WriteDebug("[base/updater] found \"{0}\", deleting.", f);
                            File.Delete(f);
                        }
                    }

                    Log.WriteDebug("looking for old numerical version dirs in: {0}", loc);
                    foreach (var d in Directory.GetDirectories(loc))
                    {
                        int intver;
                        // Example: with running machine value 1234, a directory named "1200" is
                        // deleted recursively, "1234" is kept, and a non-numeric name such as
                        // "plugins" is never touched.
                        if (int.TryParse(Path.GetFileName(d), out intver) && intver != Debug.Version.MachineValue)
                        {
                            Log.WriteDebug("[base/updater] found \"{0}\", deleting dir.", d);
                            Directory.Delete(d, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The first IO error stops the rest of the cleanup but is only logged, so
                    // startup continues.
                    Log.WriteError("[base/updater] While cleaning up old versions: " + e);
                }
            });
        }

        #region Scanning and Notification

        public event UpdateAvailableDelegate UpdateAvailable;
        public event UpdateNotNeededDelegate UpdateNotNeeded;
        public event ScanFailedDelegate ScanFailed;

        public static bool ConfigIsHeadless { get; set; }

        /// <summary>
        /// Runs one check on a worker thread and posts at most one of ScanFailed, UpdateAvailable
        /// or UpdateNotNeeded, and only when that event has subscribers. Unlike the background
        /// scan, it reports any update the server returns, even one that was already announced or
        /// is not newer than the given version.
        /// </summary>
        public void ScanOnce(string serial, string userid, string branding, string desired_branch, Version version)
        {
            // Captured on the calling thread so that event handlers are posted through it rather
            // than invoked on the worker thread.
            var ccontext = CallingThread.Current;

            ThreadUtil.QueueUserWorkItem(delegate
            {
                try
                {
                    WebUpdate update;

                    try
                    {
                        WebUpdate.CheckForUpdate(serial, userid, Updater.Instance.Product, branding, desired_branch, version, out update);
                    }
                    catch (Exception e)
                    {
                        // A network error, an unexpected status or an incomplete reply ends the
                        // scan after ScanFailed is queued with the exception.
                        if (ScanFailed != null)
                            ccontext.Post(delegate
                            {
                                ScanFailed(e);
                            });
                        return;
                    }

                    // A null update means the server answered 204 No Content.
                    if (update != null)
                    {
                        if (UpdateAvailable != null)
                            ccontext.Post(delegate
                            {
                                UpdateAvailable(update);
                            });
                    }
                    else
                    {
                        if (UpdateNotNeeded != null)
                            ccontext.Post(delegate
                            {
                                UpdateNotNeeded();
                            });
                    }
                }
                catch (Exception e)
                {
                    // Anything thrown while posting is only logged, because nothing else on this
                    // worker thread would observe it.
                    Log.WriteException("[base/updater]", e);
                }
            });
        }

        /// <summary>
        /// Replaces any running timer with a new one. Each tick asks getinfo_cb for the current
        /// identity and version, and a false return skips that tick silently. An update raises
        /// UpdateAvailable only if it is newer than both the running version and the last announced
        /// one. Every other successful answer raises UpdateNotNeeded. Events are posted through the
        /// context that was current when this method was called.
        /// </summary>
        public void ScanInBackground(GetApplicationInfoDelegate getinfo_cb, TimeSpan interval)
        {
            var ccontext = CallingThread.Current;

            if (_timer != null)
                _timer.Dispose();

            // The interval is used as both due time and period, so the first check happens one
            // interval after this call, not immediately.
            _timer = new Timer(delegate(object state)
            {
                string serial;
                string userid;
                string product;
                string branding;
                string desired_branch;
                Version version;

                if (getinfo_cb(out serial, out userid, out product, out branding, out desired_branch, out version))
                {
                    Log.WriteDebug(string.Format("ScanInBackground timer callback. serial: {0}, userid: {1}, product: {2}, branding: {3}, desired_branch: {4}, version: {5}", serial,userid,product,branding,desired_branch,version));
                    WebUpdate update;

                    try
                    {
                        WebUpdate.CheckForUpdate(serial, userid, product, branding, desired_branch, version, out update);
                    }
                    catch (Exception e)
                    {
                        // A failed check reports ScanFailed for that tick only, and the timer
                        // keeps firing afterwards.
                        if (ScanFailed != null)
                            ccontext.Post(delegate
                            {
                                ScanFailed(e);
                            });
                        return;
                    }

                    // Example: running version 100 and last announced 105. A server answer of 105
                    // gives UpdateNotNeeded. An answer of 110 gives UpdateAvailable and becomes
                    // the new last announced version. An answer at or below 100 is also treated as
                    // not needed.
                    if (update != null && (_lastupdateversion == null || update.Version.MachineValue > _lastupdateversion.MachineValue) && update.Version.MachineValue > version.MachineValue)
                    {
                        // Recorded before posting so that the next tick does not announce the same
                        // version again.
                        _lastupdateversion = update.Version;

                        if (UpdateAvailable != null)
                            ccontext.Post(delegate
                            {
                                UpdateAvailable(update);
                            });
                    }
                    else
                    {
                        if (UpdateNotNeeded != null)
                            ccontext.Post(delegate
                            {
                                UpdateNotNeeded();
                            });
                    }
                }
            }, null, (int)interval.TotalMilliseconds, (int)interval.TotalMilliseconds);
        }

        #endregion

        #region Download and Install

        public event DownloadCompletedDelegate DownloadCompleted;
        public event DownloadProgressChangedDelegate DownloadProgressChanged;
        public event DownloadFailedDelegate DownloadFailed;

        /// <summary>
        /// After this call, the next background tick announces whatever newer update the server
        /// offers, even one that was announced before.
        /// </summary>
        public void ResetUpdate()
        {
            _lastupdateversion = null;
        }

        /// <summary>
        /// Only WebUpdate instances, which are what the scans produce, are accepted; any other
        /// Update throws ArgumentException. The three download events are passed as they stand at
        /// this call, so handlers subscribed later are not notified of this download.
        /// </summary>
        public void DownloadUpdate(Update update)
        {
            if (update is WebUpdate)
                (update as WebUpdate).Download(DownloadCompleted, DownloadFailed, DownloadProgressChanged);
            else
                throw new ArgumentException("update");
        }

        public event InstallCompletedDelegate InstallCompleted;
        public event InstallFailedDelegate InstallFailed;

        /// <summary>
        /// On a worker thread, moves the running executable aside, runs the downloaded installer
        /// with silent arguments, logs its output and waits for it to exit. Exit code 0 marks the
        /// update installed and raises InstallCompleted. An exception or any other exit code
        /// restores the executable if its path is empty and raises InstallFailed. Both events are
        /// invoked directly on the worker thread, not posted to a captured context.
        /// </summary>
        public void InstallUpdate(Update update)
        {
            ThreadUtil.QueueUserWorkItem(delegate(object o)
            {
                try
                {
                    // This exception comes before the inner try, so it reaches only the outer
                    // catch and the log, not InstallFailed.
                    if (!update.IsDownloaded)
                    {
                        throw new InvalidOperationException("update must be downloaded before it can be installed");
                    }

                    // An Update that is not a WebUpdate throws InvalidCastException here, which is
                    // likewise only logged.
                    var web_update = (WebUpdate)update;

                    var curname = System.Reflection.Assembly.GetEntryAssembly().Location;
                    var backupname = curname + "_old";
                    int exitcode = -1;
                    try
                    {
                        Log.WriteInfo("[base/updater] Installing update");

                        // Moving the running executable aside leaves its path free for the
                        // installer. An existing backup from an earlier attempt is kept, because
                        // File.Move throws when the target exists; in that case the current file
                        // stays in place.
                        if (!File.Exists(backupname))
                            File.Move(curname, backupname);
                            
                        using (var p = new System.Diagnostics.Process())
                        {
                            p.StartInfo.FileName = web_update.PathOnDisk;
                            p.StartInfo.Arguments = "/S /NOSHORTCUTS";
                            // Redirecting standard output and error requires UseShellExecute to be
                            // false.
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.StartInfo.RedirectStandardError = true;

                            if (!Utils.IsWindows) // a downloaded file has no exec bit
                                Utils.RunProcess("chmod", "+x \"" + web_update.PathOnDisk + "\"", out _, out _);
                            p.Start();

                            Utils.DumpProcessStream(p.StandardError, delegate(string s) { Log.WriteTrace("[base/updater stderr] " + s.TrimEnd()); });
                            Utils.DumpProcessStream(p.StandardOutput, delegate(string s) { Log.WriteTrace("[base/updater stdout] " + s.TrimEnd()); });

                            p.WaitForExit();
                            // exitcode stays -1 only when something above throws, and that path
                            // goes through the catch instead.
                            exitcode = p.ExitCode;
                        }
                    }
                    catch (Exception e)
                    {
                        // The backup is restored only when the original path is empty, so an
                        // executable the installer already wrote is never replaced.
                        if (!File.Exists(curname) && File.Exists(backupname))
                            File.Move(backupname, curname);
                        InstallFailed(update, e);
                        return;
                    }

                    // Only 0 counts as success. Any other code, such as 1, raises InstallFailed
                    // with the code in the message.
                    if(exitcode == 0)
                    {
                        web_update.IsInstalled = true;
                        InstallCompleted(update);
                    }
                    else 
                    {
                        if (!File.Exists(curname) && File.Exists(backupname))
                            File.Move(backupname, curname);
                        InstallFailed(update, new Exception("update installer exited with " + exitcode));
                    }
                }
                catch (Exception e)
                {
                    // Also catches exceptions thrown by InstallCompleted or InstallFailed
                    // handlers, which are only logged here.
                    Log.WriteException("[base/updater]", e);
                }
            });
        }

        #endregion

        private static string _updater_url
        {
            // Reads the configured endpoint on each call and supplies a built-in default to
            // GetString.
            get { return Bits.Get("zalsabex.broker.update_url").GetString("https://updates.example/update/"); }
        }

        /// <summary>
        /// Accumulated "&amp;key=value" pairs appended to every update query for the rest of the
        /// process. SetVar only appends, so setting the same key twice sends it twice.
        /// </summary>
        static string __urlvars = "";

        /// <summary>
        /// URL-encodes the key and the value, then appends the pair to the shared query suffix.
        /// </summary>
        public static void SetVar(string key, string val)
        {
            __urlvars += "&" + Utils.UrlEncode(key) + "=" + Utils.UrlEncode(val);
        }

        /// <summary>
        /// Update parsed from the server's line-based "key=value" reply. Download later sets the
        /// local installer path on it.
        /// </summary>
        private class WebUpdate : Update
        {
            public UpdatePriority Priority { get; private set; }
            public UpdateType     Type     { get; private set; }
            public Version        Version  { get; private set; }
            public string         Product  { get; private set; }
            
            public string         DownloadUrl { get; private set; }
            public string         PathOnDisk { get; private set; }

            /// <summary>
            /// Download sets PathOnDisk only when the file finished without error, and that is what
            /// makes IsDownloaded true.
            /// </summary>
            public bool   IsDownloaded { get { return PathOnDisk != null; } }
            public bool   IsInstalled  { get; set; }

            /// <summary>
            /// Builds the query from the caller's identity, the platform name, the running
            /// version's branch and machine value, and the desired branch. It then loads the reply.
            /// On 200 it returns true with an update; on 204 it returns false with null. Other
            /// statuses, network errors and incomplete replies throw. A null userid is sent as an
            /// empty value. In a 64-bit process the platform P is sent as "P64".
            /// </summary>
            public static bool CheckForUpdate(string serial, string userid, string product, string branding, string desired_branch, Version version, out WebUpdate update)
            {
                string url = string.Format(_updater_url + "?v=2&serial={0}&userid={1}&platform={2}&product={3}&branding={4}&curbranch={5}&version={6}&branch={7}",
                                           Utils.UrlEncode(serial),
                                           Utils.UrlEncode(userid??""),
                                           Utils.UrlEncode(Base.Utils.Platform+(Environment.Is64BitProcess ? "64" : "")),
                                           Utils.UrlEncode(product),
                                           Utils.UrlEncode(branding),
                                           Utils.UrlEncode(version.Branch),
                                           Utils.UrlEncode(version.MachineValue+""),
                                           Utils.UrlEncode(desired_branch));

                // Appended after the fixed parameters, so SetVar pairs follow them in the query
                // string.
                url += __urlvars;

                Log.WriteDebug("[base/updater] Checking for updates: " + url);

                WebUpdate up = new WebUpdate();
                if (up.Load(url))
                {
                    update = up;
                    // Product is set only here, from the product argument rather than from the
                    // reply.
                    update.Product = product;
                    return true;
                }
                else
                {
                    update = null;
                    return false;
                }
            }

            private WebUpdate() { }

            /// <summary>
            /// Sends a GET with the internal user agent. On 200 it reads trimmed lines for
            /// updateurl, machineversion, displayversion, branch, priority and type. A later
            /// duplicate key overwrites an earlier one, and unknown lines are ignored. Error
            /// statuses already throw WebException from GetResponse, so the final else handles only
            /// other non-error statuses.
            /// </summary>
            private bool Load(string updateurl)
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(updateurl);
                r.UserAgent = UserAgentStrings.ZalsabexInternal;
                r.Method = "GET";
                // -1 is Timeout.Infinite: a stalled server blocks the worker or timer thread
                // indefinitely.
                r.Timeout = -1;

                using(var response = (HttpWebResponse)r.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        {
                            int               machineversion = -1;
                            string            displayversion = null;
                            string            branch         = null;
                            string            line;

                            while ((line = sr.ReadLine()) != null)
                            {
                                line = line.Trim();
                                Log.WriteDebug("[base/updater] Update response: " + line);
                                
                                // Example: "machineversion=1234" yields 1234. A non-numeric value
                                // throws FormatException, which fails the scan.
                                if      (line.StartsWith("updateurl="))      DownloadUrl = line.Substring("updateurl=".Length);
                                else if (line.StartsWith("machineversion="))machineversion = Convert.ToInt32(line.Substring("machineversion=".Length));
                                else if (line.StartsWith("displayversion=")) displayversion = line.Substring("displayversion=".Length);
                                else if (line.StartsWith("branch="))         branch = line.Substring("branch=".Length);
                                else if (line.StartsWith("priority="))       Priority = Utils.Parse<UpdatePriority>(line.Substring("priority=".Length));
                                else if (line.StartsWith("type="))           Type = Utils.Parse<UpdateType>(line.Substring("type=".Length));
                                else if (line.StartsWith("changelog="))
                                {
                                    // Everything after "changelog=" is read here until the end of
                                    // the stream, so no key placed after it is parsed.
                                    var changelog = new StringBuilder(line.Substring("changelog=".Length) + "\n");

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        Log.WriteDebug("[base/updater] Update response: " + line);
                                        changelog.AppendLine(line);
                                    }
                                }
                            }

                            // machineversion and displayversion are required, while branch may
                            // stay null. updateurl is not checked here.
                            if (machineversion == -1 || displayversion == null)
                                throw new Exception("couldn't get update info");
                                
                            Version = new Version(machineversion, displayversion, branch);
                        }

                        return true;
                    }
                    else if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        // No Content means the server has no update to offer.
                        return false;
                    }
                    else
                    {
                        throw new Exception("couldn't get update info");
                    }
                }
            }

            /// <summary>
            /// Starts an asynchronous WebClient download of DownloadUrl into a uniquely named file.
            /// The file goes in the directory named by the install temp-dir environment variable,
            /// or in the system temp path when that variable is unset or empty. Completion, failure
            /// and rising progress are posted through the context captured at this call.
            /// </summary>
            public void Download(DownloadCompletedDelegate oncompleted, DownloadFailedDelegate onfailed, DownloadProgressChangedDelegate onprogress)
            {
                var ccontext = CallingThread.Current;

                var tmpdir = Environment.GetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR");
                if (string.IsNullOrEmpty(tmpdir))
                    tmpdir = Path.GetTempPath();

                // Example: a URL ending in "setup.exe" becomes "<guid>__setup.exe", so repeated
                // downloads never collide and the installer keeps its file name.
                string tmppath = Path.Combine(tmpdir, Guid.NewGuid() + "__" + Path.GetFileName(DownloadUrl));
                
                try
                {
                    var wc = new WebClient();

                    // Progress is posted only when the percentage rises. For example, events of 0,
                    // 3, 3 and 7 post only 3 and 7.
                    int lastprogress = 0;
                    wc.DownloadFileCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                    {
                        if (e.Error != null)
                        {
                            if (onfailed != null)
                                ccontext.Post(delegate
                                {
                                    onfailed(this, e.Error);
                                });
                        }
                        else
                        {
                            // Set before the completion is posted, so IsDownloaded is already true
                            // when oncompleted runs.
                            PathOnDisk = tmppath;

                            if (oncompleted != null)
                                ccontext.Post(delegate
                                {
                                    oncompleted(this);
                                });
                        }
                    };

                    wc.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    {
                        if (onprogress != null && e.ProgressPercentage > lastprogress)
                        {
                            lastprogress = e.ProgressPercentage;

                            ccontext.Post(delegate
                            {
                                onprogress(this, e.ProgressPercentage);
                            });
                        }
                    };

                    wc.DownloadFileAsync(new Uri(DownloadUrl), tmppath);
                }
                catch (Exception e)
                {
                   // Setup errors thrown synchronously, such as an invalid URL, are reported
                   // directly on the calling thread instead of being posted.
                   if (onfailed != null)
                        onfailed(this, e);
                }
            }
        }

        /// <summary>
        /// The explicit static constructor prevents the field from being initialized early, so the
        /// Updater is built when Instance is first read.
        /// </summary>
        private class Singleton
        {
            static Singleton() { }
            internal static readonly Updater i = new Updater();
        }
    }
}
