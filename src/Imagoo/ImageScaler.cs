/*
 * Names the native library that supplies the plain scale entry point.
 */
namespace Imagoo
{
	public static class IMAGESCALER
	{
		public const string DLL = "imagescaler";
	}
}
