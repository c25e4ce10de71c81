/*
 * Names the native library behind the JPEG, PNG, GIF, BMP and TIFF imports.
 */
namespace Imagoo
{
	public static class JPEGDDS
	{
		public const string DLL = "jpegdds";
	}
}
