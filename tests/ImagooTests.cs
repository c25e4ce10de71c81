/*
 * Checks Imagoo's Bitmap and Resizer against images made by System.Drawing and by its own fills:
 * decoding and format detection, encoding back, DXT1 output size, scaling, cropping, blurring,
 * composing, channel swaps and the messages of failing decoders. Most tests use one pattern, a
 * 32x16 image whose top-left 16x8 quarter is red and the rest blue, and read pixels straight from
 * the buffer, comparing each channel within a tolerance chosen per format.
 */
using System;
using System.IO;
using Imagoo;
using Xunit;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

// Imagoo through Bitmap and Resizer, over the jpegdds / imagescaler stand-in (stubs/jpegdds).
public class ImagooTests
{
	// 32x16: the top-left 16x8 quarter red, the rest blue (finds swapped axes and flipped rows).
	static byte[] MadeBySystemDrawing (SDI.ImageFormat format)
	{
		using (var bmp = new SD.Bitmap (32, 16, SDI.PixelFormat.Format24bppRgb))
		using (var g = SD.Graphics.FromImage (bmp))
		using (var ms = new MemoryStream ()) {
			g.Clear (SD.Color.Blue);
			g.FillRectangle (SD.Brushes.Red, 0, 0, 16, 8);
			bmp.Save (ms, format);
			return ms.ToArray ();
		}
	}

	static Bitmap Quarters ()
	{
		var bmp = new Bitmap (32, 16, 3);
		bmp.FillRGB (0, 0, 255);
		// Paints the 16x8 red quarter at the origin over the blue fill, matching what
		// MadeBySystemDrawing draws.
		bmp.FillRGB (255, 0, 0, 0, 0, 16, 8);
		return bmp;
	}

	static unsafe byte[] Px (Bitmap bmp, int x, int y)
	{
		// Offset of pixel (x, y): whole rows of Stride bytes, then Channels bytes per pixel; (4,
		// 2) in a 3-channel image with Stride 96 is 2 × 96 + 12 = 204.
		byte* p = bmp.Buffer.Data + y * bmp.Stride + x * bmp.Channels;
		var px = new byte[bmp.Channels];
		for (int i = 0; i < px.Length; i++)
			px[i] = p[i];
		return px;
	}

	static void AssertRGB (Bitmap bmp, int x, int y, int r, int g, int b, int tolerance)
	{
		var px = Px (bmp, x, y);
		Assert.True (Math.Abs (px[0] - r) <= tolerance && Math.Abs (px[1] - g) <= tolerance && Math.Abs (px[2] - b) <= tolerance,
			String.Format ("pixel {0},{1} is {2},{3},{4}; expected {5},{6},{7}", x, y, px[0], px[1], px[2], r, g, b));
	}

	static void AssertQuarters (Bitmap bmp, int tolerance)
	{
		Assert.Equal (32, bmp.Width);
		Assert.Equal (16, bmp.Height);
		// The three samples sit in the red quarter, below it and right of it, so swapped axes or
		// flipped rows put red where blue is expected.
		AssertRGB (bmp, 4, 2, 255, 0, 0, tolerance);
		AssertRGB (bmp, 4, 12, 0, 0, 255, tolerance);
		AssertRGB (bmp, 26, 3, 0, 0, 255, tolerance);
	}

	[Theory]
	[InlineData ("Png", 0)]
	[InlineData ("Jpeg", 40)]
	[InlineData ("Gif", 8)]
	[InlineData ("Bmp", 0)]
	[InlineData ("Tiff", 0)]
	public void Decodes_an_image_made_elsewhere (string format, int tolerance)
	{
		// The same name looks up the System.Drawing format by reflection and is compared with
		// DetectFormat's result as text, so the two enum names must match.
		var fmt = (SDI.ImageFormat)typeof (SDI.ImageFormat).GetProperty (format).GetValue (null);
		byte[] data = MadeBySystemDrawing (fmt);
		int w, h, bpp;
		Assert.Equal (format, Utils.DetectFormat (data, out w, out h, out bpp).ToString ());
		using (var bmp = Bitmap.FromStream (new MemoryStream (data)))
			AssertQuarters (bmp, tolerance);
	}

	[Fact]
	public void Jpeg_decode_scales_down_by_dct_to_the_advisory_size ()
	{
		// 8x4 is a quarter of 32x16 in each direction; OriginalWidth still reports the encoded 32.
		using (var bmp = Bitmap.FromBytes (MadeBySystemDrawing (SDI.ImageFormat.Jpeg), 8, 4)) {
			Assert.Equal (8, bmp.Width);
			Assert.Equal (4, bmp.Height);
			Assert.Equal (32, bmp.OriginalWidth);
			// At 8x4 the red quarter covers x 0–3, y 0–1.
			AssertRGB (bmp, 1, 1, 255, 0, 0, 40);
			AssertRGB (bmp, 6, 3, 0, 0, 255, 40);
		}
	}

