using System;

namespace QuameRio {
  public enum DynamicImageLoadPriority {
    High,
    Low,
  }

  // Referenced while a widget holds it (DynamicImageLoader.RetainImmediate/ReleaseImmediate); Unreferenced images sit in the
  // loader's MRU until memory runs short; Final once disposed.
  public enum DynamicImageState {
    Referenced,
    Unreferenced,
    Final,
  }

  // How DynamicImageWidget fits an image into its box ("scalemode" takes the number); Crop is a flag on the others.
  public enum ImageScaleMode : uint {
    Auto = 0,
    Stretch = 1,
    MaintainAspectRatio = 2,
    MaintainAspectRatioFill = 3,
    PerformerImage = 4,
    PerformerImageSmart = 5,
    Custom = 6,
    Crop = 0x100,
  }

  // What an ImageSpec gets from the loader while it loads.
  public interface IImageSpecHelper {
    Engine Engine { get; }
    DeviceTexture MaybeReuseTexture(ulong id);
  }

  // A loaded image: its texture and the part of it the image covers.
  public sealed class DynamicImage : IDisposable {
    private int _refcount;

    public DynamicImage(ImageSpec spec, DeviceTexture texture, float u1, float v1, float u2, float v2, int originalwidth, int originalheight, long memoryconsumption) {
      Spec = spec;
      Texture = texture;
      U1 = u1;
      V1 = v1;
      U2 = u2;
      V2 = v2;
      OriginalWidth = originalwidth;
      OriginalHeight = originalheight;
      _MemoryConsumption = memoryconsumption;
      // Starts Unreferenced with a count of zero; the loader's first RetainImmediate moves it to
      // Referenced.
      _State = DynamicImageState.Unreferenced;
    }

    public ImageSpec Spec { get; private set; }
    public DeviceTexture Texture { get; private set; }
    public float U1 { get; private set; }
    public float V1 { get; private set; }
    public float U2 { get; private set; }
    public float V2 { get; private set; }
    public int OriginalWidth { get; private set; }
    public int OriginalHeight { get; private set; }

    /// <summary>
    /// Set once here; the loader adds it to its total on caching and subtracts the same value on
    /// disposal, so both sides must agree.
    /// </summary>
    internal long _MemoryConsumption { get; private set; }
    internal DynamicImageState _State { get; private set; }

    // Both return true when the state changed (first reference taken, last one dropped).
    internal bool _IncrementImmediateReferenceCount(out DynamicImageState oldstate) {
      oldstate = _State;
      // Post-increment: only the 0 to 1 step changes the state, and oldstate reports the state
      // from before the call.
      if (_refcount++ != 0) { return false; }
      _State = DynamicImageState.Referenced;
      return true;
    }

    internal bool _DecrementImmediateReferenceCount(out DynamicImageState oldstate) {
      oldstate = _State;
      // Pre-decrement: only the 1 to 0 step makes the image Unreferenced again and puts it back
      // into the loader's MRU.
      if (--_refcount != 0) { return false; }
      _State = DynamicImageState.Unreferenced;
      return true;
    }

    public void Dispose() {
      // The state becomes Final even when there is no texture to dispose.
      _State = DynamicImageState.Final;
      Texture?.Dispose();
    }
  }
}
