namespace QuameRio
{
    /// <summary>
    /// Keeps track of image rows in the shared font texture.
    /// Calulating this as max height is wasteful and creates too much churn,
    /// so we make rows with a list of heights in mind.
    /// We look for an existing row that is within 2 pixels in height of our image.
    /// A height that is 1 larger than its row is filled with transparent pixels,
    /// and a height that is 2 less is wasteful, but acceptable.
    /// </summary>
    public class FontAllocationLine
    {
        /// <summary>
        /// Top pixel row of this row in the texture; rows are stacked one below another.
        /// </summary>
        public int Y;
        /// <summary>
        /// Width already used, which is also the x where the next glyph goes.
        /// </summary>
        public int Width;
        public int Height;
    }
}
