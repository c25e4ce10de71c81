/*
 * Declares native helpers for DXT1 output and pixel scaling. scale and scale_accelerate share one
 * signature but bind to different libraries, so either can serve the same call.
 */
using System;
using System.Runtime.InteropServices;
using Util;
using System.Security;

namespace Imagoo
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeUtils
    {
        /// <summary>
        /// Writes the compressed DXT1 data into buf and its length into retlen.
        /// </summary>
        [DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
        internal unsafe static extern int save_image_as_DXT1(byte* buf, out int retlen, int stride, int width, int height, int orig_width, int orig_height, int channels, byte* data); //returns iswhite

        [DllImport(IMAGESCALER.DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int scale(IntPtr src_bmp, int stride, int src_w, int src_h, IntPtr dest_bmp, int dest_w, int dest_h, int channels);

        [DllImport(ACCELERATESCALER.DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int scale_accelerate(IntPtr src_bmp, int stride, int src_w, int src_h, IntPtr dest_bmp, int dest_w, int dest_h, int channels);

    }
}
