using System;
using System.Drawing;

namespace QuameRio
{
    /// <summary>
    /// Colors in SVGs are already stored in GPU layout (INT_ARGB).
    /// WPF stores colors in sRGB format, so we just use it.
    /// </summary>
    public static class OGLColor
    {
        public static uint SetA(uint c, byte a)
        {
            // Keeps the low 24 bits and puts alpha in bits 24 to 31, so SetA(0x00112233, 0x80)
            // gives 0x80112233.
            return (c & 0xFFFFFF) | ((uint)a << 24);
        }   // SetA

        /// <summary>
        /// Reads the byte that SetA writes.
        /// </summary>
        public static byte GetA(uint c)
        {
            return (byte)(c >> 24);
        }   // GetA

        public static float GetLinearRf(this Color c)
        {
            return ColorUtils.SrgbToLinearF(c.R / 255.0f);
        }   // GetLinearRf

        public static float GetLinearGf(this Color c)
        {
            return ColorUtils.SrgbToLinearF(c.G / 255.0f);
        }   // GetLinearGf

        public static float GetLinearBf(this Color c)
        {
            return ColorUtils.SrgbToLinearF(c.B / 255.0f);
        }   // GetLinearBf

        public static uint OGLFromLinearArgb(byte a, byte r, byte g, byte b)
        {
            // The caller's bytes are taken as already linear. R goes in the low byte, so in
            // little-endian memory the bytes read R, G, B, A.
            return ((uint)a << 24) | ((uint)b << 16) | ((uint)g << 8) | r;
        }   // OGLFromLinearArgb

        //
        // ToOGL() and ToOGLShader() return interpretations of various used color layouts.

        /// <summary>
        /// See colorspace.txt. This function converts sRGB colors (most common color format in today's software world) to a special
        /// layout that the OpenGL device target uses, when it points at an OpenGL texture.
        /// Currently, only if we read a vector image file, the actual colors stored in it are in GL layout already since we should use
        /// what they provide, no changes. All other colors in QuameRio are in sRGB. WPF always uses sRGB colors so usage of this method
        /// by QuameRio at the WPF editor level is pointless. But this method acts as a specification of what the main OGL graphics layer 
        /// should actually do itself with QuameRio coordinates.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="linear"></param>
        /// <returns></returns>
        public static uint ToOGL(this Color c, bool linear)
        {
            // The non-linear path only reorders the channels, giving the same layout as
            // OGLFromLinearArgb.
            if (!linear)
            {
                return ((uint)c.A << 24) | ((uint)c.B << 16) | ((uint)c.G << 8) | c.R;
            }
            // Each colour channel goes through SrgbToLinearF and back to 0 to 255, while alpha is
            // kept as is. Math.Round rounds halves to the even value.
            byte r = (byte)Math.Round(255 * ColorUtils.SrgbToLinearF(c.R / 255.0f));
            byte g = (byte)Math.Round(255 * ColorUtils.SrgbToLinearF(c.G / 255.0f));
            byte b = (byte)Math.Round(255 * ColorUtils.SrgbToLinearF(c.B / 255.0f));

            return ((uint)c.A << 24) | ((uint)b << 16) | ((uint)g << 8) | r;
        }   // ToOGL

        /// <summary>
        /// See colorspace.txt. Same as ToOGL, but for OpenGL shaders. Those were made to be compatible with Cairo's Bgra raw,
        /// but with Argb in bit order.
        /// </summary>
        /// <param name="c"></param>
        /// <param name="linear"></param>
        /// <returns></returns>
        public static uint ToOGLShader(this Color c, bool linear)
        {
            if (!linear)
            {
                // R and B trade places compared with ToOGL. Opaque red is 0xFFFF0000 here and
                // 0xFF0000FF from ToOGL.
                return ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
            }

            byte r = (byte)Math.Round(255 * ColorUtils.SrgbToLinearF(c.R / 255.0f));
            byte g = (byte)Math.Round(255 * ColorUtils.SrgbToLinearF(c.G / 255.0f));
            byte b = (byte)Math.Round(255 * ColorUtils.SrgbToLinearF(c.B / 255.0f));

            return ((uint)c.A << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
        }   // ToOGLShader

    }
}
