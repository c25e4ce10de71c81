/*
 * Binds GIF decoding to the native JPEGDDS library. The pointer Decode returns, with width and
 * height in its out parameters, is the one to pass back to Free.
 */
using System;
using System.Runtime.InteropServices;

namespace Imagoo
{
    [System.Security.SuppressUnmanagedCodeSecurity]
public static class GifDecoder
{
	[DllImport(JPEGDDS.DLL, EntryPoint = "gif_decode", CallingConvention = CallingConvention.Cdecl)]
	unsafe public static extern IntPtr Decode(byte* buf,int buflen, out int w, out int h);
	[DllImport(JPEGDDS.DLL, EntryPoint = "gif_free_buf", CallingConvention = CallingConvention.Cdecl)]
	public static extern int Free(IntPtr return_value_from_Decode);
}
}
