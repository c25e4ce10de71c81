using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

using Base;

namespace Eldelin.Client
{
    // Messages between instances of the program on this machine, over a local socket named after the channel
    // (a named pipe; a Unix domain socket under Mono on Linux). A message is one string; the host answers a
    // byte once it has taken it.
    public static class IPC
    {
        /// <summary>
        /// Short on purpose. When no instance is listening, Connect times out after 0.3 s and
        /// SendMessage gives false without logging a warning.
        /// </summary>
        private const int ConnectTimeoutMs = 300;

        private static readonly object _lock = new object();
        private static readonly List<string> _pending = new List<string>();
        private static Action<string> _handler;

        // true when a running instance took the message
        public static bool SendMessage(string channel, string message)
        {
            try {
                using (var pipe = new NamedPipeClientStream(".", channel, PipeDirection.InOut)) {
                    pipe.Connect(ConnectTimeoutMs);
                    // The string is written length-prefixed and read back by
                    // BinaryReader.ReadString in _Serve. The writer isn't disposed, because that
                    // would close the pipe before the answer is read.
                    new BinaryWriter(pipe).Write(message);
                    pipe.Flush();
                    // The host writes 1 only after the message reached the handler or the pending
                    // list. A pipe closed without an answer gives -1, so false.
                    return pipe.ReadByte() == 1;
                }
            }
            catch (TimeoutException) {
                return false;
            }
            catch (Exception e) {
                Log.WriteWarning("[ipc] sending to {0} failed: {1}", channel, e.Message);
                return false;
            }
        }

        // Receives the messages sent on channel, on a background thread, for as long as the program runs.
        public static void Host(string channel)
        {
            NamedPipeServerStream server;
            try {
                server = _NewServer(channel);
            }
            catch (Exception e) {
                Log.WriteException("[ipc] can't receive on " + channel + ":", e);
                return;
            }
            var t = new Thread(() => {
                for (;;) {
                    try {
                        server.WaitForConnection();
                    }
                    catch (Exception e) when (!(e is ThreadAbortException)) { // aborted: the program ends
                        Log.WriteException("[ipc] host " + channel + " failed:", e);
                        return;
                    }
                    // The next server instance is made before this client is served, so another
                    // sender can connect meanwhile. MaxAllowedServerInstances lets several
                    // instances share the name.
                    var s = server;
                    server = _NewServer(channel); // listening again before this one is served
                    ThreadPool.QueueUserWorkItem(_ => _Serve(s));
                }
            });
            t.IsBackground = true;
            t.Name = "ipc " + channel;
            t.Start();
            Log.WriteDebug("[ipc] receiving on {0}", channel);
        }

        // Where the received messages go (on the host's threads); those received before a handler is set are
        // handed to it when it is.
        public static void SetHandler(Action<string> handler)
        {
            // The handler is set and the list drained under the same lock _Serve uses. So each
            // message is either queued and handed over here or given to the handler directly,
            // never both and never lost.
            string[] pending;
            lock (_lock) {
                _handler = handler;
                pending = _pending.ToArray();
                _pending.Clear();
            }
            // This runs outside the lock. Messages received meanwhile may reach the handler before
            // these ones.
            foreach (var m in pending) {
                handler(m);
            }
        }

        static NamedPipeServerStream _NewServer(string channel)
        {
            return new NamedPipeServerStream(channel, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        }

        static void _Serve(NamedPipeServerStream s)
        {
            using (s) {
                try {
                    var message = new BinaryReader(s).ReadString();
                    Log.WriteInfo("[ipc] received {0}", message);
                    Action<string> handler;
                    lock (_lock) {
                        handler = _handler;
                        if (handler == null) {
                            _pending.Add(message);
                        }
                    }
                    if (handler != null) {
                        handler(message);
                    }
                    // If the handler throws, no byte is written and the sender gets false.
                    s.WriteByte(1);
                    s.Flush();
                }
                catch (Exception e) {
                    Log.WriteException("[ipc] receiving failed:", e);
                }
            }
        }
    }
}
