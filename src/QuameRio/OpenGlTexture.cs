/*
 * Manages OpenGL 2D textures: single-channel font textures, images decoded from encoded bytes,
 * sub-region updates, and equality and ordering by GL id. LoadFull packs its arguments into a
 * QuickData and runs its Load at once when there is no SynchronizationContext or sync is forced;
 * otherwise it queues the load on a shared scheduler. ImageLoadResult.Alloc chooses where decoded
 * pixels go, and DoCompletion uploads them from the mapped pixel unpack buffer into a bound
 * texture and builds mipmaps. It then reports through loadcb on the captured context, after a GPU
 * fence when a loading thread and ARB_sync exist, or else after glFinish.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Base;
using QuameRio.OpenGL;

namespace QuameRio
{
    public unsafe partial class OpenGlTexture : DeviceTexture, IDisposable, IComparable<DeviceTexture>
    {
        /// <summary>
        /// Shared by every texture; sized once in the static constructor.
        /// </summary>
        private static ParallelWorkScheduler _loadscheduler;
        private uint _id;
        private ImageDefinition _singlePixel;
        private bool _disposed;
        private bool _smooth;
        private bool _wrap;
        private bool _premultiplied;

        /// <summary>
        /// Cached after the first query, which needs a current GL context; the out argument
        /// overwrites the 2048 initial value.
        /// </summary>
        private static int? __maxtexturesize = null;
        public static int MaxTextureSize {
            get {
                if (!__maxtexturesize.HasValue) {
                    int maxsize = 2048;
                    Gl.glGetIntegerv(Gl.GL_MAX_TEXTURE_SIZE, out maxsize);
                    __maxtexturesize = maxsize;
                }
                return __maxtexturesize.Value;
            }
        }

        public static int ParallelTextureLoadJobs { get; }

        static OpenGlTexture()
        {
            // Three quarters of the cores, clamped to 2..8: 16 cores give 12, capped to 8; 2 cores
            // give 1, raised to 2.
            ParallelTextureLoadJobs = System.Math.Max(2, System.Math.Min(Environment.ProcessorCount * 3 / 4, 8));
            Log.WriteDebug($"Maximum parallel texture loading jobs: {ParallelTextureLoadJobs}");
            _loadscheduler = new ParallelWorkScheduler(ParallelTextureLoadJobs);
        }
        public DeviceTarget DeviceTarget { get; }
        /// <summary>
        /// An imagedefinition that will always have valid texture pixels for the texture, no matter where it's bound to (as long as it's bound to at least one pixel).
        /// </summary>
        public ImageDefinition SinglePixel
        {
            get { return _singlePixel; }
            set
            {
                // The object cast forces a reference comparison; the U/V values are recomputed
                // only when a different definition is assigned.
                if ((object)_singlePixel != value) {
                    _singlePixel = value;
                    // Samples the pixel centre in normalized coordinates, e.g. X 10 on a 256-wide
                    // texture gives 10.5 / 256 ≈ 0.041, so Width and Height must already be set.
                    SingleSolidPixelU = (value.X + 0.5f) / Width;
                    SingleSolidPixelV = (value.Y + 0.5f) / Height;
                }
            }
        }
        public float SingleSolidPixelU { get; private set; }
        public float SingleSolidPixelV { get; private set; }
        public int Format { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int TextureWidth { get; set; }
        public int TextureHeight { get; set; }
        public uint Id => _id;
        public bool Smooth => _smooth;
        public bool Wrap => _wrap;
        public bool Premultiplied => _premultiplied;

        /// <summary>
        /// Creates an empty one-channel w×h texture with a single level and no initial data, and
        /// records its binding in the target's state cache. The ref sizes are read but not changed
        /// here.
        /// </summary>
        public static OpenGlTexture NewForFont(DeviceTarget target, ref int w, ref int h)
        {
            var texture = new OpenGlTexture(target, false, false, false);

            Gl.glActiveTexture(Gl.GL_TEXTURE0);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texture._id);

            target.State.Texture = texture._id;
            // Immutable storage is preferred when the extension exists; either path allocates
            // exactly one level.
            if (target.OpenGlCapabilities.HasARB_texture_storage)
                Gl.glTexStorage2D(Gl.GL_TEXTURE_2D, 1, Gl.GL_R8, (uint)w, (uint)h);
            else
                Gl.glTexImage2D(Gl.GL_TEXTURE_2D, 0, Gl.GL_R8, w, h, 0, Gl.GL_RED, Gl.GL_UNSIGNED_BYTE, IntPtr.Zero);
            texture.Format = Gl.GL_RED;
            texture.Width = w;
            texture.Height = h;
            texture.TextureWidth = w;
            texture.TextureHeight = h;
            return texture;
        }

        /// <summary>
        /// Loads synchronously and keeps whatever texture the callback received before the load
        /// call returned. It returns null if the callback did not run by then, including when
        /// loading threw and the error was only logged.
        /// </summary>
        internal static OpenGlTexture NewForAtlas (DeviceTarget target, string file, int? txwidth, int? txheight, bool smooth, bool wrap, bool premultiplied, bool srgbEncoded)
        {
            OpenGlTexture t = null;
            LoadResourceFullSync(target, file, txwidth, txheight, smooth, wrap, premultiplied, srgbEncoded, null, (DeviceTexture texture, ulong group, int memsize, float u1, float v1, float u2, float v2, int origw, int origh) => t = (OpenGlTexture)texture);
            return t;
        }

        /// <summary>
        /// Throws if glGenTextures yields id 0.
        /// </summary>
        private OpenGlTexture(DeviceTarget target, bool smooth, bool wrap, bool premultiplied)
        {
            DeviceTarget = target;
            _smooth = smooth;
            _wrap = wrap;
            _premultiplied = premultiplied;
            Format = Gl.GL_RGBA;
            Gl.glGenTextures(1, out _id);
            if (_id == 0)
                throw new OpenGlException("opengl: failed to get texture id");
        }

        /// <summary>
        /// Orders by GL id, with any texture sorting after null.
        /// </summary>
        public int CompareTo(DeviceTexture o)
        {
            if (o == null)
                return 1;
            return Id.CompareTo(o.Id);
        }

        static ulong _buildid(int w, int h, int format)
        {
            return (ulong)(uint)(format & 0xFF) | (ulong)(uint)((w & 0xFFFF) << 16) | (uint)(h & 0xFFFF);
        }

        /// <summary>
        /// thread2 = in texture loading thread (another GL context)
        /// </summary>
        static OpenGlTexture _bindtexture(bool isthread2, DeviceTarget target, Engine.TextureNewDelegate newtexturecb, ulong group, bool smooth, bool wrap, bool premultiplied)
        {
            var texture = newtexturecb?.Invoke(group) as OpenGlTexture;
            if (texture == null) {
                texture = new OpenGlTexture(target, smooth, wrap, premultiplied);
            } else {
                texture._smooth = smooth;
                texture._wrap = wrap;
                texture._premultiplied = premultiplied;
            }

            Gl.glActiveTexture(Gl.GL_TEXTURE0);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, texture._id);
            if (!isthread2)
                target.State.Texture = texture._id;
            return texture;
        }

        /// <summary>
        /// Any failure, including a missing file or a decode error, is logged rather than thrown.
        /// </summary>
        internal static void LoadResourceFullSync(DeviceTarget target, string resourceName, int? txwidth, int? txheight, bool smooth, bool wrap, bool premultiplied, bool srgbEncoded, Engine.TextureNewDelegate newtexturecb, Engine.TextureLoadedDelegate loadcb)
        {
            try {
                using (var mf = Utils.MappedFileCache.AcquireMappedFile(Utils.PathForResource(resourceName, false), null)) {
                    // The mapped bytes are only valid inside this using block, which is why this
                    // path always forces a synchronous load.
                    LoadFullSync(target, mf.Bytes, (int)mf.Size, txwidth, txheight, smooth, wrap, premultiplied, srgbEncoded, newtexturecb, loadcb);
                }
            } catch (Exception ex) {
                Log.WriteError($"Exception while loading texture from file {resourceName}: {ex}");
            }
        }

        static void LoadFullSync(DeviceTarget target, byte* data, int data_length, int? txwidth, int? txheight, bool smooth, bool wrap, bool premultiplied, bool srgbEncoded, Engine.TextureNewDelegate newtexturecb, Engine.TextureLoadedDelegate loadcb)
        {
            LoadFull(target, data, data_length, txwidth, txheight, smooth, wrap, premultiplied, srgbEncoded, newtexturecb, loadcb, true, dataEncoding: TextureDataEncoding.ENCODED_AUTODETECT);
        }

        internal static void LoadFullAsync(DeviceTarget target, byte* data, int data_length, int? txwidth, int? txheight, bool smooth, bool wrap, bool premultiplied, bool srgbEncoded, Engine.TextureNewDelegate newtexturecb, Engine.TextureLoadedDelegate loadcb, TextureDataEncoding dataEncoding, bool useImmutableStorage)
        {
            LoadFull(target, data, data_length, txwidth, txheight, smooth, wrap, premultiplied, srgbEncoded, newtexturecb, loadcb, false, dataEncoding, useImmutableStorage);
        }

        internal static void LoadFull(DeviceTarget target, byte* dataBytes, int dataBytesLength, int? txwidth, int? txheight, bool smooth, bool wrap, bool premultiplied, bool srgbEncoded, Engine.TextureNewDelegate newtexturecb, Engine.TextureLoadedDelegate loadcb, bool forcesync, TextureDataEncoding dataEncoding = TextureDataEncoding.ENCODED_AUTODETECT, bool useImmutableStorage = true)
        {
            var ctx = SynchronizationContext.Current;
            var hasloadingthread = target.HasTextureLoadingThread;
            // Non-short-circuit OR: a load is immediate when there is no context to post back to
            // or the caller forces it.
            var runNow = ctx == null | forcesync;
            if (runNow) {
                // An immediate load never uses the loading thread. The dummy context still gives
                // completion code a target to Post callbacks to.
                hasloadingthread = false;
                ctx = new DummySynchronizationContext();
            }

            var data = new QuickData {
                dataBytes = dataBytes,
                srgbEncoded = srgbEncoded,
                txwidth = txwidth,
                txheight = txheight,
                dataEncoding = dataEncoding,
                target = target,
                hasloadingthread = hasloadingthread,
                swizzle = null,
                dataBytesLength = dataBytesLength,
                newtexturecb = newtexturecb,
                smooth = smooth,
                wrap = wrap,
                premultiplied = premultiplied,
                useImmutableStorage = useImmutableStorage,
                loadcb = loadcb,
                ctx = ctx,
            };
            if (runNow) {
                data.Load();
                return;
            }
            // From here the raw dataBytes pointer is read later on a worker, so the caller must
            // keep that memory alive until loadcb fires.
            _loadscheduler.Enqueue(() => data.Load());
        }

        private sealed partial class QuickData
        {
            public unsafe byte* dataBytes;
            public bool srgbEncoded;
            public int? txwidth;
            public int? txheight;
            public TextureDataEncoding dataEncoding;
            public DeviceTarget target;
            public bool hasloadingthread;
            /// <summary>
            /// When set, DoCompletion applies these four entries as the R, G, B and A swizzle
            /// parameters, in that order.
            /// </summary>
            public int[] swizzle;
            public int dataBytesLength;
            public Engine.TextureNewDelegate newtexturecb;
            public bool smooth;
            public bool wrap;
            public bool premultiplied;
            public bool useImmutableStorage;
            public Engine.TextureLoadedDelegate loadcb;
            /// <summary>
            /// Completion callbacks are posted to this context.
            /// </summary>
            public SynchronizationContext ctx;
        }

        /// <summary>
        /// Polls a fence without waiting (timeout 0). On timeout it reposts itself to actionCtx, so
        /// polling repeats whenever that context runs posted work. The first call passes flag 1 so
        /// pending commands get flushed. On success the first call posts signalAction, so it never
        /// runs inside DoCompletion, while later calls are already on the context and invoke it
        /// directly. Any unlisted result counts as success.
        /// </summary>
        static void CheckGlSync(IntPtr sync, Action<bool> signalAction, System.Threading.SynchronizationContext actionCtx, bool firstCall)
        {
            var result = Gl.glClientWaitSync(sync, firstCall ? 1 : 0, 0);
            switch (result) {
            case Gl.GL_TIMEOUT_EXPIRED:
                actionCtx.Post(state => CheckGlSync(sync, signalAction, actionCtx, false), null);
                break;
            case Gl.GL_WAIT_FAILED:
                Log.WriteError($"glClientWaitSync for sync object {sync} failed!");
                // A failed wait signals failure right away on the calling thread, without posting.
                signalAction(false);
                break;
            case Gl.GL_ALREADY_SIGNALED:
            case Gl.GL_CONDITION_SATISFIED:
            default:
                if (firstCall)
                    actionCtx.Post(state => signalAction(true), null);
                else
                    signalAction(true);
                break;
            }
        }

        /// <summary>
        /// Overwrites a w×h region at level 0 in the texture's Format using unsigned bytes. When a
        /// pixel unpack buffer is bound, buf is an offset into it, which is how
        /// UpdateFromMappedBuffer passes zero.
        /// </summary>
        public void Update(int x, int y, int w, int h, IntPtr buf, bool updateMipmaps = false)
        {
            var sw = Stopwatch.StartNew();
            Gl.glActiveTexture(Gl.GL_TEXTURE0);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, _id);
            DeviceTarget.State.Texture = _id;
            Gl.glTexSubImage2D(Gl.GL_TEXTURE_2D, 0, x, y, w, h, Format, Gl.GL_UNSIGNED_BYTE, buf);
            if (updateMipmaps) {
                Gl.glGenerateMipmap(Gl.GL_TEXTURE_2D);
            }
            sw.Stop();
            // Only slow uploads of 50 ms or more are logged.
            if (sw.ElapsedMilliseconds >= 50) {
                Log.WriteWarning("update to font texture took {0}ms", sw.ElapsedMilliseconds);
            }
        }

        public void UpdateFromMappedBuffer (int x, int y, int w, int h)
        {
            Update(x, y, w, h, IntPtr.Zero, false);
        }

        /// <summary>
        /// Operands are cast to object so the null checks do not recurse into these operators. Two
        /// nulls are equal; otherwise textures match by GL id.
        /// </summary>
        public static bool operator !=(OpenGlTexture aa, OpenGlTexture bb)
        {
            object a = aa;
            object b = bb;
            if (a == null && b == null)
                return false;
            return a == null || b == null || aa._id != bb._id;
        }

        public static bool operator ==(OpenGlTexture aa, OpenGlTexture bb)
        {
            object a = aa;
            object b = bb;
            if (a == null && b == null)
                return true;
            return a != null && b != null && aa._id == bb._id;
        }

        /// <summary>
        /// Equality is by GL id alone, so two wrappers around the same id are equal.
        /// </summary>
        public override bool Equals(object o)
        {
            var other = o as OpenGlTexture;
            return (object)other != null && _id == other._id;
        }

        public override int GetHashCode()
        {
            // The id is used as the hash, which keeps it consistent with Equals.
            return (int)_id;
        }

        public void Dispose()
        {
            // Repeated calls delete the GL texture only once.
            if (_disposed)
                return;
            Gl.glDeleteTextures(1, ref _id);
            _disposed = true;
        }

        private class ImageLoadResult
        {
            public IntPtr tmpPtr;
            public bool doScale;
            public int w, h, origw, origh, channels, memsize, max_w, max_h;
            public DeviceTarget.MappedBuffer mb;
            public OpenGlTexture texture;
            public ulong group;
            public int glInternalFormat;
            public int glFormat;
            public Action<bool> work;

            public QuickData job;

            /// <summary>
            /// Records the decoded size and picks the destination buffer. memsize is w*h*channels,
            /// e.g. 512×512×4 = 1,048,576 bytes.
            /// </summary>
            public IntPtr Alloc(int allocWidth, int allocHeight, int allocOrigWidth, int allocOrigHeight, int allocChannels)
            {
                w = allocWidth;
                h = allocHeight;
                origw = allocOrigWidth;
                origh = allocOrigHeight;
                channels = allocChannels;
                memsize = w * h * channels;

                // Scaling applies when the pixel count exceeds 1.2 times the maximum area: with
                // 1024×1024 the threshold is about 1,258,291, so 2048×2048 (4,194,304) is scaled
                // and 1024×1024 is not.
                doScale = 1.2 * max_w * max_h < w * h;

                // Three-channel or scaled images go to unmanaged heap memory; all others are
                // written straight into a mapped upload buffer from the target, blocking on
                // .Result until it is available.
                if (channels == 3 | doScale) {
                    tmpPtr = Marshal.AllocHGlobal(memsize);
                    return tmpPtr;
                } else {
                    mb = job.target.MapTextureUploadBuffer(memsize, job.hasloadingthread).Result;
                    return mb.MappedPtr;
                }
            }

            /// <summary>
            /// Finishes an upload from the mapped buffer mb. isthread2 marks the texture-loading
            /// context, which must not touch the main state cache. Any exception is logged and
            /// reported as a null texture through loadcb.
            /// </summary>
            public void DoCompletion(bool isthread2)
            {
                try {
                    // make sure the GPU sees the new data
                    System.Threading.Thread.MemoryBarrier();

                    Gl.glBindBuffer(Gl.GL_PIXEL_UNPACK_BUFFER, mb.BufferId);
                    // Flushes the whole mapped range so the GL reads every byte written through
                    // the pointer.
                    Gl.glFlushMappedBufferRange(Gl.GL_PIXEL_UNPACK_BUFFER, IntPtr.Zero, (IntPtr)mb.MappedSize);
                    // immutable storage can't be unmapped
                    if (!job.target.OpenGlCapabilities.HasARB_buffer_storage) {
                        Gl.glUnmapBuffer(Gl.GL_PIXEL_UNPACK_BUFFER);
                    }
                    texture = OpenGlTexture._bindtexture(isthread2, job.target, job.newtexturecb, group, job.smooth, job.wrap, job.premultiplied);
                    if (job.swizzle != null) {
                        Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_SWIZZLE_R, job.swizzle[0]);
                        Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_SWIZZLE_G, job.swizzle[1]);
                        Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_SWIZZLE_B, job.swizzle[2]);
                        Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_SWIZZLE_A, job.swizzle[3]);
                    }
                    // log2 of the larger side minus 4, at least 1: 4096 gives 12 - 4 = 8 levels,
                    // 256 gives 4, and 32 gives 1, so no mipmaps are built.
                    var mipmaplevels = System.Math.Max(1, (int)System.Math.Log(System.Math.Max(w, h), 2) - 4);
                    if (job.useImmutableStorage && job.target.OpenGlCapabilities.HasARB_texture_storage)
                    {
                        Gl.glTexStorage2D(Gl.GL_TEXTURE_2D, (uint)mipmaplevels, glInternalFormat, (uint)w, (uint)h);
                        // With the unpack buffer bound, IntPtr.Zero is an offset into it, so the
                        // pixels come from mb rather than client memory.
                        Gl.glTexSubImage2D(Gl.GL_TEXTURE_2D, 0, 0, 0, w, h, glFormat, Gl.GL_UNSIGNED_BYTE, IntPtr.Zero);
                    }
                    else
                    {
                        Gl.glTexImage2D(Gl.GL_TEXTURE_2D, 0, glInternalFormat, w, h, 0, glFormat, Gl.GL_UNSIGNED_BYTE, IntPtr.Zero);
                    }
                    if (mipmaplevels > 1)
                    {
                        Gl.glGenerateMipmap(Gl.GL_TEXTURE_2D);
                    }
                    // Both bindings are cleared before the fence is inserted, leaving this context
                    // neutral for the next job.
                    Gl.glBindBuffer(Gl.GL_PIXEL_UNPACK_BUFFER, 0);
                    Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);


                    // Width and Height take the uploaded size, so a scaled image reports its
                    // scaled dimensions; the original size reaches the caller only through origw
                    // and origh.
                    texture.Format = glFormat;
                    texture.TextureWidth = w;
                    texture.TextureHeight = h;
                    texture.Width = w;
                    texture.Height = h;

                    if (job.hasloadingthread && job.target.OpenGlCapabilities.HasARB_sync) {
                        var sync = Gl.glFenceSync(Gl.GL_SYNC_GPU_COMMANDS_COMPLETE, 0);
                        // Runs once the GPU has finished. It recycles the upload buffer, reports
                        // success with the full 0..1 UV range and the original size (or a null
                        // texture on failure), then deletes the fence.
                        Action<bool> signalAction = (bool success) => {
                            job.target.RecycleTextureUploadBuffer(mb);
                            if (success)
                                job.loadcb(texture, group, memsize, 0f, 0f, 1f, 1f, origw, origh);
                            else
                                job.loadcb(null, (ulong)0, 0, 0f, 0f, 0f, 0f, 0, 0);
                            Gl.glDeleteSync(sync);
                        };
                        CheckGlSync(sync, signalAction, job.ctx, true);
                    } else {
                        // Without a fence, glFinish blocks until the upload completes, so mb can
                        // be recycled immediately before the callback is posted.
                        Gl.glFinish();
                        job.target.RecycleTextureUploadBuffer(mb);
                        job.ctx.Post(state => job.loadcb(texture, group, memsize, 0f, 0f, 1f, 1f, origw, origh), null);
                    }
                } catch (Exception ex) {
                    Log.WriteWarning($"[texture] during load: {ex}");
                    job.ctx.Post(state => job.loadcb(null, 0, 0, 0f, 0f, 0f, 0f, 0, 0), null);
                } 
            }
        }
    }
}
