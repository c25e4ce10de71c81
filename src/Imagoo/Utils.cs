/*
 * Low-level image helpers over raw byte pointers: RGB to and from HSV and HSL, image-format
 * detection from header bytes, and pixel routines for channel reordering, scaling, cropping, box
 * blur, flipping, alpha compositing, gradient ramps and gradient mapping. Most routines that
 * return a MemoryBuffer walk the source row by row, skip the stride padding and allocate a new
 * tightly packed result. The Compose, GradientMap and Inplace routines instead write straight into
 * the destination pointer. Apart from Crop's coordinate test and a few argument checks, buffer
 * sizes are taken on trust from the caller. Blending uses (x*257+257)>>16 as an integer
 * approximation of x/255, and WriteZendazoRawHeader emits the 16-byte header that DetectFormat
 * recognises.
 */
using Base;
using System;

namespace Imagoo
{
  /// <summary>
  /// Stateless static helpers; the only shared value is the raw header size, which DetectFormat and
  /// WriteZendazoRawHeader both depend on.
  /// </summary>
  public class Utils
  {
    /// <summary>
    /// Byte length of the raw header: eight signature bytes, a big-endian 16-bit width and height,
    /// then four zero bytes. DetectFormat uses it as the minimum buffer length for that format.
    /// </summary>
    public const int ZendazoRawHeaderSize = 16;

    ///<summary> Converts 8-bit-per-channel RGB into HSV </summary>
    public static void ToHSV(byte r_, byte g_, byte b_, out double hue, out double saturation, out double value)
    {
      // Works on the 0..255 channel values directly. Only value is normalised, while the hue terms
      // below divide by delta so the scale cancels. Outputs are hue in degrees 0..360 and
      // saturation and value in 0..1.
      double r = r_;
      double g = g_;
      double b = b_;
      double min = Math.Min(r, Math.Min(g, b));
      double max = Math.Max(r, Math.Max(g, b));
      // get delta
      double delta = max - min;
      // value is max/255
      value = max / 255.0;
      // Greys, including black, have no chroma. This branch also keeps the saturation division
      // below from dividing by a zero max.
      if (delta == 0)
      {
        // no chroma, so
        hue = 0.0;
        saturation = 0.0;
      }
      else
      {
        // Each d term is the channel's distance from max, scaled to sixths of the hue circle and
        // offset by half, and subtracting two of them gives the position inside a 60-degree
        // sector. For pure red (255,0,0): dr=0.5 and dg=db=170/255, so hue=db-dg=0.
        double dr = (((max - r) / 6.0) + (delta / 2.0)) / delta;
        double dg = (((max - g) / 6.0) + (delta / 2.0)) / delta;
        double db = (((max - b) / 6.0) + (delta / 2.0)) / delta;
        // there's a chroma channel, so,
        saturation = delta / max;
        // determine hue:
        if (r == max)
        {
          // Ties resolve in the order red, green, blue. Yellow (255,255,0) takes this branch and
          // gives db-dg = 0.667-0.5 = 0.167, which is 60 degrees.
          hue = db - dg;
        }
        else if (g == max)
        {
          // Green-dominant hues start at one third of the circle. Pure green (0,255,0) gives 1/3 +
          // 0.667 - 0.667, which is 120 degrees.
          hue = (1.0/3.0) + dr - db;
        }
        else
        {
          hue = (2.0/3.0) + dg - dr;
        }
        // The sector formulas can step just outside 0..1, so one wrap brings the fraction back
        // before it is turned into degrees. For example, (255,0,128) gives -0.083, which wraps to
        // 0.917 and so 330 degrees.
        if (hue < 0)
        {
          hue += 1;
        }
        else if (hue > 1)
        {
          hue -= 1;
        }
        hue = hue * 360.0;
      }
    }

    /// <summary>
    /// Expects saturation and value in 0..1. Convert.ToByte rounds to the nearest integer (ties to
    /// even) and throws OverflowException for results outside 0..255, so out-of-range inputs raise
    /// an error rather than clamp.
    /// </summary>
    public static void FromHSV(double hue, double saturation, double value, out byte r_, out byte g_, out byte b_)
    {
      // 'hue' must be between 0 and 360, so let's circle it around so it will be
      while (hue < 0)
      {
        // Only negative hues are wrapped here. Values of 360 and above are folded by the modulo on
        // the sector index instead.
        hue += 360.0;
      }
      // hue_i picks one of six 60-degree sectors and hue_d is the fraction through it. For hue=90,
      // s=1, v=1: hue_i=1, hue_d=0.5, v=255, p=0, and q and t are both 127.5, which ToByte rounds
      // to 128, so the result is (128,255,0).
      int hue_i = Convert.ToInt32(Math.Floor(hue / 60.0)) % 6;
      double hue_d = (hue / 60.0) - Math.Floor(hue / 60.0);
      value = value * 255;
      byte v = Convert.ToByte(value);
      // p is the floor level, q falls across the sector and t rises across it. Each case below
      // routes v, p, q and t to the channels for that sector.
      byte p = Convert.ToByte(value * (1.0 - saturation));
      byte q = Convert.ToByte(value * (1.0 - (hue_d * saturation)));
      byte t = Convert.ToByte(value * (1.0 - ((1.0 - hue_d) * saturation)));
      if (hue_i == 0) { r_ = v; g_ = t; b_ = p; return; }
      if (hue_i == 1) { r_ = q; g_ = v; b_ = p; return; }
      if (hue_i == 2) { r_ = p; g_ = v; b_ = t; return; }
      if (hue_i == 3) { r_ = p; g_ = q; b_ = v; return; }
      if (hue_i == 4) { r_ = t; g_ = p; b_ = v; return; }
      // The remaining case is sector 5, which runs from magenta back toward red.
      r_ = v; g_ = p; b_ = q; return;
    }

    /// <summary>
    /// Takes hue in degrees and saturation and lightness in 0..1. It returns bytes through
    /// Convert.ToByte, which rounds and throws on results outside 0..255.
    /// </summary>
    public static void FromHSL(double hue, double saturation, double lightness, out byte r_, out byte g_, out byte b_)
    {
      // 'hue' must be between 0 and 360, so let's circle it around so it will be
      for (; hue < 0; hue += 360.0 ) { }

      // The channels start at lightness, so when v is not positive the result is a grey of that
      // lightness.
      double r = lightness;
      double g = lightness;
      double b = lightness;
      double v;
      // v is the brightest channel: L*(1+S) in the lower half of lightness and L+S-L*S above it.
      v = (lightness <= 0.5) ? (lightness * (1.0 + saturation)) : (lightness + saturation - lightness * saturation);
      hue /= 360.0;
      if (v > 0)
      {
        // m is the dimmest channel, mirrored from v around lightness since L is their midpoint. sv
        // is the chroma ratio (v-m)/v.
        double m = lightness + lightness - v;
        double sv = (v - m) / v;
        hue *= 6.0;
        // huei == sector number
        int huei = (int)hue;
        // deci == fractional part of sector
        double deci = hue - huei;
        // vsf works out to (v-m)*deci, so mid1 climbs from m to v and mid2 falls from v to m
        // across the sector. For hue=120, S=1, L=0.5: v=1, m=0, hue becomes 2.0, huei=2 and
        // deci=0, which gives (0,255,0).
        double vsf = v * sv * deci;
        double mid1 = m + vsf;
        double mid2 = v - vsf;
        // Cases 0..5 cover hue in [0,360). In each sector the rising or falling mid value goes to
        // the channel that is changing there.
        switch (huei)
        {
          case 0:
            r = v;
            g = mid1;
            b = m;
            break;
          case 1:
            r = mid2;
            g = v;
            b = m;
            break;
          case 2:
            r = m;
            g = v;
            b = mid1;
            break;
          case 3:
            r = m;
            g = mid2;
            b = v;
            break;
          case 4:
            r = mid1;
            g = m;
            b = v;
            break;
          case 5:
            r = v;
            g = m;
            b = mid2;
            break;
        }
      }
      r_ = Convert.ToByte(r * 255);
      g_ = Convert.ToByte(g * 255);
      b_ = Convert.ToByte(b * 255);
    }

