/*
 * Holds an interleaved 8-bit image with 1, 3 or 4 channels per pixel in a reference-counted
 * MemoryBuffer, and decodes, edits in place and encodes it. Every loader funnels into
 * __DecodeData, which sniffs the format and calls an allocation callback, so decoders write pixels
 * straight into the destination buffer. Operations that change layout build a new buffer from the
 * old one and assign it through the Buffer setter, which retains the new buffer and releases the
 * old. They then call Release to balance that retain and reset Stride and Channels. The JPEG and
 * PNG paths of Save convert a shallow clone, so this bitmap keeps its layout.
 */
using System;
using System.IO;

namespace Imagoo
{
	public class Bitmap : IDisposable
	{
		/// <summary>
		/// Backing store for Buffer; assign through the property so reference counts stay balanced.
		/// </summary>
		private MemoryBuffer _buffer;

		/// <summary>
		/// Set at construction or decode and left alone by Crop and Scale, so it keeps the decoded
		/// size, which the DXT1 save path passes to the native writer.
		/// </summary>
		public int OriginalWidth { get; private set; }

		public int OriginalHeight { get; private set; }

		public int Width { get; private set; }

		public int Height { get; private set; }

		/// <summary>
		/// Bytes from one row start to the next; the five-argument constructor can set a padded
		/// value, while every reshaping method resets it to Width * Channels.
		/// </summary>
		public int Stride { get; private set; }

		public int Channels { get; private set; }

		public MemoryBuffer Buffer {
			get {
				return _buffer;
			}
			// Assigning the buffer already held is a no-op, so releasing first can never drop the
			// last reference to the very buffer being stored. Otherwise the old buffer loses this
			// bitmap's reference and the new one gains one; null is allowed and only releases.
			private set {
				if (ReferenceEquals (value, _buffer)) {
					return;
				}
				if (_buffer != null) {
					_buffer.Release ();
				}
				_buffer = value;
				if (_buffer != null) {
					_buffer.Retain ();
				}
			}
		}

		/// <summary>
		/// Takes its own reference to buf through the setter, so the caller's reference is
		/// unaffected and still needs releasing, as DeepClone does.
		/// </summary>
		public Bitmap (int stride, int width, int height, int channels, MemoryBuffer buf)
		{
			Stride = stride;
			OriginalWidth = Width = width;
			OriginalHeight = Height = height;
			Channels = channels;
			Buffer = buf;
		}

		/// <summary>
		/// Allocates stride * height bytes; the Release after the assignment balances the Retain
		/// the setter added, the same pattern every buffer-replacing method follows.
		/// </summary>
		public Bitmap (int stride, int width, int height, int channels) : this (stride, width, height, channels, null)
		{
			Buffer = new MemoryBuffer (stride * height);
			Buffer.Release ();
		}

		/// <summary>
		/// Uses a tight stride: 10 pixels wide with 3 channels gives a 30-byte stride and 120 bytes
		/// for 4 rows.
		/// </summary>
		public Bitmap (int width, int height, int channels) : this (width * channels, width, height, channels)
		{
		}

		/// <summary>
		/// Releases this bitmap's reference; clones sharing the buffer keep theirs.
		/// </summary>
		public void Dispose ()
		{
			Buffer = null;
		}

		/// <summary>
		/// Shares the same pixel memory with an extra reference, so writes through either bitmap
		/// show in both until one of them swaps in a new buffer by converting, cropping or scaling.
		/// </summary>
		public Bitmap ShallowClone ()
		{
			Bitmap clone = new Bitmap (Stride, Width, Height, Channels, Buffer);
			clone.OriginalWidth = OriginalWidth;
			clone.OriginalHeight = OriginalHeight;
			return clone;
		}

		/// <summary>
		/// The copy's own reference is released in finally after the clone's constructor has
		/// retained it, and it is still released if construction throws.
		/// </summary>
		public Bitmap DeepClone ()
		{
			MemoryBuffer copy = Buffer.Copy ();
			try {
				Bitmap clone = new Bitmap (Stride, Width, Height, Channels, copy);
				clone.OriginalWidth = OriginalWidth;
				clone.OriginalHeight = OriginalHeight;
				return clone;
			} finally {
				copy.Release ();
			}
		}

		/// <summary>
		/// Maps the file and decodes from the mapped bytes; any exception, from a missing file to
		/// bad data, is logged and gives a null result, whereas FromStream and FromBytes let decode
		/// exceptions escape.
		/// </summary>
		public static unsafe Bitmap FromFile (string path, int advisory_max_w = int.MaxValue, int advisory_max_h = int.MaxValue)
		{
			Bitmap bmp = null;
			try {
				using (Base.Utils.MappedFileCache.MappedFile mapped = Base.Utils.MappedFileCache.AcquireMappedFile (path, null)) {
					bmp = __FromData (mapped.Bytes, (int)mapped.Size, advisory_max_w, advisory_max_h);
				}
			} catch (Exception e) {
				Base.Log.WriteError (String.Format ("Bitmap.FromFile exception: {0}", e));
			}
			return bmp;
		}

