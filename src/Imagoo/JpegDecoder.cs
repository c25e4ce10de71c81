/*
 * Connects .NET code to the native JPEG decoder in two ways. Decode works on an in-memory buffer:
 * read_jpeg parses the header and settles the output size, a caller-supplied allocator provides
 * the pixel memory, and decode_jpeg fills it. jpegsource instead feeds a Stream through native
 * callbacks. Each callback turns cinfo back into its jpegsource through the GCHandle pointer that
 * the native side keeps as user data, and term_source disposes the source at the end.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Base;
using System.IO;
using Util;
using System.Security;

namespace Imagoo
{
    [SuppressUnmanagedCodeSecurity]
public static class JpegDecoder
{
	[DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
	unsafe static extern IntPtr read_jpeg(void* data, uint data_length, int desired_width, int desired_height, out int original_width, out int original_height, out int actual_width, out int actual_height, out int buffersize, bool fast_mode);

	[DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
	unsafe static extern int decode_jpeg(IntPtr handle, ref int stride, IntPtr buffer, ProgressCB cb);

	/// <summary>
	/// allocFunc receives the actual output width and height, then the original width and height,
	/// then the per-pixel byte count, and returns the buffer that decode_jpeg writes into. Throws
	/// if the header can't be read or decode_jpeg returns 0.
	/// </summary>
	public unsafe static void Decode(byte* data, uint data_length, ProgressCB cb, int desired_width, int desired_height, out int stride, Func<int , int, int, int, int, IntPtr> allocFunc)
	{
		int buffersize, orw, orh, acw, ach;
		IntPtr handle = read_jpeg(data, data_length, desired_width, desired_height, out orw, out orh, out acw, out ach, out buffersize, false);
		if (handle == IntPtr.Zero)
			throw new Exception("failed to read jpeg header");
		// stride is passed on by ref, so it needs a value first; the native call can then update
		// it.
		stride = 0;
		// The last argument divides the buffer size by the pixel count, e.g. 180000 / (300 * 200)
		// = 3 bytes per pixel.
		IntPtr buffer = allocFunc(acw,ach,orw,orh,buffersize / (acw * ach));
		if (decode_jpeg(handle, ref stride, buffer, cb) == 0)
			throw new Exception("failed to decode jpeg");
	}

	public delegate void ProgressCB(double pct);

	/// <summary>
	/// The Normal GCHandle taken in the constructor keeps the instance reachable while native code
	/// holds only its pointer; ToIntPtr yields that pointer and Dispose frees it.
	/// </summary>
	public class jpegsource : IDisposable
	{
		/// <summary>
		/// Chunk size for each stream read and for the unmanaged buffer handed to the decoder.
		/// </summary>
		public const int readSize = 32*1024;

		// These functions will be called from libjpeg-turbo using P/Invoke function pointers
		static jpegsource()
		{
			// Static fields hold these delegates, so the function pointers given to native code
			// stay valid for the type's lifetime.
			init_source_cb = new MethodVoidIntPtr(init_source);
			fill_input_buffer_cb = new MethodIntIntPtr(fill_input_buffer);
			skip_input_data_cb = new MethodVoidIntPtrIntPtr(skip_input_data);
			term_source_cb = new MethodVoidIntPtr(term_source);
		}

		private System.IO.Stream fs;
		private ByteBuffer tmpbuf = ByteBuffer.Get(readSize, false);
		private IntPtr buffer = IntPtr.Zero;

		public jpegsource(System.IO.Stream stream)
		{
			fs = stream;
			_gchandle = GCHandle.Alloc(this, GCHandleType.Normal);
		}

		public static MethodVoidIntPtr init_source_cb;
		/// <summary>
		/// Allocates the unmanaged readSize buffer that fill_input_buffer copies into; Dispose
		/// frees it.
		/// </summary>
		[MonoPInvokeCallback(typeof(MethodVoidIntPtr))]
		static void init_source(IntPtr cinfo)
		{
			var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_decompress_ptr(cinfo));
			var data = (jpegsource)gchandle.Target;
			data.buffer = Marshal.AllocHGlobal(readSize);
		}

		public static MethodIntIntPtr fill_input_buffer_cb;
		[MonoPInvokeCallback(typeof(MethodIntIntPtr))]
		static int fill_input_buffer(IntPtr cinfo)
		{
			var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_decompress_ptr(cinfo));
			var data = (jpegsource)gchandle.Target;

			// Stream bytes land in the managed tmpbuf first and are then copied into the unmanaged
			// buffer that the decoder reads.
			var read = data.fs.Read(data.tmpbuf.Data, 0, readSize);
			if (read == 0)
			{
				//simulate a fake EOI marker if stream is empty
				Marshal.Copy(new byte[] { 0xFF, 0xD9 }/*EOI*/, 0, data.buffer, 2);
				read = 2;
			}
			else
				Marshal.Copy(data.tmpbuf.Data, 0, data.buffer, read);
			// Points the decoder at the freshly filled bytes; returning 1 reports that data is
			// available, which holds even at end of stream.
			helper_decompress_write_next_buffer_to_read(cinfo, data.buffer, (UIntPtr)read);
			return 1;
		}

		public static MethodVoidIntPtrIntPtr skip_input_data_cb;
		[MonoPInvokeCallback(typeof(MethodVoidIntPtrIntPtr))]
		static void skip_input_data(IntPtr cinfo, IntPtr skipbytes_p)
		{
			int skipbytes = skipbytes_p.ToInt32();
			var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_decompress_ptr(cinfo));
			var data = (jpegsource)gchandle.Target;

			UIntPtr readsize;
			IntPtr buffer = helper_decompress_read_next_buffer_to_read(cinfo, out readsize);
			// If the skip reaches past the buffered bytes, the rest is skipped by seeking the
			// stream, and the buffer is emptied so the next fill reads from the new position: 100
			// to skip with 10 buffered seeks 90. Otherwise the read pointer moves forward: 10 to
			// skip with 100 buffered leaves 90 bytes, starting 10 in.
			if ((UInt64)skipbytes >= readsize.ToUInt64())
			{
				skipbytes -= (int)readsize.ToUInt64();
				data.fs.Seek(skipbytes, SeekOrigin.Current);
				helper_decompress_write_next_buffer_to_read(cinfo, IntPtr.Zero, UIntPtr.Zero);
			}
			else
			{
				buffer = helper_decompress_read_next_buffer_to_read(cinfo, out readsize);
				helper_decompress_write_next_buffer_to_read(cinfo, IntPtr.Add(buffer, skipbytes), UIntPtr.Add(readsize,-skipbytes));
			}
		}

		public static MethodVoidIntPtr term_source_cb;
		/// <summary>
		/// Runs when decoding ends and disposes the source, which also closes its stream.
		/// </summary>
		[MonoPInvokeCallback(typeof(MethodVoidIntPtr))]
		static void term_source(IntPtr cinfo)
		{
			var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_decompress_ptr(cinfo));
			var data = (jpegsource)gchandle.Target;
			data.Dispose();
		}

		private GCHandle _gchandle;

		/// <summary>
		/// Each step checks or clears its field, so a second call does nothing more; unlike the
		/// encoder's destination, the stream is closed regardless.
		/// </summary>
		public void Dispose()
		{
			if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
			buffer = IntPtr.Zero;

			if (fs != null)
			{
				fs.Close();
				fs = null;
			}
			if (_gchandle.IsAllocated) _gchandle.Free();
			if (tmpbuf != null)
			{
				tmpbuf.Release();
				tmpbuf = null;
			}
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void MethodVoidIntPtr(IntPtr param);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void MethodVoidIntPtrInt(IntPtr param, int param1);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void MethodVoidIntPtrIntPtr(IntPtr param, IntPtr param1);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int MethodIntIntPtr(IntPtr param);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int MethodIntIntPtrInt(IntPtr param, int param1);

		[DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr helper_decompress_read_next_buffer_to_read(IntPtr cinfo, out UIntPtr bufsize);

		[DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void helper_decompress_write_next_buffer_to_read(IntPtr cinfo, IntPtr buf, UIntPtr sz);

		[DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr helper_get_userdata_from_j_decompress_ptr(IntPtr cinfo);

		public IntPtr ToIntPtr()
		{
			if (_gchandle.IsAllocated)
				return GCHandle.ToIntPtr(_gchandle);
			return IntPtr.Zero;
		}
	}
}
}
