/*
 * Holds a glyph's atlas texture, its corners as fractions of the atlas size, and its bitmap
 * offsets and size for placement.
 */
namespace QuameRio
{
    public class GlyphTextureInfo
    {
        public FontTexture Texture
        {
            get;
        }

        public float U1
        {
            get;
        }

        public float V1
        {
            get;
        }

        public float U2
        {
            get;
        }

        public float V2
        {
            get;
        }

        public int BitmapTop
        {
            get;
        }

        public int BitmapLeft
        {
            get;
        }

        public int BitmapWidth
        {
            get;
        }

        public int BitmapHeight
        {
            get;
        }

        public GlyphTextureInfo(FontTexture texture, int x, int y, int width, int height, int top, int left)
        {
            Texture = texture;

            var dx = texture.Width;
            var dy = texture.Height;

            // Casting to float avoids integer division. E.g. x 65 and width 10 in a 4096 atlas
            // give U1 = 65/4096 and U2 = 75/4096.
            U1 = x / (float)dx;
            V1 = y / (float)dy;

            U2 = (x + width) / (float)dx;
            V2 = (y + height) / (float)dy;

            BitmapTop = top;
            BitmapLeft = left;
            BitmapWidth = width;
            BitmapHeight = height;
        }

        public override string ToString()
        {
            // Assumes the atlas's Texture object is a DeviceTexture; the cast throws otherwise.
            return string.Format("TextureLocation TxId: {0}, U1: {1}, V1: {2}, U2: {3}, V2: {4}",
                ((DeviceTexture)Texture.Texture).Id, U1, V1, U2, V2);
        }
    }
}
