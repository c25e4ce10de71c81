/*
 * Loads images described by `ImageSpec`, merges requests for equal specs and keeps loaded images
 * in a cache bounded by memory. `LoadImmediate` answers from `_image_cache` at once. Otherwise it
 * attaches the callback to a pending load keyed by spec and queued by priority. `_UiThread_Update`
 * drains the high queue before the low one and runs at most `MaxConcurrentLoads` loads together. A
 * finished image is cached, retained once per handler and handed to every handler. Images whose
 * state becomes `Unreferenced` join `_mru`, and the oldest of them are disposed while cached
 * memory exceeds `MaxImageMemory`.
 */
using System;
using System.Collections.Generic;

using Base;
using C5;

namespace QuameRio {
  public sealed class DynamicImageLoader : IImageSpecHelper {
    /// <summary>
    /// Once `_loads_working` reaches this, `_UiThread_Update` returns at once; each finished load
    /// decrements the count and calls it again.
    /// </summary>
    const int MaxConcurrentLoads = 8;

    private readonly Engine _engine;
    /// <summary>
    /// Keyed by spec equality. The tuple keeps the spec instance that actually loaded, whose
    /// measured `OriginalWidth`, `OriginalHeight` and `OriginalFeatures` are copied into later
    /// equal specs.
    /// </summary>
    private readonly Dictionary<ImageSpec, (ImageSpec spec, DynamicImage)> _image_cache = new Dictionary<ImageSpec, (ImageSpec spec, DynamicImage)>();

    /// <summary>
    /// Sum of `_MemoryConsumption` over cached images: added in `_UiThread_CacheImage`, subtracted
    /// in `_UiThread_DisposeImage`.
    /// </summary>
    private long _imagememory = 0;
    private int _loads_working = 0;

    /// <summary>
    /// One entry per spec that is queued or loading, so a second request for an equal spec joins
    /// the same load. It is removed on success, on failure, or when dequeued with no handlers left.
    /// </summary>
    private readonly Dictionary<ImageSpec, _PendingLoad> _pending_loads_dict = new Dictionary<ImageSpec, _PendingLoad>();
    private readonly Queue<_PendingLoad> _pending_loads_high_q = new Queue<_PendingLoad>();
    private readonly Queue<_PendingLoad> _pending_loads_low_q = new Queue<_PendingLoad>();

    private Dictionary<ulong, Queue<DeviceTexture>> _free_textures = new Dictionary<ulong, Queue<DeviceTexture>>();

    /// <summary>
    /// Holds exactly the cached images in `Unreferenced` state, oldest first, so `RemoveFirst`
    /// picks the eviction victim.
    /// </summary>
    private readonly HashedLinkedList<DynamicImage> _mru = new HashedLinkedList<DynamicImage>();
    /// <summary>
    /// 256 MiB by default.
    /// </summary>
    private long _maximagememory = 256 * 1024 * 1024;

    /// <summary>
    /// A single load shared by every caller asking for an equal spec; `Invoke` calls the handlers
    /// in the order they were added.
    /// </summary>
    class _PendingLoad {
      public readonly ImageSpec Spec;
      public readonly List<DynamicImageLoadDelegate> Handlers = new List<DynamicImageLoadDelegate>();

      public _PendingLoad(ImageSpec spec) {
        this.Spec = spec;
      }

      public void Invoke(DynamicImage image) {
        foreach (var h in Handlers) { h(image); }
      }
    }

    internal DynamicImageLoader(Engine engine) {
      this._engine = engine;
    }

    /// <summary>
    /// Takes the token returned by `LoadImmediate`; a null token means the result was already
    /// delivered. Removing the last handler before the load starts makes `_UiThread_Update` drop
    /// the load. After the load has started, it still completes, but this handler is not called.
    /// </summary>
    public void CancelLoadImmediate(object o) {
      if (o == null) { return; }
      var t = (Tuple<_PendingLoad, DynamicImageLoadDelegate>)o;
      t.Item1.Handlers.Remove(t.Item2);
    }