	[Theory]
	[InlineData (ImageFormat.Jpeg, 40)]
	[InlineData (ImageFormat.Png, 0)]
	[InlineData (ImageFormat.Bmp, 0)]
	public void Encodes_and_decodes_back (ImageFormat format, int tolerance)
	{
		var ms = new MemoryStream ();
		using (var bmp = Quarters ())
			bmp.Save (ms, format).Dispose ();
		Assert.True (ms.Length > 0);
		using (var back = Bitmap.FromBytes (ms.ToArray ()))
			AssertQuarters (back, tolerance);
	}

	[Fact]
	public void Png_keeps_the_alpha_channel ()
	{
		var ms = new MemoryStream ();
		using (var bmp = new Bitmap (3, 2, 4)) {
			bmp.FillRGBA (10, 20, 30, 40);
			bmp.Save (ms, ImageFormat.Png).Dispose ();
		}
		using (var back = Bitmap.FromBytes (ms.ToArray ())) {
			Assert.Equal (4, back.Channels);
			// The PNG round trip is exact, alpha included.
			Assert.Equal (new byte[] { 10, 20, 30, 40 }, Px (back, 2, 1));
		}
	}

	[Fact]
	public void Saves_dxt1_as_a_dds_file_of_the_reported_size ()
	{
		var ms = new MemoryStream ();
		using (var bmp = Quarters ())
			bmp.Save (ms, ImageFormat.Dxt1).Dispose ();
		// A DDS header is 128 bytes and DXT1 stores 8 bytes per 4x4 block: 8 × 4 blocks × 8 = 256,
		// so 384 bytes in all.
		Assert.Equal (128 + (32 / 4) * (16 / 4) * 8, ms.Length);
		int w, h, bpp;
		Assert.Equal (ImageFormat.Dxt1, Utils.DetectFormat (ms.ToArray (), out w, out h, out bpp));
		Assert.Equal (32, w);
		Assert.Equal (16, h);
	}

	[Fact]
	public void Scales_down_and_up ()
	{
		using (var bmp = Quarters ()) {
			bmp.Scale (4, 2);
			// 4 pixels × 3 channels: the scaled rows carry no padding.
			Assert.Equal (4 * 3, bmp.Stride);
			AssertRGB (bmp, 0, 0, 255, 0, 0, 0);
			AssertRGB (bmp, 3, 1, 0, 0, 255, 0);
			// Fitting 4x2 into 40x40 keeps the 2:1 ratio, giving 40x20.
			bmp.ScaleFitBox (40, 40);
			Assert.Equal (40, bmp.Width);
			Assert.Equal (20, bmp.Height);
			AssertRGB (bmp, 0, 0, 255, 0, 0, 0);
			AssertRGB (bmp, 39, 19, 0, 0, 255, 0);
		}
	}

	[Fact]
	public void Crops_a_rectangle ()
	{
		using (var bmp = Quarters ()) {
			bmp.FillRGB (0, 255, 0, 20, 5, 1, 1);
			// Only the one pixel at (20, 5) turned green.
			AssertRGB (bmp, 21, 5, 0, 0, 255, 0);
			// Cropping 3x2 from (20, 5) makes the green pixel the new origin.
			bmp.Crop (20, 5, 3, 2);
			Assert.Equal (3, bmp.Width);
			Assert.Equal (2, bmp.Height);
			AssertRGB (bmp, 0, 0, 0, 255, 0, 0);
			AssertRGB (bmp, 1, 0, 0, 0, 255, 0);
		}
	}

	[Fact]
	public void Box_blur_spreads_a_point_over_its_radius ()
	{
		using (var bmp = new Bitmap (10, 5, 3)) {
			bmp.FillRGB (0, 0, 0);
			bmp.FillRGB (255, 255, 255, 2, 2, 1, 1);
			bmp.FillRGB (255, 255, 255, 7, 2, 1, 1);
			// By the assertions, this pass leaves the point at (2, 2) alone and spreads the one at
			// (7, 2), so it works only on the right half.
			bmp.BoxBlur (1, 5, 0, 5, 5);
			AssertRGB (bmp, 2, 2, 255, 255, 255, 0);
			// A radius-1 box averages 3x3 pixels: 255 / 9 = 28.3, kept as 28 at a diagonal
			// neighbour.
			AssertRGB (bmp, 8, 3, 28, 28, 28, 0);
			bmp.BoxBlur (1);
			AssertRGB (bmp, 1, 1, 28, 28, 28, 0);
			// (4, 4) has no neighbour within 1 of the left point or of the right point's spread,
			// so it stays black.
			AssertRGB (bmp, 4, 4, 0, 0, 0, 0);
		}
	}

