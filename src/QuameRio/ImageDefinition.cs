namespace QuameRio
{
    /// <summary>
    /// This contains basic information about how you are using an image (from an SVG,
    /// a loaded file, a drawn image).
    /// </summary>
    public class ImageDefinition
    {
        public string Name;             // Name given at load or definition time.

        public DeviceTexture Texture;

        public int X, Y;

        public int Width, Height;

        /// <summary>
        /// The desired size is Width and Height multiplied by Scale.
        /// </summary>
        public double Scale;

        public bool HasAlpha;

        public bool Smooth;

        public bool Premultiplied;
    }
}
