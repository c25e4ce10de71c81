/*
 * A named text region with a list of hit-box rectangles, empty at creation and filled by callers.
 */
using System.Collections.Generic;
using System.Drawing;

namespace QuameRio
{
    public class FontRegion
    {
        public string Name
        {
            get;
        }

        public List<RectangleF> HitBoxes
        {
            get;
        }

        public FontRegion(string name)
        {
            Name = name;
            HitBoxes = new List<RectangleF>();
        }
    }
}
