using System;

namespace QuameRio
{
    /// <summary>
    /// A texture on the device (OpenGlTexture).
    /// </summary>
    public interface DeviceTexture : IDisposable, IComparable<DeviceTexture>
    {
        uint Id { get; }
        int Width { get; }
        int Height { get; }
        bool Smooth { get; }
        bool Wrap { get; }
        bool Premultiplied { get; }
        ImageDefinition SinglePixel { get; set; }
        /// <summary>
        /// Coordinates of a solid pixel. Using them for both corners fills a rectangle with one
        /// color.
        /// </summary>
        float SingleSolidPixelU { get; }
        float SingleSolidPixelV { get; }
        /// <summary>
        /// x, y, w, h is the region in texels, and buf points at its pixel data for the duration of
        /// the call.
        /// </summary>
        void Update(int x, int y, int w, int h, IntPtr buf, bool updateMipmaps = false);
    }

    /// <summary>
    /// How the bytes handed to a texture load are laid out.
    /// </summary>
    public enum TextureDataEncoding
    {
        ENCODED_AUTODETECT,     // an image file (PNG, JPEG, ...), decoded through Imagoo
        RAW_R8,                 // one byte per pixel, width x height as given
    }
}
