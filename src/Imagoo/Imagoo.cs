using System.IO;
using System.Collections.Generic;
using System.Security;

using Base;

namespace Imagoo
{
	/// <summary>
	/// A facility for performing repeated resizing and image conversions efficiently, without needing to decode an input image multiple times.
	/// </summary>
	public class Resizer
	{
		/// <summary>
		/// Largest size any output needs, handed to the decoder as its size bound. It starts at
		/// 1x1. A 0 in either dimension of any output lifts both bounds to 99999. For example,
		/// outputs 200x100 and 50x300 give 200x300.
		/// </summary>
		private static void ComputeMaximums(IEnumerable<OutputSpec> outputs, out int maxw, out int maxh)
		{
			maxw = maxh = 1;
			foreach (var o in outputs)
			{
				if (o.Width == 0 || o.Height == 0)
				{
					//one dimension specified as 0, so anything is allowed in that dimension
					maxw = maxh = 99999;
				}
				else
				{
					if (o.Width > maxw) maxw = o.Width;
					if (o.Height > maxh) maxh = o.Height;
				}
			}
		}

		/// <summary>
		/// One target: its path, size and format. A Width or Height of 0 keeps the input's size in
		/// that dimension only.
		/// </summary>
		public class OutputSpec
		{
			public string Path;
			public int Width, Height;
			public ImageFormat Format;
		}

		/// <summary>
		/// Resizes an image thru a Stream
		/// An output spec with a width or height of 0 specifies `copy'`
		/// Internally, this works by consolidating the targets so that the input is decoded only once
		/// </summary>
		public static void Resize(Stream s, IEnumerable<OutputSpec> outputs)
		{
			int maxw, maxh;
			ComputeMaximums(outputs, out maxw, out maxh);
			// maxw and maxh go to the decoder as the largest size any output needs.
			using (var bmp = Bitmap.FromStream(s, maxw, maxh))
			{
				Resize(bmp, outputs);
			}
		}


		/// <summary>
		/// Resizes an image thru a byte[]
		/// Internally, this works by consolidating the targets so that the input is decoded only once
		/// </summary>
		public static void Resize(byte[] bs, int len, IEnumerable<OutputSpec> outputs)
		{
			int maxw, maxh;
			ComputeMaximums(outputs, out maxw, out maxh);
			using (var bmp = Bitmap.FromBytes(bs, len, maxw, maxh))
			{
				Resize(bmp, outputs);
			}
		}
		public static void Resize(byte[] bs, IEnumerable<OutputSpec> outputs)
		{
			int maxw, maxh;
			ComputeMaximums(outputs, out maxw, out maxh);
			using (var bmp = Bitmap.FromBytes(bs, maxw, maxh))
			{
				Resize(bmp, outputs);
			}
		}

		/// <summary>
		/// Resizes an image thru a file path
		/// Internally, this works by consolidating the targets so that the input is decoded only once
		/// </summary>
		public static void Resize(string file, IEnumerable<OutputSpec> outputs)
		{
			int maxw, maxh;
			ComputeMaximums(outputs, out maxw, out maxh);
			using (var bmp = Bitmap.FromFile(file, maxw, maxh))
			{
				Resize(bmp, outputs);
			}
		}

		/// <summary>
		/// Resizes an already-decoded Bitmap
		/// Internally, this works by consolidating the targets so that the input is decoded only once
		/// </summary>
		public static void Resize(Bitmap inbmp, IEnumerable<OutputSpec> outputs)
		{
			//consolidate the outputs based on the output file size
			var d = new Dictionary<ulong, Bitmap>();

			foreach (var o in outputs)
			{
				var awidth = o.Width;
				var aheight = o.Height;
				// Width goes in the high 32 bits and height in the low 32, so each distinct size
				// gets its own key. For example, 640x480 gives 0x00000280_000001E0.
				var key = ((ulong)awidth << 32) | (uint)aheight;
				Bitmap outbmp;
				// Scaling happens once per distinct size. Later outputs with the same size reuse
				// the stored copy, and each copy is disposed only after every output is saved.
				if (!d.TryGetValue(key, out outbmp))
				{
					//if this is a new output size, then clone the image and resize it
					var tempbmp = inbmp.ShallowClone();
					var targetWidth = awidth;
					var targetHeight = aheight;

					//special case: allow copying without resizing
					if (targetWidth == 0) targetWidth = inbmp.Width;
					if (targetHeight == 0) targetHeight = inbmp.Height;

					tempbmp.Scale(targetWidth, targetHeight);
					d[key] = outbmp = tempbmp;
				}

				//save the consolidated buffer to the target file
				outbmp.Save(o.Path, o.Format).Dispose();
			}

			//cleanup the scaled images
			foreach (var kvp in d) kvp.Value.Dispose();
		}
	}
}
