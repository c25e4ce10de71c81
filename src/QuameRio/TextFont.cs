/*
 * Pairs a name with a font name and size, and fetches the matching font from the engine's font
 * source once, at construction.
 */
namespace QuameRio
{
    public class TextFont
    {
        private Engine _e;

        public string Name
        {
            get;
        }

        public string FontName
        {
            get;
        }

        public Fontagoo.Font Font
        {
            get;
        }

        public int Size
        {
            get;
        }

        public TextFont(Engine e, string name, string fontname, int size)
        {
            Name = name;
            FontName = fontname;
            Size = size;

            _e = e;
            Font = e.FontSource.GetFont(fontname, size);
        }

        public override string ToString()
        {
            return string.Format("TextFont: name:{0} sz:{1} fontname:{2}", Name, Size, FontName);
        }
    }
}
