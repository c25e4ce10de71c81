/*
 * Lays text out with Fontagoo and draws it, then checks line and glyph counts and where the ink
 * lands. Layout builds a fresh Engine and Noto font source at regular 14 on each call, so no state
 * carries between tests. Draw renders the result at the origin onto opaque white, and Ink scans
 * rows for non-white pixels and fails on any that are not red, which catches a wrong colour or
 * channel order as well as misplaced text.
 */
using System.Linq;
using Fontagoo;
using Xunit;

// Fontagoo: FriBidi + HarfBuzz + FreeType over Debian's Noto fonts, laid out and drawn into an Imagoo bitmap.
public class FontagooTests
{
    static ComplexTextLayout Layout(string text, HorizontalTextAlignment align, int width, int maxLines = 0, bool formatted = false)
    {
        var engine = new Engine();
        var fonts = new NotoFontSource(engine);
        var format = new ComplexTextFormat(fonts, fonts.GetFont("regular", 14), 0xffff0000);
        return new ComplexTextLayout(engine, format, align) { Text = text, IsFormatted = formatted, WidthAvailable = width, MaxLines = maxLines };
    }

    // Draws red text on opaque white; returns the bitmap.
    static Imagoo.Bitmap Draw(ComplexTextLayout ctl, ComplexTextLayoutResult result, int w, int h)
    {
        var bmp = new Imagoo.Bitmap(w, h, 4);
        bmp.FillRGBA(255, 255, 255, 255);
        ctl.Engine.Draw(result, new ImagooRenderer(bmp), 0, 0);
        return bmp;
    }

    // Ink box {left, right (exclusive), top, bottom (exclusive)} over rows [y0, y1); ink is red: RGBA order, R kept, G and B gone.
    static unsafe int[] Ink(Imagoo.Bitmap bmp, int y0, int y1)
    {
        // Starts empty: rows with no ink return left int.MaxValue and right -1.
        var box = new[] { int.MaxValue, -1, int.MaxValue, -1 };
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                byte* p = bmp.Buffer.Data + y * bmp.Stride + x * 4;
                // Green at 128 or more counts as background, covering white and the pale side of
                // antialiased edges; red blended into white keeps R at 255 while G and B fall
                // together.
                if (p[1] >= 128)
                    continue;
                Assert.True(p[0] == 255 && p[2] < 128, $"ink at {x},{y} is not red: {p[0]} {p[1]} {p[2]} {p[3]}");
                box[0] = System.Math.Min(box[0], x); box[1] = System.Math.Max(box[1], x + 1);
                box[2] = System.Math.Min(box[2], y); box[3] = System.Math.Max(box[3], y + 1);
            }
        return box;
    }

    [Fact]
    public void Latin_line_wraps_to_width_stops_at_MaxLines_and_is_centred()
    {
        var ctl = Layout("Hello world, this is a long line of text", HorizontalTextAlignment.Center, 100, maxLines: 2);
        var result = ctl.Layout();
        var lines = result.Lines.ToList();
        Assert.Equal(2, lines.Count);
        // Spaces make no glyphs and text past the second line is dropped: "Hello world, this is a
        // long" has 22 non-space characters.
        Assert.Equal("Hello world, this is a long".Count(c => c != ' '), result.GlyphCount);
        Assert.True(result.VerticallyClipped);

        var bmp = Draw(ctl, result, 100, 50);
        foreach (var line in lines)
        {
            var ink = Ink(bmp, line.AlignedYOffset, line.AlignedYOffset + line.Height);
            Assert.True(ink[0] > 3, "line starts at the left edge");
            // Left and right margins may differ by at most 2 px; ink from 10 to 91 gives margins
            // 10 and 9.
            Assert.InRange(ink[0] - (100 - ink[1]), -2, 2);
        }
    }

    [Fact]
    public void Hebrew_line_is_shaped_in_visual_order_and_right_aligned()
    {
        var ctl = Layout("שלום עולם", HorizontalTextAlignment.Right, 120);
        var result = ctl.Layout();
        var line = Assert.Single(result.Lines);
        // Nine characters with one space give 8 glyphs.
        Assert.Equal(8, result.GlyphCount);

        // Drawn left to right: the last word first, each word reversed (FriBidi), glyphs in cluster order (HarfBuzz LTR).
        var glyphs = line.Runs.Where(r => r.Type == ComplexTextRun.RunType.Text).SelectMany(r => r.ShapedGlyphs.Select(g => (r, g))).ToList();
        Assert.Equal("םלועםולש", string.Concat(glyphs.Select(x => (char)x.r.Utf32VisualChars[x.g.Cluster])));
        // Clusters ascend across the line, which is what shaping the already reversed text left to
        // right produces.
        Assert.Equal(glyphs.Select(x => x.g.Cluster).OrderBy(c => c), glyphs.Select(x => x.g.Cluster));

        var ink = Ink(Draw(ctl, result, 120, 30), 0, 30);
        // Ink must end within 4 px of the right edge of the 120 px box.
        Assert.InRange(ink[1], 116, 120);
        Assert.True(ink[0] > 40, "right-aligned text reaches into the left half");
    }

    [Fact]
    public void CJK_line_uses_the_CJK_face_and_wraps_with_MaxLines()
    {
        var ctl = Layout("日本語 テキスト 表示", HorizontalTextAlignment.Left, 70, maxLines: 2);
        var result = ctl.Layout();
        var lines = result.Lines.ToList();
        Assert.Equal(2, lines.Count);
        // 日本語 and テキスト fill the two lines with 3 and 4 glyphs; 表示 would need a third line.
        Assert.Equal(7, result.GlyphCount);
        // 3 glyphs × 14 px × 64 = 2688 sixty-fourths of a pixel.
        Assert.Equal(3 * 14 * 64, lines[0].Width64ths); // full-width ideographs: one em (14 px) each

        var bmp = Draw(ctl, result, 70, 60);
        foreach (var line in lines)
            Assert.InRange(Ink(bmp, line.AlignedYOffset, line.AlignedYOffset + line.Height)[0], 0, 3);
    }

    [Fact]
    public void Formatted_line_switches_font_for_the_marked_span()
    {
        var plain = Layout("plain big end", HorizontalTextAlignment.Left, 300);
        var formatted = Layout("plain [f:24-bold]big[/] end", HorizontalTextAlignment.Left, 300, formatted: true);
        var p = plain.Layout();
        var f = formatted.Layout();
        Assert.Equal(11, p.GlyphCount);
        // The markup tags make no glyphs: both texts give the 11 letters of plain, big and end.
        Assert.Equal(11, f.GlyphCount);
        Assert.True(f.Lines.Single().Height > p.Lines.Single().Height);
        Assert.True(f.Lines.Single().Width64ths > p.Lines.Single().Width64ths);

        var inkP = Ink(Draw(plain, p, 300, 40), 0, 40);
        var inkF = Ink(Draw(formatted, f, 300, 40), 0, 40);
        // Ink height is bottom minus top; the 24 px bold span must add more than 4 px.
        Assert.True(inkF[3] - inkF[2] > inkP[3] - inkP[2] + 4, "the bold span is taller");
    }
}