		/// <summary>
		/// Reads the whole stream into a ByteBuffer; the finally releases it once decoding has
		/// written the pixels into the bitmap's own buffer.
		/// </summary>
		public static Bitmap FromStream (Stream stream, int advisory_max_w = int.MaxValue, int advisory_max_h = int.MaxValue)
		{
			Base.ByteBuffer data = Base.ByteBuffer.FromStream (stream);
			try {
				return __FromData (data.Data, data.Length, advisory_max_w, advisory_max_h);
			} finally {
				data.Release ();
			}
		}

		public static Bitmap FromBytes (byte[] buf, int advisory_max_w = int.MaxValue, int advisory_max_h = int.MaxValue)
		{
			return __FromData (buf, buf.Length, advisory_max_w, advisory_max_h);
		}

		public static Bitmap FromBytes (byte[] buf, int len, int advisory_max_w = int.MaxValue, int advisory_max_h = int.MaxValue)
		{
			return __FromData (buf, len, advisory_max_w, advisory_max_h);
		}

		public static Bitmap FromByteBuffer (Base.ByteBuffer buf, int advisory_max_w = int.MaxValue, int advisory_max_h = int.MaxValue)
		{
			return __FromData (buf.Data, buf.Length, advisory_max_w, advisory_max_h);
		}

		/// <summary>
		/// Lets callers supply the destination: allocFunc receives width, height, original width,
		/// original height and channel count and returns memory for the pixels.
		/// </summary>
		public static unsafe void DecodeData (byte* data, int data_length, Func<int, int, int, int, int, IntPtr> allocFunc, int advisory_max_w = int.MaxValue, int advisory_max_h = int.MaxValue)
		{
			__DecodeData (data, data_length, advisory_max_w, advisory_max_h, allocFunc);
		}

		/// <summary>
		/// The file stream is closed on return, but the returned clone still holds a buffer
		/// reference.
		/// </summary>
		public Bitmap Save (string file, ImageFormat format)
		{
			using (FileStream stream = File.Create (file)) {
				return Save (stream, format);
			}
		}

