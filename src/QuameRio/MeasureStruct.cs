/*
 * Describes a layout size as two optional float dimensions, where the negative sentinel values
 * Fill, Auto and Parent stand for sizing modes rather than lengths. Factory methods build a size
 * from a NullSize or a script tuple and substitute the caller's defaults for missing parts. The
 * GridFit methods snap only positive dimensions to multiples of 1/scaleFactor. Equality compares
 * both nullable dimensions.
 */
namespace QuameRio
{
   public struct LayoutSize
   {
      /// <summary>
      /// These sentinels are compared with Width and Height as floats. Because they are negative,
      /// the GridFit methods pass them through unchanged.
      /// </summary>
      public static int Fill = -1;
      public static int Auto = -2;
      public static int Parent = -3; // no size given: the container picks its default child size (BoxPanel)
      public float? Width { get; set; }
      public float? Height { get; set; }

      public static LayoutSize New(float? w,float?h)
      {
         return new LayoutSize
         {
            Width = w, Height = h
         };
      }
      public static LayoutSize ParseLayoutSize(NullSize s, float nv1, float nv2)
      {
         var layoutSize = new LayoutSize();
         layoutSize.Width = (float?)s.Width ?? nv1;
         layoutSize.Height = (float?)s.Height ?? nv2;
         return layoutSize;
      }
      /// <summary>
      /// A null tuple yields both defaults. Otherwise element 0 is the width and element 1 the
      /// height, and each is parsed on its own.
      /// </summary>
      public static LayoutSize ParseLayoutSize(Zendazo.Runtime.ZendazoTuple s, float nv1, float nv2)
      {
         if (s == null)
            return new LayoutSize { Width = nv1, Height = nv2 };
         var layoutSize = new LayoutSize();
         layoutSize.Width = _ParseComponent(s[0], nv1, "width");
         layoutSize.Height = _ParseComponent(s[1], nv2, "height");
         return layoutSize;
      }
      /// <summary>
      /// Only null (which returns nv) or a boxed double (narrowed to float) is accepted. Anything
      /// else throws, including a boxed int, and error_name names the axis in the message.
      /// </summary>
      private static float _ParseComponent(object o, float nv, string error_name)
      {
         if (o == null)
            return nv;
         else if (o is double)
            return (float)(double)o;
         throw new System.Exception("invalid layoutsize " + error_name + " value: "+o);
      }
      /// <summary>
      /// Scales up, rounds to the nearest whole step with halves going away from zero, then divides
      /// back: 10.3 at scale 2 gives 20.6, then 21, then 10.5. Null, zero and negative sentinel
      /// dimensions are returned as they are.
      /// </summary>
      public LayoutSize GridFitClosest(float scaleFactor)
      {
         var w = Width;
         var h = Height;
         if (w != null && w.Value > 0)
            w = (float)System.Math.Round(w.Value * scaleFactor, System.MidpointRounding.AwayFromZero) / scaleFactor;
         if (h != null && h.Value > 0)
            h = (float)System.Math.Round(h.Value * scaleFactor, System.MidpointRounding.AwayFromZero) / scaleFactor;
         return New(w,h);
      }
      /// <summary>
      /// Same snapping, but with ceiling, so a positive size moves up to the next step: 10.2 at
      /// scale 2 gives 20.4, then 21, then 10.5.
      /// </summary>
      public LayoutSize GridFitUp(float scaleFactor)
      {
         var w = Width;
         var h = Height;
         if (w != null && w.Value > 0)
            w = (float)System.Math.Ceiling(w.Value * scaleFactor) / scaleFactor;
         if (h != null && h.Value > 0)
            h = (float)System.Math.Ceiling(h.Value * scaleFactor) / scaleFactor;
         return New(w,h);
      }
      /// <summary>
      /// Truncation goes toward zero, which rounds positive values down: 10.3 at scale 2 gives
      /// 20.6, then 20, then 10.
      /// </summary>
      public LayoutSize GridFitDown(float scaleFactor)
      {
         var w = Width;
         var h = Height;
         if (w != null && w.Value > 0)
            w = (float)System.Math.Truncate(w.Value * scaleFactor) / scaleFactor;
         if (h != null && h.Value > 0)
            h = (float)System.Math.Truncate(h.Value * scaleFactor) / scaleFactor;
         return New(w,h);
      }
      /// <summary>
      /// A null dimension equals neither sentinel and appends as an empty string, so a size with no
      /// width prints as {,5}. Parent prints as its number, -3.
      /// </summary>
      public override string ToString()
      {
         string r = "{";
         if (Width == Auto)
            r += "auto";
         else if (Width == Fill)
            r += "fill";
         else
            r += Width;
         r += ",";
         if (Height == Auto)
            r += "auto";
         else if (Height == Fill)
            r += "fill";
         else
            r += Height;
         r += "}";
         return r;
      }
      /// <summary>
      /// Lifted nullable comparison: a null dimension equals only another null, never 0.
      /// </summary>
      [System.Runtime.TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
      public static bool operator ==(LayoutSize sz1, LayoutSize sz2)
      {
         return sz1.Width == sz2.Width && sz1.Height == sz2.Height;
      }

      [System.Runtime.TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
      public static bool operator !=(LayoutSize sz1, LayoutSize sz2)
      {
         return !(sz1 == sz2);
      }

      public override bool Equals(object obj)
      {
         if (!(obj is LayoutSize))
            return false;
         var other = (LayoutSize)obj;
         return other.Width == Width && other.Height == Height;
      }
      /// <summary>
      /// A null dimension hashes to 0, so sizes that compare equal also share a hash.
      /// </summary>
      public override int GetHashCode()
      {
         return Width.GetHashCode() ^ Height.GetHashCode();
      }
   }
}
