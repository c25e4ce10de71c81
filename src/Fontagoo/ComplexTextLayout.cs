/*
 * Turns a string, which may contain bracketed format tags, into lines of shaped runs that fit a
 * width and height given in pixels. ProcessText converts the text once into UTF-32 code points
 * with a format for each code point, and splits it into paragraph runs at newlines. Layout then
 * shapes each paragraph's word runs, wraps them into ComplexTextLayoutLine objects, applies
 * justification and alignment, and caches the result. Setters that change the text or its
 * formatting discard both the converted text and the cached layout. Setters that change only
 * geometry or alignment discard just the cached layout. Realign keeps the cached lines and only
 * recomputes their offsets for a new box size.
 */
using System;
using System.Collections.Generic;

namespace Fontagoo
{
  /// <summary>
  /// Multi-line laid-out text structure
  /// </summary>
  public class ComplexTextLayout
  {
    const string TAG = "ComplexTextLayout";

    string _text;
    ComplexTextFormat _defaultFormat;
    bool _isFormatted;
    bool _eatLeadingSpaces;
    HorizontalTextAlignment _horizontalTextAlignment;
    public VerticalTextAlignment _verticalTextAlignment;
    int _maxLines;
    bool _wrapLines;
    int _widthAvailable;
    int _heightAvailable;
    float _extraLineSpacing;
    float _secondLineIndent;
    bool _ellipsifyIfClipped;
    /// <summary>
    /// The box size that the cached line offsets were last aligned to; Realign compares against
    /// these to skip recalculating.
    /// </summary>
    int _alignedWidth;
    int _alignedHeight;

    /// <summary>
    /// Logical-order code points produced by ProcessText. Being non-null also marks that processing
    /// has run, because ProcessText returns early while it is set.
    /// </summary>
    uint[] _utf32;
    /// <summary>
    /// Handed to every run together with _utf32 and _visual2LogicalMap; ProcessText sizes it like
    /// _utf32.
    /// </summary>
    uint[] _utf32Visual;
    /// <summary>
    /// Every format created while parsing tags, starting with the default format; ProcessText
    /// rebuilds it.
    /// </summary>
    List<ComplexTextFormat> _formats;
    /// <summary>
    /// The distinct non-empty Region values of the default format and of each tag format; every
    /// non-empty layout result returns them.
    /// </summary>
    HashSet<String> _regions;
    /// <summary>
    /// Indexed by UTF-32 position; gives the format in force for that code point.
    /// </summary>
    ComplexTextFormat[] _logicalFormatMap;
    int[] _visual2LogicalMap;

    /// <summary>
    /// The result of the last Layout call; null means the next Layout must compute it again.
    /// </summary>
    ComplexTextLayoutResult _cachedLayoutResults;

    public Engine Engine { get; }

    /// <summary>
    /// The text string to layout.
    /// </summary>
    public string Text
    {
      get { return _text; }
      set
      {
        // An equal string returns here, so assigning the same text again keeps the cached layout.
        if(_text == value)
          return;

        _text = value;
        // A text change invalidates the converted code points, the paragraphs and the layout
        // together.
        ResetTextProcessing();
      }
    }

    /// <summary>
    /// The format to apply to all non-formatted parts of the Text
    /// </summary>
    public ComplexTextFormat DefaultFormat
    {
      get { return _defaultFormat; }
      set
      {
        if(_defaultFormat == value)
          return;

        _defaultFormat = value;
        ResetTextProcessing();
      }
    }

    public bool IsFormatted
    {
      get { return _isFormatted; }
      set
      {
        if(_isFormatted == value)
          return;

        _isFormatted = value;
        ResetTextProcessing();
      }
    }

    public bool EatLeadingSpaces
    {
      get { return _eatLeadingSpaces; }
      set
      {
        if(_eatLeadingSpaces == value)
          return;

        _eatLeadingSpaces = value;
        ResetTextProcessing();
      }
    }

    public HorizontalTextAlignment HorizontalTextAlignment
    {
      get { return _horizontalTextAlignment; }
      set
      {
        if(_horizontalTextAlignment == value)
          return;

        _horizontalTextAlignment = value;
        // Alignment only affects where lines are placed, so the converted text and the paragraphs
        // are kept.
        ClearCachedLayout();
      }
    }

