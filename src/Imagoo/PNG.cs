/*
 * Binds PNG coding to the native JPEGDDS library. Decoding is split so the header's width, height
 * and channels can size dest_buffer before DecodeData fills it; the header handle goes back to
 * Free. EncodeData returns its output in a natively allocated outbuf, released with
 * FreeEncodeData.
 */
using System;
using System.Runtime.InteropServices;

namespace Imagoo
{
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static class PNG
    {
        [DllImport(JPEGDDS.DLL, EntryPoint = "sls_png_decode_header", CallingConvention = CallingConvention.Cdecl)]
        unsafe public static extern IntPtr DecodeHeader(byte* pngdata, int length, out int w, out int h, out int channels);
        [DllImport(JPEGDDS.DLL, EntryPoint = "sls_png_decode_data", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DecodeData(IntPtr pnghandle, IntPtr dest_buffer);
        [DllImport(JPEGDDS.DLL, EntryPoint = "sls_png_free_buffer", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Free(IntPtr pnghandle);
        /// <summary>
        /// outlen gives the number of valid bytes in outbuf.
        /// </summary>
        [DllImport(JPEGDDS.DLL, EntryPoint = "sls_png_encode_data", CallingConvention = CallingConvention.Cdecl)]
        unsafe public static extern int EncodeData(byte* rawdata, int stride, int w, int h, int channels, out byte* outbuf, out int outlen);
        [DllImport(JPEGDDS.DLL, EntryPoint = "sls_png_free_encode_data", CallingConvention = CallingConvention.Cdecl)]
        unsafe public static extern int FreeEncodeData(byte* rawdata);
    }
}
