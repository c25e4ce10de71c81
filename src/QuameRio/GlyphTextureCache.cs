/*
 * Caches one atlas placement per glyph key. On a miss the glyph is rendered and given a slot two
 * pixels larger each way. Its bitmap is uploaded one pixel in from the slot's corner, leaving a
 * one-pixel border. Clear empties the atlases and the cache together.
 */
using System;
using System.Collections.Generic;
using Fontagoo;

namespace QuameRio
{
    public class GlyphTextureCache
    {
        private Engine _engine;

        private FontTextureManager _fontTextureManager;
        private Dictionary<GlyphTextureCacheKey, GlyphTextureInfo> _glyphInfoDict;

        public GlyphTextureCache(Engine engine)
        {
            _engine = engine;

            _fontTextureManager = new FontTextureManager();
            _glyphInfoDict = new Dictionary<GlyphTextureCacheKey, GlyphTextureInfo>();
        }

        public void Clear()
        {
            _fontTextureManager.Clear();
            _glyphInfoDict.Clear();
        }

        public GlyphTextureInfo GetCachedTextureInfo(Glyph g)
        {
            var gtck = g.TextureCacheKey;

            if (_glyphInfoDict.TryGetValue(gtck, out var tli))
            {
                return tli;
            }

            var data = g.RenderToInternalBuffer(out var w, out var h, out var t, out var l);

            // A glyph with no bitmap data is stored as null, so later lookups return null without
            // rendering again.
            if (data != IntPtr.Zero)
            {
                // E.g. a 10x12 bitmap asks for a 12x14 slot and is written at (x+1, y+1).
                _fontTextureManager.AllocateGlyph(_engine, w + 2, h + 2, out var tex, out var x, out var y);

                x++; y++;

                if (data != IntPtr.Zero)
                {
                    ((DeviceTexture)tex.Texture).Update(x, y, w, h, data, false);
                }
                tli = new GlyphTextureInfo(tex, x, y, w, h, t, l);
            }
            _glyphInfoDict[gtck] = tli;

            // The rendered buffer is released whether or not it was uploaded.
            g.ClearInternalBuffer();

            return tli;
        }
    }
}
