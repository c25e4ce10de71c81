/*
 * Models styled text for layout. ComplexTextFormat carries per-character style and is cloned and
 * altered by short format strings. ComplexTextRun views a slice, given by Offset and Length, of
 * UTF-32 arrays shared with the runs split from it; it reorders that slice with FriBidi, splits it
 * into word runs and shapes it into glyphs through the fonts in its formats. The line and result
 * classes record where shaped runs are placed. The visual array and visual-to-logical map must be
 * filled, as ProcessBidi does, before word splitting or shaping reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fontagoo
{
	public class ComplexTextFormat
	{
		public FontSource FontSource { get; private set; }
		public Font Font { get; protected set; }
		public uint Color { get; protected set; }
		public uint HoverColor { get; protected set; }
		public bool Underline { get; protected set; }
		public bool HoverUnderline { get; protected set; }
		public string Region { get; protected set; }
		public Glyph ReplacementGlyph { get; protected set; }

		public ComplexTextFormat(FontSource fontSource, Font font, uint color = 0xFFFFFFFF, bool underline = false, bool hoverUnderline = false)
		{
			FontSource = fontSource;
			Font = font;
			Color = color;
			// Hover colour starts equal to the normal colour, so a format without its own hover
			// colour looks the same when hovered.
			HoverColor = color;
			Underline = underline;
			HoverUnderline = hoverUnderline;
			ReplacementGlyph = null;
		}

		/// <summary>
		/// The first character picks the property and any text after "x:" is its value.
		/// "f:12.5-Body" switches the font through FontSource.GetFont("12.5-Body"), and "r:name"
		/// sets Region. Unknown codes are ignored, as is a null or empty string.
		/// </summary>
		protected virtual void ApplyFormatString(string formatString)
		{
			if (string.IsNullOrEmpty(formatString))
				return;

			var formatCode = formatString[0];
			// A string of two characters or fewer, such as "f:", gives an empty value, which the
			// font lookup then rejects.
			var formatValue = formatString.Length > 2 && formatString[1] == ':' ? formatString.Substring(2) : string.Empty;
			switch (formatCode)
			{
				case 'f':
					{
						var font = FontSource.GetFont(formatValue);
						if (font != null) Font = font;
						else Console.WriteLine("Unable to get font " + formatValue + " from font source :(");
					}
					break;
				case 'r':
					Region = formatValue;
					break;
			}
		}

		public ComplexTextFormat CopyAndApplyFormatString(string formatString)
		{
			// MemberwiseClone copies shallowly, so the new format shares FontSource, Font and
			// ReplacementGlyph references, and the format it came from is never changed.
			var format = (ComplexTextFormat)MemberwiseClone();
			format.ApplyFormatString(formatString);
			return format;
		}
	}


	public class ComplexTextRun
	{
		/// <summary>
		/// Chars and Embed are aliases that compare equal to Text and Format.
		/// </summary>
		public enum RunType { Text, Whitespace, VerticalSpace, Format, Chars = Text, Embed = Format };

		public uint[] Utf32Chars { get; private set; }
		public uint[] Utf32VisualChars { get; private set; }
		public int Offset { get; private set; }
		public int Length { get; private set; }
		public ComplexTextFormat[] LogicalFormatMap { get; private set; }
		public int[] Visual2LogicalMap { get; private set; }
		public int MaxBidiEmbeddingLevel { get; private set; }
		public int LogicalOrder { get; private set; }
		public int VisualOrder { get; private set; }
		public RunType Type { get; private set; }

		/// <summary>
		/// Both caches fill lazily: word runs on the first GetWordRuns call, and glyphs on Shape
		/// for a given scale.
		/// </summary>
		private IEnumerable<ComplexTextRun> _cachedWordRuns;

		private IEnumerable<Glyph> _cachedGlyphs;
		private float _cachedGlyphScale;

		public int ShapedFontBaseline { get; private set; }
		public int ShapedFontHeight { get; private set; }
		public int ShapedFontUnderlinePosition { get; private set; }
		public int ShapedFontUnderlineThickness { get; private set; }
		public int ShapedXAdvance64ths { get; private set; }
		/// <summary>
		/// Extra advance is set from outside and is added on top of the shaped width in
		/// TotalXAdvance64ths; Shape never resets it.
		/// </summary>
		public int ExtraXAdvance64ths { get; set; }
		public int TotalXAdvance64ths { get { return ShapedXAdvance64ths + ExtraXAdvance64ths; } }
		public int ShapedGlyphCount { get; private set; }
		public int ShapedUnderlineCount { get; private set; }

		public IEnumerable<Glyph> ShapedGlyphs { get { return _cachedGlyphs; } }

		public ComplexTextRun(uint[] chars, uint[] visualChars, int offset, int length, ComplexTextFormat[] formatMap, int[] visual2LogicalMap, int maxBidiEmbeddingLevel = 0, RunType type = RunType.Text, int logicalOrder = 0, int visualOrder = 0)
		{
			Type = type;
			Utf32Chars = chars;
			Utf32VisualChars = visualChars;
			Offset = offset;
			Length = length;
			LogicalFormatMap = formatMap;
			Visual2LogicalMap = visual2LogicalMap;
			MaxBidiEmbeddingLevel = maxBidiEmbeddingLevel;
			LogicalOrder = logicalOrder;
			VisualOrder = visualOrder;

			ShapedFontBaseline = 0;
			ShapedFontHeight = 0;
			ShapedXAdvance64ths = 0;
			ExtraXAdvance64ths = 0;
			ShapedGlyphCount = 0;
			ShapedUnderlineCount = 0;

			_cachedWordRuns = null;
			_cachedGlyphs = null;
			_cachedGlyphScale = 0;
		}

		public IEnumerable<ComplexTextRun> GetWordRuns()
		{
			return _cachedWordRuns ?? GenerateCachedWordRuns();
		}

		/// <summary>
		/// A vertical-space run is never split. Other runs are cut into maximal stretches with the
		/// same whitespace state and the same replacement glyph. For "ab cd" with Offset 0, that
		/// gives Text(0,2), Whitespace(2,1) and Text(3,2).
		/// </summary>
		private IEnumerable<ComplexTextRun> GenerateCachedWordRuns()
		{
			if (Type == RunType.VerticalSpace)
			{
				_cachedWordRuns = new[] { this };
				return _cachedWordRuns;
			}

			var runs = new List<ComplexTextRun>();

			var index = Offset;
			while (index < Offset + Length)
			{
				var wordLength = 1;
				var wordIsWhitespace = char.IsWhiteSpace((char)Utf32VisualChars[index]);
				var replacementGlyph = FormatForVisualIndex(index).ReplacementGlyph;

				var wordType = wordIsWhitespace ? RunType.Whitespace : RunType.Text;
				// Extending stops at the slice end, at a change between whitespace and
				// non-whitespace, or where a different replacement glyph begins, so a replacement
				// glyph never shares a run with plain text.
				while (index + wordLength < Offset + Length
					&& char.IsWhiteSpace((char)Utf32VisualChars[index + wordLength]) == wordIsWhitespace
					&& FormatForVisualIndex(index + wordLength).ReplacementGlyph == replacementGlyph)
					++wordLength; // Whitespaceiness for this run doesn't change
				// Each word run reuses the parent's arrays. Its logical order is the logical index
				// of its first visual character, and its visual order is its visual index.
				var run = new ComplexTextRun(Utf32Chars, Utf32VisualChars, index, wordLength, LogicalFormatMap, Visual2LogicalMap, MaxBidiEmbeddingLevel, wordType, Visual2LogicalMap[index], index);
				runs.Add(run);

				index += wordLength;
			}

			// Word runs are built in visual order; with any bidi embedding they are sorted back
			// into logical order, so a reversed right-to-left stretch comes out in reading order.
			if (MaxBidiEmbeddingLevel > 0)
			{
				runs.Sort((x, y) => x.LogicalOrder.CompareTo(y.LogicalOrder));
			}

			_cachedWordRuns = runs;
			return _cachedWordRuns;
		}

		/// <summary>
		/// Maps a visual position to its logical position first, because formats are stored in
		/// logical order.
		/// </summary>
		public ComplexTextFormat FormatForVisualIndex(int visualIndex)
		{
			return LogicalFormatMap[Visual2LogicalMap[visualIndex]];
		}

		public unsafe void ProcessBidi()
		{
			fixed (uint* logicalPtr = Utf32Chars)
			fixed (uint* visualPtr = Utf32VisualChars)
			fixed (int* mapPtr = Visual2LogicalMap)
			{
				// Passed by reference, so the FriBidi call may overwrite it with the direction it
				// resolves.
				var baseDirection = 110;
				MaxBidiEmbeddingLevel = Fribidi.FBD.fribidi_log2vis(
					logicalPtr + Offset, Length,
					ref baseDirection,
					visualPtr + Offset, null,
					mapPtr + Offset, null
					) - 1;

				// FriBidi fills the map with indices relative to the pointer it was given. With
				// Offset 5 and Length 3 it writes 0..2, and this loop turns them into 5..7 so they
				// index the shared arrays.
				if (Offset > 0)
				{
					for (var i = 0; i < Length; ++i)
						mapPtr[Offset + i] += Offset;
				}
			}
		}

		public void Shape(float scale)
		{
			// Reshaping is skipped only when glyphs already exist for exactly this scale; any
			// other scale rebuilds all metrics from zero.
			if (_cachedGlyphs != null && _cachedGlyphScale == scale)
				return;

			IEnumerable<Glyph> glyphs = null;
			var glyphCount = 0;
			var underlineCount = 0;

			var xAdvance = 0;
			var baseline = 0;
			var height = 0;
			var underlinePosition = 0;
			var underlineThickness = 0;

			var logicalIndex = Offset;
			while (logicalIndex < Offset + Length)
			{
				var clusterLength = 1;
				IEnumerable<Glyph> clusterGlyphs;
				// The index walks visual positions, and each step consumes one cluster of
				// consecutive characters.
				var format = FormatForVisualIndex(logicalIndex);

				if (format.ReplacementGlyph != null)
				{
					// "Replacement" glyphs are just snatched in and plopped on there-- we don't know anything
					// about them except how many pixels they're advancing us forward
					clusterGlyphs = new[] { format.ReplacementGlyph };
					// A replacement glyph adds only its advance and one to the glyph count;
					// baseline, height and underline metrics are left as they are.
					xAdvance += format.ReplacementGlyph.Advance64ths;
					++glyphCount;
				}
				else
				{
					// Coalesce as many glyphs together as we can that all live in the same font. We can
					// (and must) shape more text such as font-switched glyphs together to take advantage
					// of glyph substitution in a font. We want to supply the font with as much contextual
					// information as possible in here.
					var underline = format.Underline || format.HoverUnderline;
					// Clusters end where the font changes. One underlined character anywhere in a
					// cluster counts all of that cluster's glyphs as underlined.
					while (logicalIndex + clusterLength < Offset + Length)
					{
						var nextFormat = FormatForVisualIndex(logicalIndex + clusterLength);
						if (nextFormat.Font != format.Font)
						{
							break;
						}
						if (nextFormat.Underline || nextFormat.HoverUnderline)
						{
							underline = true;
						}
						++clusterLength;
					}

					int clusterXAdvance;
					int clusterBaseline;
					int clusterHeight;
					int clusterUnderlinePosition;
					int clusterUnderlineThickness;
					int clusterGlyphCount;
					// The whole visual array and its length are passed with a start and a length,
					// so the font can see text around the cluster.
					clusterGlyphs = format.Font.ShapeString(Utf32VisualChars, Utf32VisualChars.Length, logicalIndex, clusterLength,
						out clusterXAdvance, out clusterBaseline, out clusterHeight, out clusterUnderlinePosition, out clusterUnderlineThickness, out clusterGlyphCount, false);
					xAdvance += clusterXAdvance;
					baseline = Math.Max(baseline, clusterBaseline);
					height = Math.Max(height, clusterHeight);
					// Position takes the minimum and the other metrics the maximum over clusters;
					// all start at zero, so position never rises above zero.
					underlinePosition = Math.Min(underlinePosition, clusterUnderlinePosition);
					underlineThickness = Math.Max(underlineThickness, clusterUnderlineThickness);
					glyphCount += clusterGlyphCount;
					if (underline)
					{
						underlineCount += clusterGlyphCount;
					}
				}

				// Concat only chains lazily here; the chain is made into a list after the loop so
				// later enumerations do not rebuild it.
				glyphs = glyphs != null ? glyphs.Concat(clusterGlyphs) : clusterGlyphs;
				logicalIndex += clusterLength;
			}

			ShapedXAdvance64ths = xAdvance;
			ShapedFontBaseline = baseline;
			ShapedFontHeight = height;
			ShapedFontUnderlinePosition = underlinePosition;
			ShapedFontUnderlineThickness = underlineThickness;
			ShapedGlyphCount = glyphCount;
			ShapedUnderlineCount = underlineCount;
			// A single cluster that is already an array, such as a replacement glyph, is kept as
			// it is; empty input gives an empty list.
			_cachedGlyphs = glyphs as Glyph[];
			if (_cachedGlyphs == null)
			{
				_cachedGlyphs = (glyphs ?? new Glyph[0]).ToList();
			}
			_cachedGlyphScale = scale;
		}

		public override string ToString()
		{
			var bytes = new byte[Length * 4];
			// Copies Length * 4 bytes, beginning at byte Offset * 4, from the logical array and
			// decodes them as UTF-32.
			System.Buffer.BlockCopy(Utf32Chars, Offset * 4, bytes, 0, Length * 4);
			return Encoding.UTF32.GetString(bytes);
		}

		public string VisualString()
		{
			var bytes = new byte[Length * 4];
			// The same copy and decode as ToString, but taken from the visual, reordered array.
			System.Buffer.BlockCopy(Utf32VisualChars, Offset * 4, bytes, 0, Length * 4);
			return Encoding.UTF32.GetString(bytes);
		}
	}

	public class ComplexTextLayoutLine
	{
		public IEnumerable<ComplexTextRun> Runs { get; private set; }
		public int Width64ths { get; private set; }
		public int Height { get; private set; }
		public int XOffset64ths { get; internal set; }
		public int YOffset { get; internal set; }
		/// <summary>
		/// Starts equal to YOffset and may be changed freely later, while YOffset can only be set
		/// inside the assembly.
		/// </summary>
		public int AlignedYOffset { get; set; }
		public int Baseline { get; private set; }
		public int UnderlinePosition { get; private set; }
		public int UnderlineThickness { get; private set; }

		public ComplexTextLayoutLine(IEnumerable<ComplexTextRun> runs, int width64ths, int height, int xOffset64ths, int yOffset, int baseline, int underlinePosition, int underlineThickness)
		{
			Runs = runs;
			Width64ths = width64ths;
			Height = height;
			XOffset64ths = xOffset64ths;
			YOffset = yOffset;
			AlignedYOffset = yOffset;
			Baseline = baseline;
			UnderlinePosition = underlinePosition;
			UnderlineThickness = underlineThickness;
		}

		/// <summary>
		/// Builds a single-run line from the run's shaped metrics, so Shape must have been called
		/// first; otherwise width, height and baseline are zero, although any extra advance is
		/// still counted.
		/// </summary>
		public ComplexTextLayoutLine(ComplexTextRun run, int xOffset64ths, int yOffset)
		{
			Runs = new[] { run };
			Width64ths = run.TotalXAdvance64ths;
			Height = run.ShapedFontHeight;
			XOffset64ths = xOffset64ths;
			YOffset = yOffset;
			AlignedYOffset = yOffset;
			Baseline = run.ShapedFontBaseline;
			UnderlinePosition = run.ShapedFontUnderlinePosition;
			UnderlineThickness = run.ShapedFontUnderlineThickness;
		}
	}

	/// <summary>
	/// Holds the finished lines together with the space used against the space available and
	/// whether text was clipped in either direction.
	/// </summary>
	public class ComplexTextLayoutResult
	{
		public IEnumerable<ComplexTextLayoutLine> Lines { get; private set; }
		public IEnumerable<string> Regions { get; private set; }
		public int GlyphCount { get; private set; }
		public int UnderlineCount { get; private set; }

		public int WidthConsumed { get; private set; }
		public int HeightConsumed { get; private set; }
		public int WidthAvailable { get; private set; }
		public int HeightAvailable { get; private set; }
		public bool HorizontallyClipped { get; private set; }
		public bool VerticallyClipped { get; private set; }

		public ComplexTextLayoutResult(IEnumerable<ComplexTextLayoutLine> lines, IEnumerable<string> regions,
			int glyphCount, int underlineCount,
			int widthConsumed, int heightConsumed, int widthAvailable, int heightAvailable,
			bool horizontallyClipped, bool verticallyClipped)
		{
			Lines = lines;
			Regions = regions;
			GlyphCount = glyphCount;
			UnderlineCount = underlineCount;
			WidthConsumed = widthConsumed;
			HeightConsumed = heightConsumed;
			WidthAvailable = widthAvailable;
			HeightAvailable = heightAvailable;
			HorizontallyClipped = horizontallyClipped;
			VerticallyClipped = verticallyClipped;
		}
	}
}
