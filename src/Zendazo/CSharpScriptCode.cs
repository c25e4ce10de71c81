/*
 * Carries a splash file name with its X, Y, Width and Height, fixed at construction.
 */
using System.IO;
using Base;

namespace Zendazo {
	public class SplashInfo {
		public readonly string File;
		public readonly int X, Y, Width, Height;

		public SplashInfo(string file, int x, int y, int w, int h) {
			X = x;
			Y = y;
			Width = w;
			Height = h;
			File = file;
		}
	}
}
