/*
 * Holds the pixel scale that converts layout units to pixels, notifies subscribers when it
 * changes, and draws a laid-out result glyph by glyph through a Renderer. Pen positions are
 * tracked along each line in 64ths of a pixel. Just before each glyph is rendered, the position is
 * split into a whole-pixel coordinate and a subpixel remainder.
 */
using System;

namespace Fontagoo
{
  public class Engine
  {
    float _scale;

    public bool ForBitmapDisplay { get; set; }

    /// <summary>
    /// scale factor of pixels to grid fits
    /// </summary>
    public float Scale
    {
      get { return _scale; }
      set
      {
        // Setting the same scale again raises no ScaleChanged event.
        if(value == _scale)
          return;

        _scale = value;
        ScaleChanged?.Invoke();
      }
    }

    /// <summary>
    /// Raised when the scale changes
    /// </summary>
    public event Action ScaleChanged;

    public Engine(float scale = 1.0f, bool for_bitmap_display = false)
    {
      _scale = scale;
      ForBitmapDisplay = for_bitmap_display;
    }

    /// <summary>
    /// Return a number that was grid adjusted
    /// </summary>
    public float GridFitDown(float v)
    {
      // Snaps v down to the nearest multiple of 1/scale: at scale 2, 1.3 becomes Floor(2.6)/2 =
      // 1.0.
      var scale = _scale;
      return ((float)Math.Floor(v * scale)) / scale;
    }

    public float GridFitUp(float v)
    {
      var scale = _scale;
      return ((float)Math.Ceiling(v * scale)) / scale;
    }

    public float GridFitClosest(float v)
    {
      var scale = _scale;
      // Midpoints round away from zero, so at scale 1, 2.5 gives 3 rather than 2.
      return ((float)Math.Round(v * scale, MidpointRounding.AwayFromZero)) / scale;
    }

    public int ConvertToPixels(float v)
    {
      // Layout uses this to turn ExtraLineSpacing into whole pixels, with the same midpoint
      // rounding as GridFitClosest.
      return (int)Math.Round(v * _scale, MidpointRounding.AwayFromZero);
    }

    public float ConvertFromPixels(int v)
    {
      return v / _scale;
    }

    public void Draw(ComplexTextLayoutResult layoutResult, Renderer renderer, float originX, int originY)
    {
      // The x origin is kept in 64ths, so a fractional pixel origin carries through to the
      // subpixel offsets.
      int originXSubpixel = (int)Math.Round(originX * 64, MidpointRounding.AwayFromZero);

      foreach(var line in layoutResult.Lines)
      {
        int runPosX = originXSubpixel + line.XOffset64ths;
        int runPosY = originY + line.AlignedYOffset;

        foreach(var run in line.Runs)
        {
          // Non-text runs draw nothing but still advance the pen by their total advance.
          if(run.Type != ComplexTextRun.RunType.Text)
          {
            runPosX += run.TotalXAdvance64ths;
            continue;
          }

          foreach(var glyph in run.ShapedGlyphs)
          {
            var gFormat = run.FormatForVisualIndex((int)glyph.Cluster);

            int runPosX64ths = runPosX + glyph.OffsetX64ths;
            // The pen position splits into a pixel and a subpixel part: 200 64ths gives pixel 3
            // and offset 8. The offset is stored on the glyph before RenderToInternalBuffer is
            // called.
            int posXPixels = runPosX64ths >> 6;
            glyph.SubPixelOffset64ths = runPosX64ths & 63;

            int bitmapWidth, bitmapHeight, bitmapTop, bitmapLeft;
            var bitmapLoop = glyph.RenderToInternalBuffer(out bitmapWidth, out bitmapHeight, out bitmapTop, out bitmapLeft);

            // Places the bitmap relative to the line baseline, subtracting the glyph's vertical
            // offset and the bitmap top.
            renderer.RenderGlyph(
                                 gFormat.Color, glyph, posXPixels + bitmapLeft,
                                 runPosY + line.Baseline - glyph.OffsetY - bitmapTop);

            runPosX += glyph.Advance64ths;
            // The glyph's internal bitmap is released once it has been drawn.
            glyph.ClearInternalBuffer();
          }
        }
      }
    }
  }
}
