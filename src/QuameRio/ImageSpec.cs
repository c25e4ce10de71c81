/*
 * Defines `ImageSpec`, the abstract description of an image that the loader queues, caches and
 * loads through subclass overrides of `Load`, `GetImageStream` and `GetImageData`. Specs serve as
 * dictionary keys, so their equality decides which requests share a load. `ImageFeatures` holds
 * face rectangles and a salient point and rectangle, and converts to and from the JSON form stored
 * in the image cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace QuameRio {
  public class ImageLoadException : Exception {
    public ImageLoadException() {}
  }

  public class ImageFeatures {
    public IList<Rectangle> Faces { get; set; }
    public Point? SalientCenter { get; set; }
    public Rectangle? SalientRect { get; set; }

    /// <summary>
    /// Null input gives null. Missing or empty `faces` gives an empty array rather than null, so
    /// `ToJson` and `ToString` can iterate `Faces`. Each face entry must be a `JDictionary`, or the
    /// loop's cast throws.
    /// </summary>
    public static ImageFeatures FromJson(Base.JDictionary jfeatures) {
      if(jfeatures == null) {
        return null;
      }
      var jfaces = jfeatures.ContainsKey("faces") ? jfeatures["faces"] as Base.JList : null;
      var features = new ImageFeatures();
      if (jfaces != null && jfaces.Count > 0) {
        var faces = new List<Rectangle>(jfaces.Count);
        foreach (Base.JDictionary jface in jfaces) {
          faces.Add(new Rectangle() {
            X = Convert.ToInt32(jface["x"]),
            Y = Convert.ToInt32(jface["y"]),
            Width = Convert.ToInt32(jface["width"]),
            Height = Convert.ToInt32(jface["height"])
          });
        }
        features.Faces = faces;
      } else {
        features.Faces = new Rectangle[0];
      }
      var jcenter = jfeatures.ContainsKey("salient_center") ? jfeatures["salient_center"] as Base.JDictionary : null;
      if (jcenter != null) {
        features.SalientCenter = new Point() {
          X = Convert.ToInt32(jcenter["x"]),
          Y = Convert.ToInt32(jcenter["y"])
        };
      }
      var jrect = jfeatures.ContainsKey("salient_rect") ? jfeatures["salient_rect"] as Base.JDictionary : null;
      if (jrect != null) {
        features.SalientRect = new Rectangle() {
          X = Convert.ToInt32(jrect["x"]),
          Y = Convert.ToInt32(jrect["y"]),
          Width = Convert.ToInt32(jrect["width"]),
          Height = Convert.ToInt32(jrect["height"])
        };
      }
      return features;
    }

    /// <summary>
    /// `Faces` must be non-null here; `FromJson` guarantees this, but a plain `new ImageFeatures()`
    /// does not. `faces` is always written, while the salient keys are written only when set,
    /// matching what `FromJson` reads back.
    /// </summary>
    public Base.JDictionary ToJson() {
      var result = new Base.JDictionary();
      var jfaces = new Base.JList();
      result["faces"] = jfaces;
      foreach (var face in Faces) {
        var jface = new Base.JDictionary();
        jface.Add("x", face.X);
        jface.Add("y", face.Y);
        jface.Add("width", face.Width);
        jface.Add("height", face.Height);
        jfaces.Add(jface);
      }
      if (SalientCenter.HasValue) {
        result["salient_center"] = new Base.JDictionary() {
          { "x", SalientCenter.Value.X},
          { "y", SalientCenter.Value.Y}
        };
      }
      if (SalientRect.HasValue) {
        result["salient_rect"] = new Base.JDictionary() {
          { "x", SalientRect.Value.X},
          { "y", SalientRect.Value.Y},
          { "width", SalientRect.Value.Width},
          { "height", SalientRect.Value.Height}
        };
      }
      return result;
    }

    /// <summary>
    /// One line per face, followed by the centre and rectangle if set.
    /// </summary>
    public override string ToString() {
      var b = new System.Text.StringBuilder();
      foreach (var face in Faces) {
        b.AppendLine(string.Format("face:   {0}", face));
      }
      if (SalientCenter.HasValue) {
        b.AppendLine(string.Format("center: {0}", SalientCenter));
      }
      if (SalientRect.HasValue) {
        b.AppendLine(string.Format("rect:   {0}", SalientRect));
      }
      return b.ToString();
    }
  }

  /// <summary>
  /// `DesiredTextureSize` is fixed at construction. The `Original` properties may be filled in by
  /// the loader from an equal spec that already loaded.
  /// </summary>
  public abstract class ImageSpec {
    public int DesiredTextureSize { get; private set; }

    public bool HasAlpha { get; set; }
    public bool Smooth { get; set; }
    public bool Wrap { get; set; }
    public bool Premultiplied { get; set; }
    public int? OriginalWidth { get; set; }
    public int? OriginalHeight { get; set; }
    public ImageFeatures OriginalFeatures { get; set; }

    public override string ToString() {
      return string.Format("ImageSpec[DesiredTextureSize={0}]", DesiredTextureSize);
    }

    public abstract void Load(IImageSpecHelper helper, Action<DynamicImage, string> cb_result);
    public abstract System.IO.Stream GetImageStream();
    public abstract void GetImageData(Action<IntPtr, int> dataCb);

    /// <summary>
    /// `Smooth` defaults to true; the other flags default to false.
    /// </summary>
    protected ImageSpec(int desired_texture_size) {
      this.DesiredTextureSize = desired_texture_size;
      this.Smooth = true;
    }

    /// <summary>
    /// Reference-equal arguments or two nulls give true, exactly one null gives false, and
    /// otherwise the result comes from `x`'s instance `Equals`.
    /// </summary>
    public static bool Equals(QuameRio.ImageSpec x, QuameRio.ImageSpec y) {
      if (object.ReferenceEquals(x, y)) { return true; }
      if (x == null && y == null) { return true; }
      if (x == null && y != null) { return false; }
      if (x != null && y == null) { return false; }
      return x.Equals(y);
    }
  }
}