    /// <summary>
    /// Returns null on a cache hit, after the callback has already run. Otherwise it returns a
    /// token for `CancelLoadImmediate`.
    /// </summary>
    public object LoadImmediate(ImageSpec spec, DynamicImageLoadPriority priority, DynamicImageLoadDelegate cb_result_user) {
      if (spec == null) { throw new ArgumentNullException("spec"); }
      if (cb_result_user == null) { throw new ArgumentNullException("cb_result_user"); }
      if (_image_cache.TryGetValue(spec, out var cacheitem)) {
        var specFilled = cacheitem.spec;
        var image = cacheitem.Item2;
        // Fills only the fields the caller's spec lacks; values the caller already set are kept.
        if (specFilled.OriginalWidth.HasValue) {
          if (!spec.OriginalWidth.HasValue) {
            spec.OriginalWidth = specFilled.OriginalWidth;
          }
        }
        if (specFilled.OriginalHeight.HasValue) {
          if (!spec.OriginalHeight.HasValue) {
            spec.OriginalHeight = specFilled.OriginalHeight;
          }
        }
        if (specFilled.OriginalFeatures != null && spec.OriginalFeatures == null) {
          spec.OriginalFeatures = specFilled.OriginalFeatures;
        }
        // Retained before the callback so the callback receives a counted reference, which it
        // balances with `ReleaseImmediate`.
        RetainImmediate(image);
        cb_result_user(image);
        return null;
      }
      _PendingLoad l;
      // Joining an existing load ignores this request's priority and triggers no update, since the
      // load is already queued or running.
      if (_pending_loads_dict.TryGetValue(spec, out l)) {
        l.Handlers.Add(cb_result_user);
        return Tuple.Create(l, cb_result_user);
      } else {
        l = new _PendingLoad(spec);
        l.Handlers.Add(cb_result_user);
        _pending_loads_dict[spec] = l;
        // Any priority other than `High` goes to the low queue.
        switch (priority) {
          case DynamicImageLoadPriority.High:
            _pending_loads_high_q.Enqueue(l);
            break;
          default:
            _pending_loads_low_q.Enqueue(l);
            break;
        }
      }

      // Starts this load now if a slot is free, else it waits in its queue.
      _UiThread_Update();

      return Tuple.Create(l, cb_result_user);
    }

    public long MaxImageMemory {
      get {
        return _maximagememory;
      }
      set {
        // Running the update applies a lowered limit at once, though only unreferenced images can
        // be evicted.
        _maximagememory = value;
        _UiThread_Update();
      }
    }

    private void RetainImmediate(DynamicImage image) {
      if (image == null) { return; }
      // The increment reports whether the state changed; only then does `_mru` membership need
      // updating.
      if (image._IncrementImmediateReferenceCount(out var oldstate)) {
        _UiThread_ImageStateChanged(image, oldstate, image._State);
      }
    }

    public void ReleaseImmediate(DynamicImage image) {
      if (image == null) { return; }
      if (image._DecrementImmediateReferenceCount(out var oldstate)) {
        _UiThread_ImageStateChanged(image, oldstate, image._State);
      }
    }

    /// <summary>
    /// Keeps `_mru` equal to the set of `Unreferenced` images: leaving that state removes the
    /// image, entering it appends the image as newest.
    /// </summary>
    private void _UiThread_ImageStateChanged(DynamicImage image, DynamicImageState oldstate, DynamicImageState newstate) {
      if (oldstate == DynamicImageState.Unreferenced) {
        _mru.Remove(image);
      }
      if (newstate == DynamicImageState.Unreferenced) {
        _mru.Add(image);
      }
    }