    /// <summary>
    /// Returns hue in degrees and saturation and lightness in 0..1. Black and greys return early,
    /// with hue and saturation left at zero.
    /// </summary>
    public static void ToHSL(byte r_, byte g_, byte b_, out double hue, out double saturation, out double lightness)
    {
      double r = r_ / 255.0;
      double g = g_ / 255.0;
      double b = b_ / 255.0;
      hue = 0;
      saturation = 0;
      lightness = 0;
      // v and m are the largest and smallest channels, and lightness is their midpoint.
      double v = Math.Max(r, g);
      v = Math.Max(v, b);
      double m = Math.Min(r, g);
      m = Math.Min(m, b);
      lightness = (m + v) / 2.0;
      // For black every output stays zero.
      if (lightness <= 0.0) return;
      double vm = v - m;
      saturation = vm;
      if (saturation > 0.0)
      {
        // Chroma is divided by v+m or by 2-v-m, depending on which half lightness falls in. For
        // (255,0,0): v=1, m=0, L=0.5, so saturation = 1/1 = 1.
        saturation /= (lightness <= 0.5) ? (v + m) : (2.0 - v - m);
      }
      else
      {
        return;
      }
      // Each of r2, g2 and b2 is the channel's distance below max relative to chroma: 0 for the
      // max channel and 1 for the min channel.
      double r2 = (v - r) / vm;
      double g2 = (v - g) / vm;
      double b2 = (v - b) / vm;
      // Hue is built in sixths. The max channel picks a pair of sectors, and whether the min
      // channel comes next or before picks the half. Pure red takes 5.0+b2 with b2=1, giving 6/6
      // and so 360 degrees rather than 0. Yellow (255,255,0) takes 1.0-g2=1, giving 60.
      if (r == v)
        hue = (g == m ? 5.0 + b2 : 1.0 - g2);
      else if (g == v)
        hue = (b == m ? 1.0 + r2 : 3.0 - b2);
      else
        hue = (r == m ? 3.0 + g2 : 5.0 - r2);
      hue /= 6;
      hue = hue * 360.0;
    }

    /// <summary>
    /// Selects the edge that a gradient starts from in the gradient compose routines. FromLeft and
    /// FromRight walk column by column, while FromTop and FromBottom walk row by row.
    /// </summary>
    public enum GradientDirection
    {
      FromLeft = 0x0,
      FromRight = 0x1,
      FromTop = 0x2,
      FromBottom = 0x3,
    }

    /// <summary>
    /// Convenience overload that checks the whole array.
    /// </summary>
    public static ImageFormat DetectFormat(byte[] buf, out int width, out int height, out int bpp)
    {
      return DetectFormat(buf, buf.Length, out width, out height, out bpp);
    }

    /// <summary>
    /// Pins the array so the pointer overload can read it. data_length may be smaller than the
    /// array to check only a prefix.
    /// </summary>
    public static unsafe ImageFormat DetectFormat(byte[] data, int data_length, out int width, out int height, out int bpp)
    {
      fixed (byte* dataptr = data)
      {
        return DetectFormat(dataptr, data_length, out width, out height, out bpp);
      }
    }