		/// <summary>
		/// Returns the shallow clone, possibly converted, which holds its own buffer reference
		/// until disposed. The raw, DXT1 and BMP branches read this bitmap's buffer directly and
		/// write converted copies.
		/// </summary>
		public unsafe Bitmap Save (Stream output, ImageFormat format)
		{
			Bitmap clone = ShallowClone ();
			// JPEG takes exactly three channels: RGBA loses alpha without premultiplying,
			// greyscale is widened, and anything else is rejected.
			if (format == ImageFormat.Jpeg) {
				if (clone.Channels == 4) {
					clone.ConvertRGBAToRGB (false);
				}
				if (clone.Channels == 1) {
					clone.ConvertGreyscaleToRGB ();
				}
				if (clone.Channels != 3) {
					throw new Exception (String.Format ("can not save {0} channel bitmap to jpeg (must be 3)", clone.Channels));
				}
				JpegEncoder.Encode (clone.Buffer.Data, clone.Stride, clone.Width, clone.Height, clone.Channels, true, output);
			} else if (format == ImageFormat.Png) {
				if (clone.Channels == 1) {
					clone.ConvertGreyscaleToRGB ();
				}
				if (clone.Channels != 3 && clone.Channels != 4) {
					throw new Exception (String.Format ("can not save {0} channel bitmap to png (must be 3 or 4)", clone.Channels));
				}
				byte* encoded;
				int encodedLength;
				// The encoder allocates the output itself; its bytes are streamed out and then
				// handed back to the encoder's free routine.
				if (PNG.EncodeData (clone.Buffer.Data, clone.Stride, clone.Width, clone.Height, clone.Channels, out encoded, out encodedLength) != 0) {
					throw new Exception ("failed to save PNG");
				}
				new UnmanagedMemoryStream (encoded, encodedLength).CopyTo (output);
				PNG.FreeEncodeData (encoded);
			} else if (format == ImageFormat.ZendazoRaw) {
				MemoryBuffer raw;
				if (Channels == 3) {
					// The 16 reserves room ahead of the pixels for the header written below,
					// matching the 16 bytes __DecodeData skips when reading this format; every
					// input is stored as four channels.
					raw = Utils.ConvertRGBToRGBA (Buffer.Data, Stride, Width, Height, 16);
				} else if (Channels == 4) {
					raw = Utils.ConvertRGBAToRGBA (Buffer.Data, Stride, Width, Height, 16);
				} else if (Channels == 1) {
					raw = Utils.ConvertGreyscaleToRGBA (Buffer.Data, Stride, Width, Height, 16);
				} else {
					throw new Exception (String.Format ("can not save {0} channel bitmap to DDS (must be 1 or 3)", Channels));
				}
				Utils.WriteZendazoRawHeader (raw.Data, Width, Height);
				raw.CopyTo (output);
				raw.Release ();
			} else if (format == ImageFormat.Dxt1) {
				MemoryBuffer bgr;
				if (Channels == 3) {
					bgr = Utils.ConvertRGBToBGR (Buffer.Data, Stride, Width, Height, 0);
				} else if (Channels == 1) {
					bgr = Utils.ConvertGreyscaleToBGR (Buffer.Data, Stride, Width, Height, 0);
				} else {
					throw new Exception (String.Format ("can not save {0}channel bitmap to DDS (must be 1 or 3)", Channels));
				}
				int size;
				// The first call, with a null destination, only reports the encoded size; the
				// second fills a buffer of that size. The row stride 3 * Width matches the tightly
				// packed BGR copy.
				NativeUtils.save_image_as_DXT1 (null, out size, 3 * clone.Width, clone.Width, clone.Height, clone.OriginalWidth, clone.OriginalHeight, 3, bgr.Data);
				MemoryBuffer dxt = new MemoryBuffer (size);
				NativeUtils.save_image_as_DXT1 (dxt.Data, out size, 3 * clone.Width, clone.Width, clone.Height, clone.OriginalWidth, clone.OriginalHeight, 3, bgr.Data);
				dxt.CopyTo (output);
				dxt.Release ();
				bgr.Release ();
			} else if (format == ImageFormat.Bmp) {
				// 54 bytes are a 14-byte file header plus a 40-byte info header; untouched bytes
				// stay zero, which marks the pixels as uncompressed. For a 10x10 image dataSize is
				// 400 and fileSize 454. Rows of 32-bit pixels are always a multiple of four bytes,
				// so no row padding is needed.
				int headerSize = 54;
				int dataSize = Width * Height * 4;
				int fileSize = headerSize + dataSize;
				byte[] header = new byte[54];
				header[0] = (byte)'B';
				header[1] = (byte)'M';
				WriteInt32LE (header, 2, fileSize);
				WriteInt32LE (header, 10, headerSize);
				WriteInt32LE (header, 14, 40);
				WriteInt32LE (header, 18, Width);
				// A positive height declares bottom-up rows, which is why the pixel data is
				// flipped vertically before writing.
				WriteInt32LE (header, 22, Height);
				header[26] = 1;
				header[28] = 32;
				WriteInt32LE (header, 34, dataSize);
				// 2834 pixels per metre, i.e. 72 dpi
				WriteInt32LE (header, 38, 2834);
				WriteInt32LE (header, 42, 2834);
				output.Write (header, 0, 54);

				MemoryBuffer bgra;
				if (Channels == 4) {
					bgra = Utils.ConvertRGBAToBGRA (Buffer.Data, Stride, Width, Height, 0);
				} else if (Channels == 3) {
					bgra = Utils.ConvertRGBToBGRA (Buffer.Data, Stride, Width, Height, 0);
				} else if (Channels == 1) {
					bgra = Utils.ConvertGreyscaleToBGRA (Buffer.Data, Stride, Width, Height, 0);
				} else {
					throw new Exception (String.Format ("can not save {0}channel bitmap to BMP (must be 1,3,4)", Channels));
				}
				// FlipY gets Width * 4 as the row size because the BGRA copy is tightly packed.
				MemoryBuffer flipped = Utils.FlipY (bgra.Data, Width * 4, Height);
				flipped.CopyTo (output);
				bgra.Release ();
				flipped.Release ();
			} else {
				throw new Exception ("can not save to ImageFormat " + format.ToString ());
			}
			return clone;
		}

		/// <summary>
		/// Writes the value least significant byte first; 2834 becomes 18, 11, 0, 0.
		/// </summary>
		private static void WriteInt32LE (byte[] buf, int offset, int value)
		{
			buf[offset] = (byte)(value & 255);
			buf[offset + 1] = (byte)((value >> 8) & 255);
			buf[offset + 2] = (byte)((value >> 16) & 255);
			buf[offset + 3] = (byte)((value >> 24) & 255);
		}

		/// <summary>
		/// The argument expression reads the old buffer before the setter releases it, so the
		/// conversion sees live pixels; the Release afterwards balances the setter's Retain.
		/// </summary>
		public unsafe void ConvertRGBAToRGB (bool premultiply)
		{
			if (Channels != 4) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from RGBA to RGB (must be 4)", Channels));
			}
			Buffer = Utils.ConvertRGBAToRGB (premultiply, Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 3;
			Channels = 3;
			Buffer.Release ();
		}