    public VerticalTextAlignment VerticalTextAlignment
    {
      get { return _verticalTextAlignment; }
      set
      {
        if(_verticalTextAlignment == value)
          return;

        _verticalTextAlignment = value;
        ClearCachedLayout();
      }
    }

    public List<ComplexTextRun> Paragraphs { get; private set; }

    public int MaxLines
    {
      get { return _maxLines; }
      set
      {
        // Zero or a negative value means no limit and is stored as Int32.MaxValue.
        if(value < 1)
          value = Int32.MaxValue;

        if(_maxLines == value)
          return;

        _maxLines = value;
        ClearCachedLayout();
      }
    }

    public bool WrapLines
    {
      get { return _wrapLines;  }
      set
      {
        if(value == _wrapLines)
          return;

        _wrapLines = value;
        ClearCachedLayout();
      }
    }

    /// <summary>
    /// Max width that we can layout
    /// </summary>
    public static int MaxLayoutWidth { get { return Int32.MaxValue >> 6;  } }

    public int WidthAvailable
    {
      get { return _widthAvailable; }
      set
      {
        // Clamped so that the later shift into 64ths of a pixel (value << 6) cannot overflow an
        // int: MaxLayoutWidth << 6 equals Int32.MaxValue - 63.
        value = Math.Min(value, MaxLayoutWidth);
        if(_widthAvailable == value)
          return;

        _widthAvailable = value;
        ClearCachedLayout();
      }
    }

    /// <summary>
    /// Max height available to layout
    /// </summary>
    public static int MaxLayoutHeight { get { return Int32.MaxValue;  } }

    public int HeightAvailable
    {
      get { return _heightAvailable; }
      set
      {
        // Heights are compared in whole pixels and never shifted, so no clamp is applied here.
        if(_heightAvailable == value)
          return;

        _heightAvailable = value;
        ClearCachedLayout();
      }
    }

    public float ExtraLineSpacing
    {
      get { return _extraLineSpacing; }
      set
      {
        if(_extraLineSpacing == value)
          return;

        _extraLineSpacing = value;
        ClearCachedLayout();
      }
    }

    public float SecondLineIndent
    {
      get { return _secondLineIndent; }
      set
      {
        if(_secondLineIndent == value)
          return;

        _secondLineIndent = value;
        ClearCachedLayout();
      }
    }

    public bool EllipsifyIfClipped
    {
      get { return _ellipsifyIfClipped; }
      set
      {
        if(_ellipsifyIfClipped == value)
          return;

        _ellipsifyIfClipped = value;
        ClearCachedLayout();
      }
    }

    /// <summary>
    /// The defaults give an unlimited, wrapping layout in the largest possible box; no text is
    /// processed until Layout is first called.
    /// </summary>
    public ComplexTextLayout(
                             Engine engine, ComplexTextFormat defaultFormat = null,
                             HorizontalTextAlignment hAlign = HorizontalTextAlignment.Left,
                             VerticalTextAlignment vAlign = VerticalTextAlignment.Top)
    {
      this.Engine = engine;

      _horizontalTextAlignment = hAlign;
      _verticalTextAlignment = vAlign;
      _maxLines = Int32.MaxValue;
      _wrapLines = true;
      _widthAvailable = MaxLayoutWidth;
      _heightAvailable = MaxLayoutHeight;
      _extraLineSpacing = 0.0f;
      _secondLineIndent = 0.0f;
      _ellipsifyIfClipped = false;

      _text = null;
      _defaultFormat = defaultFormat;
      _isFormatted = false; // by default unformatted
      _utf32  = null;
      _utf32Visual = null;
      _formats = null;
      _logicalFormatMap = null;
      _visual2LogicalMap = null;
      _eatLeadingSpaces = false;
      _cachedLayoutResults = null;
    }

    /// <summary>
    /// Drops everything ProcessText produced, plus the cached layout. Nulling _utf32 is what makes
    /// the next ProcessText run again.
    /// </summary>
    void ResetTextProcessing()
    {
      _utf32 = null;
      _utf32Visual = null;
      _formats = null;
      _regions = null;
      _logicalFormatMap = null;
      _visual2LogicalMap = null;
      // Paragraphs stays null until the first ProcessText, so the call is null-conditional.
      Paragraphs?.Clear();
      _cachedLayoutResults = null;
    }

