/*
 * Packs glyph bitmaps into shared font atlases. Textures are grouped in lists keyed by row height.
 * A glyph first tries textures already listed near its height, then asks any existing atlas for a
 * new row, and only then creates a new atlas. Clear disposes every atlas and drops all groupings,
 * which is why GlyphTextureCache.Clear also empties its glyph cache.
 */
using Fontagoo;
using System;
using System.Collections.Generic;

namespace QuameRio
{
    public class FontTextureManager
    {
        private Dictionary<int, List<FontTexture>> _allbyheight = new Dictionary<int, List<FontTexture>>();

        private List<FontTexture> _all = new List<FontTexture>();

        public void Clear()
        {
            _allbyheight.Clear();
            foreach (var t in _all)
            {
                t.Dispose();
            }
            _all.Clear();
        }

        public void AllocateGlyph(Engine e, int w, int h, out FontTexture texture, out int x, out int y)
        {
            // Heights h, h-1 and h-2 are tried in turn, so a 14-pixel glyph can use a list keyed
            // 13 or 12. A list for h is made only when none of these exists.
            if (!_allbyheight.TryGetValue(h, out var texs) && !_allbyheight.TryGetValue(h - 1, out texs) && !_allbyheight.TryGetValue(h - 2, out texs))
            {
                _allbyheight[h] = texs = new List<FontTexture>();
            }
            for (var i = 0; i < texs.Count; i++)
            {
                var tex = texs[i];
                if (tex.Allocate(w, h, out x, out y))
                {
                    texture = tex;
                    return;
                }
            }

            FontAllocationLine line;
            foreach (var tex in _all)
            {
                if ((line = tex.NewLine(h)) != null)
                {
                    // A texture that yields a new row joins this height's list even if the
                    // allocation on that row then fails.
                    texs.Add(tex);
                    if (tex.Allocate(line, w, out x, out y))
                    {
                        texture = tex;
                        return;
                    }
                }
            }

            var fdt = new FontDeviceTexture(e);
            _all.Add(fdt);
            texs.Add(fdt);
            texture = fdt;

            // +3 so that we can use this space for the solid pixel
            fdt.Allocate(fdt.NewLine(h), 3, out x, out y);

            // In a new atlas, a 3-pixel slot at the start of its first row is claimed, and texel
            // (0,0) is written with 0xFF to match SingleSolidPixelU/V. The glyph then gets its own
            // new row.
            unsafe
            {
                FontDeviceTexture _d = (FontDeviceTexture)fdt;
                byte b = 0xFF;
                ((DeviceTexture)_d.Texture).Update(0, 0, 1, 1, (IntPtr)(&b), false);
                fdt.Allocate(fdt.NewLine(h), w, out x, out y);
            }
        }
    }
}
