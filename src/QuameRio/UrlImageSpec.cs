/*
 * Resolves a UrlImageSpec to bytes, either from a file path or over HTTP through ImageCache. It
 * hands the bytes out as a stream, as a pinned pointer, or as a DynamicImage. Load reads off the
 * GUI thread and posts Upload back to DeviceTarget; Upload then decodes into a texture.
 * ImageSpecCustomValue turns program text into these specs.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Base;
using Zendazo;
using Zendazo.Runtime;

namespace QuameRio {
  // An image at a local path, a file:// URL or an http(s) URL (kept in ImageCache, revalidated by ETag once expired),
  // loaded into a texture of at most DesiredTextureSize pixels a side. Made by the program's ImageSpec literals.
  public sealed class UrlImageSpec : ImageSpec {
    public string Url { get; private set; }

    public UrlImageSpec(string url, int desired_texture_size) : base(desired_texture_size) {
      Url = url;
    }

    /// <summary>
    /// Url and size together define identity, so the same URL at two sizes gives two distinct
    /// specs. GetHashCode combines the same pair.
    /// </summary>
    public override bool Equals(object o) {
      var other = o as UrlImageSpec;
      return other != null && other.Url == Url && other.DesiredTextureSize == DesiredTextureSize;
    }

    public override int GetHashCode() {
      return Url.GetHashCode() ^ DesiredTextureSize;
    }

    public override string ToString() {
      return string.Format("UrlImageSpec[{0}, DesiredTextureSize={1}]", Url, DesiredTextureSize);
    }

    bool IsHttp {
      get { return Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase); }
    }

    public override Stream GetImageStream() {
      // The stream wraps the bytes as read-only.
      return new MemoryStream(ReadData(), false);
    }

    public override void GetImageData(Action<IntPtr, int> dataCb) {
      var data = ReadData();
      // Pinning keeps the array's address fixed while dataCb uses the pointer. The pin is freed
      // even if dataCb throws.
      var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
      try {
        dataCb(pin.AddrOfPinnedObject(), data.Length);
      } finally {
        pin.Free();
      }
    }

    // Reads on a pool thread, then decodes and uploads through OpenGlTexture; cb_result runs on the GUI thread.
    public override void Load(IImageSpecHelper helper, Action<DynamicImage, string> cb_result) {
      var target = helper.Engine.DeviceTarget;
      ThreadPool.QueueUserWorkItem(_ => {
        byte[] data;
        try {
          data = ReadData();
        } catch (Exception e) {
          // Read failures go back to the GUI thread as an error string, with no image.
          target.Post(() => cb_result(null, string.Format("{0}: {1}", Url, e.Message)));
          return;
        }
        target.Post(() => Upload(target, helper, data, cb_result));
      });
    }

    unsafe void Upload(DeviceTarget target, IImageSpecHelper helper, byte[] data, Action<DynamicImage, string> cb_result) {
      // The buffer stays pinned until the completion callback frees it, so the address given to
      // LoadFullAsync stays fixed while the load is pending.
      var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
      OpenGlTexture.LoadFullAsync(target, (byte*)pin.AddrOfPinnedObject(), data.Length, DesiredTextureSize, DesiredTextureSize, Smooth, Wrap, Premultiplied, true,
        helper.MaybeReuseTexture,
        (texture, group, memsize, u1, v1, u2, v2, origw, origh) => {
          pin.Free();
          if (texture == null) {
            cb_result(null, Url + ": could not decode the image");
            return;
          }
          OriginalWidth = origw;
          OriginalHeight = origh;
          cb_result(new DynamicImage(this, texture, u1, v1, u2, v2, origw, origh, memsize), null);
        },
        TextureDataEncoding.ENCODED_AUTODETECT, true);
    }

    byte[] ReadData() {
      if (!IsHttp) {
        return File.ReadAllBytes(Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(Url).LocalPath : Url);
      }
      var cache = ImageCache.Instance;
      CachedImage cached = null;
      if (cache != null && cache.TryGetCachedImage(Url, out cached)) {
        var bb = cache.GetData(cached.Key);
        // If the cache entry has lost its data, cached is cleared. No If-None-Match is then sent,
        // and the image is fetched in full.
        if (bb == null) {
          cached = null;
        } else if (cached.Expiration == null || cached.Expiration > DateTime.UtcNow) {
          cache.UpdateLastUsedTime(Url);
          return bb.Data;
        }
      }
      var request = (HttpWebRequest)WebRequest.Create(Url);
      // An expired entry with an ETag makes the request conditional, so the server can answer 304
      // instead of resending the image.
      if (cached != null && cached.ETag != null) {
        request.Headers[HttpRequestHeader.IfNoneMatch] = cached.ETag;
      }
      try {
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var body = response.GetResponseStream()) {
          var data = new MemoryStream();
          body.CopyTo(data);
          if (cache != null) {
            Store(cache, response, data);
          }
          return data.ToArray();
        }
      } catch (WebException e) when (cached != null && (e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified) {
        cache.UpdateLastUsedTime(Url);
        return cache.GetData(cached.Key).Data;
      }
    }

    void Store(ImageCache cache, HttpWebResponse response, MemoryStream data) {
      var key = cache.GenerateKey();
      data.Position = 0;
      // If PutData fails, nothing is recorded, and the bytes are still returned to the caller.
      if (cache.PutData(key, data, out var file, out var size) == null) {
        return;
      }
      file.Dispose();
      DateTime? expiration = null;
      var cachecontrol = response.Headers[HttpResponseHeader.CacheControl] ?? "";
      foreach (var part in cachecontrol.Split(',')) {
        var kv = part.Trim().Split('=');
        // "public, max-age=3600" splits into " max-age=3600", which trims to ["max-age", "3600"]
        // and gives an expiration one hour from now. Parts that do not match are ignored.
        if (kv.Length == 2 && kv[0] == "max-age" && int.TryParse(kv[1], out var seconds)) {
          expiration = DateTime.UtcNow.AddSeconds(seconds);
        }
      }
      cache.PutCachedImage(Url, new CachedImage {
        Size = size,
        Key = key,
        ETag = response.Headers[HttpResponseHeader.ETag],
        Expiration = expiration,
        LastUsed = DateTime.UtcNow.Ticks,
      });
    }
  }

  // The literal of an ImageSpec property in a UI program: "url" or "url,size" (size defaults to 1024).
  [ZendazoCustomValue(typeof(ImageSpec))]
  public class ImageSpecCustomValue : ICustomValue {
    public bool TryParse(string text, out byte[] bs) {
      // Surrounding whitespace is dropped, and empty text is rejected.
      bs = Encoding.UTF8.GetBytes(text.Trim());
      return bs.Length > 0;
    }

    public object Instantiate(byte[] bs, int off, int count) {
      var text = Encoding.UTF8.GetString(bs, off, count);
      var comma = text.LastIndexOf(',');
      int size;
      if (comma > 0 && int.TryParse(text.Substring(comma + 1), out size)) {
        return new UrlImageSpec(text.Substring(0, comma), size);
      }
      return new UrlImageSpec(text, 1024);
    }

    public string PrettyPrint(byte[] bs, int off, int count) {
      return Encoding.UTF8.GetString(bs, off, count);
    }
  }
}