    /// <summary>
    /// Tests signatures in a fixed order (PNG, raw, GIF, TIFF, JPEG, DDS, BMP) and returns the
    /// first match. Width and height start at 0 and bpp at -1. A branch that ends in Unknown may
    /// still leave behind whatever it had already filled in.
    /// </summary>
    public unsafe static ImageFormat DetectFormat(byte* dataptr, int data_length, out int width, out int height, out int bpp)
    {
      // Make sure the image is a PNG
      width = height = 0;
      bpp = -1;
      // Eight-byte PNG signature. The IHDR chunk that follows puts width at 16..19, height at
      // 20..23, bit depth at 24 and colour type at 25, hence the 26-byte minimum.
      if (data_length >= 26 &&
          *dataptr == 0x89 && dataptr[1] == 0x50 && dataptr[2] == 0x4E && dataptr[3] == 0x47 &&
          dataptr[4] == 0x0D && dataptr[5] == 0x0A && dataptr[6] == 0x1A && dataptr[7] == 0x0A)
      {
        // Only the low two bytes of each big-endian 32-bit field are combined, so the reported
        // size is the true size modulo 65536.
        width = (dataptr[18] << 8) + dataptr[19];
        height = (dataptr[22] << 8) + dataptr[23];
        bpp = -1;
        // bpp is the bit depth times the samples per pixel for the colour type: 0 greyscale, 2
        // RGB, 3 palette (reported as 8 whatever the depth), 4 grey plus alpha, 6 RGBA. Depth 8
        // with type 6 gives 32, and any other type leaves -1.
        switch (dataptr[25])
        {
          case 0: bpp = dataptr[24]; break;
          case 2: bpp = dataptr[24] * 3; break;
          case 3: bpp = 8; break;
          case 4: bpp = dataptr[24] * 2; break;
          case 6: bpp = dataptr[24] * 4; break;
        }
        return ImageFormat.Png;
      }
      else if (data_length >= ZendazoRawHeaderSize &&
          *dataptr == 0x42 && dataptr[1] == 0x52 && dataptr[2] == 0x4F && dataptr[3] == 0x4F && dataptr[4] == 0x52 &&
          dataptr[5] == 0x41 && dataptr[6] == 0x57 && dataptr[7] == 0x01)
      {
        // Big-endian 16-bit width and height follow the eight signature bytes, matching what
        // WriteZendazoRawHeader writes. Pixels in this format are always reported as 32 bits.
        width = (dataptr[8] << 8) | dataptr[9];
        height = (dataptr[10] << 8) | dataptr[11];
        bpp = 32;
        return ImageFormat.ZendazoRaw;
      }
      else if (data_length >= 11 &&
          *dataptr == (byte)'G' && dataptr[1] == (byte)'I' && dataptr[2] == (byte)'F' && dataptr[3] == (byte)'8' &&
          (dataptr[4] == (byte)'7' || dataptr[4] == (byte)'9') &&
          dataptr[5] == (byte)'a')
      {
        // GIF stores the logical screen size little-endian at bytes 6..9. Byte 10 is the packed
        // flags byte, whose bits 4..6 hold the colour resolution minus one, so 0xF7 gives 7+1 = 8.
        width = (dataptr[7] << 8) | dataptr[6];
        height = (dataptr[9] << 8) | dataptr[8];
        bpp = ((dataptr[10] >> 4) & 7) + 1;
        return ImageFormat.Gif;
      }
      else if (data_length >= 4 &&
        ((*dataptr == 'I' && dataptr[1] == 'I' && dataptr[2] == 42 && dataptr[3] == 0)
        || (*dataptr == 'M' && dataptr[1] == 'M' && dataptr[2] == 0 && dataptr[3] == 42)))
      {
        // The byte-order mark II (little-endian) or MM (big-endian) is followed by 42 in that
        // order. The TIFF decoder fills in width and height, and a return of 1 from it is treated
        // as failure.
        if (1 == TiffDecoder.DecodeHeader(dataptr, data_length, out width, out height))
        {
          return ImageFormat.Unknown;
        }
        bpp = 32;
        return ImageFormat.Tiff;
      }
      else if (data_length > 6 && *dataptr == 0xFF && dataptr[1] == 0xD8)
      {
        // blockidx starts at 4, the length field of the segment that follows the start-of-image
        // marker at 0..1 and the next marker at 2..3.
        bool found = false;
        int blockidx = 4;
        int blocklength = (dataptr[blockidx] << 8) + dataptr[blockidx + 1];
        // skip to the start-of-image marker, 0xFF 0xC0 or 0xFF 0xC2
        while (blockidx < data_length)
        {
          // move forward from the last block's length, to the new start of block position
          blockidx += blocklength;
          // Segment lengths count their own two length bytes, so blockidx + blocklength lands on
          // the next 0xFF marker. The +9 bound keeps every read of a frame header inside the
          // buffer, and running out of data or losing marker sync returns Unknown. Example: a
          // length of 16 at offset 4 moves blockidx to 20, which must hold 0xFF.
          if (blockidx + 9 >= data_length || dataptr[blockidx] != 0xFF)
          {
            return ImageFormat.Unknown;
          }
          else if (dataptr[blockidx + 1] == 0xC0 || dataptr[blockidx + 1] == 0xC2)
          {
            // After the marker, a start-of-frame segment holds the length (2 bytes), precision
            // (1), height (2), width (2) and component count (1). bpp is 8 per component, so 3
            // components give 24. Only the C0 and C2 frame markers are recognised.
            height = (dataptr[blockidx + 5] << 8) + dataptr[blockidx + 6];
            width = (dataptr[blockidx + 7] << 8) + dataptr[blockidx + 8];
            bpp = dataptr[blockidx + 9] * 8;
            found = true;
            break;
          }
          // Step over the two marker bytes to read this segment's length for the next jump.
          blockidx += 2;
          blocklength = (dataptr[blockidx] << 8) + dataptr[blockidx + 1];
        }
        if (!found) return ImageFormat.Unknown;
        return ImageFormat.Jpeg;
      }
      else if (data_length > 86 && 
          *dataptr == 0x44 && dataptr[1] == 0x44 && dataptr[2] == 0x53 && dataptr[3] == 032
          && dataptr[4] == 0x7C && dataptr[5] == 0 && dataptr[6] == 0 && dataptr[7] == 0)
      {
        // It's a DDS file
        // First, get width and height
        height = (dataptr[12] |
          (dataptr[13] << 8) |
          (dataptr[14] << 16) |
          (dataptr[15] << 24));
        // DDS header fields are little-endian 32-bit values, and height at 12..15 comes before
        // width at 16..19.
        width = (dataptr[16] |
          (dataptr[17] << 8) |
          (dataptr[18] << 16) |
          (dataptr[19] << 24));
        // The pixel-format block holds a four-character code at 84..87. DXT1 to DXT5 are
        // recognised, and all are reported as 4 bits per pixel.
        if (dataptr[84] == 0x44 && dataptr[85] == 0x58 && dataptr[86] == 0x54)
        {
          // It's actually a DXT texture.  Yay.
          char which = (char)dataptr[87];
          if (which == '1')
          {
            bpp = 4;
            return ImageFormat.Dxt1;
          }
          else if (which == '2')
          {
            bpp = 4;
            return ImageFormat.Dxt2;
          }
          else if (which == '3')
          {
            bpp = 4;
            return ImageFormat.Dxt3;
          }
          else if (which == '4')
          {
            bpp = 4;
            return ImageFormat.Dxt4;
          }
          else if (which == '5')
          {
            bpp = 4;
            return ImageFormat.Dxt5;
          }
          else
          {
            return ImageFormat.Unknown;
          }
        }
        // It's not a DXT texture, but it obviously is a DDS file.  Let's move on.
        else if (dataptr[80] == 0x01)
        {
          // Indexed?  What the hell.
          return ImageFormat.Unknown;
        }
        else if (dataptr[80] == 0x20)
        {
          // RGB/RGBA, no alpha (== RGBA?)
          return ImageFormat.Unknown;
        }
        else if (dataptr[80] == 0x40)
        {
          // RGB/RGBA, alpha (== BGRA?)
          return ImageFormat.Unknown;
        }
        else if (dataptr[80] == 0x04)
        {
          // pathetic practically-useless lossless raw compression
          return ImageFormat.Unknown;
        }
        // Any other pixel-format flag value also yields Unknown, even though width and height are
        // already set.
        return ImageFormat.Unknown;
      }
      else if (data_length > 18 &&
          *dataptr == 0x42 && dataptr[1] == 0x4D)
      {
        // The DIB header size at 14..17 (little-endian) selects the layout: 12 means the short
        // header with 16-bit fields, anything else the longer header with 32-bit fields.
        int version =
          (dataptr[14] | (dataptr[15] << 8) | (dataptr[16] << 16) | (dataptr[17] << 24));
        if (version == 12 && data_length > 26)
        {
          // OS/2 version
          width = (short)(dataptr[18] | (dataptr[19] << 8));
          height = (short)(dataptr[20] | (dataptr[21] << 8));
          // Casting to short sign-extends the 16-bit value. A negative height is flipped to its
          // magnitude.
          if (height < 0) height = -height;
          // Bits per pixel sits at 24..25, after the two-byte planes field at 22..23.
          bpp = (short)(dataptr[24] | (dataptr[25] << 8));
          return ImageFormat.Bmp;
        }
        else if (data_length > 54)
        {
          // NT4 version
          width = (dataptr[18] | (dataptr[19] << 8) | (dataptr[20] << 16) | (dataptr[21] << 24));
          height = (dataptr[22] | (dataptr[23] << 8) | (dataptr[24] << 16) | (dataptr[25] << 24));
          if (height < 0) height = -height;
          // In the long header, planes is at 26..27 and bits per pixel at 28..29.
          bpp = (dataptr[28] | (dataptr[29] << 8));
          return ImageFormat.Bmp;
        }
        else
        {
          // Something else
          return ImageFormat.Unknown;
        }
      }
      else
      {
        return ImageFormat.Unknown;
      }
    }

    /// <summary>
    /// Hands resampling to the native scaler, which is always given four-channel data. RGB input is
    /// widened to a packed RGBA copy first and the result is narrowed back, so the returned buffer
    /// is dest_w*dest_h*channels bytes, tightly packed.
    /// </summary>
    public static unsafe MemoryBuffer Scale(byte* srcbmp, int stride, int src_w, int src_h, int dest_w, int dest_h, int channels)
    {
      if (channels != 3 && channels != 4)
      {
        throw new ArgumentException("invalid channels");
      }
      MemoryBuffer patched_buffer = null;
      if (channels == 3)
      {
        // The packed copy has a stride of src_w*4, which is why that value replaces the caller's
        // stride in the native call.
        patched_buffer = ConvertRGBToRGBA(srcbmp, stride, src_w, src_h);
        srcbmp = patched_buffer.Data;
      }
      MemoryBuffer destbuf = new MemoryBuffer(dest_w * dest_h * 4);
      byte* destbmp = destbuf.Data;
      int rc = 0;
      rc = global::Imagoo.NativeUtils.scale(new IntPtr(srcbmp), channels == 3 ? src_w*4 : stride, src_w, src_h, new IntPtr(destbmp), dest_w, dest_h, 4);
      // A nonzero return code from the native scaler is turned into an exception.
      if (rc != 0)
      {
        throw new Exception("scale failed: rc=" + rc);
      }
      if (channels == 3)
      {
        if (patched_buffer != null) patched_buffer.Release();
        // Converted back with premultiply on. Where alpha is 255, (c*255*257+257)>>16 returns c
        // exactly for every c in 0..255, because c*65535+257 equals c*65536 + (257-c).
        MemoryBuffer tmpbuf = ConvertRGBAToRGB(true, destbuf.Data, dest_w * 4, dest_w, dest_h);
        // Each intermediate buffer is released with Release once its data has been copied out.
        destbuf.Release();
        destbuf = tmpbuf;
      }
      return destbuf;
    }

