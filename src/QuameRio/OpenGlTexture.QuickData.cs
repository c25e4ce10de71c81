/*
 * Turns a texture's encoded or raw bytes into pixels in a mapped upload buffer, picks the GL
 * format, and hands the result to completion, either on the loading thread or posted to ctx.
 * Images that arrive in a temporary buffer are first scaled to fit the size limit and widened from
 * RGB to RGBA. On failure the callback gets a null texture after the buffers taken so far are
 * freed or recycled.
 */
using System;
using System.Runtime.InteropServices;
using Base;
using QuameRio.OpenGL;

namespace QuameRio
{
    public unsafe partial class OpenGlTexture
    {
        private sealed partial class QuickData
        {
            /// <summary>
            /// Decodes the data (through Imagoo, or RAW_R8 as it is) into an upload buffer, then completes the texture on the GL thread.
            /// </summary>
            public void Load()
            {
                // Without a requested size the limit is MaxTextureSize in both directions; RAW_R8
                // data is taken to be exactly max_w by max_h.
                var r = new ImageLoadResult {
                    job = this,
                    max_w = txwidth ?? MaxTextureSize,
                    max_h = txheight ?? MaxTextureSize,
                };
                try {
                    if (dataEncoding == TextureDataEncoding.RAW_R8) {
                        var dest = r.Alloc(r.max_w, r.max_h, r.max_w, r.max_h, 1);
                        // Copies at most memsize bytes, so extra input is dropped and shorter
                        // input fills only the start of the buffer.
                        Buffer.MemoryCopy(dataBytes, (void*)dest, r.memsize, System.Math.Min(dataBytesLength, r.memsize));
                    } else {
                        Imagoo.Bitmap.DecodeData(dataBytes, dataBytesLength, r.Alloc, r.max_w, r.max_h);
                    }

                    // Alloc left RGB or too large images in a temporary buffer: scale, widen RGB to RGBA, copy to an upload buffer
                    if (r.tmpPtr != IntPtr.Zero) {
                        var src = (byte*)r.tmpPtr;
                        Imagoo.MemoryBuffer scaled = null;
                        if (r.doScale && r.channels != 1) {
                            // One factor for both axes keeps the aspect ratio: 4000x2000 into
                            // 1024x1024 gives s = min(0.256, 0.512) = 0.256, so 1024x512. Max(1,
                            // ...) keeps a very thin image from reaching zero height.
                            var s = System.Math.Min((double)r.max_w / r.w, (double)r.max_h / r.h);
                            var sw = System.Math.Max(1, (int)(r.w * s));
                            var sh = System.Math.Max(1, (int)(r.h * s));
                            scaled = Imagoo.Utils.Scale(src, r.w * r.channels, r.w, r.h, sw, sh, r.channels);
                            src = scaled.Data;
                            r.w = sw;
                            r.h = sh;
                        }
                        var channels = r.channels == 3 ? 4 : r.channels;
                        r.memsize = r.w * r.h * channels;
                        // Result blocks until the upload buffer is mapped.
                        r.mb = target.MapTextureUploadBuffer(r.memsize, hasloadingthread).Result;
                        if (r.channels == 3)
                            Imagoo.Utils.ConvertRGBToRGBA(src, (byte*)r.mb.MappedPtr, r.w, r.h);
                        else
                            Buffer.MemoryCopy(src, (void*)r.mb.MappedPtr, r.memsize, r.memsize);
                        r.channels = channels;
                        scaled?.Release();
                        Marshal.FreeHGlobal(r.tmpPtr);
                        // Zeroing it keeps the catch block from freeing the same memory twice if a
                        // later step throws.
                        r.tmpPtr = IntPtr.Zero;
                    }

                    if (r.channels == 4) {
                        r.glFormat = Gl.GL_RGBA;
                        r.glInternalFormat = srgbEncoded ? Gl.GL_SRGB8_ALPHA8 : Gl.GL_RGBA8;
                    } else {
                        r.glFormat = Gl.GL_RED;
                        r.glInternalFormat = srgbEncoded ? Gl.GL_SRGB8 : Gl.GL_R8;
                        // Decoded one-channel images are replicated to grey with opaque alpha;
                        // RAW_R8 keeps its plain red channel.
                        if (dataEncoding != TextureDataEncoding.RAW_R8)
                            swizzle = new[] { Gl.GL_RED, Gl.GL_RED, Gl.GL_RED, Gl.GL_ONE }; // grey image
                    }
                    r.group = _buildid(r.w, r.h, r.glFormat);
                } catch (Exception ex) {
                    Log.WriteWarning($"[texture] could not decode image: {ex}");
                    if (r.tmpPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(r.tmpPtr);
                    // The upload buffer is recycled and the failure reported on ctx, the same
                    // place a completion without a loading thread runs.
                    ctx.Post(state => {
                        if (r.mb != null)
                            target.RecycleTextureUploadBuffer(r.mb);
                        loadcb(null, 0, 0, 0f, 0f, 0f, 0f, 0, 0);
                    }, null);
                    return;
                }

                if (hasloadingthread)
                    r.DoCompletion(true);
                else
                    ctx.Post(state => r.DoCompletion(false), null);
            }
        }
    }
}
