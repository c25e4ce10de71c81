/*
 * Turns font requests into Noto-backed fonts that shape text with HarfBuzz and render glyphs
 * through FreeType. NotoFontSource creates one FtCache and hands it to every NotoFont it builds. A
 * NotoFont gets its fallback face ids from that cache, splits text into runs that one face can
 * cover and shapes each run. NotoGlyph fetches its outline from the same cache, shifts it by its
 * sub-pixel offset, rasterizes it into an 8-bit coverage bitmap it keeps, and copies or blends
 * that bitmap into caller buffers. The engine extension chooses the FreeType load flags used both
 * by the cache and by glyph lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static FreeType.FT;
using Harfbuzz;
using FontagooNotoExtensions;

namespace Fontagoo {
    public class NotoFontSource : FontSource {
        private Engine _e;
        private FtCache _ftCache;

        public NotoFontSource(Engine e) {
            _e = e;
            _ftCache = new FtCache(e);
        }

        /// <summary>
        /// Every call builds a new NotoFont; only the FtCache is shared between them.
        /// </summary>
        public override Font GetFont(string name, float size) {
            name = name.ToLowerInvariant();

            return new NotoFont(_e, _ftCache, name, size);
        }
    }

    internal partial class NotoFont : Font {
        private Engine _e;
        private FtCache _ftCache;
        private IEnumerable<IntPtr> _ftFontIds;

        internal NotoFont(Engine e, FtCache ftCache, string name, float size) : base(name, size) {
            _e = e;
            _ftCache = ftCache;

            // Resolved once per font, and the size decides whether the display variants are
            // picked.
            _ftFontIds = ftCache.GetCacheIdsForFontName(name, size);
        }

        /// <summary>
        /// Shapes utf32Chars from offset for length characters and combines the per-run metrics.
        /// Advances are summed, glyph counts are added, baseline, height and underline thickness
        /// take the maximum, and underline position takes the minimum. With length 0 the loop never
        /// runs, every output is 0 and the glyph list is empty.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<Glyph> ShapeString(uint[] utf32Chars, int utf32UsedLength, int offset, int length, out int xAdvance64ths, out int fontBaseline, out int fontHeight, out int fontUnderlinePosition, out int fontUnderlineThickness, out int fontGlyphCount, bool debug=false) {
            System.Collections.Generic.IEnumerable<Glyph> glyphs = null;
            int runningGlyphCount = 0;
            int runStart = offset;

            xAdvance64ths = 0;
            fontBaseline = 0;
            fontHeight = 0;
            fontUnderlinePosition = 0;
            fontUnderlineThickness = 0;

            while(runStart < offset + length) {
                // Find a font face that contains the first character
                var faceId = _ftFontIds.FirstOrDefault(x => _ftCache.CharacterMapLookup(x, utf32Chars[runStart]) != 0);
                // Face ids start at 1, so IntPtr.Zero from FirstOrDefault means no face maps the
                // character, and the character is then shaped with the first face.
                if(faceId == System.IntPtr.Zero) {
                    faceId = _ftFontIds.First();
                }

                // Try to fit in as many additional characters as we can
                int runLength = 1;
                // A run grows while its chosen face still maps the next character, even if an
                // earlier face in the list would map it too. Example: face 1 maps A and C, and
                // face 2 maps B and C; the text ABC gives runs [A] on face 1 and [B, C] on face 2.
                while(runStart+runLength < offset+length && _ftCache.CharacterMapLookup(faceId, utf32Chars[runStart + runLength])!=0) {
                    runLength++;
                }

                // Create and set up the buffer
                var hbBuf = HB.hb_buffer_create();
                // The whole used text is added with the run as the item range, so HarfBuzz can see
                // the surrounding characters as context while shaping only the run.
                HB.hb_buffer_add_utf32(hbBuf, utf32Chars, utf32UsedLength, (uint)runStart, runLength);

                IEnumerable<Glyph> run_glyphs;
                run_glyphs = ShapeString(hbBuf, faceId, out var run_xAdvance64ths, out var run_fontBaseline, out var run_fontHeight, out int run_fontUnderlinePosition, out int run_fontUnderlineThickness, out var run_fontGlyphCount, debug);
                if(glyphs != null) {
                    glyphs = glyphs.Concat(run_glyphs) ?? run_glyphs;
                } else {
                    glyphs = run_glyphs;
                }

                HB.hb_buffer_destroy(hbBuf);

                xAdvance64ths += run_xAdvance64ths;
                fontBaseline = Math.Max(fontBaseline, run_fontBaseline);
                fontHeight = Math.Max(fontHeight, run_fontHeight);
                fontUnderlinePosition = Math.Min(fontUnderlinePosition, run_fontUnderlinePosition);
                fontUnderlineThickness = Math.Max(fontUnderlineThickness, run_fontUnderlineThickness);
                runningGlyphCount += run_fontGlyphCount;

                runStart += runLength;
            }

            fontGlyphCount = runningGlyphCount;

            return glyphs ?? new Glyph[]{};
        }
    }

    internal unsafe class NotoGlyph : Glyph {
        private IntPtr _ftGlyph = IntPtr.Zero;
        private int _subPixelXOffset64ths = 0;

        public bool IsPlaceholder => false;
        /// <summary>
        /// Packs the key into two longs: the sub-pixel offset shifted to bit 48, the face id to bit
        /// 32 and the glyph index in the low bits, plus the size in 64ths. Example: offset 16, face
        /// id 2, glyph 37 and size 12.5 give (16 &lt;&lt; 48) | (2 &lt;&lt; 32) | 37 and 800, so
        /// the same glyph at a different offset or size gets its own texture.
        /// </summary>
        public GlyphTextureCacheKey TextureCacheKey => new GlyphTextureCacheKey(((long)_subPixelXOffset64ths << 48) | ((long)FontCacheId << 32) | (long)GlyphIndex, (long)(Size * 64f));

        public uint GlyphIndex { get; internal set; }
        public uint Cluster { get; set; }
        public int Advance64ths { get; internal set; }
        public int OffsetX64ths { get; internal set; }
        public int OffsetY { get; internal set; }

        public object PlaceholderObject => null;

        /// <summary>
        /// Changing the offset discards the rendered bitmap because it was rasterized at the old
        /// offset; the next render rebuilds it.
        /// </summary>
        public int SubPixelOffset64ths {
            get => _subPixelXOffset64ths;
            set
            {
                if(_subPixelXOffset64ths != value) {
                    _subPixelXOffset64ths = value;

                    if(_ftGlyph != IntPtr.Zero) {
                        FreeType.FT.FT_Done_Glyph(_ftGlyph);
                        _ftGlyph = IntPtr.Zero;
                    }
                }
            }
        }

        public Engine Engine { get; internal set; }
        public FtCache FtCache { get; internal set; }

        public IntPtr FontCacheId { get; internal set; }

        public float Size { get; internal set; }

        /// <summary>
        /// Scale and LoadFlags are read from the engine on each use, so glyph lookups follow the
        /// engine's current state.
        /// </summary>
        public float Scale => Engine.Scale;

        public int LoadFlags => Engine.GetFtLoadFlags();

        /// <summary>
        /// Finalizer that releases a bitmap that was rendered but never cleared.
        /// </summary>
        ~NotoGlyph() {
            ClearInternalBuffer();
        }


        // stuff for the Callback for the anti aliasing
        struct RenderSpanUserData {
            public FT_BBox bbox;
            public int width;
            public int height;

            public byte* dest;
        }

        private static FtSpanFunc _callbackRenderSpan = RenderSpan;
        private static IntPtr _callbackRenderSpanPtr = Marshal.GetFunctionPointerForDelegate(_callbackRenderSpan);
        private static void RenderSpan(int y, int count, FT_Span* spans, IntPtr user) {
            var spanUserData = (RenderSpanUserData*)user.ToPointer();
            int stride = spanUserData->width;
            int minX = spanUserData->bbox.xMin;
            byte* baseDest = spanUserData->dest + ((spanUserData->bbox.yMax - 1 - y) * stride);
            for(int spanIndex = 0; spanIndex < count; spanIndex++) {
                var span = spans + spanIndex;
                var color = span->coverage;
                var x = span->x - minX;
                var len = span->len;
                for(int i = x; i < x + len; i++) {
                    baseDest[i] = color;
                }
            }
        }

        // Renders the glyph (at its sub-pixel x offset) into an 8-bit coverage bitmap kept in _ftGlyph; rows are width bytes apart.
        public IntPtr RenderToInternalBuffer(out int width, out int height, out int top, out int left) {
            width = height = top = left = 0;
            // The bitmap is built once and reused until ClearInternalBuffer or an offset change
            // drops it.
            if(_ftGlyph == IntPtr.Zero) {
                var glyph = IntPtr.Zero;
                var cached = FtCache.GlyphLookup(FontCacheId, Size, Scale, (uint)LoadFlags, GlyphIndex, out var node);
                // The cached glyph is owned by the image cache, so it is copied before being
                // transformed; a failed lookup counts as error 1.
                int error = cached == IntPtr.Zero ? 1 : FT_Glyph_Copy(cached, out glyph);
                // The node is released right after copying, because the copy no longer depends on
                // the cached image.
                FtCache.UnrefNode(node);
                if(error != 0) {
                    return IntPtr.Zero;
                }
                // The offset is in 26.6 units, so a value of 32 shifts the outline half a pixel to
                // the right before rasterizing.
                var delta = new FT_Vector { x = _subPixelXOffset64ths, y = 0 };
                FT_Glyph_Transform(glyph, IntPtr.Zero, &delta);
                // With destroy set, a successful conversion frees the outline and replaces glyph
                // with the bitmap glyph. On failure glyph is still the copy, so it is freed here.
                if(FT_Glyph_To_Bitmap(ref glyph, FT_RENDER_MODE_NORMAL, null, 1) != 0) {
                    FT_Done_Glyph(glyph);
                    return IntPtr.Zero;
                }
                _ftGlyph = glyph;
            }
            var bitmapGlyph = (FT_BitmapGlyphRec*)_ftGlyph.ToPointer();
            width = bitmapGlyph->bitmap.width;
            height = bitmapGlyph->bitmap.rows;
            top = bitmapGlyph->top;
            left = bitmapGlyph->left;
            return bitmapGlyph->bitmap.buffer;
        }

        // Hands the rows one at a time to bufferAllocFunc(spacePerRow, numRows, row); a null pointer means the glyph is missing.
        public void RenderToCallbackBuffer(out int width, out int height, out int top, out int left, Func<int, int, int, IntPtr> bufferAllocFunc) {
            // A missing glyph leaves d null and all outputs 0, so no rows are requested.
            var d = (byte*)RenderToInternalBuffer(out width, out height, out top, out left).ToPointer();
            // Pitch may exceed width because of row padding, so source rows are stepped by pitch
            // while only width bytes are copied.
            int pitch = d == null ? 0 : ((FT_BitmapGlyphRec*)_ftGlyph.ToPointer())->bitmap.pitch;
            for(int y = 0; d != null && y < height; y++) {
                var dest = (byte*)bufferAllocFunc(width, height, y).ToPointer();
                // A null row from the callback stops the copy and zeroes the reported dimensions.
                if(dest == null) {
                    width = height = top = left = 0;
                    break;
                }
                Buffer.MemoryCopy(d + y * pitch, dest, width, width);
            }
            // The bitmap is always released afterwards, so this path leaves nothing in _ftGlyph.
            ClearInternalBuffer();
        }

        public void ClearInternalBuffer() {
            if(_ftGlyph != System.IntPtr.Zero) {
                FreeType.FT.FT_Done_Glyph(_ftGlyph);
                _ftGlyph = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Needs a bitmap left by RenderToInternalBuffer. Writes white with the coverage as alpha
        /// and reads bufferSize bytes in a row without using pitch. Example: coverage 128 gives
        /// 0x80ffffff.
        /// </summary>
        public void RenderAtlasBitmapToBufferRGBA(uint* buffer, int bufferSize) {
            var bitmapGlyph = (FT_BitmapGlyphRec*)_ftGlyph.ToPointer();
            var d = (byte*)bitmapGlyph->bitmap.buffer.ToPointer();
            for(int i = 0; i < bufferSize; i++) {
                buffer[i] = 0x00ffffff | ((uint)d[i] << 24);
            }
        }

        // A8 only includes width and height information, and assumes the target is a local buffer with its own line width
        public void RenderToBufferA8(byte* buffer, int stride, int availableWidth, int availableHeight) {
            var bitmapGlyph = (FT_BitmapGlyphRec*)_ftGlyph.ToPointer();
            var d = (byte*)bitmapGlyph->bitmap.buffer.ToPointer();
            int width = bitmapGlyph->bitmap.width;
            int height = bitmapGlyph->bitmap.rows;
            int lineWidth = bitmapGlyph->bitmap.pitch;
            // Copies the bitmap clipped to availableWidth by availableHeight, stepping the source
            // by pitch and the destination by stride. It needs a bitmap left by
            // RenderToInternalBuffer.
            for(int y = 0; y < height && y < availableHeight; y++) {
                var src = d;
                var dest = buffer;
                for(int x = 0; x < width && x < availableWidth; x++) {
                    dest[0] = src[0];

                    src += 1;
                    dest += 1;
                }

                d += lineWidth;
                buffer += stride;
            }
        }

        /// <summary>
        /// Blends color (alpha in the top byte, then red, green and blue) over a buffer whose bytes
        /// are red, green, blue and alpha, using source-over with straight alpha. It needs a bitmap
        /// left by RenderToInternalBuffer.
        /// </summary>
        public void RenderToBufferRGBA(byte* buffer, int stride, uint color, int availableWidth, int availableHeight, bool srgbBuffer) {
            float colorA = ((color >> 24) & 0xff) / 255.0f;
            float colorR = ((color >> 16) & 0xff) / 255.0f;
            float colorG = ((color >> 8) & 0xff) / 255.0f;
            float colorB = ((color >> 0) & 0xff) / 255.0f;

            var bitmapGlyph = (FT_BitmapGlyphRec*)_ftGlyph.ToPointer();
            var d = (byte*)bitmapGlyph->bitmap.buffer.ToPointer();

            int width = bitmapGlyph->bitmap.width;
            int height = bitmapGlyph->bitmap.rows;
            int lineWidth = bitmapGlyph->bitmap.pitch;
            for(int y = 0; y < height && y < availableHeight; y++) {
                for(int x = 0; x < width && x < availableWidth; x++) {
                    var ptr = buffer+4*x;

                    // Source alpha is the coverage times the colour's alpha. Example: coverage 255
                    // with alpha 0x80 gives about 0.502.
                    float sA = (d[x]/255f) * colorA;
                    float sB = (ptr[2] / 255f);
                    float sG = (ptr[1] / 255f);
                    float sR = (ptr[0] / 255f);
                    float sO = ptr[3]/255f;

                    // Source-over alpha. Over an opaque pixel dA stays 1, so with the example
                    // above each channel becomes about half the text colour plus half the old
                    // value.
                    float dA = sA + sO*(1 - sA);
                    // With an sRGB buffer the blend is done in linear light and converted back
                    // before storing.
                    if(srgbBuffer) {
                        sR = ColorUtils.SrgbToLinearF(sR);
                        sG = ColorUtils.SrgbToLinearF(sG);
                        sB = ColorUtils.SrgbToLinearF(sB);
                    }
                    // Dividing by dA turns the premultiplied sum back into a straight colour for
                    // the stored pixel.
                    sR = ((colorR*sA) + (sR*sO*(1 - sA)))/dA;
                    sG = ((colorG*sA) + (sG*sO*(1 - sA)))/dA;
                    sB = ((colorB*sA) + (sB*sO*(1 - sA)))/dA;
                    if(srgbBuffer) {
                        sR = ColorUtils.LinearToSrgbF(sR);
                        sG = ColorUtils.LinearToSrgbF(sG);
                        sB = ColorUtils.LinearToSrgbF(sB);
                    }

                    ptr[0] = (byte)Math.Round((sR*255f));
                    ptr[1] = (byte)Math.Round((sG*255f));
                    ptr[2] = (byte)Math.Round((sB*255f));
                    ptr[3] = (byte)Math.Round((dA*255f));
                }

                d += lineWidth;
                buffer += stride;
            }
        }

        /// <summary>
        /// Same blend as RenderToBufferRGBA, but for three-byte red, green and blue pixels. The
        /// destination is treated as opaque, so no alpha is read, divided out or written.
        /// </summary>
        public void RenderToBufferRGB(byte* buffer, int stride, uint color, int availableWidth, int availableHeight, bool srgbBuffer) {
            float colorA = ((color >> 24) & 0xff) / 255.0f;
            float colorR = ((color >> 16) & 0xff) / 255.0f;
            float colorG = ((color >> 8) & 0xff) / 255.0f;
            float colorB = ((color >> 0) & 0xff) / 255.0f;

            var bitmapGlyph = (FT_BitmapGlyphRec*)_ftGlyph.ToPointer();
            var d = (byte*)bitmapGlyph->bitmap.buffer.ToPointer();

            int width = bitmapGlyph->bitmap.width;
            int height = bitmapGlyph->bitmap.rows;
            int lineWidth = bitmapGlyph->bitmap.pitch;
            for(int y = 0; y < height && y < availableHeight; y++) {
                for(int x = 0; x < width && x < availableWidth; x++) {
                    var ptr = buffer + 3 * x;

                    float sA = (d[x] / 255f) * colorA;
                    float sB = (ptr[2] / 255f);
                    float sG = (ptr[1] / 255f);
                    float sR = (ptr[0] / 255f);

                    if(srgbBuffer) {
                        sR = ColorUtils.SrgbToLinearF(sR);
                        sG = ColorUtils.SrgbToLinearF(sG);
                        sB = ColorUtils.SrgbToLinearF(sB);
                    }
                    sR = ((colorR * sA) + (sR * (1 - sA)));
                    sG = ((colorG * sA) + (sG * (1 - sA)));
                    sB = ((colorB * sA) + (sB * (1 - sA)));
                    if(srgbBuffer) {
                        sR = ColorUtils.LinearToSrgbF(sR);
                        sG = ColorUtils.LinearToSrgbF(sG);
                        sB = ColorUtils.LinearToSrgbF(sB);
                    }

                    ptr[0] = (byte)Math.Round((sR * 255f));
                    ptr[1] = (byte)Math.Round((sG * 255f));
                    ptr[2] = (byte)Math.Round((sB * 255f));
                }

                d += lineWidth;
                buffer += stride;
            }
        }
    }

}


namespace FontagooNotoExtensions {
    public static class EngineExtensions {
        /// <summary>
        /// Called when FtCache stores its shared flags, on scale changes and on every glyph lookup.
        /// A change to ForBitmapDisplay therefore reaches glyph lookups at once, but reaches the
        /// cached faces only after the next scale change.
        /// </summary>
        public static int GetFtLoadFlags(this Fontagoo.Engine engine) {
            if(engine.ForBitmapDisplay) {
                return 0x20000; // FT_LOAD_TARGET_MONO
            }

            return 0x10002; // FT_LOAD_TARGET_LIGHT | FT_LOAD_NO_HINTING
        }
    }
}
