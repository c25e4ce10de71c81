/*
 * Process-wide helpers: the application name and the folders built from it, resource lookup beside
 * the executable, platform detection, running child processes, and a reference-counted cache of
 * read-only memory-mapped files. AppName and AppNameModifier are shared state, read each time a
 * name-derived path is computed, so a path computed before they are set uses the default name.
 * MappedFileCache keeps one mapping per full path: AcquireMappedFile adds a user, each
 * MappedFile's Dispose removes one, and the mapping is torn down when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Base
{
    public static partial class Utils
    {
        // Set by the application at start (ApplicationCommon.Init); the modifier tells side-by-side installs apart.
        public static string AppName { get; set; } = "RalveVan";
        public static string AppNameModifier { get; set; } = "";

        public static string AppNameWithModifier
        {
            // Built each time it is read, e.g. AppName "RalveVan" with modifier "2" gives
            // "RalveVan2"; the empty default leaves AppName unchanged.
            get { return AppName + AppNameModifier; }
        }

        // The folder of the running program (beside the exe).
        public static string ApplicationStartupPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        // Resources are looked up beside the exe, then in its resources/ folder.
        public static string[] ResourceSearchPaths
        {
            get { return new[] { ApplicationStartupPath, Path.Combine(ApplicationStartupPath, "resources") }; }
        }

        // Full path of a resource file or folder; when nothing is found, throws if asked to, else gives the path
        // it would have beside the exe.
        public static string PathForResource(string name, bool throw_if_missing = true)
        {
            // A name present in both places resolves to the copy beside the executable, e.g.
            // "fonts/a.ttf" is tried as <exe>/fonts/a.ttf before <exe>/resources/fonts/a.ttf.
            foreach (var dir in ResourceSearchPaths)
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p) || Directory.Exists(p))
                    return p;
            }
            if (throw_if_missing)
                throw new FileNotFoundException("resource not found: " + name + " (searched " + string.Join(";", ResourceSearchPaths) + ")", name);
            // This fallback may name a path that does not exist, so callers that pass false must
            // check it themselves.
            return Path.Combine(ResourceSearchPaths[0], name);
        }

        // The program's folder under the user's local application data (created when missing).
        public static string GetLocalApplicationDataDirectory()
        {
            // SpecialFolderOption.Create makes the base folder if needed, and CreateDirectory does
            // nothing when the folder already exists, so repeated calls are harmless.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppNameWithModifier);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        // "windows", "mac" or "linux"
        public static string Platform
        {
            get
            {
                if (IsWindows) return "windows";
                // A non-Windows system with this macOS system folder counts as a Mac; every other
                // one counts as Linux.
                if (Directory.Exists("/System/Library/CoreServices")) return "mac";
                return "linux";
            }
        }

        public static string OSVersion
        {
            get { return Environment.OSVersion.ToString(); }
        }

        // A build with no version stamped into it (machine version 0) is a developer's build.
        public static bool IsDevEnvironment
        {
            get { return Eldelin.Debug.Version.MachineValue <= 0; }
        }

        public static void Exit(int code)
        {
            Log.WriteInfo("[base] exiting with code {0}", code);
            Environment.Exit(code);
        }

        public static string UrlEncode(string s)
        {
            // Null gives an empty string; otherwise reserved characters are escaped, e.g. "a b&c"
            // becomes "a%20b%26c".
            return s == null ? "" : Uri.EscapeDataString(s);
        }

        public static T Parse<T>(string s) where T : struct
        {
            // The match ignores case after trimming, so " red " matches a member named Red; an
            // unknown name throws ArgumentException.
            return (T)Enum.Parse(typeof(T), s.Trim(), true);
        }

        // A stable GUID for any string (MD5 of its UTF-8 bytes).
        public static Guid StringToGuid(string s)
        {
            // MD5's 16-byte digest is exactly the size a Guid is built from, so equal strings
            // always map to the same Guid.
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        // Reads a process's output stream on its own thread, handing each line to cb.
        public static void DumpProcessStream(StreamReader reader, Action<string> cb)
        {
            var t = new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    cb(line);
            });
            // As a background thread it never keeps the process alive; it ends when ReadLine
            // reports the end of the stream, and cb runs on that thread.
            t.IsBackground = true;
            t.Start();
        }

        // Runs a program to its end; gives its exit code and what it wrote.
        public static int RunProcess(string cmd, string args, out string stdout, out string stderr)
        {
            using (var p = new Process())
            {
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.Start();
                // Standard error is drained concurrently while standard output is read, so a child
                // that fills one pipe's buffer can't stall while the other pipe is being waited
                // on.
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                stderr = err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static List<string> IterateFilesRecursively(string dir)
        {
            return new List<string>(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories));
        }

        public static unsafe void memcpy(IntPtr dst, IntPtr src, UIntPtr count)
        {
            // Buffer.MemoryCopy takes the source first, the reverse of this method's argument
            // order; count is also passed as the destination size bound.
            Buffer.MemoryCopy(src.ToPointer(), dst.ToPointer(), (long)count.ToUInt64(), (long)count.ToUInt64());
        }

        // Files mapped into memory, shared by path while someone holds them.
        public static class MappedFileCache
        {
            private static readonly object _lock = new object();
            /// <summary>
            /// Keyed by full path; _lock guards this dictionary together with every Entry's Users
            /// count.
            /// </summary>
            private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

            private class Entry
            {
                public MemoryMappedFile File;
                public MemoryMappedViewAccessor View;
                public unsafe byte* Bytes;
                public long Size;
                public int Users;
            }

            public unsafe sealed class MappedFile : IDisposable
            {
                private readonly string _path;
                private bool _disposed;

                internal MappedFile(string path, byte* bytes, long size)
                {
                    _path = path;
                    Bytes = bytes;
                    Size = size;
                }

                public byte* Bytes { get; private set; }
                public long Size { get; private set; }

                public void Dispose()
                {
                    if (_disposed) return;
                    // The flag is set before releasing, so a second Dispose can't take a second
                    // user off the shared count.
                    _disposed = true;
                    _Release(_path);
                }
            }

            public static unsafe MappedFile AcquireMappedFile(string path, object owner)
            {
                // Normalizing the path lets relative and absolute spellings of one file share a
                // single entry.
                path = Path.GetFullPath(path);
                lock (_lock)
                {
                    Entry e;
                    if (!_entries.TryGetValue(path, out e))
                    {
                        var size = new FileInfo(path).Length;
                        e = new Entry { Size = size };
                        // An empty file can't be mapped, so its entry has Size 0 and a null Bytes
                        // pointer, and there is nothing to unmap later.
                        if (size > 0)
                        {
                            // Shared read and delete access lets others read or delete the file
                            // while it stays mapped; the mapping owns the stream and closes it
                            // when disposed.
                            e.File = MemoryMappedFile.CreateFromFile(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete), null, 0, MemoryMappedFileAccess.Read, null, HandleInheritability.None, false);
                            e.View = e.File.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                            byte* p = null;
                            e.View.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                            // AcquirePointer gives the start of the page-aligned view, and
                            // PointerOffset moves it to the file's first byte; the pointer stays
                            // acquired until the last user releases it.
                            e.Bytes = p + e.View.PointerOffset;
                        }
                        _entries[path] = e;
                    }
                    e.Users++;
                    // Every handle shares the entry's pointer, which is valid only until the last
                    // handle for this path is disposed.
                    return new MappedFile(path, e.Bytes, e.Size);
                }
            }

            private static void _Release(string path)
            {
                lock (_lock)
                {
                    Entry e;
                    // An unknown path, or a count still above zero, leaves the mapping in place;
                    // e.g. two acquires followed by one Dispose leave Users at 1.
                    if (!_entries.TryGetValue(path, out e) || --e.Users > 0)
                        return;
                    _entries.Remove(path);
                    if (e.View != null)
                    {
                        // The pointer is released before the view and file are disposed; entries
                        // for empty files have no view and are only removed.
                        e.View.SafeMemoryMappedViewHandle.ReleasePointer();
                        e.View.Dispose();
                        e.File.Dispose();
                    }
                }
            }
        }
    }
}