		public unsafe void ConvertRGBAToBGR (bool premultiply)
		{
			if (Channels != 4) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from RGBA to BGR (must be 4)", Channels));
			}
			Buffer = Utils.ConvertRGBAToBGR (premultiply, Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 3;
			Channels = 3;
			Buffer.Release ();
		}

		/// <summary>
		/// Swaps channels in place, so Stride, Channels and the buffer stay as they are and shallow
		/// clones see the change.
		/// </summary>
		public unsafe void ConvertRGBAToBGRA ()
		{
			if (Channels != 4) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from RGBA to BGRA (must be 4)", Channels));
			}
			Utils.InplaceConvertRGBAToBGRA (Buffer.Data, Stride, Width, Height);
		}

		public unsafe void ConvertRGBToRGBA ()
		{
			if (Channels != 3) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from RGB to RGBA (must be 3)", Channels));
			}
			Buffer = Utils.ConvertRGBToRGBA (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 4;
			Channels = 4;
			Buffer.Release ();
		}

		public unsafe void ConvertRGBToBGRA ()
		{
			if (Channels != 3) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from RGB to BGRA (must be 3)", Channels));
			}
			Buffer = Utils.ConvertRGBToBGRA (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 4;
			Channels = 4;
			Buffer.Release ();
		}

		public unsafe void ConvertRGBToBGR ()
		{
			if (Channels != 3) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from RGB to BGR (must be 3)", Channels));
			}
			Buffer = Utils.ConvertRGBToBGR (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 3;
			Channels = 3;
			Buffer.Release ();
		}

		public unsafe void ConvertGreyscaleToRGB ()
		{
			if (Channels != 1) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from Greyscale to RGB (must be 1)", Channels));
			}
			Buffer = Utils.ConvertGreyscaleToRGB (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 3;
			Channels = 3;
			Buffer.Release ();
		}

		public unsafe void ConvertGreyscaleToBGR ()
		{
			if (Channels != 1) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from Greyscale to BGR (must be 1)", Channels));
			}
			Buffer = Utils.ConvertGreyscaleToBGR (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 3;
			Channels = 3;
			Buffer.Release ();
		}

		public unsafe void ConvertGreyscaleToRGBA ()
		{
			if (Channels != 1) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from Greyscale to RGB (must be 1)", Channels));
			}
			Buffer = Utils.ConvertGreyscaleToRGBA (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 4;
			Channels = 4;
			Buffer.Release ();
		}

		public unsafe void ConvertGreyscaleToBGRA ()
		{
			if (Channels != 1) {
				throw new Exception (String.Format ("can not convert {0}channel bitmap from Greyscale to BGR (must be 1)", Channels));
			}
			Buffer = Utils.ConvertGreyscaleToBGRA (Buffer.Data, Stride, Width, Height, 0);
			Stride = Width * 4;
			Channels = 4;
			Buffer.Release ();
		}

		/// <summary>
		/// Three-channel images gain an alpha channel, four-channel ones are left as they are, and
		/// greyscale is rejected.
		/// </summary>
		public void EnsureXXXA ()
		{
			if (Channels == 1) {
				throw new Exception ("can not convert 1 channel bitmap to XXXA");
			}
			if (Channels == 3) {
				ConvertRGBToRGBA ();
			}
		}

		/// <summary>
		/// Drops alpha from four-channel images, optionally premultiplying colour by it first;
		/// three-channel images are untouched.
		/// </summary>
		public void EnsureXXX (bool premultiply)
		{
			if (Channels == 1) {
				throw new Exception ("can not convert 1 channel bitmap to XXX");
			}
			if (Channels == 4) {
				ConvertRGBAToRGB (premultiply);
			}
		}

		/// <summary>
		/// Region rules shared with FillRGB, Overlay and GradientMap: x and y are clamped to the
		/// image size, a negative w or h means up to the right or bottom edge, and both are clamped
		/// so the region ends inside the image; an empty region returns early. Example: on a
		/// 100-wide image, x = 90 with w = 50 fills 10 columns.
		/// </summary>
		public unsafe void FillRGBA (byte r, byte g, byte b, byte a, int x = 0, int y = 0, int w = -1, int h = -1)
		{
			x = Math.Min (Width, x);
			y = Math.Min (Height, y);
			if (w < 0) {
				w = Width - x;
			}
			if (h < 0) {
				h = Height - y;
			}
			w = Math.Min (Width - x, w);
			h = Math.Min (Height - y, h);
			if (w == 0) {
				return;
			}
			if (h == 0) {
				return;
			}
			byte* row = Buffer.Data + y * Stride + x * Channels;
			for (int line = 0; line < h; line++) {
				byte* p = row;
				if (Channels == 4) {
					for (int col = 0; col < w; col++) {
						*p++ = r;
						*p++ = g;
						*p++ = b;
						*p++ = a;
					}
				} else if (Channels == 3) {
					for (int col = 0; col < w; col++) {
						*p++ = r;
						*p++ = g;
						*p++ = b;
					}
				} else {
					// Greyscale pixels take only the b component.
					for (int col = 0; col < w; col++) {
						*p++ = b;
					}
				}
				row += Stride;
			}
		}

