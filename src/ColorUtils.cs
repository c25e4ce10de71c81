/*
 * Converts one sRGB channel in 0..1 to linear light and back with the sRGB curve: linear near
 * black, a 2.4 power above.
 */
using System;

// Global namespace: used by Fontagoo.NotoGlyph and QuameRio.OGLColor.
public static class ColorUtils {
    public static float SrgbToLinearF(float c) {
        return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4);
    }

    public static float LinearToSrgbF(float c) {
        return c <= 0.0031308f ? c * 12.92f : 1.055f * (float)Math.Pow(c, 1 / 2.4) - 0.055f;
    }
}