    /// <summary>
    /// Makes the next Layout re-wrap the existing paragraphs without converting the text again.
    /// </summary>
    public void ClearCachedLayout()
    {
      _cachedLayoutResults = null;
    }

    /// <summary>
    /// Spreads justifyExtra (in 64ths of a pixel) over the line's whitespace runs through
    /// ExtraXAdvance64ths and returns the width it added. It resets every run's extra to 0 and
    /// returns 0 in three cases: the alignment is not Justify, there is no gap, or the gap exceeds
    /// a fifth of the width. For example, with 6400 available the limit is 1280.
    /// </summary>
    int JustifyWhitespace(List<ComplexTextRun> whitespaceRuns, int justifyExtra, int widthAvailable)
    {
      if(HorizontalTextAlignment != HorizontalTextAlignment.Justify ||
         justifyExtra == 0 || justifyExtra > (widthAvailable / 5))
      {
        foreach(var wsRun in whitespaceRuns)
          wsRun.ExtraXAdvance64ths = 0;

        return 0;
      }

      int wsCount = whitespaceRuns.Count;

      if(wsCount > 0)
      {
        // The remainder goes one 64th each to the first runs: 10 extra over 3 runs gives 4, 3 and
        // 3.
        int jExtra = justifyExtra / wsCount;
        int jExtraRemainder = justifyExtra % wsCount;

        for(int i = 0; i < wsCount; i++)
          whitespaceRuns[i].ExtraXAdvance64ths = jExtra + ((i < jExtraRemainder) ? 1 : 0);

        return justifyExtra;
      }

      // With no whitespace to stretch, the line keeps its natural width.
      return 0;
    }