		public unsafe void FillRGB (byte r, byte g, byte b, int x = 0, int y = 0, int w = -1, int h = -1)
		{
			x = Math.Min (Width, x);
			y = Math.Min (Height, y);
			if (w < 0) {
				w = Width - x;
			}
			if (h < 0) {
				h = Height - y;
			}
			w = Math.Min (Width - x, w);
			h = Math.Min (Height - y, h);
			if (w == 0) {
				return;
			}
			if (h == 0) {
				return;
			}
			byte* row = Buffer.Data + y * Stride + x * Channels;
			for (int line = 0; line < h; line++) {
				byte* p = row;
				// For RGBA, the colour is premultiplied by each pixel's existing alpha, which
				// stays unchanged. (v * alpha * 257 + 257) >> 16 approximates v * alpha / 255: v =
				// 255 with alpha = 128 yields 128, and with alpha = 255 yields 255.
				if (Channels == 4) {
					for (int col = 0; col < w; col++) {
						byte alpha = p[3];
						*p++ = (byte)((r * alpha * 257 + 257) >> 16);
						*p++ = (byte)((g * alpha * 257 + 257) >> 16);
						*p++ = (byte)((b * alpha * 257 + 257) >> 16);
						p++;
					}
				} else if (Channels == 3) {
					for (int col = 0; col < w; col++) {
						*p++ = r;
						*p++ = g;
						*p++ = b;
					}
				} else {
					for (int col = 0; col < w; col++) {
						*p++ = b;
					}
				}
				row += Stride;
			}
		}

		/// <summary>
		/// Blends a flat colour over the region: each channel becomes c * a / 255 + old * (255 - a)
		/// / 255 with the same 257-based approximation as FillRGB, so a = 255 replaces the region
		/// and a = 0 leaves it. On RGBA the alpha becomes a + old alpha * (255 - a) / 255.
		/// </summary>
		public unsafe void Overlay (byte r, byte g, byte b, byte a, int x = 0, int y = 0, int w = -1, int h = -1)
		{
			x = Math.Min (Width, x);
			y = Math.Min (Height, y);
			if (w < 0) {
				w = Width - x;
			}
			if (h < 0) {
				h = Height - y;
			}
			w = Math.Min (Width - x, w);
			h = Math.Min (Height - y, h);
			if (w == 0) {
				return;
			}
			if (h == 0) {
				return;
			}
			if (Channels == 1) {
				throw new NotImplementedException ("greyscale overlay");
			}
			// The colour is premultiplied once here so each pixel needs only the destination term.
			r = (byte)((r * a * 257 + 257) >> 16);
			g = (byte)((g * a * 257 + 257) >> 16);
			b = (byte)((b * a * 257 + 257) >> 16);
			int inverse = 255 - a;
			byte* p = Buffer.Data + x * Channels + y * Stride;
			for (int line = 0; line < h; line++) {
				if (Channels == 3) {
					for (int col = 0; col < w; col++) {
						*p = (byte)(r + ((*p * inverse * 257 + 257) >> 16));
						p++;
						*p = (byte)(g + ((*p * inverse * 257 + 257) >> 16));
						p++;
						*p = (byte)(b + ((*p * inverse * 257 + 257) >> 16));
						p++;
					}
				} else {
					for (int col = 0; col < w; col++) {
						byte alpha = p[3];
						byte newAlpha = (byte)(a + ((alpha * inverse * 257 + 257) >> 16));
						*p = (byte)(r + ((*p * inverse * 257 + 257) >> 16));
						p++;
						*p = (byte)(g + ((*p * inverse * 257 + 257) >> 16));
						p++;
						*p = (byte)(b + ((*p * inverse * 257 + 257) >> 16));
						p++;
						*p++ = newAlpha;
					}
				}
				// The pointer has already moved past w pixels, so this skips the rest of the row,
				// including any stride padding, to the region's next row.
				p += Stride - w * Channels;
			}
		}