    /// <summary>
    /// Starts at most one load per call; each load's completion callback calls this again, which
    /// chains through the queues.
    /// </summary>
    private void _UiThread_Update() {
      if (_loads_working >= MaxConcurrentLoads) { return; }

      // continue the update on the ui thread but later
      // to not saturate cpu in case a bunch of images come back at once
      // how many go at once in a frame (100), is way too big
      // but should be ok-ish
      _PendingLoad pendingload;
      for (int b = 0; ;) {
        // `b` is 1 on the first pass, so at most 99 handler-less entries are discarded per call.
        // The 100th pass posts the rest to the current synchronization context, and throws if
        // there is none.
        if (++b == 100) {
          var cx = System.Threading.SynchronizationContext.Current;
          if (cx == null) {
            throw new System.InvalidOperationException("null cx");
          }
          cx.Post(_ => {
            _UiThread_Update();
          }, null);
          return;
        }
        // Eviction runs on every pass before the queue check, so a call with empty queues still
        // enforces the memory limit.
        _UiThread_FreeImagesIfOverMemoryLimit();
        if (_pending_loads_high_q.Count == 0 && _pending_loads_low_q.Count == 0) {
          return;
        }

        // The low queue is served only when the high queue is empty.
        pendingload = _pending_loads_high_q.Count > 0 ? _pending_loads_high_q.Dequeue() : _pending_loads_low_q.Dequeue();

        if (pendingload.Handlers.Count == 0) {
          // no handlers, get rid of it and retry
          _pending_loads_dict.Remove(pendingload.Spec);
          continue;
        } else {
          break;
        }
      }

      // Decremented in the completion callback on both the success and the failure path.
      _loads_working += 1;
      pendingload.Spec.Load(
        this,
        (image, errormessage) => {
          _loads_working -= 1;

          if (image != null) {
            // we store the image, even if retained or refereced is 0
            // this way the 'find images in loading state' are capped off by max concurrent loads
            // at any given time, and cannot become "all of the visible ones are loading"
            // plus - that "all images get stuck at loading" case is the worst one
            // alternative is to have 2-3 different thresholds for 'forget image immediately' / 'forget image if it was not visible'
            image = _UiThread_CacheImage(pendingload.Spec, image);
            _pending_loads_dict.Remove(pendingload.Spec);
            // Frees the slot for the next queued load.
            _UiThread_Update();

            // can happen - say, 3 clients, each load once
            // once 1 got a reference, only 2nd call will really 'load'
            // mmanually increment others to get consistent counters
            for (int i = 0; i < pendingload.Handlers.Count; i++) {
              RetainImmediate(image);
            }

            pendingload.Invoke(image);
          } else {
            // On failure every handler receives null, and nothing is retained or cached.
            Log.WriteError("Error loading image (immediate): " + errormessage);
            _pending_loads_dict.Remove(pendingload.Spec);
            pendingload.Invoke(null);
            _UiThread_Update();
            return;
          }
        }
      );
    }

    private void _UiThread_FreeImagesIfOverMemoryLimit() {
      // Stops when `_mru` is empty even if still over the limit, so referenced images can hold
      // memory above the maximum.
      while (_imagememory > _maximagememory) {
        if (_mru.Count == 0) {
          return;
        }
        _UiThread_DisposeImage(_mru.RemoveFirst());
      }
    }

    /// <summary>
    /// Returns the image the caller should use: the cached one if an equal spec was already stored,
    /// otherwise the new image, which is then added.
    /// </summary>
    private DynamicImage _UiThread_CacheImage(ImageSpec spec, DynamicImage image) {
      if (_image_cache.TryGetValue(spec, out var cacheitem)) {
        var prev = cacheitem.Item2;
        if (image != null) {
          _UiThread_FreeTexture(image);
        }
        return prev;
      } else {
        if (image != null) {
          _image_cache[spec] = (spec, image);
          _imagememory += image._MemoryConsumption;
        }
        return image;
      }
    }

    /// <summary>
    /// Precondition: the image is `Unreferenced`. Passing `Unreferenced` to `Final` removes it from
    /// `_mru` without re-adding it. It throws if the cache holds no entry for its spec.
    /// </summary>
    private void _UiThread_DisposeImage(DynamicImage image) {
      _imagememory -= image._MemoryConsumption;
      if (image._State != DynamicImageState.Unreferenced)
        throw new System.InvalidOperationException("DynamicImageState.Unreferenced");
      _UiThread_ImageStateChanged(image, DynamicImageState.Unreferenced, DynamicImageState.Final);
      if (!_image_cache.Remove(image.Spec))
        throw new System.InvalidOperationException("could not remove from image cache");
      _UiThread_FreeTexture(image);
    }

    private void _UiThread_FreeTexture(DynamicImage image) {
      image.Dispose();
    }

    #region IImageSpecHelper
    Engine IImageSpecHelper.Engine { get { return _engine; } }

    /// <summary>
    /// The only member guarded by a lock. It returns a pooled texture for `id`, or null when there
    /// is no queue or the queue is empty.
    /// </summary>
    DeviceTexture IImageSpecHelper.MaybeReuseTexture(ulong id) {
      lock (_free_textures) {
        if (_free_textures.TryGetValue(id, out var q)) {
          if (q.Count > 0) {
            return q.Dequeue();
          }
        }
      }
      return null;
    }
    #endregion

    public delegate void DynamicImageLoadDelegate(DynamicImage image);
  }
}
