using System;

namespace Fontagoo
{
  /// <summary>
  /// Result of shaping.
  /// </summary>
  public interface Glyph
  {
    bool IsPlaceholder { get; }

    GlyphTextureCacheKey TextureCacheKey { get; }

    // cluster number to which this glyph belongs - corresponds to UTF-32 character index
    uint Cluster { get; set; }

    // horizontal advance in subpixels
    int Advance64ths { get; }

    // offset x, y subpixel
    int OffsetX64ths { get; }

    /// <summary>
    /// Unlike the X values, this is in whole pixels, and Engine.Draw subtracts it directly.
    /// </summary>
    int OffsetY { get; }

    /// <summary>
    /// Engine.Draw sets this to the pen's fractional position, 0..63, before rendering the glyph.
    /// </summary>
    int SubPixelOffset64ths { get; set; }

    /// <summary>
    /// Replacement default object
    /// </summary>
    object PlaceholderObject { get; }

    /// <summary>
    ///  Render the glyph to user supplied buffer using the allocation callback
    ///  bufferAllocFunc(spacePerRow, numRows, bufferOffset) -> pointer to buffer
    ///  if pointer returned by alloc function is not null data will be written to it
    ///  If returned data is null then the glyph is treated as "missing" and the offset
    ///  parameters is ignored. The allocation function is called sequentially with each
    ///  subsequent call expecting to write the next row of data. The number of rows is largest height
    ///  of any non-nested callback allocation amongst the glyphs being processed (limitation of Freetype bitmap format)
    ///  The buffer is not cleared before calling this method.
    ///  It is an error to call RenderToCallbackBuffer inside of a bufferAllocFunc for any glyph or the font library for any active glyph
    ///  throwing from inside a callback is not defined and should not be done (exception will not be handled properly)
    /// </summary>
    void RenderToCallbackBuffer(out int width, out int height, out int top, out int left, Func<int, int, int, IntPtr> bufferAllocFunc);

    /// <summary>
    /// Engine.Draw calls ClearInternalBuffer after each glyph rendered this way.
    /// </summary>
    IntPtr RenderToInternalBuffer(out int width, out int height, out int top, out int left);

    void ClearInternalBuffer();

    unsafe void RenderAtlasBitmapToBufferRGBA(uint* buffer, int bufferSize);

    unsafe void RenderToBufferA8(byte* buffer, int stride, int availableWidth, int availableHeight);

    /// <summary>
    /// srgbBuffer defaults to true when it is omitted.
    /// </summary>
    unsafe void RenderToBufferRGB(byte* buffer, int stride, uint color, int availableWidth, int availableHeight, bool srgbBuffer = true);

    unsafe void RenderToBufferRGBA(byte* buffer, int stride, uint color, int availableWidth, int availableHeight, bool srgbBuffer = true);
  }
}