		/// <summary>
		/// Unlike the clamping methods, an out-of-range region throws here.
		/// </summary>
		public unsafe void OverlayGradient (byte r, byte g, byte b, byte start_a, byte end_a, int x, int y, int w, int h, Utils.GradientDirection dir)
		{
			if (x < 0 || x > Width) {
				throw new ArgumentException ("x out of range");
			}
			if (y < 0 || y > Height) {
				throw new ArgumentException ("y out of range");
			}
			if (w < 0 || w + x > Width) {
				throw new ArgumentException ("w out of range");
			}
			if (h < 0 || h + y > Height) {
				throw new ArgumentException ("h out of range");
			}
			if (Channels == 1) {
				throw new NotImplementedException ("greyscale overlay");
			}
			// After this step start_a never exceeds end_a; swapping the ends and reversing the
			// direction keeps the same visible gradient. Example: 200 to 50 FromTop becomes 50 to
			// 200 FromBottom.
			if (start_a > end_a) {
				byte tmp = start_a;
				start_a = end_a;
				end_a = tmp;
				if (dir == Utils.GradientDirection.FromTop) {
					dir = Utils.GradientDirection.FromBottom;
				} else if (dir == Utils.GradientDirection.FromRight) {
					dir = Utils.GradientDirection.FromLeft;
				} else if (dir == Utils.GradientDirection.FromBottom) {
					dir = Utils.GradientDirection.FromTop;
				} else if (dir == Utils.GradientDirection.FromLeft) {
					dir = Utils.GradientDirection.FromRight;
				}
			}
			if (Channels == 3) {
				Utils.ComposeRGBGradientOnRGB (Buffer.Data, Stride, x, y, Width, Height, w, h, r, g, b, start_a, end_a, dir);
				return;
			}
			if (Channels == 4) {
				Utils.ComposeRGBGradientOnRGBA (Buffer.Data, Stride, x, y, Width, Height, w, h, r, g, b, start_a, end_a, dir);
			}
		}

		/// <summary>
		/// A negative destination offset becomes a source offset: dstx = -20 draws from source
		/// column 20 at destination column 0. The copied size is the overlap of what remains of the
		/// source with what remains of the destination. Greyscale on either side is rejected, and
		/// each of the four colour combinations goes to its own helper.
		/// </summary>
		public unsafe void Compose (Bitmap source, int dstx, int dsty, byte alpha_multiplier = 255, bool is_source_premultiplied = true)
		{
			if (Channels == 1 || source.Channels == 1) {
				throw new ArgumentException ("cannot compose greyscale images");
			}
			if (dstx >= Width) {
				return;
			}
			if (dsty >= Height) {
				return;
			}
			int srcx = 0;
			int srcy = 0;
			if (dstx < 0) {
				srcx = -dstx;
				dstx = 0;
			}
			if (dsty < 0) {
				srcy = -dsty;
				dsty = 0;
			}
			int w = Math.Min (source.Width - srcx, Width - dstx);
			int h = Math.Min (source.Height - srcy, Height - dsty);
			if (Channels == 3) {
				if (source.Channels == 3) {
					Utils.ComposeRGBOnRGB (source.Buffer.Data, source.Stride, srcx, srcy, w, h, Buffer.Data, Stride, dstx, dsty, Width, Height, alpha_multiplier);
				} else if (source.Channels == 4) {
					Utils.ComposeRGBAOnRGB (source.Buffer.Data, source.Stride, srcx, srcy, w, h, Buffer.Data, Stride, dstx, dsty, Width, Height, alpha_multiplier, is_source_premultiplied);
				}
			} else if (Channels == 4) {
				if (source.Channels == 3) {
					Utils.ComposeRGBOnRGBA (source.Buffer.Data, source.Stride, srcx, srcy, w, h, Buffer.Data, Stride, dstx, dsty, Width, Height, alpha_multiplier);
				} else if (source.Channels == 4) {
					Utils.ComposeRGBAOnRGBA (source.Buffer.Data, source.Stride, srcx, srcy, w, h, Buffer.Data, Stride, dstx, dsty, Width, Height, alpha_multiplier, is_source_premultiplied);
				}
			}
		}

		/// <summary>
		/// Clamps the region like FillRGBA and hands it to Utils.GradientMap with the three
		/// colours, c2pos and channel count.
		/// </summary>
		public unsafe void GradientMap (byte r1, byte g1, byte b1, byte r2, byte g2, byte b2, byte r3, byte g3, byte b3, byte c2pos, int x = 0, int y = 0, int w = -1, int h = -1)
		{
			x = Math.Min (Width, x);
			y = Math.Min (Height, y);
			if (w < 0) {
				w = Width - x;
			}
			if (h < 0) {
				h = Height - y;
			}
			w = Math.Min (Width - x, w);
			h = Math.Min (Height - y, h);
			if (w == 0) {
				return;
			}
			if (h == 0) {
				return;
			}
			Utils.GradientMap (Buffer.Data, Stride, x, y, w, h, r1, g1, b1, r2, g2, b2, r3, g3, b3, c2pos, Channels);
		}

