/*
 * Draws glyphs and solid horizontal bars into an Imagoo bitmap with 3 or 4 bytes per pixel,
 * clipping at the right and bottom edges. Each call computes a byte pointer from x, y, the channel
 * count and the stride, then writes pixels row by row.
 */
using System;
using Imagoo;

namespace Fontagoo
{
  public class ImagooRenderer : Renderer
  {
    Imagoo.Bitmap _bmp;

    public ImagooRenderer(Imagoo.Bitmap bmp)
    {
      if(bmp == null)
        throw new ArgumentNullException("bmp");

      _bmp = bmp;
    }

    public void RenderGlyph(uint color, Glyph g, int x, int y)
    {
      // An origin past the right or bottom edge draws nothing; the remaining width and height
      // passed below clip the glyph at those edges.
      if(x >= _bmp.Width || y >= _bmp.Height)
        return;

      unsafe {
        // Glyphs are drawn only into 4- or 3-channel bitmaps; any other channel count leaves the
        // bitmap unchanged.
        if(_bmp.Channels == 4) {
          g.RenderToBufferRGBA(_bmp.Buffer.Data + x * 4 + y * _bmp.Stride, _bmp.Stride, color,_bmp.Width - x, _bmp.Height - y);
        }
        else if(_bmp.Channels == 3)
        {
          g.RenderToBufferRGB(_bmp.Buffer.Data + x * 3 + y * _bmp.Stride, _bmp.Stride, color,_bmp.Width - x, _bmp.Height - y);
        }
      }
    }

    public void RenderUnderline(uint color, int x1, int x2, int y, int h)
    {
      // The bar spans x1 to x2, with x2 clamped to the bitmap width; h is a row count, clamped to
      // the rows left below y.
      int w = Math.Min(x2, _bmp.Width) - x1;
      int lines = Math.Min(h, _bmp.Height - y);
      // Any bitmap that is not 3-channel is written as 4 bytes per pixel.
      int bpp = _bmp.Channels == 3 ? 3 : 4;

      unsafe
      {
        byte* p = _bmp.Buffer.Data + x1 * bpp + y * _bmp.Stride;

        // The condition yy++ < lines runs the body exactly lines times; a zero or negative count
        // draws nothing.
        for(int yy = 0; yy++ < lines;)
        {
          uint* pp = (uint*)p;

          // A 4-byte pixel takes the whole colour word; a 3-byte pixel takes its low three bytes,
          // lowest byte first.
          for(int xx = 0; xx++ < w; )
            if(bpp == 4)
              *pp++ = color;
            else
            {
              byte* q = p + (xx - 1) * 3;
              q[0] = (byte)color; q[1] = (byte)(color >> 8); q[2] = (byte)(color >> 16);
            }

          p += _bmp.Stride;
        }
      }
    }

    public void RenderStrike(uint color, int x1, int x2, int y1, int h)
    {
      // Clamped the same way as RenderUnderline, with h used as a row count starting at y1.
      int w = Math.Min(x2, _bmp.Width) - x1;
      int lines = Math.Min(h, _bmp.Height - y1);
      int bpp = _bmp.Channels == 3 ? 3 : 4;

      unsafe
      {
        byte* p = _bmp.Buffer.Data + x1 * bpp + y1 * _bmp.Stride;

        for(int yy = 0; yy++ < lines;)
        {
          uint* pp = (uint*)p;

          for(int xx = 0; xx++ < w;)
            if(bpp == 4)
              *pp++ = color;
            else
            {
              byte* q = p + (xx - 1) * 3;
              q[0] = (byte)color; q[1] = (byte)(color >> 8); q[2] = (byte)(color >> 16);
            }

          p += _bmp.Stride;
        }
      }
    }
  }
}
