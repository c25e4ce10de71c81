/*
 * The constructor creates the window and GL context on the calling thread, which becomes the GUI
 * thread. GuiMainLoop then runs there forever: window events, posted actions, timers, frame calls,
 * an engine update, a render when something changed, and a wait of up to about 16 ms. Other
 * threads reach the GUI thread through Post and Send, which queue actions under a lock and wake
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Base;
using QuameRio.OpenGL;

namespace QuameRio
{
    /// <summary>
    /// The OpenGL device: opens the window with its GL context, owns the GUI thread's frame loop
    /// (posted actions, timers, frame calls, update, render, swap) and texture uploads.
    /// </summary>
    public class DeviceTarget : ISendPost
    {
        public class MappedBuffer
        {
            public uint BufferId;
            public IntPtr MappedPtr;
            public int MappedSize;
        }

        private readonly OpenGlWindow _window;
        private readonly Thread _guithread;
        /// <summary>
        /// Filled by Post from any thread and drained by _RunPosted on the GUI thread; every access
        /// locks the queue itself.
        /// </summary>
        private readonly Queue<Action> _posted = new Queue<Action>();
        /// <summary>
        /// Being auto-reset, a Post made during a frame makes the next wait return at once.
        /// </summary>
        private readonly AutoResetEvent _wakeup = new AutoResetEvent(false);
        /// <summary>
        /// Each is called once per frame with the tick count and is dropped when it returns false;
        /// Flickable's animations run this way.
        /// </summary>
        private readonly List<Func<long, bool>> _framecalls = new List<Func<long, bool>>();
        private Engine _engine;
        private uint _vao, _quadindexes;
        private System.Drawing.Size _drawable; // pixels, read each frame: viewport, projection and scissor are anchored top left

        /// <summary>
        /// Makes the loop render even when nothing reports a change; it starts true so the first
        /// frame draws.
        /// </summary>
        internal bool _forcerender = true;
        internal GlMatrix _rootprojection = GlMatrix.Identity;

        public GlState State = new GlState();
        public OpenGlCapabilities OpenGlCapabilities { get; private set; }
        public bool HasTextureLoadingThread => false;
        public long Ticks => Stopwatch.GetTimestamp();

        public DeviceTarget(out Window w)
        {
            // GuiMainLoop and GL calls must run on this thread; Send and MapTextureUploadBuffer
            // compare against it.
            _guithread = Thread.CurrentThread;
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false; // new controls keep ours (below)
            _window = new OpenGlWindow();
            var handle = _window.Handle; // creates the form's window, and with it GlWindow's current GL context

            Gl.LoadGlFuncs();
            OpenGlCapabilities = new OpenGlCapabilities();
            var version = Gl.glGetString(Gl.GL_VERSION);
            Log.WriteInfo($"OpenGL {version}, {Gl.glGetString(Gl.GL_RENDERER)}");
            if (OpenGlCapabilities.MajorVersion < 3)
                throw new BadOpenGLException($"OpenGL 3.0 or later is needed, this computer has OpenGL {version}");

            Gl.glGenVertexArrays(1, out _vao);
            Gl.glBindVertexArray(_vao);

            // one index buffer for all quads: 0,1,2 2,3,0 per 4 vertexes
            var indexes = new ushort[RenBuffer.__maxvertexcount / 4 * 6];
            // i advances by six per quad and q by four: q=0 gives 0,1,2,2,3,0 and q=4 gives
            // 4,5,6,6,7,4. Vertex numbers must fit a ushort.
            for (int q = 0, i = 0; i < indexes.Length; q += 4) {
                indexes[i++] = (ushort)q;
                indexes[i++] = (ushort)(q + 1);
                indexes[i++] = (ushort)(q + 2);
                indexes[i++] = (ushort)(q + 2);
                indexes[i++] = (ushort)(q + 3);
                indexes[i++] = (ushort)q;
            }
            Gl.glGenBuffers(1, out _quadindexes);
            Gl.glBindBuffer(Gl.GL_ELEMENT_ARRAY_BUFFER, _quadindexes);
            // Pinned so the collector cannot move the array while glBufferData copies it into the
            // GL buffer; the pin is freed right after.
            var pin = GCHandle.Alloc(indexes, GCHandleType.Pinned);
            Gl.glBufferData(Gl.GL_ELEMENT_ARRAY_BUFFER, indexes.Length * 2, pin.AddrOfPinnedObject(), Gl.GL_STATIC_DRAW);
            pin.Free();

            Gl.glPixelStorei(Gl.GL_UNPACK_ALIGNMENT, 1); // R8 glyph rows of odd width
            Log.WriteDebug($"OpenGL max texture size {OpenGlTexture.MaxTextureSize}");
            GlShaderHelper.Compile(OpenGlCapabilities);

            _window.SizeChanged += () => _forcerender = true;
            SynchronizationContext.SetSynchronizationContext(new ISendPostSynchronizationContext(this));
            w = _window;
        }

        /// <summary>
        /// Must be set before GuiMainLoop or ForceRenderImmediately, which use _engine without a
        /// null check.
        /// </summary>
        public Engine Engine {
            set {
                _engine = value;
                _window.Engine = value;
            }
        }

        #region Frame

        /// <summary>
        /// Never returns. Posted actions and timers run before the frame calls and Update, so their
        /// changes appear in this frame's render.
        /// </summary>
        public void GuiMainLoop()
        {
            for (;;) {
                var start = Ticks;
                _window.Spin();
                _RunPosted();
                var now = Ticks;
                _engine.Timers.Process(now);
                // Iterates a copy so a call can add new calls or be removed during the pass; new
                // calls first run on the next frame.
                foreach (var f in _framecalls.ToArray()) {
                    if (!f(now))
                        _framecalls.Remove(f);
                }
                // Update runs every frame as the left operand. A render follows when Update
                // reports a change, a render is forced, or the root render node needs one.
                if (_engine.Update() | _forcerender || _engine.RootRenNode.NeedsUpdate || _engine.RootRenNode.Dirty)
                    _Render();
                // Pads the frame to about 16 ms: 5 ms of work waits up to 11 ms, and 20 ms of work
                // does not wait. A Post ends the wait early.
                var ms = (Ticks - start) * 1000 / Stopwatch.Frequency;
                _wakeup.WaitOne((int)System.Math.Max(0, 16 - ms));
            }
        }

        public void ForceRenderImmediately()
        {
            _engine.Update();
            _Render();
        }

        void _Render()
        {
            var drawable = _window.DrawableSize;
            // Also clears the flag when the size is unchanged, so one forced request gives one
            // render.
            _forcerender = drawable != _drawable; // Mesa takes a new window size at the swap: draw the next frame too
            _drawable = drawable;
            var scale = _window.ScaleFactor;
            // Logical units with y growing downward: a 1920x1080 drawable at scale 2 gives 960x540
            // units, with (0,0) at the top left.
            _rootprojection = GlMatrix.NewOrtho(0, _drawable.Width / scale, _drawable.Height / scale, 0, -1, 1);
            _engine.Render();
            _window.SwapBuffers();
        }

        /// <summary>
        /// Only the actions queued on entry run now; actions posted meanwhile wait for the next
        /// frame. The lock is released before each call, so an action can Post without deadlocking.
        /// </summary>
        void _RunPosted()
        {
            int n;
            lock (_posted)
                n = _posted.Count;
            while (n-- > 0) {
                Action a;
                lock (_posted)
                    a = _posted.Dequeue();
                a();
            }
        }

        public void RegisterFrameCall(Func<long, bool> call)
        {
            if (!_framecalls.Contains(call))
                _framecalls.Add(call);
        }

        public void Begin()
        {
            Gl.glViewport(0, 0, _drawable.Width, _drawable.Height);

            // a fresh state each frame: the next batch binds its texture and sets its parameters again
            State = new GlState { Scissor = RectangleF.All };
            Gl.glDisable(Gl.GL_SCISSOR_TEST);
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Gl.glEnable(Gl.GL_BLEND);
            // Colour is blended by source alpha; destination alpha becomes srcA + dstA*(1-srcA).
            Gl.glBlendFuncSeparate(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA, Gl.GL_ONE, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT);
            GlStats.Frame();
        }

        public float PeekViewportHeight()
        {
            return _drawable.Height / _window.ScaleFactor;
        }

        public void TranslateRectToScreen(float x, float y, float w, float h, out int sx, out int sy, out int sw, out int sh)
        {
            var scale = _window.ScaleFactor;
            // Edges are rounded first and sizes derived from them, so neighbouring rectangles meet
            // without gaps. For example, x=10.3 and w=5.5 at scale 1.5 gives sx=15, a right edge
            // of round(23.7)=24, and so sw=9.
            sx = (int)System.Math.Round(x * scale);
            sy = (int)System.Math.Round(y * scale);
            sw = (int)System.Math.Round((x + w) * scale) - sx;
            sh = (int)System.Math.Round((y + h) * scale) - sy;
        }

        #endregion

        #region Post / Send

        public void Post(Action action)
        {
            lock (_posted)
                _posted.Enqueue(action);
            _wakeup.Set();
        }

        public void Post(SendOrPostCallback d, object state)
        {
            Post(() => d(state));
        }

        public void Send(SendOrPostCallback d, object state)
        {
            // On the GUI thread the callback runs inline, because waiting for the loop there would
            // block forever. Any other thread blocks until the posted callback has run, and
            // finally releases it even if the callback throws.
            if (Thread.CurrentThread == _guithread) {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim()) {
                Post(() => {
                    try {
                        d(state);
                    } finally {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        #endregion

        #region Textures and shaders

        public DeviceTexture NewAtlasTexture(string file)
        {
            return OpenGlTexture.NewForAtlas(this, file, null, null, true, false, false, true);
        }

        public DeviceTexture NewFontTexture(ref int w, ref int h)
        {
            return OpenGlTexture.NewForFont(this, ref w, ref h);
        }

        /// <summary>
        /// Loads encoded image data (w x h is the largest size wanted) or RAW_R8 bytes (w x h pixels) into a texture.
        /// </summary>
        public unsafe void LoadImageIntoTexture(byte[] data, int w, int h, bool smooth, bool wrap, bool premultiplied, bool srgbEncoded, Engine.TextureNewDelegate newtexturecb, Engine.TextureLoadedDelegate loadcb, bool forcesync, TextureDataEncoding dataEncoding, bool useImmutableStorage)
        {
            // The pin keeps the native pointer valid until the load finishes; the wrapper frees it
            // before passing the result on to loadcb.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            Engine.TextureLoadedDelegate loaded = (texture, group, memsize, u1, v1, u2, v2, origw, origh) => {
                pin.Free();
                loadcb(texture, group, memsize, u1, v1, u2, v2, origw, origh);
            };
            OpenGlTexture.LoadFull(this, (byte*)pin.AddrOfPinnedObject(), data.Length, w, h, smooth, wrap, premultiplied, srgbEncoded, newtexturecb, loaded, forcesync, dataEncoding, useImmutableStorage);
        }

        /// <summary>
        /// A pixel upload buffer mapped for writing (MAP_WRITE | FLUSH_EXPLICIT). GL work happens on the GUI thread:
        /// called there the task is already complete, from another thread it completes when the GUI thread has mapped it.
        /// </summary>
        public Task<MappedBuffer> MapTextureUploadBuffer(int size, bool onLoaderThread)
        {
            // On the GUI thread, or when the caller says it is on the loader thread, mapping
            // happens at once and the task is already complete.
            if (onLoaderThread || Thread.CurrentThread == _guithread)
                return Task.FromResult(_MapUploadBuffer(size));
            var tcs = new TaskCompletionSource<MappedBuffer>();
            Post(() => {
                try {
                    tcs.SetResult(_MapUploadBuffer(size));
                } catch (Exception ex) {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        MappedBuffer _MapUploadBuffer(int size)
        {
            var mb = new MappedBuffer { MappedSize = size };
            var access = Gl.GL_MAP_WRITE_BIT | Gl.GL_MAP_FLUSH_EXPLICIT_BIT;
            Gl.glGenBuffers(1, out mb.BufferId);
            Gl.glBindBuffer(Gl.GL_PIXEL_UNPACK_BUFFER, mb.BufferId);
            if (OpenGlCapabilities.HasARB_buffer_storage) {
                // stays mapped while the texture reads from it (DoCompletion does not unmap immutable storage)
                Gl.glBufferStorage(Gl.GL_PIXEL_UNPACK_BUFFER, (IntPtr)size, IntPtr.Zero, Gl.GL_MAP_WRITE_BIT | Gl.GL_MAP_PERSISTENT_BIT);
                access |= Gl.GL_MAP_PERSISTENT_BIT;
            } else {
                Gl.glBufferData(Gl.GL_PIXEL_UNPACK_BUFFER, size, IntPtr.Zero, Gl.GL_STREAM_DRAW);
            }
            mb.MappedPtr = Gl.glMapBufferRange(Gl.GL_PIXEL_UNPACK_BUFFER, IntPtr.Zero, (IntPtr)size, access);
            // Unbound at once so later texture uploads from client memory are not read as offsets
            // into this buffer.
            Gl.glBindBuffer(Gl.GL_PIXEL_UNPACK_BUFFER, 0);
            if (mb.MappedPtr == IntPtr.Zero)
                throw new OpenGlException($"opengl: could not map a texture upload buffer of {size} bytes");
            return mb;
        }

        public void RecycleTextureUploadBuffer(MappedBuffer mb)
        {
            Gl.glDeleteBuffers(1, mb.BufferId);
        }

        public DeviceShaderProgram CompileShaderProgram(string name, string source)
        {
            // After logging a compile failure it returns null rather than throwing, so callers
            // must expect null.
            try {
                return new OpenGlShaderProgram(this, name, source);
            } catch (Exception ex) {
                Log.WriteError($"Shader {name} does not compile: {ex.Message}");
                return null;
            }
        }

        #endregion
    }
}
