/*
 * Encodes 3-byte-per-pixel image data as JPEG into a Stream. Encode wraps the Stream in a
 * jpegdestination and passes its GCHandle pointer and three static callbacks to write_jpeg. The
 * native encoder fills an unmanaged buffer: empty_output_buffer flushes it to the Stream each time
 * it is full, and term_destination writes the partly filled tail. The using block then frees the
 * buffer and handle, closing the Stream unless keepopen is set.
 */
using System;
using System.Runtime.InteropServices;
using Base;
using System.IO;
using System.Security;

namespace Imagoo
{
    [SuppressUnmanagedCodeSecurity]
    public class JpegEncoder
    {
        [DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
        static extern unsafe int write_jpeg(IntPtr desination, jpegdestination.MethodVoidIntPtr init_destination_cb, jpegdestination.MethodIntIntPtr empty_output_buffer_cb, jpegdestination.MethodVoidIntPtr term_destination_cb, int w, int h, int stride, IntPtr buffer); //returns nonzero for success, 0 for failure
        /// <summary>
        /// Throws NotSupportedException for other pixel sizes and a plain Exception if write_jpeg
        /// returns 0; the destination is disposed either way.
        /// </summary>
        public static unsafe void Encode(byte* bmp, int stride, int width, int height, int bytesperpixel, bool keepopen, Stream s)
        {
            // A single static lock means at most one encode runs at a time across all threads.
            lock (__lock)
            {
                if (bytesperpixel != 3) throw new NotSupportedException(); //only 3 bytes per pixel are supported
                using (var jpegjpegdestination = new jpegdestination(s, keepopen))
                {
                    if (write_jpeg(jpegjpegdestination.ToIntPtr(), jpegdestination.init_destination_cb, jpegdestination.empty_output_buffer_cb, jpegdestination.term_destination_cb, width, height, stride, new IntPtr(bmp)) == 0) throw new Exception("failed to write jpeg");
                }
            }
        }
        private static object __lock = new object(); // Big lock

        public class jpegdestination : IDisposable
        {
            /// <summary>
            /// Size of both the unmanaged output buffer and the managed copy used to write it out.
            /// </summary>
            public const int writeSize = 32 * 1024;

            // These functions will be called from libjpeg-turbo using P/Invoke function pointers
            static jpegdestination()
            {
                // Kept in static fields so the delegates, and the function pointers native code
                // calls, stay alive.
                init_destination_cb = new MethodVoidIntPtr(init_destination);
                empty_output_buffer_cb = new MethodIntIntPtr(empty_output_buffer);
                term_destination_cb = new MethodVoidIntPtr(term_destination);
            }

            Stream fs;
            ByteBuffer tmpbuf = ByteBuffer.Get(writeSize, false);
            IntPtr buffer = IntPtr.Zero;

            public jpegdestination(Stream stream, bool keepopen)
            {
                fs = stream;
                _keepopen = keepopen;
                // The Normal handle keeps this instance reachable while native code refers to it
                // only by pointer; Dispose frees it.
                _gchandle = GCHandle.Alloc(this, GCHandleType.Normal);
            }

            public static MethodVoidIntPtr init_destination_cb;
            /// <summary>
            /// Gives the native encoder a fresh writeSize buffer as free space to fill.
            /// </summary>
            [MonoPInvokeCallback(typeof(MethodVoidIntPtr))]
            static void init_destination(IntPtr cinfo)
            {
                var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_compress_ptr(cinfo));
                var data = (jpegdestination)gchandle.Target;
                data.buffer = Marshal.AllocHGlobal(writeSize);
                helper_compress_write_next_buffer_to_read(cinfo, data.buffer, new UIntPtr(writeSize));
            }

            public static MethodIntIntPtr empty_output_buffer_cb;
            [MonoPInvokeCallback(typeof(MethodIntIntPtr))]
            static int empty_output_buffer(IntPtr cinfo)
            {
                var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_compress_ptr(cinfo));
                var data = (jpegdestination)gchandle.Target;
                // Runs only when the buffer is full, so all writeSize bytes are flushed before the
                // same buffer is offered again; returning 1 reports success.
                Marshal.Copy(data.buffer, data.tmpbuf.Data, 0, writeSize);
                data.fs.Write(data.tmpbuf.Data, 0, writeSize);
                helper_compress_write_next_buffer_to_read(cinfo, data.buffer, new UIntPtr(writeSize));
                return 1;
            }

            /// <summary>
            /// Releases the unmanaged buffer, the stream, the handle, then the pooled tmpbuf,
            /// resetting each field so a repeated call skips it.
            /// </summary>
            public void Dispose()
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;

                if (fs != null)
                {
                    // With keepopen set, the caller keeps ownership of the stream and it stays
                    // open.
                    if (!_keepopen)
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

            public static MethodVoidIntPtr term_destination_cb;
            /// <summary>
            /// The native side reports how much free space is left, so the bytes to write are
            /// writeSize minus that: 1000 free leaves 32768 - 1000 = 31768 bytes.
            /// </summary>
            [MonoPInvokeCallback(typeof(MethodVoidIntPtr))]
            static void term_destination(IntPtr cinfo)
            {
                var gchandle = GCHandle.FromIntPtr(helper_get_userdata_from_j_compress_ptr(cinfo));
                var data = (jpegdestination)gchandle.Target;
                UIntPtr remaining;
                helper_compress_read_next_buffer_to_read(cinfo, out remaining);
                var rem = (int)(writeSize - remaining.ToUInt32());
                Marshal.Copy(data.buffer, data.tmpbuf.Data, 0, rem);
                data.fs.Write(data.tmpbuf.Data, 0, rem);
            }

            private GCHandle _gchandle;
            private bool _keepopen;

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate void MethodVoidIntPtr(IntPtr param);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int MethodIntIntPtr(IntPtr param);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            public delegate int MethodIntIntPtrInt(IntPtr param, int param1);

            [DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
            static extern IntPtr helper_compress_read_next_buffer_to_read(IntPtr cinfo, out UIntPtr bufsize);

            [DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
            static extern void helper_compress_write_next_buffer_to_read(IntPtr cinfo, IntPtr buf, UIntPtr sz);

            [DllImport(JPEGDDS.DLL, CallingConvention = CallingConvention.Cdecl)]
            static extern IntPtr helper_get_userdata_from_j_compress_ptr(IntPtr cinfo);

            public IntPtr ToIntPtr()
            {
                if (!_gchandle.IsAllocated)
                    return IntPtr.Zero;
                return GCHandle.ToIntPtr(_gchandle);
            }
        }
    }
}
