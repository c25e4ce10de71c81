/*
 * Lists the image encodings told apart; Unknown is the default value.
 */
namespace Imagoo
{
	public enum ImageFormat
	{
		Unknown,
		Jpeg,
		Png,
		Gif,
		Bmp,
		Tiff,
		Dxt1,
		Dxt2,
		Dxt3,
		Dxt4,
		Dxt5,
		ZendazoRaw,
	}
}