    /// <summary>
    /// Create paragraphs of text runs
    /// </summary>
    void ProcessText()
    {
      // Runs once per text. An empty Text leaves Paragraphs untouched, and a non-null _utf32 means
      // the work is already done.
      if(String.IsNullOrEmpty(Text) || _utf32 != null)
        return;

      var paragraphs = new List<ComplexTextRun>();

      // Each stored code point consumes at least one UTF-16 char, so Text.Length is an upper bound
      // on the UTF-32 count.
      _utf32 = new uint[Text.Length]; // initial guess at size and content
      _utf32Visual = new uint[Text.Length];

      // Index 0 of _formats always holds the default format.
      _formats = new List<ComplexTextFormat>() { _defaultFormat };

      _logicalFormatMap = new ComplexTextFormat[Text.Length];
      _visual2LogicalMap = new int[Text.Length];
      _regions = new HashSet<string>();

      if(!String.IsNullOrEmpty(_defaultFormat?.Region))
        _regions.Add(_defaultFormat.Region);

      // Used only when processing a formatted string
      System.Text.StringBuilder stringBuilder = null;
      Stack<ComplexTextFormat> formatStack = null;
      ComplexTextFormat format = _defaultFormat;
      bool foundEscapeSequence = false;

      int runStart = 0;
      int utf32Index = 0;
      for(int stringIndex = 0; stringIndex < Text.Length; stringIndex++)
      {
        char c = Text[stringIndex];

        // Only whitespace at the very start is skipped. The loop stops on the last char, so a Text
        // made only of whitespace keeps its final char.
        if((stringIndex == 0) && EatLeadingSpaces)
        {
          while(Char.IsWhiteSpace(c) && (stringIndex + 1) < Text.Length)
            c = Text[++stringIndex];
        }

        // When the previous char was a backslash, this char is taken literally and tag parsing is
        // bypassed.
        if(IsFormatted && !foundEscapeSequence)
        {
          if(stringBuilder == null)
          {
            stringBuilder = new System.Text.StringBuilder();
            formatStack = new Stack<ComplexTextFormat>();
            formatStack.Push(format);
          }

          if(c == '\\')
          {
            foundEscapeSequence = true;
            continue; // do not add \ to string
          }

          // The chars up to the closing ] are collected as the tag text; the brackets themselves
          // are never stored.
          if(c == '[')
          {
            // read the format instructions
            while(++stringIndex < Text.Length)
            {
              c = Text[stringIndex];

              if(c == ']')
                break;

              if(stringIndex == Text.Length)
                throw new Exception(String.Format("ComplexTextLayout: unterminated format string in text " + Text));

              stringBuilder.Append(c);
            }

            string formatString = stringBuilder.ToString();
            stringBuilder.Clear();

            // check for end of formatted section
            if(formatString == "/")
            {
              if(formatStack.Count > 1)
              {
                formatStack.Pop();
                format = formatStack.Peek();
              }
              else
                throw new Exception("Unmatched [/] in formatted string: " + Text);
            }
            else
            {
              // Each new format is derived from the current one, so nested tags accumulate their
              // settings.
              var newFormat = format.CopyAndApplyFormatString(formatString);

              // A tag with a replacement glyph emits one '*' code point in its place. That code
              // point carries the tag's format, and the glyph's Cluster is set to its UTF-32
              // index. The format of the text that follows is left unchanged.
              if(newFormat.ReplacementGlyph != null)
              {
                newFormat.ReplacementGlyph.Cluster = (uint)utf32Index;
                _logicalFormatMap[utf32Index] = newFormat;
                _utf32[utf32Index++] = 0x2a; // astericks to indicate change in format

                // no spaces or anything else matters in a placeholder tag
                continue;
              }
              else
              {
                if(!String.IsNullOrEmpty(newFormat.Region))
                  _regions.Add(newFormat.Region);

                _formats.Add(newFormat);
                formatStack.Push(newFormat);
                format = newFormat;
              }
            }

            continue;
          }
        }

        foundEscapeSequence = false;

        // Carriage returns are dropped entirely, so both \r\n and \n end a paragraph exactly once.
        if(c == '\r') // ignore carriage return when combined with \n, or put on a line of its own
          continue;

        // A newline closes the current paragraph. The newline itself is still stored below at
        // utf32Index, and the next paragraph starts just after it.
        if(c == '\n')
        {
          // if empty paragraph then create whitespace rendering one space character
          if(utf32Index > runStart)
          {
            var run = new ComplexTextRun(
                                         _utf32, _utf32Visual, runStart, utf32Index - runStart,
                                         _logicalFormatMap, _visual2LogicalMap, 0, ComplexTextRun.RunType.Text);

            run.ProcessBidi(); // initial guess based on text only - paragraph direction determined during runs processing

            paragraphs.Add(run);
          }
          else
          {
            // An empty paragraph becomes a one-code-point VerticalSpace run covering the newline
            // itself, so a blank line still takes up height. For "a\n\nb", the second newline
            // arrives with runStart 2 and utf32Index 2, giving a VerticalSpace run at 2 with
            // length 1.
            var run = new ComplexTextRun(
                                         _utf32, _utf32Visual, runStart, 1, _logicalFormatMap, _visual2LogicalMap, 0,
                                         ComplexTextRun.RunType.VerticalSpace);

            run.ProcessBidi();
            paragraphs.Add(run);
          }

          runStart = utf32Index + 1;
        }

        // A format map entry is written for every stored code point, newlines included.
        _logicalFormatMap[utf32Index] = format;

        // A surrogate pair becomes one UTF-32 value and consumes both chars. A high surrogate that
        // is the final char is not stored.
        if(Char.IsHighSurrogate(c))
        {
          if((stringIndex + 1) < Text.Length)
            _utf32[utf32Index++] = (uint)Char.ConvertToUtf32(Text, stringIndex++);
        }
        else
          _utf32[utf32Index++] = c;
      }

      // add the last run
      if(utf32Index > runStart)
      {
        // Text after the last newline becomes the final paragraph; a trailing newline adds nothing
        // more because utf32Index equals runStart.
        var run = new ComplexTextRun(
                                     _utf32, _utf32Visual, runStart, utf32Index - runStart,
                                     _logicalFormatMap, _visual2LogicalMap, 0, ComplexTextRun.RunType.Text);

        run.ProcessBidi();
        paragraphs.Add(run);
      }

      this.Paragraphs = paragraphs;
    }

