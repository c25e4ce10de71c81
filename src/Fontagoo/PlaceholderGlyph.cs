/*
 * Supplies a glyph that reserves horizontal space for an arbitrary object instead of drawing text.
 * It reports the advance given to its constructor, zero offsets and zero-sized bitmaps, and every
 * render method draws nothing. GlyphTextureCacheKey identifies a glyph texture by two longs that
 * are compared together, and all placeholders share the key (0, 0).
 */
using System;

namespace Fontagoo
{
	public class PlaceholderGlyph : Glyph
	{
		public bool IsPlaceholder { get { return true; } }
		public GlyphTextureCacheKey TextureCacheKey { get { return new GlyphTextureCacheKey(0, 0); } }
		public uint Cluster { get; set; }
		public int Advance64ths { get; private set; }
		public int OffsetX64ths { get { return 0; } }
		public int OffsetY { get { return 0; } }
		public object PlaceholderObject { get; private set; }
		public int SubPixelOffset64ths { get; set; }

		/// <summary>
		/// The advance is stored as given and read back as Advance64ths; the object is kept only so
		/// callers can read it back from PlaceholderObject.
		/// </summary>
		public PlaceholderGlyph(object obj, int advance)
		{
			PlaceholderObject = obj;
			Advance64ths = advance;
		}

		public void RenderToCallbackBuffer(out int width, out int height, out int top, out int left, Func<int, int, int, IntPtr> bufferAllocFunc)
		{
			// Zero sizes tell the caller there is no bitmap, and the allocation callback is never
			// invoked.
			width = 0; height = 0; top = 0; left = 0;
		}

		public IntPtr RenderToInternalBuffer(out int width, out int height, out int top, out int left)
		{
			width = 0; height = 0; top = 0; left = 0;
			// A zero pointer with zero sizes marks an empty render; there is no buffer for
			// ClearInternalBuffer to free.
			return IntPtr.Zero;
		}

		public void ClearInternalBuffer()
		{
		}

		public unsafe void RenderAtlasBitmapToBufferRGBA(uint* buffer, int bufferSize)
		{
		}

		public unsafe void RenderToBufferA8(byte* buffer, int stride, int availableWidth, int availableHeight)
		{
		}

		public unsafe void RenderToBufferRGB(byte* buffer, int stride, uint color, int availableWidth, int availableHeight, bool srgbBuffer)
		{
		}

		public unsafe void RenderToBufferRGBA(byte* buffer, int stride, uint color, int availableWidth, int availableHeight, bool srgbBuffer)
		{
		}
	}


	public struct GlyphTextureCacheKey : IEquatable<GlyphTextureCacheKey>
	{
		public long KeyBits { get; }
		public long KeyBits2 { get; }

		public GlyphTextureCacheKey(long keyBits, long keyBits2)
		{
			KeyBits = keyBits;
			KeyBits2 = keyBits2;
		}

		public bool Equals(GlyphTextureCacheKey other)
		{
			return other.KeyBits == KeyBits && other.KeyBits2 == KeyBits2;
		}

		public override int GetHashCode()
		{
			// XOR of both halves: keys with swapped halves hash alike, but Equals still tells them
			// apart.
			return KeyBits.GetHashCode() ^ KeyBits2.GetHashCode();
		}

	}

}