	[Fact]
	public void Composes_premultiplied_rgba_and_gradients_onto_rgb ()
	{
		using (var dst = new Bitmap (4, 4, 3))
		using (var src = new Bitmap (2, 2, 4)) {
			dst.FillRGB (255, 0, 0);
			src.FillRGBA (128, 128, 128, 128);
			// Premultiplied source over red: R = 128 + 255 × (1 − 128/255) = 255, G and B = 128 +
			// 0 = 128, inside the 2x2 area from (1, 1).
			dst.Compose (src, 1, 1);
			AssertRGB (dst, 0, 0, 255, 0, 0, 0);
			AssertRGB (dst, 1, 1, 255, 128, 128, 1);
			AssertRGB (dst, 3, 3, 255, 0, 0, 0);
			dst.FillRGB (0, 0, 0);
			// By the assertions, the gradient covers only x 2–3: column 2 gets none of the white,
			// column 3 about half (127).
			dst.OverlayGradient (255, 255, 255, 0, 255, 2, 0, 2, 4, Utils.GradientDirection.FromLeft);
			AssertRGB (dst, 1, 3, 0, 0, 0, 0);
			AssertRGB (dst, 2, 3, 0, 0, 0, 0);
			AssertRGB (dst, 3, 3, 127, 127, 127, 1);
		}
	}

	[Fact]
	public void Converts_rgba_to_bgra_in_place ()
	{
		using (var bmp = new Bitmap (2, 2, 4)) {
			bmp.FillRGBA (1, 2, 3, 4);
			bmp.ConvertRGBAToBGRA ();
			// R and B swap places; G and A stay.
			Assert.Equal (new byte[] { 3, 2, 1, 4 }, Px (bmp, 1, 1));
		}
	}

	[Fact]
	public void Resizer_writes_each_size_and_format_from_one_decode ()
	{
		string dir = Path.Combine (Path.GetTempPath (), "imagoo-" + Guid.NewGuid ().ToString ("N"));
		Directory.CreateDirectory (dir);
		try {
			string input = Path.Combine (dir, "in.png");
			File.WriteAllBytes (input, MadeBySystemDrawing (SDI.ImageFormat.Png));
			Resizer.Resize (input, new[] {
				new Resizer.OutputSpec { Path = Path.Combine (dir, "small.jpg"), Width = 16, Height = 8, Format = ImageFormat.Jpeg },
				new Resizer.OutputSpec { Path = Path.Combine (dir, "copy.bmp"), Width = 0, Height = 0, Format = ImageFormat.Bmp },
			});
			using (var small = Bitmap.FromBytes (File.ReadAllBytes (Path.Combine (dir, "small.jpg")))) {
				Assert.Equal (16, small.Width);
				Assert.Equal (8, small.Height);
				AssertRGB (small, 2, 1, 255, 0, 0, 40);
			}
			using (var copy = Bitmap.FromBytes (File.ReadAllBytes (Path.Combine (dir, "copy.bmp"))))
				AssertQuarters (copy, 0);
		} finally {
			Directory.Delete (dir, true);
		}
	}

	[Fact]
	public void Corrupt_data_gives_the_decoders_own_errors ()
	{
		byte[] png = MadeBySystemDrawing (SDI.ImageFormat.Png);
		// A PNG starts with an 8-byte signature and a 25-byte IHDR chunk, so from byte 33 on only
		// what follows the header is overwritten.
		for (int i = 33; i < png.Length; i++)
			png[i] = 0x5A;
		Assert.Equal ("bad png data", Assert.Throws<FormatException> (() => Bitmap.FromBytes (png)).Message);

		byte[] jpeg = MadeBySystemDrawing (SDI.ImageFormat.Jpeg);
		Assert.Equal ("failed to read jpeg header", Assert.Throws<Exception> (() => Bitmap.FromBytes (jpeg, 200, int.MaxValue, int.MaxValue)).Message);

		byte[] gif = MadeBySystemDrawing (SDI.ImageFormat.Gif);
		Assert.Equal ("Could not decode GIF data", Assert.Throws<Exception> (() => Bitmap.FromBytes (gif, 20, int.MaxValue, int.MaxValue)).Message);

		// Eight bytes that match no known format.
		Assert.Throws<NotSupportedException> (() => Bitmap.FromBytes (new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
	}
}