    /// <summary>
    /// Return the layout of existing Text, MaxLines, WrapLines, etc. parameters
    /// The results are cached unless the relevant properties are changed
    /// </summary>
    public ComplexTextLayoutResult Layout()
    {
      // The cache is returned as-is until a setter or ClearCachedLayout drops it.
      if(_cachedLayoutResults != null)
        return _cachedLayoutResults;

      // Empty text yields an empty, cached result with zero counts and sizes.
      if(String.IsNullOrEmpty(Text))
      {
        _cachedLayoutResults = new ComplexTextLayoutResult(
                                                           new ComplexTextLayoutLine[0], new String[0], 0, 0, 0, 0, _widthAvailable, _heightAvailable, false, false);

        return _cachedLayoutResults;
      }

      ProcessText();

      var lines = new List<ComplexTextLayoutLine>();

      // Horizontal measures are in 64ths of a pixel. Vertical ones (ascent, font heights,
      // _heightAvailable) are in whole pixels.
      int maxWidthSubpixels = _widthAvailable << 6;

      int glyphCount = 0;
      int underlineCount = 0;

      bool done = false;
      bool wasTruncated = false;

      // The running y position, in pixels, of the next line's top; at the end it is the total
      // height consumed.
      int ascent = 0;

      // Justified text reports the full width; other alignments track the widest line.
      int totalWidthSubpixels = (_horizontalTextAlignment == HorizontalTextAlignment.Justify) ? maxWidthSubpixels: 0; // for justified just fill the available width

      // ExtraLineSpacing is scaled by Engine.Scale and rounded to pixels. It is added only between
      // lines, never before the first line.
      int lineSpacingPixels = Engine.ConvertToPixels(ExtraLineSpacing);

      foreach(var paragraph in Paragraphs)
      {
        var runsInLine = new List<ComplexTextRun>();
        var spacesInLine = new List<ComplexTextRun>();

        // Despite its name, this holds the width used so far on the current line, in 64ths.
        int widthLeft = 0;
        int maxFontHeight = 0;
        int maxBaseline = 0;
        int minUnderlinePos = 0;
        int maxUnderlineThickness = 0;
        int glyphsInLine = 0;
        int underlineCountInLine = 0;
        bool updateVisualOrder = false;

        int spaceWidth = 0;

        ComplexTextRun spaceRunInLine = null;

        // Each word run is shaped before it is measured. The line's height, baseline and underline
        // thickness take the maximum over every run seen, whitespace included, and the underline
        // position takes the minimum.
        foreach(var run in paragraph.GetWordRuns())
        {
          run.Shape(Engine.Scale);
          maxFontHeight = Math.Max(maxFontHeight, run.ShapedFontHeight);
          maxBaseline = Math.Max(maxBaseline, run.ShapedFontBaseline);
          minUnderlinePos = Math.Min(minUnderlinePos, run.ShapedFontUnderlinePosition);
          maxUnderlineThickness = Math.Max(maxUnderlineThickness, run.ShapedFontUnderlineThickness);

          switch(run.Type)
          {
          case ComplexTextRun.RunType.Whitespace:
            {
              // set aside and add when spaces followed by a word that can fit on line

              spaceRunInLine = run;
              spaceWidth = run.ShapedXAdvance64ths;
            }
            break;

          case ComplexTextRun.RunType.VerticalSpace:
            {
              // A blank paragraph adds a line of its own if it fits vertically; reaching the
              // height or MaxLines stops the layout.
              if((ascent + maxFontHeight) <= _heightAvailable)
              {
                lines.Add(new ComplexTextLayoutLine(run, 0, ascent));
                ascent += maxFontHeight + lineSpacingPixels;

                done = ascent >= _heightAvailable || (lines.Count >= MaxLines);
              }
              else
                done = true;

              break;
            }

          case ComplexTextRun.RunType.Text:
            {
              // The word's width includes the pending whitespace in front of it.
              int wordWidthSubpixels = spaceWidth + run.ShapedXAdvance64ths;

              // A word fits in three cases: wrapping is off, it fits in the remaining width, or it
              // is wider than the whole width while the line is still empty. An oversized word
              // therefore gets a line to itself and later marks the result as truncated.
              bool canFitOnLine = !WrapLines || ((widthLeft + wordWidthSubpixels) <= maxWidthSubpixels) ||
                                  ((runsInLine.Count == 0) && (wordWidthSubpixels > maxWidthSubpixels));

              if(canFitOnLine)
              {
                if(spaceRunInLine != null) // previous whitespace can now be added
                {
                  runsInLine.Add(spaceRunInLine);
                  spacesInLine.
                  Add(spaceRunInLine);

                  underlineCountInLine += spaceRunInLine.ShapedUnderlineCount;

                  if(spaceRunInLine.MaxBidiEmbeddingLevel > 0)
                    updateVisualOrder = true;
                }

                runsInLine.Add(run);
                widthLeft += wordWidthSubpixels;
                glyphsInLine += run.ShapedGlyphCount;
                underlineCountInLine += run.ShapedUnderlineCount;

                if(run.MaxBidiEmbeddingLevel > 0)
                  updateVisualOrder = true;
              }
              else if(((ascent + maxFontHeight) + ((lines.Count > 0) ? lineSpacingPixels : 0)) <= _heightAvailable)
              {
                // The unused width is the justify gap; for example, 6400 available and 6000 used
                // leaves 400 to spread.
                widthLeft += JustifyWhitespace(spacesInLine, maxWidthSubpixels - widthLeft, maxWidthSubpixels);

                totalWidthSubpixels = Math.Max(totalWidthSubpixels, widthLeft);

                glyphCount += glyphsInLine;
                underlineCount += underlineCountInLine;

                // Runs at non-zero bidi levels are put into visual order before the line is
                // stored.
                if(updateVisualOrder)
                  runsInLine.Sort((x, y) => { return x.VisualOrder.CompareTo(y.VisualOrder); } );

                if(lines.Count > 0)
                  ascent += lineSpacingPixels;

                lines.Add(
                          new ComplexTextLayoutLine(
                                                    runsInLine, widthLeft, maxFontHeight, 0, ascent, maxBaseline,
                                                    minUnderlinePos, maxUnderlineThickness));

                // A line that holds one oversized word is wider than the box, which is recorded as
                // truncation.
                if(widthLeft > maxWidthSubpixels)
                  wasTruncated = true;

                ascent += maxFontHeight;

                // The word that overflowed starts the next line, without its leading whitespace,
                // provided both the height and MaxLines still allow another line.
                if((ascent < _heightAvailable) && (lines.Count < _maxLines))
                {
                  spacesInLine.Clear();

                  // start a new line
                  runsInLine = new List<ComplexTextRun>();
                  runsInLine.Add(run);

                  // reset line variables
                  widthLeft = run.ShapedXAdvance64ths;
                  maxFontHeight = run.ShapedFontHeight;
                  maxBaseline = run.ShapedFontBaseline;
                  minUnderlinePos = run.ShapedFontUnderlinePosition;
                  maxUnderlineThickness = run.ShapedFontUnderlineThickness;

                  glyphsInLine = run.ShapedGlyphCount;
                  underlineCountInLine = run.ShapedUnderlineCount;
                  updateVisualOrder = run.MaxBidiEmbeddingLevel > 0;

                  if(widthLeft > maxWidthSubpixels)
                    wasTruncated = true;
                }
                else
                  done = true;
              }
              else
                done = true;

              // The pending whitespace is cleared after every word, whether it was placed or not.
              spaceRunInLine = null;
              spaceWidth = 0;

              break;
            }
          }

          if(done)
            break;
        }

        // Stopping inside a paragraph also skips all the remaining paragraphs.
        if(done)
          break;

        // At the end of a paragraph, the partly filled line is flushed the same way. The very
        // first line of the layout is accepted whatever its height, though MaxLines still applies.
        if(runsInLine.Count > 0)
        {
          // add if there is room
          if((lines.Count < MaxLines) &&
             ((lines.Count == 0) || ((ascent + maxFontHeight + lineSpacingPixels) <= _heightAvailable)))
          {
            widthLeft += JustifyWhitespace(spacesInLine, maxWidthSubpixels - widthLeft, maxWidthSubpixels);

            totalWidthSubpixels = Math.Max(totalWidthSubpixels, widthLeft);

            glyphCount += glyphsInLine;
            underlineCount += underlineCountInLine;

            if(updateVisualOrder)
              runsInLine.Sort((x, y) => { return x.VisualOrder.CompareTo(y.VisualOrder); });

            if(lines.Count > 0)
              ascent += lineSpacingPixels;

            lines.Add(
                      new ComplexTextLayoutLine(
                                                runsInLine, widthLeft, maxFontHeight, 0, ascent, maxBaseline, minUnderlinePos,
                                                maxUnderlineThickness));

            ascent += maxFontHeight;

            if(widthLeft > maxWidthSubpixels)
              wasTruncated = true;
          }
          else
            done = true;
        }
      }

      // align lines horizontally and vertically

      if((_horizontalTextAlignment == HorizontalTextAlignment.Right) ||
         (_horizontalTextAlignment == HorizontalTextAlignment.Middle) ||
         (_verticalTextAlignment == VerticalTextAlignment.Bottom) ||
         (_verticalTextAlignment == VerticalTextAlignment.Middle))
      {
        // Reached only when an alignment other than Left, Justify or Top is set. The vertical
        // offset centres the block, or pushes it to the bottom, using the height consumed: 100 px
        // available and 40 consumed gives 30 for Middle and 60 for Bottom.
        int vOffset = 0;

        switch(VerticalTextAlignment)
        {
        case VerticalTextAlignment.Middle:
          vOffset = (_heightAvailable - ascent) / 2;
          break;

        case VerticalTextAlignment.Bottom:
          vOffset = _heightAvailable - ascent;
          break;
        }

        foreach(var line in lines)
        {
          switch(HorizontalTextAlignment)
          {
          case HorizontalTextAlignment.Middle:
            // Centring is clamped at 0, so a line wider than the box stays anchored to the left
            // edge.
            line.XOffset64ths = Math.Max(0, (maxWidthSubpixels - line.Width64ths) / 2);
            break;

          case HorizontalTextAlignment.Right:
            line.XOffset64ths = Math.Max(0, maxWidthSubpixels - line.Width64ths);
            break;
          }

          // AlignedYOffset is only changed when there is a non-zero shift; otherwise the line
          // keeps the value it was created with.
          if(vOffset != 0)
            line.AlignedYOffset = line.YOffset + vOffset;
        }
      }

      // Records the box these offsets were computed for, so a Realign with the same size returns
      // at once.
      _alignedWidth = _widthAvailable;
      _alignedHeight = _heightAvailable;

      // The width is rounded up from 64ths to whole pixels and capped at the available width: 130
      // 64ths becomes (130+63)>>6 = 3 pixels. The last flag reports whether layout stopped on
      // height or on MaxLines.
      _cachedLayoutResults = new ComplexTextLayoutResult(
                                                         lines, _regions, glyphCount, underlineCount,
                                                         Math.Min((totalWidthSubpixels + 63) >> 6, _widthAvailable), ascent,
                                                         WidthAvailable, HeightAvailable, wasTruncated, done);

      return _cachedLayoutResults;
    }


