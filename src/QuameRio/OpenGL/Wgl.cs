/*
 * Declares the Windows OpenGL and GDI entry points used to set up a window's GL context. A pixel
 * format is chosen and set on the device context with Gdi, then a context is created and made
 * current with wglCreateContext and wglMakeCurrent, and frames are shown with SwapBuffers. Once a
 * context is current, GetWglFunctionDelegate turns named driver functions into delegates, and
 * LoadWglExtensions fills the shared Extensions set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QuameRio.OpenGL
{
	// WGL on Windows; on Linux GetWglFunctionDelegate resolves through glXGetProcAddressARB (the GL context is GlWindow's GLX one).
	public static class Wgl
	{
		/// <summary>
		/// Filled by LoadWglExtensions and never cleared here, so repeated calls only add names.
		/// </summary>
		public static readonly HashSet<string> Extensions = new HashSet<string>();

		[DllImport("opengl32.dll")]
		public static extern IntPtr wglCreateContext(IntPtr hdc);

		[DllImport("opengl32.dll")]
		public static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

		[DllImport("opengl32.dll")]
		public static extern IntPtr wglGetCurrentDC();

		[DllImport("opengl32.dll")]
		static extern IntPtr wglGetProcAddress(string name);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate IntPtr WglGetExtensionsStringARB(IntPtr hdc);

		public static T GetWglFunctionDelegate<T>(string name) where T : class
		{
			// Returns null instead of throwing when the driver does not export the name; T must be
			// a delegate type whose signature matches the native function.
			var ptr = Base.Utils.IsWindows ? wglGetProcAddress(name) : GlxWrap.glXGetProcAddressARB(name);
			if (ptr == IntPtr.Zero)
				return null;
			return Marshal.GetDelegateForFunctionPointer(ptr, typeof(T)) as T;
		}

		// Reads the WGL extension list of the current context into Extensions; false when the driver offers none.
		public static bool LoadWglExtensions()
		{
			var get = GetWglFunctionDelegate<WglGetExtensionsStringARB>("wglGetExtensionsStringARB");
			if (get == null)
				return false;
			// The extension string is space-separated; RemoveEmptyEntries drops the empty entries
			// that doubled or trailing spaces would otherwise give.
			Extensions.UnionWith(Marshal.PtrToStringAnsi(get(wglGetCurrentDC())).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			return true;
		}
	}

	public static class Gdi
	{
		/// <summary>
		/// Bits for PIXELFORMATDESCRIPTOR.dwFlags, combined with |.
		/// </summary>
		public const int PFD_DOUBLEBUFFER = 0x01;
		public const int PFD_DRAW_TO_WINDOW = 0x04;
		public const int PFD_SUPPORT_OPENGL = 0x20;

		[StructLayout(LayoutKind.Sequential)]
		public struct PIXELFORMATDESCRIPTOR
		{
			public short nSize;
			public short nVersion;
			public int dwFlags;
			public byte iPixelType;
			public byte cColorBits;
			public byte cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift, cAlphaBits, cAlphaShift;
			public byte cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
			public byte cDepthBits, cStencilBits, cAuxBuffers;
			public byte iLayerType;
			public byte bReserved;
			public int dwLayerMask;
			public int dwVisibleMask;
			public int dwDamageMask;
		}

		[DllImport("gdi32.dll")]
		public static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR pfd);

		[DllImport("gdi32.dll")]
		public static extern bool SetPixelFormat(IntPtr hdc, int format, ref PIXELFORMATDESCRIPTOR pfd);

		[DllImport("gdi32.dll")]
		public static extern bool SwapBuffers(IntPtr hdc);
	}
}