    /// <summary>
    /// Copies a w by h rectangle starting at pixel (x, y) into a new tightly packed buffer of
    /// w*h*channels bytes. The guard compares x+w with the stride and y+h with the height.
    /// </summary>
    public static unsafe MemoryBuffer Crop(byte* srcbmp, int stride, int src_h, int x, int y, int w, int h, int channels)
    {
      if (x + w > stride || y + h > src_h)
      {
        throw new Exception(string.Format("invalid crop coordinates: {0},{1} {2}x{3} on image of stride{4}xheight{5}", x, y, w, h, stride, src_h));
      }
      MemoryBuffer destbuf = new MemoryBuffer(w * h * channels);
      byte* destbmp = destbuf.Data;
      byte* srcbmp_i = srcbmp;
      // Copying starts at row y, byte offset channels*x. Each row copies w*channels bytes and then
      // skips stride minus that. Example: stride 300, channels 3, x=10, w=20 starts 30 bytes in,
      // copies 60 bytes and skips 240.
      srcbmp_i += stride*y + channels*x;
      for (int i = 0; i < h; i++)
      {
        for (int j = w*channels; j > 0; j--)
        {
          *(destbmp++) = *(srcbmp_i++);
        }
        srcbmp_i += stride - w*channels;
      }
      return destbuf;
    }



