/*
 * Keeps image files on disk with an index in a LevelDB database. Each url has a record under
 * prefix byte 1 plus its UTF-8 bytes, holding a serialized `CachedImage`. It also has an empty
 * entry under prefix byte 2, a big-endian `LastUsed` value and the url, so prefix scans visit urls
 * from least to most recently used. File contents live under `data`, at a path derived from a
 * generated key through `PutData` and `GetData`. `_consumedsize` totals record sizes; it is
 * rebuilt on open and used by `EnsureCapacity` to evict the oldest entries before each put.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

using Base;

using Zendazo.Runtime;

using LevelDb;

namespace QuameRio {
  /// <summary>
  /// Index record for one cached file; `Key` names the data file through `ImageCache.GetPath`.
  /// </summary>
  public sealed class CachedImage {
    public long Size { get; set; }
    public string Key { get; set; }

    public string ETag { get; set; }
    public DateTime? Expiration { get; set; }
    public int? OriginalWidth { get; set; }
    public int? OriginalHeight { get; set; }
    public long LastUsed { get; set; }
    public ImageFeatures OriginalFeatures { get; set; }

    /// <summary>
    /// Field order here is the binary layout; the `ByteBuffer` constructor must read in exactly
    /// this order, or stored records are misread.
    /// </summary>
    public ByteBuffer ToByteBuffer() {
      using (var ms = new ByteBufferStream()) {
        BinaryHelper.WriteLong(Size, ms);
        BinaryHelper.WriteString(Key, ms);
        BinaryHelper.WriteOptionalString(ETag, ms);
        BinaryHelper.WriteOptionalDateTime(Expiration, ms);
        BinaryHelper.WriteOptionalInteger(OriginalWidth, ms);
        BinaryHelper.WriteOptionalInteger(OriginalHeight, ms);
        BinaryHelper.WriteLong(LastUsed, ms);
        if (OriginalFeatures != null) {
          // Features are stored as JSON text in an optional string, and as an absent string when
          // null.
          BinaryHelper.WriteOptionalString(JSON.JsonEncode(OriginalFeatures.ToJson()), ms);
        } else {
          BinaryHelper.WriteOptionalString(null, ms);
        }
        return ms.Buffer.Retain();
      }
    }

    public CachedImage() {}

    /// <summary>
    /// Reads fields in `ToByteBuffer`'s order; `Size` comes first, which `Initialize` relies on
    /// when summing sizes.
    /// </summary>
    public CachedImage(ByteBuffer bb) {
      int offset = 0;
      var data = bb.Data;
      this.Size = BinaryHelper.ReadLong(data, ref offset);
      this.Key = BinaryHelper.ReadString(data, ref offset);
      this.ETag = BinaryHelper.ReadOptionalString(data, ref offset);
      this.Expiration = BinaryHelper.ReadOptionalDateTime(data, ref offset);
      this.OriginalWidth = BinaryHelper.ReadOptionalInteger(data, ref offset);
      this.OriginalHeight = BinaryHelper.ReadOptionalInteger(data, ref offset);
      this.LastUsed = BinaryHelper.ReadLong(data, ref offset);
      var str = BinaryHelper.ReadOptionalString(data, ref offset);
      if (str != null) {
        this.OriginalFeatures = ImageFeatures.FromJson(JSON.JsonDecode(str) as JDictionary);
      }
    }
  }

  public sealed class ImageCache : IDisposable {
    /// <summary>
    /// Set by the static `Initialize`.
    /// </summary>
    internal static ImageCache Instance { get; private set; }

    private readonly string _dir;
    private readonly string _tmp;
    private readonly string _dbpath;
    private readonly long _cachesize;
    private Database _db;
    /// <summary>
    /// Sum of `Size` over url records; it is in memory only and recomputed by `Initialize`.
    /// </summary>
    private long _consumedsize;

    private readonly object _lock = new object();

    /// <summary>
    /// Key prefixes that keep url records and last-used entries in separate prefix ranges.
    /// </summary>
    private byte URL_KEY = (byte)1;
    private byte LASTUSED_KEY = (byte)2;

    /// <summary>
    /// If opening or scanning the index throws a `LevelDb.Exception`, the whole cache is wiped and
    /// recreated.
    /// </summary>
    public ImageCache(string path, int size_mb) {
      this._cachesize = size_mb * 1024 * 1024;
      this._dir = System.IO.Path.Combine(path, "data");
      this._tmp = System.IO.Path.Combine(path, "tmp");
      this._dbpath = System.IO.Path.Combine(path, "index.db");
      try {
        Initialize();
      } catch (LevelDb.Exception e) {
        Log.WriteException("zendazo/imagecache", e);
        Reset();
      }
    }

    /// <summary>
    /// Deletes the data, temp and index directories, ignoring failures such as a missing directory,
    /// then reopens empty.
    /// </summary>
    private void Reset() {
      lock (_lock) {
        Log.WriteWarning("[zendazo/imagecache] clearing cache due to corruption");
        if (_db != null) {
          var db = _db;
          _db = null;
          db.Dispose();
        }

        try {
          Directory.Delete(this._dir, true);
        } catch { }
        try {
          Directory.Delete(this._tmp, true);
        } catch { }
        try {
          Directory.Delete(this._dbpath, true);
        } catch { }
        Initialize();
      }
    }

    /// <summary>
    /// Creates missing directories and reopens the database. It recomputes `_consumedsize` by
    /// reading only the leading `Size` long of every url record.
    /// </summary>
    private void Initialize() {
      lock (_lock) {
        var dir = new DirectoryInfo(this._dir);
        if (!dir.Exists) {
          dir.Create();
        }
        dir = new DirectoryInfo(this._tmp);
        if (!dir.Exists) {
          dir.Create();
        }
        if (_db != null) {
          var db = _db;
          _db = null;
          db.Dispose();
        }
        _db = new Database(_dbpath);
        int count = 0;
        _consumedsize = 0;
        foreach (var p in _db.LoadPrefixedBy(new byte[] { URL_KEY })) {
          int offset = 0;
          var size = BinaryHelper.ReadLong(p.Value.Data, ref offset);
          _consumedsize += size;
          count += 1;
        }
        Log.WriteTrace("[zendazo/imagecache] loaded {0} cache entries from {1}, current: {2}mb / {3}mb",
                        count, _dbpath, _cachesize / 1048576, _consumedsize / 1048576);
      }
    }

    /// <summary>
    /// Layout is the prefix, eight big-endian bytes of `lastused`, then the url at offset 9.
    /// Big-endian makes bytewise key order match numeric order for non-negative values. For
    /// example, `0x0102` gives `key[7]=0x01` and `key[8]=0x02`.
    /// </summary>
    private byte[] MakeLastUsedKey(long lastused, string url) {
      var key = new byte[Encoding.UTF8.GetByteCount(url) + 9];
      key[0] = LASTUSED_KEY;
      key[1] = (byte)((lastused >> 56) & 0xff);
      key[2] = (byte)((lastused >> 48) & 0xff);
      key[3] = (byte)((lastused >> 40) & 0xff);
      key[4] = (byte)((lastused >> 32) & 0xff);
      key[5] = (byte)((lastused >> 24) & 0xff);
      key[6] = (byte)((lastused >> 16) & 0xff);
      key[7] = (byte)((lastused >> 8) & 0xff);
      key[8] = (byte)((lastused) & 0xff);
      Encoding.UTF8.GetBytes(url, 0, url.Length, key, 9);
      return key;
    }

    private byte[] MakeUrlKey(string url) {
      var key = new byte[Encoding.UTF8.GetByteCount(url) + 1];
      key[0] = URL_KEY;
      Encoding.UTF8.GetBytes(url, 0, url.Length, key, 1);
      return key;
    }

    /// <summary>
    /// File deletion errors are ignored; both index entries are removed in one batch.
    /// </summary>
    public void DeleteCachedImage(string url) {
      lock (_lock) {
        if (TryGetCachedImage(url, out var cachedimage)) {
          _consumedsize -= cachedimage.Size;
          var p = GetPath(cachedimage.Key);
          try {
            File.Delete(p);
          } catch { }
          var batch = new WriteBatch();
          batch.Delete(MakeLastUsedKey(cachedimage.LastUsed, url));
          batch.Delete(MakeUrlKey(url));
          _db.Write(batch);
        }
      }
    }

    public bool TryGetCachedImage(string url, out CachedImage image) {
      lock (_lock) {
        var key = MakeUrlKey(url);
        if (_db.TryGetValue(key, out var value)) {
          image = new CachedImage(value);
          return true;
        }
        image = null;
        return false;
      }
    }

    /// <summary>
    /// `EnsureCapacity` may evict other entries first. Replacing an existing url swaps its
    /// last-used entry and adjusts the size by the difference.
    /// </summary>
    public void PutCachedImage(string url, CachedImage cachedimage) {
      lock (_lock) {
        EnsureCapacity(cachedimage.Size);
        var key = MakeUrlKey(url);
        if (_db.TryGetValue(key, out var value)) { // CHECK AND SET
          var existing = new CachedImage(value);

          _consumedsize -= existing.Size;
          _consumedsize += cachedimage.Size;
          var b = new WriteBatch();
          b.Delete(MakeLastUsedKey(existing.LastUsed, url));
          b.Put(MakeLastUsedKey(cachedimage.LastUsed, url), new byte[0]);
          b.Put(key, cachedimage.ToByteBuffer());
          _db.Write(b);
          return;
        }

        _consumedsize += cachedimage.Size;
        var batch = new WriteBatch();
        batch.Put(MakeLastUsedKey(cachedimage.LastUsed, url), new byte[0]);
        batch.Put(key, cachedimage.ToByteBuffer());
        _db.Write(batch);
      }
    }

    /// <summary>
    /// Moves the url's last-used entry to the current UTC ticks, so it sorts last and is evicted
    /// last.
    /// </summary>
    public void UpdateLastUsedTime(string url) {
      var key = MakeUrlKey(url);
      if (_db.TryGetValue(key, out var value)) {
        var cached = new CachedImage(value);
        var batch = new WriteBatch();
        batch.Delete(MakeLastUsedKey(cached.LastUsed, url));
        cached.LastUsed = DateTime.UtcNow.Ticks;
        batch.Put(MakeLastUsedKey(cached.LastUsed, url), new byte[0]);
        batch.Put(key, cached.ToByteBuffer());
        _db.Write(batch);
      }
    }

    /// <summary>
    /// 32 hex characters; `GetPath` uses the first four as two directory levels.
    /// </summary>
    public string GenerateKey() {
      return Guid.NewGuid().ToString("n");
    }

    /// <summary>
    /// Deletes any cache directory at the bare path, ignoring errors. The live cache is created at
    /// the path with `_1` appended.
    /// </summary>
    public static void Initialize(string path, int size_mb) {
      const string currentversion = "_1";
      foreach (var version in new string[] { "" }) {
        try {
          var path0 = path + version;
          if (System.IO.Directory.Exists(path0)) {
            Log.WriteInfo("[zendazo] deleting old-format image cache at " + path0);
            System.IO.Directory.Delete(path0, true);
          }
        } catch { }
      }
      Instance = new ImageCache(path + currentversion, size_mb);
    }

    /// <summary>
    /// For example, key `ab12ef…` maps to `data/ab/12/ab12ef…`; the key needs at least four
    /// characters.
    /// </summary>
    public string GetPath(string key) {
      return Path.Combine(Path.Combine(Path.Combine(_dir, key.Substring(0, 2)), key.Substring(2, 2)), key);
    }

    /// <summary>
    /// On success it returns the full path, an open stream positioned after the copied data, and
    /// that data's length; the caller owns the stream. On failure it returns null, disposes the
    /// stream and deletes any partial file.
    /// </summary>
    public string PutData(string key, Stream dataStream, out FileStream fileStream, out long size) {
      fileStream = null;
      size = 0;
      var fp = GetPath(key);
      try {
        var di = new DirectoryInfo(Path.GetDirectoryName(fp));
        if (!di.Exists) {
          di.Create();
        }
        fileStream = File.Open(fp, FileMode.Create, FileAccess.ReadWrite);
        dataStream.CopyTo(fileStream);
        size = fileStream.Length;
        fileStream.Flush();
        return fp;
      } catch (System.Exception e) {
        Log.WriteError(string.Format("Exception in PutData: {0}", e));
        if (File.Exists(fp)) {
          try {
            fileStream?.Dispose();
            fileStream = null;
            size = 0;
            File.Delete(fp);
          } catch (System.Exception e2) {
            Log.WriteError(string.Format("Exception cleaning up PutData: {0}", e2));
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Returns null on any read error, such as a missing file.
    /// </summary>
    public ByteBuffer GetData(string key) {
      try {
        return ByteBuffer.FromFile(GetPath(key));
      } catch {
        return null;
      }
    }

    /// <summary>
    /// The strict comparison means a total exactly equal to the limit still evicts. It walks
    /// last-used entries oldest first, deleting the file and both index entries until the new
    /// length fits. If everything is evicted and it still does not fit, the put proceeds anyway.
    /// </summary>
    private void EnsureCapacity(long len) {
      lock (_lock) {
        if (_consumedsize + len < _cachesize) return;
        // evictions?
        foreach (var p in _db.LoadPrefixedBy(new byte[] { LASTUSED_KEY })) {
          if (_consumedsize + len < _cachesize) return;
          // The url is everything after the one-byte prefix and the eight timestamp bytes.
          var url = Encoding.UTF8.GetString(p.Key, 9, p.Key.Length - 9);
          // A last-used entry whose url record is gone is skipped and left in place.
          if (_db.TryGetValue(MakeUrlKey(url), out var value)) {
            var cachedimage = new CachedImage(value);
            _consumedsize -= cachedimage.Size;
            var path = GetPath(cachedimage.Key);
            try {
              File.Delete(path);
            } catch { }
            var batch = new WriteBatch();
            batch.Delete(MakeUrlKey(url));
            // remove the original last update 
            batch.Delete(p.Key);
            _db.Write(batch);
          }
        }
      }
    }

    #region IDisposable Support
    public void Dispose() {
      _db.Dispose();
    }
    #endregion
  }
}
