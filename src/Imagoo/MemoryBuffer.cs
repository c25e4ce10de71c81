using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Imagoo 
{
	/// <summary>
	/// Owns one block from Marshal.AllocHGlobal under a manual reference count that starts at 1;
	/// the block is freed when the count reaches zero. The count is a plain int with no locking.
	/// </summary>
	public class MemoryBuffer : IDisposable
	{
		public unsafe byte* Data;   // Data in the buffer

		public int Length;          // Length of the buffer
		int _refcnt;                // Reference count

		public unsafe MemoryBuffer (int len) {
			// AllocHGlobal does not clear the block, so any byte a caller has not written holds
			// leftover data.
			Data = (byte*) Marshal.AllocHGlobal (len).ToPointer ();
			Length = len;
			_refcnt = 1;
		}


		/// <summary>
		/// The caller owns the returned buffer with one reference. A seekable stream is sized from
		/// stream.Length up front. If Read returns 0 early, the loop stops and Length stays at the
		/// full stream length.
		/// </summary>
		public static MemoryBuffer FromStream (Stream stream) {
			// One pooled 32768-byte scratch array serves both paths and is returned in the finally
			// on every exit, including exceptions.
			var buf = Base.ByteBuffer.Get (32768, false);
			try {

				// if it's seekable, read it into a buffer all .NETty
				if (stream.CanSeek) {
					long rem = stream.Length;
					int filled = 0;
					var mem = new MemoryBuffer ((int) rem);
					while (rem > 0) {
						var toread = (int) Math.Min (32768L, rem);
						var rd = stream.Read (buf.Data, 0, toread);
						if (rd <= 0)
							break;
						rem -= rd;
						// filled is the destination offset, so each chunk lands directly after the
						// previous one.
						mem.CopyFrom (buf.Data, 0, filled, rd);
						filled += rd;
					}
					return mem;
				}

				// if not, read it into MemoryBufferStream
				using (var mstream = new MemoryBufferStream ()) {

					// fill it by reading from the stream
					var rd = 0;
					while ((rd = stream.Read (buf.Data, 0, buf.Length)) > 0)
						mstream.Write (buf.Data, 0, rd);

					// and return our constructed MemoryBuffer
					var result = mstream.Buffer.Retain ();
					// The stream grows by doubling, so the buffer's Length is its capacity. Here
					// it is trimmed to the bytes written: 1500 bytes leaves a 2048-byte block with
					// Length 1500.
					result.Length = (int) mstream.Length;
					return result;
				}

			} finally {
				buf.Release ();
			}
		}


		/// <summary>Increment reference count on a MemoryBuffer object</summary>
		public MemoryBuffer Retain () {
			// There is no check that the buffer is still alive; retaining after the last release
			// revives nothing.
			_refcnt++;
			return this;
		}

		/// <summary>Decrement reference count on a MemoryBuffer objects</summary>
		public unsafe void Release () {
			// Only the release that brings the count to exactly zero frees memory. Data is nulled,
			// so further releases push the count negative and free nothing.
			if (--_refcnt == 0) {
				if (Data != null)
					Marshal.FreeHGlobal (new IntPtr (Data));
				Data = null;
			}
		}

		/// <summary>Handles using...</summary>
		/// <remarks>
		/// Not finalizer. After Dispose() object is dead.
		/// Call Release() to decrement usage count first. 
		/// </remarks>
		public void Dispose () {
			// Dispose drops just one reference, so a retained buffer outlives a using block.
			Release ();
		}

		/// <summary>Make a deep copy of this MemoryBuffer</summary>
		public MemoryBuffer Copy () {
			var buf = new MemoryBuffer (Length);
			CopyToExisting(buf);
			return buf;
		}


		// Copy memory...
		// ... IntPtr to byte array (or vice versa)
		// ... MemoryBuffer to existing MemoryBuffer (or vice versa)
		// ... MemoryBuffer to byte array (or vice versa)

		/// <summary>Copy buffer from an IntPtr</summary>
		public unsafe void CopyFrom (IntPtr buf, int srcoffset, int dstoffset, int length) {
			// Neither range is checked; the caller must ensure both fit. The copy is byte by byte.
			byte* s = (byte*) buf.ToPointer () + srcoffset;
			byte* d = Data + dstoffset;
			while (length-- != 0) *d++ = *s++;
		}

		/// <summary>Copy buffer from a byte array</summary>
		public unsafe void CopyFrom (byte[] buf, int srcoffset, int dstoffset, int length) {
			// fixed pins the array for the copy. Offsets and length are not checked against either
			// side.
			fixed (byte* s = buf) {
				byte* pd = s + srcoffset;
				byte* pb = Data + dstoffset;
				while (length-- != 0) *pb++ = *pd++;
			}
		}

		/// <summary>Copy this MemoryBuffer to another MemoryBuffer</summary>
		/// <remarks>
		/// Receiving MemoryBuffer must be same length or longer than source buffer
		/// </remarks>
		public unsafe void CopyToExisting (MemoryBuffer m) {
			// Copies exactly Length bytes to the start of m; any bytes in m beyond that are left
			// unchanged.
			if (Length > m.Length) throw new Exception (String.Format ("CopyToExisting(m): out length is {0} and dst's length is {1} -- this will not work", Length, m.Length));
			byte* sp = Data;
			byte* dp = m.Data;
			int cnt = Length;
			while (cnt-- != 0) *dp++ = *sp++;
		}

		/// <summary>Copy this MemoryBuffer to another MemoryBuffer</summary>
		/// <remarks>
		/// Receiving MemoryBuffer must be same length or longer than source buffer
		/// </remarks>
		public unsafe void CopyToExisting (MemoryBuffer m, int srcoffset, int dstoffset, int count) {
			// Both ranges are checked before any byte moves, so a failing call leaves m untouched.
			if (srcoffset + count > Length) throw new Exception (String.Format ("CopyToExisting(m,srcoffset,dstoffset,count): srcoffset:{0} + count:{1} > this.Length:{2} -- this will not work", srcoffset, count, Length));
			if (dstoffset + count > m.Length) throw new Exception (String.Format ("CopyToExisting(m,srcoffset,dstoffset,count): dstoffset:{0} + count:{1} > m.Length:{2} -- this will not work", dstoffset, count, m.Length));
			byte* sp = Data + srcoffset;
			byte* dp = m.Data + dstoffset;
			while (count-- != 0) *dp++ = *sp++;
		}
		
		/// <summary>Copy this MemoryBuffer to a byte array</summary>
		/// <remarks>
		/// The destination byte array must be at least as long as this MemoryBuffer's Length
		/// </remarks>
		public unsafe void CopyTo (byte[] buf, int srcoffset, int dstoffset, int count) {
            // Only the source range is checked; the array side relies on the caller.
            if (srcoffset + count > Length) throw new Exception (String.Format ("CopyToExisting(m,srcoffset,dstoffset,count): srcoffset:{0} + count:{1} > this.Length:{2} -- this will not work", srcoffset, count, Length));
            byte* sp = Data + srcoffset;
			fixed (byte* dp = buf) {
				byte* db = dp + dstoffset;
				while (count-- != 0) *db++ = *sp++;
			}
		}

		/// <summary>Copy this MemoryBuffer to an open Stream</summary>
		/// <remarks>
		/// The destination Stream must be open for writing
		/// </remarks>
		public void CopyTo (Stream dst) {
			// The wrapper does not own Data, so disposing it leaves this buffer alive. Copying
			// starts at offset 0.
			using (var src = this.GetStream ()) {
				src.CopyTo (dst);
			}
		}

		/// <summary>Wrap a UnmanagedMemoryStream around this MemoryBuffer</summary>
		public unsafe UnmanagedMemoryStream GetStream () {
			// The returned stream aliases Data and must not be used after the last Release.
			return new UnmanagedMemoryStream (Data, Length, Length, FileAccess.ReadWrite);
		}

		// MemoryBufferStream - simple class which holds its data in a MemoryBuffer
		// . Stream.Length does not return actual buffer length, but filled (written) length
		public class MemoryBufferStream : Stream
		{
			/// <summary>
			/// Stream backed by a MemoryBuffer; Length is the written high-water mark, not the
			/// capacity.
			/// </summary>
			const int initial_len = 1024;

			MemoryBuffer _buf = new MemoryBuffer (initial_len);
			int _filled = 0;
			int _pos = 0;

			/// <summary>Ensure buffer is at least len in length(doubling it as needed)</summary>
			private unsafe void _EnsureLength (int len) {
				var newlen = _buf.Length;
				var extend = false;
				// Capacity doubles until it covers len: 1024 needing 3000 becomes 2048, then 4096.
				// Only the first _filled bytes are carried over.
				while (newlen < len) { newlen *= 2; extend = true; }
				if (!extend)
					return;

				var newbuf = new MemoryBuffer (newlen);
				newbuf.CopyFrom (new IntPtr (_buf.Data), 0, 0, _filled);
				// A caller that retained Buffer before growth keeps the old block, not the new
				// one.
				_buf.Release ();
				_buf = newbuf;
			}

			public override bool CanRead {
				get { return true; }
			}

			public override bool CanSeek {
				get { return true; }
			}

			public override bool CanWrite {
				get { return true; }
			}

			public override void Flush () {}

			public override long Length {
				get { return _filled; }
			}

			public override long Position {
				get {
					return _pos;
				}
				set {
					// Not range-checked. Writing past _filled leaves a gap of uncleared bytes.
					_pos = (int) value;
				}
			}

			public override int Read(byte[] buffer, int offset, int count) {
				// Clamps count to what remains, so a read at or past the end returns 0.
				if (_pos + count > Length)
					count = (int) Math.Max (0L, Length - _pos);
				_buf.CopyTo (buffer, _pos, offset, count);
				_pos += count;
				return count;
			}

			public override long Seek (long offset, SeekOrigin origin) {
				long dst = 0; 
				switch (origin) {
					case SeekOrigin.Begin:   dst = offset; break;
					case SeekOrigin.End:     dst = Length + offset; break;
					case SeekOrigin.Current: dst = _pos + offset; break;
					default: throw new ArgumentException ();
				}
				// The target must lie inside the written data, so seeking to exactly Length, such
				// as End with offset 0, throws.
				if (dst >= Length || dst < 0)
					throw new ArgumentException ();
				_pos = (int) dst;
				return dst;
			}

			public override void SetLength (long value)
			{
				_EnsureLength ((int) value);
				// Growing leaves the new bytes uncleared. Shrinking keeps the capacity and does
				// not move _pos.
				_filled = (int) value;
			}

			public override void Write (byte[] buffer, int offset, int count)
			{
				_EnsureLength (_pos + count);
				_buf.CopyFrom (buffer, offset, _pos, count);
				_pos += count;
				// Length only grows here, so overwriting earlier bytes never shortens it.
				_filled = Math.Max (_filled, _pos);
			}

			public MemoryBuffer Buffer
			{
				get { return _buf; }
			}

			protected override void Dispose (bool disposing)
			{
				// The null check makes repeated Dispose calls harmless.
				if (_buf != null) 
				{
					_buf.Release ();
					_buf = null;
				}
			}

		}

	}
}