    /// <summary>
    /// The output buffer holds destoffset leading bytes that this routine never writes, followed by
    /// width*height packed RGBA pixels with alpha fixed at 255. The same destoffset layout holds
    /// for every Convert function here that returns a MemoryBuffer.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBToRGBA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = *(oldbmp++);
          *(newbmp++) = *(oldbmp++);
          *(newbmp++) = *(oldbmp++);
          *(newbmp++) = 255;
        }
        // Skips the row padding, since the inner loop consumed width*3 bytes of the stride.
        oldbmp += stride - width * 3;
      }
      return mb;
    }

    /// <summary>
    /// Packed overload with no stride and no allocation. The caller supplies an rgba buffer of at
    /// least width*height*4 bytes, and the rgb input must have no row padding.
    /// </summary>
    public static unsafe void ConvertRGBToRGBA(byte* rgb, byte* rgba, int width, int height)
    {
      int total = width * height;
      for (int i = 0; i < total; i++)
      {
        *(rgba++) = *(rgb++);
        *(rgba++) = *(rgb++);
        *(rgba++) = *(rgb++);
        *(rgba++) = 255;
      }
    }

    /// <summary>
    /// Reverses the colour order and adds opaque alpha. The reads use offsets from the pixel start,
    /// and the source pointer moves by 3 afterwards.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBToBGRA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = *(oldbmp + 2);
          *(newbmp++) = *(oldbmp + 1);
          *(newbmp++) = *(oldbmp);
          *(newbmp++) = 255;
          oldbmp += 3;
        }
        oldbmp += stride - width * 3;
      }
      return mb;
    }

    /// <summary>
    /// Puts the opaque alpha byte first, then copies R, G and B unchanged.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBToARGB(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = 255;
          *(newbmp++) = *(oldbmp++);
          *(newbmp++) = *(oldbmp++);
          *(newbmp++) = *(oldbmp++);
        }
        oldbmp += stride - width * 3;
      }
      return mb;
    }

    /// <summary>
    /// Swaps the first and third byte of each three-byte pixel.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBToBGR(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 3 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = *(oldbmp + 2);
          *(newbmp++) = *(oldbmp + 1);
          *(newbmp++) = *(oldbmp);
          oldbmp += 3;
        }
        oldbmp += stride - width * 3;
      }
      return mb;
    }

    /// <summary>
    /// Reverses all four bytes of each pixel, so A,R,G,B becomes B,G,R,A.
    /// </summary>
    public static unsafe MemoryBuffer ConvertARGBToBGRA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = *(oldbmp + 3);
          *(newbmp++) = *(oldbmp + 2);
          *(newbmp++) = *(oldbmp + 1);
          *(newbmp++) = *(oldbmp);
          oldbmp += 4;
        }
        oldbmp += stride - width * 4;
      }
      return mb;
    }

    /// <summary>
    /// Drops the leading alpha byte. The premultiply path scales each colour by alpha with
    /// (c*a*257+257)&gt;&gt;16. For c=200 and a=128 that gives 6579457&gt;&gt;16 = 100, against an
    /// exact 100.4.
    /// </summary>
    public static unsafe MemoryBuffer ConvertARGBToRGB(bool premultiply, byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 3 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      if (premultiply)
      {
        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            // Alpha is read first and moves the pointer on, so the three reads that follow hit R,
            // G and B.
            byte a = *(oldbmp++);
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
          }
          oldbmp += stride - width * 4;
        }
      }
      else
      {
        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            // Without premultiplying, fully transparent pixels still come out black, while any
            // other alpha copies the colour as it is.
            if (oldbmp[0] == 0)
            {
              *(newbmp++) = 0;
              *(newbmp++) = 0;
              *(newbmp++) = 0;
              oldbmp += 4;
            }
            else
            {
              *(newbmp++) = *(++oldbmp);
              *(newbmp++) = *(++oldbmp);
              *(newbmp++) = *(++oldbmp);
              // Pre-incrementing skipped the alpha before each read and left the pointer on the
              // third colour byte. This step moves it to the next pixel.
              oldbmp++;
            }
          }
          oldbmp += stride - width * 4;
        }
      }
      return mb;
    }

    /// <summary>
    /// Same as the ARGB version, but alpha is the fourth byte and is read by index before the
    /// colour pointer moves.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBAToRGB(bool premultiply, byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 3 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      if (premultiply)
      {
        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            byte a = oldbmp[3];
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
            // Skips the alpha byte to reach the next pixel.
            oldbmp++;
          }
          oldbmp += stride - width * 4;
        }
      }
      else
      {
        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            if (oldbmp[3] == 0)
            {
              *(newbmp++) = 0;
              *(newbmp++) = 0;
              *(newbmp++) = 0;
              oldbmp += 4;
            }
            else
            {
              *(newbmp++) = *(oldbmp++);
              *(newbmp++) = *(oldbmp++);
              *(newbmp++) = *(oldbmp++);
              oldbmp++;
            }
          }
          oldbmp += stride - width * 4;
        }
      }
      return mb;
    }

    /// <summary>
    /// Writes B, G, R from offsets 2, 1 and 0, premultiplied by the fourth byte when requested.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBAToBGR(bool premultiply, byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 3 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      if (premultiply)
      {
        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            byte a = *(oldbmp + 3);
            *(newbmp++) = (byte)((((*(oldbmp + 2)) * a * 257) + 257) >> 16);
            *(newbmp++) = (byte)((((*(oldbmp + 1)) * a * 257) + 257) >> 16);
            *(newbmp++) = (byte)((((*(oldbmp++)) * a * 257) + 257) >> 16);
            // The post-increment on the last read plus this step of 3 move four bytes in total.
            oldbmp += 3;
          }
          oldbmp += stride - width * 4;
        }
      }
      else
      {
        for (int y = 0; y < height; y++)
        {
          for (int x = 0; x < width; x++)
          {
            if (oldbmp[3] == 0)
            {
              *(newbmp++) = 0;
              *(newbmp++) = 0;
              *(newbmp++) = 0;
              oldbmp += 4;
            }
            else
            {
              *(newbmp++) = *(oldbmp + 2);
              *(newbmp++) = *(oldbmp + 1);
              *(newbmp++) = *(oldbmp++);
              oldbmp += 3;
            }
          }
          oldbmp += stride - width * 4;
        }
      }
      return mb;
    }

    /// <summary>
    /// Copies four-byte pixels into a packed buffer, dropping any row padding in the source.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBAToRGBA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = *(oldbmp);
          *(newbmp++) = *(oldbmp + 1);
          *(newbmp++) = *(oldbmp + 2);
          *(newbmp++) = *(oldbmp + 3);
          oldbmp += 4;
        }
        oldbmp += stride - width * 4;
      }
      return mb;
    }

    /// <summary>
    /// Swaps the first and third bytes and leaves alpha in place.
    /// </summary>
    public static unsafe MemoryBuffer ConvertRGBAToBGRA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          *(newbmp++) = *(oldbmp + 2);
          *(newbmp++) = *(oldbmp + 1);
          *(newbmp++) = *(oldbmp);
          *(newbmp++) = *(oldbmp + 3);
          oldbmp += 4;
        }
        oldbmp += stride - width * 4;
      }
      return mb;
    }

    /// <summary>
    /// Swaps R and B in place. All four bytes are read into locals before any are written, which
    /// lets the read and write pointers share one buffer. Row padding is skipped on both pointers
    /// and left untouched.
    /// </summary>
    public static unsafe void InplaceConvertRGBAToBGRA(byte* bmp, int stride, int width, int height)
    {
      byte* newbmp = bmp;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          byte r = *(oldbmp++);
          byte g = *(oldbmp++);
          byte b = *(oldbmp++);
          byte a = *(oldbmp++);
          *(newbmp++) = b;
          *(newbmp++) = g;
          *(newbmp++) = r;
          *(newbmp++) = a;
        }
        oldbmp += stride - width * 4;
        newbmp += stride - width * 4;
      }
    }

    /// <summary>
    /// Greyscale input is one byte per pixel, so the row skip is stride minus width.
    /// </summary>
    public static unsafe MemoryBuffer ConvertGreyscaleToRGBA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 4 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          byte val = *(oldbmp++);
          *(newbmp++) = val;
          *(newbmp++) = val;
          *(newbmp++) = val;
          *(newbmp++) = 255;
        }
        oldbmp += stride - width;
      }
      return mb;
    }

    /// <summary>
    /// A grey pixel has equal channels, so BGRA output is byte-for-byte the same as RGBA.
    /// </summary>
    public static unsafe MemoryBuffer ConvertGreyscaleToBGRA(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      return ConvertGreyscaleToRGBA(bmp, stride, width, height, destoffset);
    }

    public static unsafe MemoryBuffer ConvertGreyscaleToRGB(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      MemoryBuffer mb = new MemoryBuffer(width * height * 3 + destoffset);
      byte* newbmp = mb.Data + destoffset;
      byte* oldbmp = bmp;
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < width; x++)
        {
          byte val = *(oldbmp++);
          *(newbmp++) = val;
          *(newbmp++) = val;
          *(newbmp++) = val;
        }
        oldbmp += stride - width;
      }
      return mb;
    }

    /// <summary>
    /// For the same reason, grey RGB and BGR output are identical.
    /// </summary>
    public static unsafe MemoryBuffer ConvertGreyscaleToBGR(byte* bmp, int stride, int width, int height, int destoffset = 0)
    {
      return ConvertGreyscaleToRGB(bmp, stride, width, height, destoffset);
    }

    /// <summary>
    /// Two-pass box blur with a window 2*radius+1 wide. A horizontal pass writes into three planar
    /// channel buffers, and a vertical pass writes back into interleaved RGB. Each pass keeps a
    /// running sum per channel, adding the sample that enters the window and subtracting the one
    /// that leaves, so the cost per pixel does not grow with radius.
    /// </summary>
    public static unsafe MemoryBuffer BoxBlurRGB(byte* pix, int stride, int w, int h, int radius, int destoffset = 0)
    {
      // Translated from various sources (especially http://www.codeproject.com/Tips/84226/A-more-accurate-Box-Blur )
      if (radius < 1)
      {
        throw new Exception("boxblur requires radius >= 1, and it was given " + radius);
      }
      if (stride != w * 3)
      {
        throw new Exception("boxblur requires stride == w * 3");
      }
      MemoryBuffer destbuf = new MemoryBuffer(w * h * 3 + destoffset);
      int wm = w - 1;
      int hm = h - 1;
      // div is the window width; radius 1 gives 3.
      int div = radius + radius + 1;
      ByteBuffer rBuf = ByteBuffer.Get(w * h, false);
      ByteBuffer gBuf = ByteBuffer.Get(w * h, false);
      ByteBuffer bBuf = ByteBuffer.Get(w * h, false);
      byte[] r = rBuf.Data;
      byte[] g = gBuf.Data;
      byte[] b = bBuf.Data;
      int idx;
      int rsum, gsum, bsum, x, y, i, p, yp, yi, yw;
      // Tables of entering and leaving positions, sized for the longer side because both passes
      // reuse them.
      int[] vmin = new int[Math.Max(w, h)];
      int[] vmax = new int[Math.Max(w, h)];
      ByteBuffer dvBuf = ByteBuffer.Get(256 * div, false);
      byte[] dv = dvBuf.Data;
      // dv maps a window sum to its average. Sums reach at most 255*div, so 256*div entries cover
      // every case; with div 3, dv[300] = 100.
      for (i = 0; i < 256 * div; i++)
      {
        dv[i] = (byte)(i / div);
      }
      yw = yi = 0;
      for (y = 0; y < h; y++)
      {
        rsum = gsum = bsum = 0;
        // Seeds the row's window centred on x=0. Positions left of the row repeat pixel 0 and
        // positions past its end repeat the last pixel, so for radius 1 the seed is p0 + p0 + p1.
        for (i = -radius; i <= radius; i++)
        {
          p = (yi + Math.Min(wm, Math.Max(i, 0))) * 3;
          rsum += pix[p];
          gsum += pix[p + 1];
          bsum += pix[p + 2];
        }
        for (x = 0; x < w; x++)
        {
          r[yi] = dv[rsum];
          g[yi] = dv[gsum];
          b[yi] = dv[bsum];
          // The entering and leaving columns are the same for every row, so they are computed on
          // the first row and reused.
          if (y == 0)
          {
            vmin[x] = Math.Min(x + radius + 1, wm);
            vmax[x] = Math.Max(x - radius, 0);
          }
          // Slides the window one step right by adding the pixel at x+radius+1 (clamped to the
          // last column) and subtracting the one at x-radius (clamped to 0). Going from x=0 to x=1
          // with radius 1, p0+p0+p1 becomes p0+p1+p2.
          p = (yw + vmin[x]) * 3;
          idx = (yw + vmax[x]) * 3;
          rsum += pix[p] - pix[idx];
          gsum += pix[p + 1] - pix[idx + 1];
          bsum += pix[p + 2] - pix[idx + 2];
          yi++;
        }
        yw += w;
      }
      for (x = 0; x < w; x++)
      {
        gsum = bsum = rsum = 0;
        // The vertical seed starts radius rows above the top, and Math.Max clamps those rows to
        // row 0 so the top edge repeats.
        yp = -radius * w;
        for (i = -radius; i <= radius; i++)
        {
          yi = Math.Max(0, yp) + x;
          rsum += r[yi];
          gsum += g[yi];
          bsum += b[yi];
          yp += w;
        }
        yi = x;
        for (y = 0; y < h; y++)
        {
          destbuf.Data[yi * 3 + destoffset] = dv[rsum];
          destbuf.Data[yi * 3 + 1 + destoffset] = dv[gsum];
          destbuf.Data[yi * 3 + 2 + destoffset] = dv[bsum];
          // On the first column, row offsets already multiplied by w (indices into the planar
          // buffers) replace the column indices, and they serve every later column.
          if (x == 0)
          {
            vmin[y] = Math.Min(y + radius + 1, hm) * w;
            vmax[y] = Math.Max(y - radius, 0) * w;
          }
          p = x + vmin[y];
          idx = x + vmax[y];
          rsum += r[p] - r[idx];
          gsum += g[p] - g[idx];
          bsum += b[p] - b[idx];
          yi += w;
        }
      }
      // cleanup
      rBuf.Release();
      gBuf.Release();
      bBuf.Release();
      dvBuf.Release();
      // The scratch buffers were released above. Only destbuf, with the blurred pixels after
      // destoffset, goes to the caller.
      return destbuf;
    }

    /// <summary>
    /// Blends an s_w by s_h block of RGBA source onto an RGB destination, source over destination.
    /// The effective alpha is the source alpha scaled by alpha_multiplier, and each destination
    /// channel keeps (255-a)/255 of its value. Only s_w and s_h bound the loops, so the destination
    /// needs room for that block at (d_x, d_y).
    /// </summary>
    public static unsafe void ComposeRGBAOnRGB(byte* s, int s_stride, int s_x, int s_y, int s_w, int s_h, byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, byte alpha_multiplier, bool is_src_premultiplied)
    {
      byte* s_i = s + s_y * s_stride + (s_x << 2);
      byte* d_i = d + d_y * d_stride + d_x * 3;
      int i = 0;
      if (is_src_premultiplied)
      {
        for (; i < s_h; i++)
        {
          for (int j = 0; j < s_w; j++)
          {
            // a is the source alpha times alpha_multiplier/255. The premultiplied path then adds
            // the source colour as it stands. Example: source 200, a 128 and destination 100 give
            // 100 + 49 = 149.
            byte a = (byte)((((s_i[3] * alpha_multiplier) * 257) + 257) >> 16);
            *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            s_i++;
          }
          // The row advance subtracts the bytes consumed: four per source pixel and three per
          // destination pixel.
          s_i += (s_stride - s_w * 4);
          d_i += (d_stride - s_w * 3);
        }
      }
      else
      {
        for (; i < s_h; i++)
        {
          for (int j = 0; j < s_w; j++)
          {
            // Straight alpha: the colour is scaled by a before it is added to the attenuated
            // destination.
            byte a = (byte)((((s_i[3] * alpha_multiplier) * 257) + 257) >> 16);
            *d_i = (byte)(((((*(s_i++)) * a * 257) + 257) >> 16) +
              ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(((((*(s_i++)) * a * 257) + 257) >> 16) +
              ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(((((*(s_i++)) * a * 257) + 257) >> 16) +
              ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            s_i++;
          }
          s_i += (s_stride - s_w * 4);
          d_i += (d_stride - s_w * 3);
        }
      }
    }

    /// <summary>
    /// Same blending as the RGB-destination version, plus an output alpha of sa + da*(255-sa)/255.
    /// sa 128 over da 255 gives 128 + 127 = 255.
    /// </summary>
    public static unsafe void ComposeRGBAOnRGBA(byte* s, int s_stride, int s_x, int s_y, int s_w, int s_h, byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, byte alpha_multiplier, bool is_src_premultiplied)
    {
      byte* s_i = s + s_y * s_stride + (s_x << 2);
      byte* d_i = d + d_y * d_stride + (d_x << 2);
      int i = 0;
      if (is_src_premultiplied)
      {
        for (; i < s_h; i++)
        {
          for (int j = 0; j < s_w; j++)
          {
            byte sa = (byte)((((s_i[3] * alpha_multiplier) * 257) + 257) >> 16);
            // The destination alpha is read before the pixel is overwritten and is written last,
            // after the three colour bytes.
            byte da = d_i[3];
            byte na = (byte)(sa + ((((da) * (255 - sa)) * 257 + 257) >> 16));
            *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - sa)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - sa)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - sa)) * 257 + 257) >> 16));
            d_i++;
            *d_i++ = na;
            s_i++;
          }
          s_i += (s_stride - s_w * 4);
          d_i += (d_stride - s_w * 4);
        }
      }
      else
      {
        for (; i < s_h; i++)
        {
          for (int j = 0; j < s_w; j++)
          {
            byte sa = (byte)((((s_i[3] * alpha_multiplier) * 257) + 257) >> 16);
            byte da = d_i[3];
            byte na = (byte)(sa + ((((da) * (255 - sa)) * 257 + 257) >> 16));
            *d_i = (byte)(((((*(s_i++)) * sa * 257) + 257) >> 16) +
              ((((*d_i) * (255 - sa)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(((((*(s_i++)) * sa * 257) + 257) >> 16) +
              ((((*d_i) * (255 - sa)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(((((*(s_i++)) * sa * 257) + 257) >> 16) +
              ((((*d_i) * (255 - sa)) * 257 + 257) >> 16));
            d_i++;
            *d_i++ = na;
            s_i++;
          }
          s_i += (s_stride - s_w * 4);
          d_i += (d_stride - s_w * 4);
        }
      }
    }

    /// <summary>
    /// No blending: each destination byte is replaced by the source byte scaled by
    /// alpha_multiplier/255. s_w becomes a byte count so one loop covers all three channels, and
    /// the row skips use that count.
    /// </summary>
    public static unsafe void ComposeRGBOnRGB(byte* s, int s_stride, int s_x, int s_y, int s_w, int s_h, byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, byte alpha_multiplier)
    {
      int y = 0;
      byte* s_ = s + s_y * s_stride + s_x * 3;
      byte* d_ = d + d_y * d_stride + d_x * 3;
      s_w = s_w * 3;
      for (; y < s_h; y++)
      {
        for (int x = 0; x < s_w; x++)
        {
          *(d_++) = (byte)(((((*(s_++)) * alpha_multiplier) * 257) + 257) >> 16);
        }
        s_ += s_stride - s_w;
        d_ += d_stride - s_w;
      }
    }

    /// <summary>
    /// Writes the scaled source colour and sets destination alpha to 255 for every covered pixel.
    /// </summary>
    public static unsafe void ComposeRGBOnRGBA(byte* s, int s_stride, int s_x, int s_y, int s_w, int s_h, byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, byte alpha_multiplier)
    {
      int y = 0;
      byte* s_ = s + s_y * s_stride + s_x * 3;
      byte* d_ = d + d_y * d_stride + d_x * 4;
      for (; y < s_h; y++)
      {
        for (int x = 0; x < s_w; x++)
        {
          *(d_++) = (byte)((((*(s_++) * alpha_multiplier) * 257) + 257) >> 16);
          *(d_++) = (byte)((((*(s_++) * alpha_multiplier) * 257) + 257) >> 16);
          *(d_++) = (byte)((((*(s_++) * alpha_multiplier) * 257) + 257) >> 16);
          *(d_++) = 255;
        }
        s_ += s_stride - s_w * 3;
        d_ += d_stride - s_w * 4;
      }
    }

    /// <summary>
    /// Paints the solid colour (mult_r, mult_g, mult_b) through a single-channel coverage mask.
    /// Each mask value is one byte with s_increment bytes between samples, so one channel of a
    /// wider image can serve as the mask.
    /// </summary>
    public static unsafe void ComposeAOnRGB(byte* s, int s_stride, int s_x, int s_y, int s_w, int s_h, int s_increment, byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, bool is_src_premultiplied, byte mult_r, byte mult_g, byte mult_b)
    {
      byte* s_i = s + s_y * s_stride + s_x * s_increment;
      byte* d_i = d + d_y * d_stride + d_x * 3;
      int i = 0;
      if (is_src_premultiplied)
      {
        for (; i < s_h; i++)
        {
          for (int j = 0; j < s_w; j++)
          {
            // In the premultiplied path the colour is taken as already scaled and is added whole
            // over the attenuated destination.
            byte a = *s_i;
            *d_i = (byte)(mult_r + ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(mult_g + ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(mult_b + ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            s_i += s_increment;
          }
          s_i += (s_stride - s_w * s_increment);
          d_i += (d_stride - s_w * 3);
        }
      }
      else
      {
        for (; i < s_h; i++)
        {
          for (int j = 0; j < s_w; j++)
          {
            // In the straight path the colour is scaled by coverage; mult_r 255 with a 128
            // contributes 128.
            byte a = *s_i;
            *d_i = (byte)(((mult_r * a * 257 + 257) >> 16) +
              ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(((mult_g * a * 257 + 257) >> 16) +
              ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            *d_i = (byte)(((mult_b * a * 257 + 257) >> 16) +
              ((((*d_i) * (255 - a)) * 257 + 257) >> 16));
            d_i++;
            s_i += s_increment;
          }
          s_i += (s_stride - s_w * s_increment);
          d_i += (d_stride - s_w * 3);
        }
      }
    }

    /// <summary>
    /// Adds an RGB source onto an RGB destination while the destination's kept weight,
    /// (255-mult)/255, changes with position along dir. The source bytes are added unscaled.
    /// </summary>
    public static unsafe void ComposeGradientOnRGB(byte* s, int s_stride, int s_x, int s_y, int s_w, int s_h, byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, GradientDirection dir)
    {
      byte* s_i = s + s_y * s_stride + s_x * 3;
      byte* d_i = d + d_y * d_stride + d_x * 3;
      int x, y;
      switch (dir)
      {
        case GradientDirection.FromTop:
          y = 0;
          for (; y < s_h; y++)
          {
            // mult ramps from 0 on the first row toward 255, so the top row keeps all of the
            // destination. With s_h 4 the rows get 0, 63, 127 and 191.
            byte mult = (byte)((y * 255) / s_h);
            x = 0;
            for (; x < s_w; x++)
            {
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
            }
            s_i += (s_stride - s_w * 3);
            d_i += (d_stride - s_w * 3);
          }
          break;
        case GradientDirection.FromBottom:
          y = 0;
          for (; y < s_h; y++)
          {
            // Reversed ramp: 255 on the first row falling to 255/s_h on the last. With s_h 4 the
            // rows get 255, 191, 127 and 63.
            byte mult = (byte)(((s_h - y) * 255) / s_h);
            x = 0;
            for (; x < s_w; x++)
            {
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
            }
            s_i += (s_stride - s_w * 3);
            d_i += (d_stride - s_w * 3);
          }
          break;
        case GradientDirection.FromLeft:
          x = 0;
          for (; x < s_w; x++)
          {
            byte mult = (byte)((x * 255) / s_w);
            y = 0;
            for (; y < s_h; y++)
            {
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              // Column walk: after three bytes, moving on by stride-3 lands on the same column one
              // row down.
              s_i += s_stride - 3;
              d_i += d_stride - 3;
            }
            // After s_h rows the pointer is s_h strides below the column top. This moves it back
            // up and one pixel to the right.
            s_i += 3 - s_h * s_stride;
            d_i += 3 - s_h * d_stride;
          }
          break;
        case GradientDirection.FromRight:
          x = 0;
          for (; x < s_w; x++)
          {
            // The leftmost column gets 255, and the ramp falls toward the right.
            byte mult = (byte)(((s_w - x) * 255) / s_w);
            y = 0;
            for (; y < s_h; y++)
            {
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              *d_i = (byte)(*s_i++ + ((((*d_i) * (255 - mult)) * 257 + 257) >> 16)); d_i++;
              s_i += s_stride - 3;
              d_i += d_stride - 3;
            }
            s_i += 3 - s_h * s_stride;
            d_i += 3 - s_h * d_stride;
          }
          break;
      }
    }

    /// <summary>
    /// Blends a solid colour over a grad_w by grad_h block with an alpha ramp from start_a to
    /// end_a. The colour is premultiplied once per row or column, and each pixel becomes
    /// colour*alpha/255 + dst*(255-alpha)/255.
    /// </summary>
    public static unsafe void ComposeRGBGradientOnRGB(byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, int grad_w, int grad_h, byte grad_r, byte grad_g, byte grad_b, byte start_a, byte end_a, GradientDirection dir)
    {
      byte* d_i = d + d_y * d_stride + d_x * 3;
      int x, y;
      byte delta_a = (byte)(end_a - start_a);
      switch (dir)
      {
        case GradientDirection.FromTop:
          y = 0;
          for (; y < grad_h; y++)
          {
            // From the top, alpha starts at start_a. With start 0, end 255 and grad_h 4, the rows
            // get 0, 63, 127 and 191.
            byte rdiv = (byte)(start_a + ((y * delta_a) / grad_h));
            byte rAr = (byte)(grad_r * rdiv * 257 + 257 >> 16);
            byte rAg = (byte)(grad_g * rdiv * 257 + 257 >> 16);
            byte rAb = (byte)(grad_b * rdiv * 257 + 257 >> 16);
            x = 0;
            for (; x < grad_w; x++)
            {
              *d_i = (byte)(rAr + (((*d_i) * (255 - rdiv)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(rAg + (((*d_i) * (255 - rdiv)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(rAb + (((*d_i) * (255 - rdiv)) * 257 + 257 >> 16));
              d_i++;
            }
            d_i += (d_stride - grad_w * 3);
          }
          break;
        case GradientDirection.FromBottom:
          y = 0;
          for (; y < grad_h; y++)
          {
            // From the bottom, the first row starts at end_a and alpha drops from there: 255, 192,
            // 128 and 64 for the same inputs.
            byte div = (byte)(end_a - ((y * delta_a) / grad_h));
            byte iAr = (byte)(grad_r * div * 257 + 257 >> 16);
            byte iAg = (byte)(grad_g * div * 257 + 257 >> 16);
            byte iAb = (byte)(grad_b * div * 257 + 257 >> 16);
            x = 0;
            for (; x < grad_w; x++)
            {
              *d_i = (byte)(iAr + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(iAg + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(iAb + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
            }
            d_i += (d_stride - grad_w * 3);
          }
          break;
        case GradientDirection.FromLeft:
          x = 0;
          for (; x < grad_w; x++)
          {
            byte rdiv = (byte)(start_a + (x * delta_a) / grad_w);
            byte rAr = (byte)(grad_r * rdiv * 257 + 257 >> 16);
            byte rAg = (byte)(grad_g * rdiv * 257 + 257 >> 16);
            byte rAb = (byte)(grad_b * rdiv * 257 + 257 >> 16);
            y = 0;
            for (; y < grad_h; y++)
            {
              *d_i = (byte)(rAr + (((*d_i) * (255 - rdiv)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(rAg + (((*d_i) * (255 - rdiv)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(rAb + (((*d_i) * (255 - rdiv)) * 257 + 257 >> 16));
              // Only two increments were applied after the first byte, so stride-2 returns to the
              // same column one row lower.
              d_i += d_stride - 2;
            }
            // Moves back to the column top and one pixel to the right.
            d_i += 3 - grad_h * d_stride;
          }
          break;
        case GradientDirection.FromRight:
          x = 0;
          for (; x < grad_w; x++)
          {
            byte div = (byte)(end_a - (x * delta_a) / grad_w);
            byte iAr = (byte)(grad_r * div * 257 + 257 >> 16);
            byte iAg = (byte)(grad_g * div * 257 + 257 >> 16);
            byte iAb = (byte)(grad_b * div * 257 + 257 >> 16);
            y = 0;
            for (; y < grad_h; y++)
            {
              *d_i = (byte)(iAr + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(iAg + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)(iAb + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i += d_stride - 2;
            }
            d_i += 3 - grad_h * d_stride;
          }
          break;
      }
    }

    /// <summary>
    /// RGBA version of the colour ramp. Colour blends as in the RGB version, and alpha becomes div
    /// + a*(255-div)/255.
    /// </summary>
    public static unsafe void ComposeRGBGradientOnRGBA(byte* d, int d_stride, int d_x, int d_y, int d_w, int d_h, int grad_w, int grad_h, byte grad_r, byte grad_g, byte grad_b, byte start_a, byte end_a, GradientDirection dir)
    {
      byte* d_i = d + d_y * d_stride + d_x * 4;
      int x, y;
      byte delta_a = (byte)(end_a - start_a);
      switch (dir)
      {
        case GradientDirection.FromTop:
          y = 0;
          for (; y < grad_h; y++)
          {
            byte div = (byte)(start_a + (y * delta_a) / grad_h);
            x = 0;
            for (; x < grad_w; x++)
            {
              // The destination alpha is read before the pixel changes, and the new alpha is
              // written after the colours.
              byte a = d_i[3];
              byte na = (byte)(div + ((a * (255 - div)) * 257 + 257 >> 16));
              *d_i = (byte)((grad_r * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_g * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_b * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i++ = na;
            }
            d_i += (d_stride - grad_w * 4);
          }
          break;
        case GradientDirection.FromBottom:
          y = 0;
          for (; y < grad_h; y++)
          {
            byte div = (byte)(end_a - (y * delta_a) / grad_h);
            x = 0;
            for (; x < grad_w; x++)
            {
              byte a = d_i[3];
              byte na = (byte)(div + ((a * (255 - div)) * 257 + 257 >> 16));
              *d_i = (byte)((grad_r * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_g * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_b * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i++ = na;
            }
            d_i += (d_stride - grad_w * 4);
          }
          break;
        case GradientDirection.FromLeft:
          x = 0;
          for (; x < grad_w; x++)
          {
            byte div = (byte)(start_a + (x * delta_a) / grad_w);
            y = 0;
            for (; y < grad_h; y++)
            {
              byte a = d_i[3];
              byte na = (byte)(div + ((a * (255 - div)) * 257 + 257 >> 16));
              *d_i = (byte)((grad_r * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_g * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_b * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = na;
              // The alpha byte was written without moving the pointer, so stride-3 reaches the
              // same column one row down. After the column, adding 4 minus the rows walked moves
              // to the next column.
              d_i += d_stride - 3;
            }
            d_i += 4 - grad_h * d_stride;
          }
          break;
        case GradientDirection.FromRight:
          x = 0;
          for (; x < grad_w; x++)
          {
            byte div = (byte)(end_a - (x * delta_a) / grad_w);
            y = 0;
            for (; y < grad_h; y++)
            {
              byte a = d_i[3];
              byte na = (byte)(div + ((a * (255 - div)) * 257 + 257 >> 16));
              *d_i = (byte)((grad_r * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_g * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = (byte)((grad_b * div * 257 + 257 >> 16) + (((*d_i) * (255 - div)) * 257 + 257 >> 16));
              d_i++;
              *d_i = na;
              d_i += d_stride - 3;
            }
            d_i += 4 - grad_h * d_stride;
          }
          break;
      }
    }

    /// <summary>
    /// Recolours a w by h block by luminance using a three-stop ramp: colour 1 at the dark end,
    /// colour 2 at c2pos and colour 3 at the bright end. The result is multiplied by the pixel's
    /// own alpha (255 for three channels), and the alpha byte itself is left as it was.
    /// </summary>
    public static unsafe void GradientMap(byte* d, int stride, int x, int y, int w, int h, byte r1, byte g1, byte b1, byte r2, byte g2, byte b2, byte r3, byte g3, byte b3, byte c2pos, int channels)
    {
      byte* d_i = d + y * stride + x * channels;
      // for each line
      for (int iy = 0; iy < h; iy++)
      {
        // for each pixel
        for (int ix = 0; ix < w; ix++)
        {
          byte a = (channels == 3) ? (byte)255 : d_i[3];
          // The luma weights 76, 150 and 28 are roughly 256ths of the usual 0.299/0.587/0.114 mix,
          // divided by 255 with the 257 trick. They sum to 254, so white maps to 254 and pixval
          // never reaches 255.
          byte pixval = (byte)(((*(d_i) * 76 + *(d_i + 1) * 150 + *(d_i + 2) * 28) * 257 + 257) >> 16);
          // Because pixval tops out at 254, c2pos 255 always takes the lower branch, so _c2pos
          // below is never zero. Likewise c2pos 0 always takes this branch, so the lower divisor
          // is never zero.
          if (pixval >= c2pos)
          {
            byte _pixval = (byte)(pixval - c2pos);
            byte _c2pos = (byte)(255 - c2pos);
            // Upper segment: the position of pixval between c2pos and 255, rescaled to 0..255.
            byte lerpfrom = (byte)(255 * _pixval / _c2pos);
            byte lerpto = (byte)(255 - lerpfrom);
            *(d_i) = (byte)(((lerpto * r2 + lerpfrom * r3) / 255 * a * 257 + 257) >> 16);
            *(d_i + 1) = (byte)(((lerpto * g2 + lerpfrom * g3) / 255 * a * 257 + 257) >> 16);
            *(d_i + 2) = (byte)(((lerpto * b2 + lerpfrom * b3) / 255 * a * 257 + 257) >> 16);
          }
          else
          {
            byte _pixval = pixval;
            byte _c2pos = c2pos;
            // Lower segment position on a 0..255 scale. With c2pos 128 and pixval 64 it is 127, so
            // each channel becomes (128*c1 + 127*c2)/255 before the alpha scaling.
            byte lerpfrom = (byte)(255 * _pixval / _c2pos);
            byte lerpto = (byte)(255 - lerpfrom);
            *(d_i) = (byte)(((lerpto * r1 + lerpfrom * r2) / 255 * a * 257 + 257) >> 16);
            *(d_i + 1) = (byte)(((lerpto * g1 + lerpfrom * g2) / 255 * a * 257 + 257) >> 16);
            *(d_i + 2) = (byte)(((lerpto * b1 + lerpfrom * b2) / 255 * a * 257 + 257) >> 16);
          }
          d_i += channels;
        }
        d_i += (stride - w * channels);
      }
    }

    /// <summary>
    /// Returns a new stride*height buffer with the rows in reverse order, copying whole strides
    /// with their padding.
    /// </summary>
    public static unsafe MemoryBuffer FlipY(byte* bmp, int stride, int height)
    {
      MemoryBuffer mb = new MemoryBuffer(stride * height);
      byte* newbmp = mb.Data;
      // Starts on the last row and steps back one stride after each copy.
      byte* oldbmp = bmp + stride * height - stride;
      for (int y = 0; y < height; y++)
      {
        int x = 0;
        byte* oldline = oldbmp;
        for (; x < stride; x++)
        {
          *(newbmp++) = *(oldline++);
        }
        oldbmp -= stride;
      }
      return mb;
    }

    /// <summary>
    /// Takes the dimensions from the bitmap.
    /// </summary>
    public static unsafe void WriteZendazoRawHeader(byte* dest, Bitmap bmp)
    {
      WriteZendazoRawHeader(dest, bmp.Width, bmp.Height);
    }

    /// <summary>
    /// Writes exactly ZendazoRawHeaderSize (16) bytes at buf, which must have room for them. The
    /// layout is the eight signature bytes DetectFormat tests, then width and height as big-endian
    /// 16-bit values (only their low 16 bits survive), then four zero bytes.
    /// </summary>
    public static unsafe void WriteZendazoRawHeader(byte* buf, int w, int h)
    {
      *(buf++) = 0x42;
      *(buf++) = 0x52;
      *(buf++) = 0x4F;
      *(buf++) = 0x4F;
      *(buf++) = 0x52;
      *(buf++) = 0x41;
      *(buf++) = 0x57;
      *(buf++) = 0x01;
      *(buf++) = (byte)((w >> 8) & 0xFF);
      *(buf++) = (byte)(w & 0xFF);
      *(buf++) = (byte)((h >> 8) & 0xFF);
      *(buf++) = (byte)(h & 0xFF);
      *(buf++) = 0;
      *(buf++) = 0;
      *(buf++) = 0;
      *(buf++) = 0;
    }
  }
}
