/*
 * Extends text formatting with inline codes resolved against a LoadContext. After the base class
 * handles a format string, 'c' sets the text colour and 's' copies font, colours, hover colour and
 * underline from a named style. 'i' replaces the glyph with an icon placeholder. Codes take the
 * form letter, colon, argument, and colours are converted with the linear flag given at
 * construction.
 */
using System;
using System.Collections.Generic;

namespace QuameRio
{
    public class ComplexZendazoTextFormat : Fontagoo.ComplexTextFormat
    {
        private LoadContext _loadContext;
        private bool _linearColor;

        public ComplexZendazoTextFormat(LoadContext loadContext, Fontagoo.FontSource fontSource, Fontagoo.Font font, uint color = 0xff000000, bool linearColor = true, bool underline = false, bool hoverUnderline = false)
            : base(fontSource, font, color, underline, hoverUnderline)
        {
            _loadContext = loadContext;
            _linearColor = linearColor;
        }

        protected override void ApplyFormatString(string formatString)
        {
            base.ApplyFormatString(formatString);

            if (string.IsNullOrEmpty(formatString)) { return; }

            char c = formatString[0];
            // The argument is the text after 'x:' and is empty unless at least one character
            // follows the colon, so 'c:' alone gives an empty string.
            var exp = formatString.Length > 2 && formatString[1] == ':'
                ? formatString.Substring(2) : string.Empty;

            // Letters other than c, s and i do nothing here.
            switch (c)
            {
                case 'c':
                    {
                        var color = _loadContext.ParseColor(exp);
                        Color = OGLColor.ToOGL(color, _linearColor);
                    }
                    break;
                case 's':
                    {
                        var style = StyleRoot.GetStyle(_loadContext, exp);
                        if (style == null)
                        {
                            throw new Exception("invalid style name in format string: [s:" + exp + "]");
                        }

                        // The style is wrapped in a one-item lookup and queried in the plain and
                        // hovered states.
                        var lookup = new StyleLookup { Items = new List<StyleRoot> { style } };

                        var str = Style.GetFont(lookup, WidgetState.Empty);
                        if (str != null)
                        {
                            // A font that doesn't resolve leaves the current font in place.
                            var fnt = FontSource.GetFont(str);
                            if (fnt != null)
                            {
                                Font = fnt;
                            }
                        }

                        str = Style.GetColor(lookup, WidgetState.Empty);
                        if (str != null)
                        {
                            Color = OGLColor.ToOGL(_loadContext.ParseColor(str), _linearColor);
                        }

                        str = Style.GetColor(lookup, WidgetState.HoveredState);
                        if (str != null)
                        {
                            HoverColor = OGLColor.ToOGL(_loadContext.ParseColor(str), _linearColor);
                        }

                        // Underline flags are always overwritten, defaulting to false when the
                        // style doesn't set them, while font and colours keep their values when
                        // unset.
                        Underline = Style.GetUnderline(lookup, WidgetState.Empty) ?? false;
                        HoverUnderline = Style.GetUnderline(lookup, WidgetState.HoveredState) ?? false;
                    }
                    break;
                case 'i':
                    {
                        var icon = _loadContext.GetIcon(exp);
                        if (icon != null)
                        {
                            // Width is the icon width plus 2, shifted left 6 bits, scaled by the
                            // font engine and rounded away from zero. Because + binds tighter than
                            // <<, a 16-pixel icon gives 18 << 6 = 1152 before scaling. An unknown
                            // icon leaves the glyph alone.
                            ReplacementGlyph = new Fontagoo.PlaceholderGlyph(icon, (int)Math.Round((icon.Size.Width + 2 << 6) * _loadContext.Engine.FontEngine.Scale, MidpointRounding.AwayFromZero));
                        }
                    }
                    break;
            }
        }
    }
}
