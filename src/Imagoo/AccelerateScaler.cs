/*
 * Names the native library that supplies the scale_accelerate entry point.
 */
namespace Imagoo
{
	public static class ACCELERATESCALER
	{
		public const string DLL = "acceleratescaler";
	}
}
