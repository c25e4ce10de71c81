/*
 * Defines the base class for fonts of a fixed name and size. Subclasses turn a run of UTF-32 text
 * into positioned glyphs plus the font's line metrics.
 */
namespace Fontagoo
{
	public abstract class Font
	{
		public string Name { get; private set; }
		public float Size { get; private set; }

		/// <summary>
		/// Name and Size are set only here and cannot change after construction.
		/// </summary>
		protected Font(string name, float size)
		{
			Name = name;
			Size = size;
		}

		// Shapes utf32Chars[offset, offset+length) into glyphs; advance in 1/64 pixel, metrics in pixels.
		public abstract System.Collections.Generic.IEnumerable<Glyph> ShapeString(uint[] utf32Chars, int utf32UsedLength, int offset, int length, out int xAdvance64ths, out int fontBaseline, out int fontHeight, out int fontUnderlinePosition, out int fontUnderlineThickness, out int fontGlyphCount, bool debug = false);
	}
}
