/*
 * Snaps sizes to the device pixel grid: each side is scaled to pixels, rounded, and scaled back,
 * so results are whole multiples of 1/scaleFactor.
 */
using System.Drawing;

namespace QuameRio
{
   // Grid fitting (rounding to device pixels) of System.Drawing sizes, like LayoutSize's and Padding's.
   public static class SizeFExtensions
   {
      public static SizeF GridFitClosest(this SizeF s, float scaleFactor)
      {
         // Midpoints round away from zero: 1.25 at scale 2 is 2.5 pixels, giving 3 pixels and 1.5,
         // not the 2 pixels of banker's rounding.
         return new SizeF((float)System.Math.Round(s.Width * scaleFactor, System.MidpointRounding.AwayFromZero) / scaleFactor,
            (float)System.Math.Round(s.Height * scaleFactor, System.MidpointRounding.AwayFromZero) / scaleFactor);
      }
      public static SizeF GridFitClosest(this Size s, float scaleFactor)
      {
         return ((SizeF)s).GridFitClosest(scaleFactor);
      }
      public static SizeF GridFitUp(this SizeF s, float scaleFactor)
      {
         return new SizeF((float)System.Math.Ceiling(s.Width * scaleFactor) / scaleFactor, (float)System.Math.Ceiling(s.Height * scaleFactor) / scaleFactor);
      }
      public static SizeF GridFitDown(this SizeF s, float scaleFactor)
      {
         // Truncate drops the fraction toward zero: 10.3 at scale 1.5 is 15.45 pixels, so 15
         // pixels and 10.
         return new SizeF((float)System.Math.Truncate(s.Width * scaleFactor) / scaleFactor, (float)System.Math.Truncate(s.Height * scaleFactor) / scaleFactor);
      }
   }
}