		/// <summary>
		/// Builds a tight w by h copy of the region and replaces the buffer; OriginalWidth and
		/// OriginalHeight keep their values.
		/// </summary>
		public unsafe void Crop (int x, int y, int w, int h)
		{
			Buffer = Utils.Crop (Buffer.Data, Stride, Height, x, y, w, h, Channels);
			Width = w;
			Height = h;
			Stride = Width * Channels;
			Buffer.Release ();
		}

		/// <summary>
		/// Resamples into a new tight w by h buffer; OriginalWidth and OriginalHeight stay as they
		/// were.
		/// </summary>
		public unsafe void Scale (int w, int h)
		{
			Buffer = Utils.Scale (Buffer.Data, Stride, Width, Height, w, h, Channels);
			Width = w;
			Height = h;
			Stride = Width * Channels;
			Buffer.Release ();
		}

		/// <summary>
		/// Uses the smaller ratio so the whole image fits inside the box, truncating. Example:
		/// 400x200 into 100x100 gives factor 0.25 and a 100x50 result.
		/// </summary>
		public void ScaleFitBox (int w, int h)
		{
			double factor = Math.Min ((double)w / Width, (double)h / Height);
			int newWidth = (int)(Width * factor);
			int newHeight = (int)(Height * factor);
			Scale (newWidth, newHeight);
		}

		/// <summary>
		/// Uses the larger ratio so the box is covered, rounding up, then optionally crops the
		/// centre. Example: 400x200 into 100x100 gives factor 0.5, a 200x100 image and a crop from
		/// x = 50. Only one axis is cropped, width checked first.
		/// </summary>
		public void ScaleFillBox (int w, int h, bool crop = true)
		{
			double factor = Math.Max ((double)w / Width, (double)h / Height);
			int newWidth = (int)Math.Ceiling (Width * factor);
			int newHeight = (int)Math.Ceiling (Height * factor);
			Scale (newWidth, newHeight);
			if (crop) {
				if (newWidth > w) {
					Crop ((newWidth - w) / 2, 0, w, h);
				} else if (newHeight > h) {
					Crop (0, (newHeight - h) / 2, w, h);
				}
			}
		}

		/// <summary>
		/// A call with only a radius binds to this overload, since C# prefers a candidate that
		/// needs no default arguments; a radius below 1 does nothing.
		/// </summary>
		public unsafe void BoxBlur (int radius)
		{
			if (radius < 1) {
				return;
			}
			if (Channels != 3) {
				throw new Exception (String.Format ("can not boxblur {0}channel bitmap (must be 3)", Channels));
			}
			Buffer = Utils.BoxBlurRGB (Buffer.Data, Stride, Width, Height, radius);
			Stride = Width * Channels;
			Buffer.Release ();
		}

		/// <summary>
		/// Blurs only a region: it is copied out, blurred in a tight buffer, and written back with
		/// full opacity through ComposeRGBOnRGB, which treats the destination as a w by h area
		/// starting at pos with this bitmap's stride. Both temporary buffers are released
		/// afterwards.
		/// </summary>
		public unsafe void BoxBlur (int radius, int x = 0, int y = 0, int w = -1, int h = -1)
		{
			if (radius < 1) {
				return;
			}
			if (Channels != 3) {
				throw new Exception (String.Format ("can not boxblur {0}channel bitmap (must be 3)", Channels));
			}
			int pos = x * Channels + y * Stride;
			x = Math.Min (Width, x);
			y = Math.Min (Height, y);
			if (w < 0) {
				w = Width - x;
			}
			if (h < 0) {
				h = Height - y;
			}
			w = Math.Min (Width - x, w);
			h = Math.Min (Height - y, h);
			if (w == 0) {
				return;
			}
			if (h == 0) {
				return;
			}
			
			MemoryBuffer sub = Utils.Crop (Buffer.Data, Stride, Height, x, y, w, h, Channels);
			MemoryBuffer tmp = Utils.BoxBlurRGB (sub.Data, w * 3, w, h, radius);
			Utils.ComposeRGBOnRGB (tmp.Data, w * 3, 0, 0, w, h, Buffer.Data + pos, Stride, 0, 0, w, h, 255);
			sub.Release ();
			tmp.Release ();
		}

		public override string ToString ()
		{
			return String.Format ("[Bitmap: {0}x{1}, orig:{2}x{3}, stride:{4}, channels:{5}]", Width, Height, OriginalWidth, OriginalHeight, Stride, Channels);
		}