    /// <summary>
    /// Re-adjust the alignment of the cached layout.
    /// This should be done just before rendering so that clipping rect overrides are respected.
    /// </summary>
    public ComplexTextLayoutResult Realign(int w, int h)
    {
      // Makes sure a cached layout exists before it is repositioned.
      if(_cachedLayoutResults == null)
        Layout();

      // The box is the same as at the last alignment, so the offsets are already correct.
      if(w == _alignedWidth && h == _alignedHeight)
        return _cachedLayoutResults;

      // The vertical shift is based on the height consumed by the cached lines. It goes negative
      // when the content is taller than h, which moves Bottom and Middle text upward.
      int v_offset = 0;

      switch(VerticalTextAlignment)
      {
      case VerticalTextAlignment.Middle:
        v_offset = (h - _cachedLayoutResults.HeightConsumed) / 2;
        break;

      case VerticalTextAlignment.Bottom:
        v_offset = h - _cachedLayoutResults.HeightConsumed;
        break;
      }

      int w_subpixels = w << 6;

      foreach(var line in _cachedLayoutResults.Lines)
      {
        // Unlike Layout, this handles every alignment, so Left and Justify reset the offsets to 0
        // after an earlier Right or Middle alignment.
        switch(HorizontalTextAlignment)
        {
        case HorizontalTextAlignment.Left:
        case HorizontalTextAlignment.Justify:
          line.XOffset64ths = 0;
          break;

        case HorizontalTextAlignment.Right:
          line.XOffset64ths = Math.Max(0, w_subpixels - line.Width64ths);
          break;

        case HorizontalTextAlignment.Middle:
          line.XOffset64ths = Math.Max(0, (w_subpixels - line.Width64ths) / 2);
          break;
        }

        // AlignedYOffset is always rewritten here, so Top alignment sets it back to YOffset.
        line.AlignedYOffset = line.YOffset + v_offset;
      }

      _alignedWidth = w;
      _alignedHeight = h;

      return _cachedLayoutResults;
    }
  }
}
