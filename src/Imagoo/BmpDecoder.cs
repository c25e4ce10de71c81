/*
 * Binds BMP decoding to the native JPEGDDS library. Decode returns a native pixel buffer and
 * reports its width and height, and that same pointer is what Free takes back.
 */
using System;
using System.Runtime.InteropServices;

namespace Imagoo
{
    [System.Security.SuppressUnmanagedCodeSecurity]
public static class BmpDecoder
{
	[DllImport(JPEGDDS.DLL, EntryPoint = "bmp_decode", CallingConvention = CallingConvention.Cdecl)]
	unsafe public static extern IntPtr Decode(byte* buf, int buflen, out int w, out int h);
	[DllImport(JPEGDDS.DLL, EntryPoint = "bmp_free_buf", CallingConvention = CallingConvention.Cdecl)]
	public static extern int Free(IntPtr return_value_from_Decode);
}
}