		/// <summary>
		/// fixed pins the array so the decoder's pointer stays valid while it runs.
		/// </summary>
		public static unsafe Bitmap __FromData (byte[] data, int data_length, int advisory_max_w, int advisory_max_h)
		{
			fixed (byte* ptr = data) {
				return __FromData (ptr, data_length, advisory_max_w, advisory_max_h);
			}
		}

		/// <summary>
		/// The callback creates the Bitmap with a tight stride and returns its buffer pointer, so
		/// the decoder writes pixels straight into it; if the callback is never called, the result
		/// stays null.
		/// </summary>
		public static unsafe Bitmap __FromData (byte* data, int data_length, int advisory_max_w, int advisory_max_h)
		{
			Bitmap bmp = null;
			__DecodeData (data, data_length, advisory_max_w, advisory_max_h, (w, h, ow, oh, channels) => {
				bmp = new Bitmap (w, h, channels);
				bmp.OriginalWidth = ow;
				bmp.OriginalHeight = oh;
				return new IntPtr (bmp.Buffer.Data);
			});
			return bmp;
		}

		/// <summary>
		/// DetectFormat sniffs the format and, for raw data, the size and bits per pixel. Outside
		/// the JPEG branch, allocFunc gets the same size as both current and original dimensions,
		/// and only the JPEG decoder receives the advisory maximums.
		/// </summary>
		public static unsafe void __DecodeData (byte* dataptr, int data_length, int advisory_max_w, int advisory_max_h, Func<int, int, int, int, int, IntPtr> allocFunc)
		{
			int width, height, bitsPerPixel;
			ImageFormat format = Utils.DetectFormat (dataptr, data_length, out width, out height, out bitsPerPixel);
			if (format == ImageFormat.Png) {
				int channels;
				// The header decode yields size and channels before any pixels, so the destination
				// is allocated to match; the handle is freed in finally even if allocation or
				// decoding throws.
				IntPtr png = PNG.DecodeHeader (dataptr, data_length, out width, out height, out channels);
				if (png == IntPtr.Zero) {
					throw new FormatException ("bad png data");
				}
				try {
					IntPtr target = allocFunc (width, height, width, height, channels);
					PNG.DecodeData (png, target);
				} finally {
					PNG.Free (png);
				}
			} else if (format == ImageFormat.ZendazoRaw) {
				// Computed in long so large dimensions do not wrap; the data must hold a 16-byte
				// header plus the pixels, e.g. 100x50 at 32 bits per pixel needs 20000 + 16 =
				// 20016 bytes.
				long size = (long)width * height * bitsPerPixel / 8;
				if (size < 0 || data_length < 16 + size) {
					throw new Exception ("broorawdata is too small");
				}
				Base.Utils.memcpy (allocFunc (width, height, width, height, bitsPerPixel / 8), new IntPtr (dataptr + 16), new UIntPtr ((ulong)size));
			} else if (format == ImageFormat.Gif) {
				// GIF pixels come back as three channels, and TIFF and BMP below as four; each is
				// copied into the allocated buffer and the decoder's memory is then freed.
				IntPtr pixels = GifDecoder.Decode (dataptr, data_length, out width, out height);
				if (pixels == IntPtr.Zero) {
					throw new Exception ("Could not decode GIF data");
				}
				Base.Utils.memcpy (allocFunc (width, height, width, height, 3), pixels, new UIntPtr ((ulong)(width * height * 3)));
				GifDecoder.Free (pixels);
			} else if (format == ImageFormat.Tiff) {
				IntPtr pixels = TiffDecoder.Decode (dataptr, data_length, out width, out height);
				if (pixels == IntPtr.Zero) {
					throw new Exception ("Could not decode TIFF data");
				}
				Base.Utils.memcpy (allocFunc (width, height, width, height, 4), pixels, new UIntPtr ((ulong)(width * height * 4)));
				TiffDecoder.Free (pixels);
			} else if (format == ImageFormat.Bmp) {
				IntPtr pixels = BmpDecoder.Decode (dataptr, data_length, out width, out height);
				if (pixels == IntPtr.Zero) {
					throw new Exception ("Could not decode BMP data");
				}
				Base.Utils.memcpy (allocFunc (width, height, width, height, 4), pixels, new UIntPtr ((ulong)(width * height * 4)));
				BmpDecoder.Free (pixels);
			} else if (format == ImageFormat.Jpeg) {
				int result;
				// The JPEG decoder receives allocFunc and the advisory limits directly instead of
				// decoding into temporary memory here.
				JpegDecoder.Decode (dataptr, (uint)data_length, null, advisory_max_w, advisory_max_h, out result, allocFunc);
			} else {
				throw new NotSupportedException ("image format '" + format.ToString () + "' is not supported");
			}
		}
	}
}
