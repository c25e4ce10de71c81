using System;
using System.Collections.Generic;
using static FreeType.FT;
using Harfbuzz;

namespace Fontagoo {
    internal unsafe partial class NotoFont {
        // Shapes the buffer's run with one face; the text is in visual order already (FriBidi), so it is shaped left to right.
        private IEnumerable<Glyph> ShapeString(IntPtr hbBuf, IntPtr faceId, out int xAdvance64ths, out int fontBaseline, out int fontHeight, out int fontUnderlinePosition, out int fontUnderlineThickness, out int fontGlyphCount, bool debug) {
            // Every out value starts at zero, so the early return below hands back zero metrics
            // and no glyphs.
            xAdvance64ths = fontBaseline = fontHeight = fontUnderlinePosition = fontUnderlineThickness = fontGlyphCount = 0;

            // The size comes from the FreeType cache for this face at Size times the engine scale.
            // A null size ends shaping with an empty result.
            var size = (FT_SizeRec*)_ftCache.SizeLookup(faceId, Size, _e.Scale).ToPointer();
            if(size == null) {
                return new Glyph[0];
            }

            // HarfBuzz first guesses script, language and direction from the text. Only the
            // direction is then forced to LTR, so the guessed script and language are kept.
            HB.hb_buffer_guess_segment_properties(hbBuf);
            var props = new HB.hb_segment_properties_t();
            HB.hb_buffer_get_segment_properties(hbBuf, ref props);
            props.direction = HB.hb_direction_t.HB_DIRECTION_LTR;
            HB.hb_buffer_set_segment_properties(hbBuf, ref props);

            var face = size->face;
            // The face's generic data points at the FtCacheResources record, which holds the
            // HarfBuzz font paired with this FreeType face.
            var hbFont = ((FtCache.FtCacheResources*)face->generic.data.ToPointer())->HbFont;
            // This tells HarfBuzz to reread the FreeType face's current size and scale before
            // shaping, because the cache may have resized the face since the last call.
            HB.hb_ft_font_changed(hbFont);
            HB.hb_shape(hbFont, hbBuf, null, 0);

            uint count;
            // Both getters write the same glyph count, so count is valid for both arrays.
            var infos = HB.hb_buffer_get_glyph_infos(hbBuf, &count);
            var positions = HB.hb_buffer_get_glyph_positions(hbBuf, &count);
            var glyphs = new Glyph[count];
            for(int i = 0; i < count; i++) {
                // Advance and X offset stay in 1/64 pixel. The Y offset is shifted down to whole
                // pixels, and the arithmetic shift floors negative values.
                glyphs[i] = new NotoGlyph {
                    GlyphIndex = infos[i].codepoint,
                    Cluster = infos[i].cluster,
                    Advance64ths = positions[i].x_advance,
                    OffsetX64ths = positions[i].x_offset,
                    OffsetY = positions[i].y_offset >> 6,
                    Engine = _e,
                    FtCache = _ftCache,
                    FontCacheId = faceId,
                    Size = Size,
                };
                // Sums the exact 1/64-pixel advances; the caller does any rounding.
                xAdvance64ths += positions[i].x_advance;
            }

            // Adding 32 before the shift by 6 rounds 26.6 values to the nearest pixel. For
            // example, an ascender of 1000 gives (1000+32)>>6 = 16, where 1000/64 is 15.6.
            fontBaseline = (int)((size->metrics.ascender + 32) >> 6);
            fontHeight = (int)((size->metrics.height + 32) >> 6);
            // Font units times the 16.16 y_scale give a 26.6 value times 65536, so shifting by 22
            // yields pixels and adding 1<<21 rounds. For example, thickness 150 with y_scale 32768
            // gives (4915200+2097152)>>22 = 1.
            fontUnderlinePosition = (int)((face->underline_position * size->metrics.y_scale + (1 << 21)) >> 22);
            fontUnderlineThickness = (int)((face->underline_thickness * size->metrics.y_scale + (1 << 21)) >> 22);
            fontGlyphCount = (int)count;
            return glyphs;
        }
    }
}
