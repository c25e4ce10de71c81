/*
 * A square font atlas on the device, sized to the device's texture limit but capped at 4096. Its
 * id and underlying texture are exposed for glyph uploads. The solid-pixel coordinates point at
 * the centre of texel (0,0), which FontTextureManager fills with one 0xFF byte after creating the
 * atlas.
 */
using System;

namespace QuameRio
{
    public class FontDeviceTexture : FontTexture
    {
        private static int? __maxtexturesize;
        public static int MaxTextureSize
        {
            get
            {
                if (!__maxtexturesize.HasValue)
                {
                    // Computed once and shared by every instance.
                    __maxtexturesize = Math.Min(OpenGlTexture.MaxTextureSize, 4096);
                }
                return __maxtexturesize.Value;
            }
        }

        private DeviceTexture _texture;

        public override uint Id
        {
            get
            {
                return _texture.Id;
            }
        }

        public override int Height
        {
            get
            {
                return MaxTextureSize;
            }
        }

        public override int Width
        {
            get
            {
                return MaxTextureSize;
            }
        }

        public override float SingleSolidPixelU
        {
            get;
        }

        public override float SingleSolidPixelV
        {
            get;
        }

        public override object Texture
        {
            get
            {
                return _texture;
            }
        }

        public FontDeviceTexture(Engine e)
        {
            int w = MaxTextureSize, h = MaxTextureSize;

            // NewFontTexture may change w and h through ref. The half-texel offsets use the
            // returned size, while Width and Height still report MaxTextureSize; e.g. 4096 gives
            // 0.5/4096.
            _texture = e.DeviceTarget.NewFontTexture(ref w, ref h);

            SingleSolidPixelU = 0.5f / w;
            SingleSolidPixelV = 0.5f / h;

            Base.Log.WriteDebug(string.Format("Created new font texture with id: {0}", _texture.Id));
        }

        public override void Dispose()
        {
            _texture.Dispose();
        }
    }
}
