/*
 * Stores HTTP responses in a LevelDB database keyed by URL and evicts the least recently used ones
 * once a byte budget is reached. Each URL has two records: a URL_KEY record holding the serialized
 * CachedRequest, and a LASTUSED_KEY record whose key embeds the last-use ticks and whose value
 * starts with the body length. Initialize rebuilds _consumedsize by summing those lengths, while
 * PutCachedRequest and EnsureCapacity keep it in step and reads refresh the last-use record.
 * TryGetCachedRequest and PutCachedRequest run under _lock, and a database that fails to open is
 * deleted and recreated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Base;
using LevelDb;
using Zalsabex.Support;
using Zendazo.Runtime;

namespace Eldelin
{
	public class HttpCache : IHttpCache
	{
		/// <summary>
		/// This is the value stored under URL_KEY; ToByteBuffer and the ByteBuffer constructor must
		/// use the same field order: Data, ETag, Expiration, LastUsed.
		/// </summary>
		public sealed class CachedRequest
		{
			public ByteBuffer Data { get; set; }

			public string ETag { get; set; }

			public DateTime? Expiration { get; set; }

			/// <summary>
			/// Holds the DateTime.UtcNow ticks of the last put or hit. The same ticks are encoded
			/// into the LASTUSED_KEY key, so changing this value means rewriting that key.
			/// </summary>
			public long LastUsed { get; set; }

			public ByteBuffer ToByteBuffer()
			{
				using (ByteBufferStream byteBufferStream = new ByteBufferStream())
				{
					BinaryHelper.WriteByteBuffer(Data, byteBufferStream);
					BinaryHelper.WriteOptionalString(ETag, byteBufferStream);
					BinaryHelper.WriteOptionalDateTime(Expiration, byteBufferStream);
					BinaryHelper.WriteLong(LastUsed, byteBufferStream);
					return byteBufferStream.Buffer.Retain();
				}
			}

			public CachedRequest()
			{
			}

			public CachedRequest(ByteBuffer bb)
			{
				int index = 0;
				byte[] data = bb.Data;
				Data = BinaryHelper.ReadByteBuffer(data, ref index);
				ETag = BinaryHelper.ReadOptionalString(data, ref index);
				Expiration = BinaryHelper.ReadOptionalDateTime(data, ref index);
				LastUsed = BinaryHelper.ReadLong(data, ref index);
			}
		}

		/// <summary>
		/// Set by the httpcachetrace command-line option; it controls the Debug trace lines.
		/// </summary>
		private static bool _trace = EldelinCommandLine.Get("httpcachetrace") != null;

		private readonly string _dbpath;

		private readonly long _cachesize;

		private readonly object _lock = new object();

		private Database _db;

		/// <summary>
		/// Sum of the Data lengths of all stored entries; it is not persisted and is recomputed by
		/// Initialize.
		/// </summary>
		private long _consumedsize;

		/// <summary>
		/// Key prefix bytes that keep the two record families apart within one database.
		/// </summary>
		private byte URL_KEY = 1;

		private byte LASTUSED_KEY = 2;

		public HttpCache(string dbpath, int size_mb)
		{
			// The cast comes before the multiplication because 4096 MB in int arithmetic would be
			// 2^32 and overflow; as a long it is 4,294,967,296 bytes.
			_cachesize = (long)size_mb * 1024 * 1024;
			_dbpath = dbpath;
			try
			{
				Initialize();
			}
			catch (LevelDb.Exception e)
			{
				global::Base.Log.WriteException("zendazo/imagecache", e);
				// A LevelDB error while opening is treated as corruption: Reset deletes the
				// directory and starts empty, and a second failure propagates.
				Reset();
			}
		}

		private void Reset()
		{
			lock (_lock)
			{
				global::Base.Log.WriteWarning("[httpcache] clearing cache due to corruption");
				if (_db != null)
				{
					Database db = _db;
					_db = null;
					db.Dispose();
				}
				try
				{
					// Deletion errors are ignored, and Initialize then opens whatever is left.
					Directory.Delete(_dbpath, true);
				}
				catch
				{
				}
				Initialize();
			}
		}

		private void Initialize()
		{
			lock (_lock)
			{
				if (_db != null)
				{
					Database db = _db;
					_db = null;
					db.Dispose();
				}
				_db = new Database(_dbpath);
				int num = 0;
				_consumedsize = 0L;
				// Only the last-used records are read, since their values begin with the body
				// length written by MakeLastUsedValue.
				foreach (KeyValuePair<byte[], ByteBuffer> item in _db.LoadPrefixedBy(new byte[1] { LASTUSED_KEY }))
				{
					int index = 0;
				    var size = BinaryHelper.ReadLong(item.Value.Data, ref index);
					_consumedsize += size;
					num++;
				}
				global::Base.Log.WriteTrace("[httpcache] loaded {0} cache entries from {1}, current: {2}mb / {3}mb", num, _dbpath, _consumedsize / 1048576, _cachesize / 1048576);
			}
		}

		/// <summary>
		/// The key is a prefix byte, then the ticks as 8 big-endian bytes, then the UTF-8 URL, so a
		/// 3-byte URL gives a 12-byte key. Big-endian ticks make LevelDB's bytewise key order match
		/// time order, so a prefix scan meets the least recently used entry first.
		/// </summary>
		private byte[] MakeLastUsedKey(long lastused, string url)
		{
			byte[] array = new byte[Encoding.UTF8.GetByteCount(url) + 9];
			array[0] = LASTUSED_KEY;
			array[1] = (byte)((lastused >> 56) & 0xFF);
			array[2] = (byte)((lastused >> 48) & 0xFF);
			array[3] = (byte)((lastused >> 40) & 0xFF);
			array[4] = (byte)((lastused >> 32) & 0xFF);
			array[5] = (byte)((lastused >> 24) & 0xFF);
			array[6] = (byte)((lastused >> 16) & 0xFF);
			array[7] = (byte)((lastused >> 8) & 0xFF);
			array[8] = (byte)(lastused & 0xFF);
			Encoding.UTF8.GetBytes(url, 0, url.Length, array, 9);
			return array;
		}

		private byte[] MakeUrlKey(string url)
		{
			byte[] array = new byte[Encoding.UTF8.GetByteCount(url) + 1];
			array[0] = URL_KEY;
			Encoding.UTF8.GetBytes(url, 0, url.Length, array, 1);
			return array;
		}

		public bool TryGetCachedRequest(string url, out string etag, out ByteBuffer content)
		{
			lock (_lock)
			{
				ByteBuffer value;
				if (_db.TryGetValue(MakeUrlKey(url), out value))
				{
					// A hit refreshes the entry's last-use record, which moves it to the end of
					// the eviction order.
					UpdateLastUsedTime(url);
					CachedRequest cachedRequest = new CachedRequest(value);
					etag = cachedRequest.ETag;
					// With an expiration set: no ETag and expired gives a miss; an ETag and not
					// yet expired withholds the ETag; an ETag and expired returns it with the
					// content. With no expiration, the stored ETag is returned as is.
					if (cachedRequest.Expiration.HasValue)
					{
						if (etag == null)
						{
							if (DateTime.UtcNow >= cachedRequest.Expiration.Value)
							{
								etag = null;
								content = null;
								return false;
							}
						}
						else if (DateTime.UtcNow < cachedRequest.Expiration.Value)
						{
							etag = null;
						}
					}
					content = cachedRequest.Data;
					if (_trace)
					{
						Debug.WriteDebug("[broker/httpcache] CACHE HIT URL={0} ETAG={1} CONTENTLENGTH={2}", url, etag, content.Length);
					}
					return true;
				}
				if (_trace)
				{
					Debug.WriteDebug("[broker/httpcache] CACHE MISS URL={0}", url);
				}
				etag = null;
				content = null;
				return false;
			}
		}

		/// <summary>
		/// The last-used record's value puts the body length first, where Initialize reads it,
		/// followed by the URL.
		/// </summary>
		private ByteBuffer MakeLastUsedValue(string url, CachedRequest req)
		{
			using (ByteBufferStream byteBufferStream = new ByteBufferStream())
			{
				BinaryHelper.WriteLong(req.Data.Length, byteBufferStream);
				BinaryHelper.WriteString(url, byteBufferStream);
				return byteBufferStream.Buffer.Retain();
			}
		}

		public void PutCachedRequest(string url, string etag, TimeSpan? max_age, ByteBuffer content)
		{
			lock (_lock)
			{
				CachedRequest cachedRequest = new CachedRequest
				{
					Data = content,
					ETag = etag,
					Expiration = ((!max_age.HasValue) ? ((DateTime?)null) : new DateTime?(DateTime.UtcNow + max_age.Value)),
					LastUsed = DateTime.UtcNow.Ticks
				};
				if (_trace)
				{
					Debug.WriteDebug("[broker/httpcache] PUT CACHED URL={0} ETAG={1} MAX_AGE={2} CONTENTLENGTH={3}", url, etag, max_age, content.Length);
				}
				ByteBuffer value;
				if (_db.TryGetValue(MakeUrlKey(url), out value))
				{
					CachedRequest cachedRequest2 = new CachedRequest(value);
					_consumedsize -= cachedRequest2.Data.Length;
					// The old last-use key is removed before EnsureCapacity runs, because its scan
					// could otherwise reach this URL and subtract its size a second time after the
					// subtraction above.
					_db.Delete(MakeLastUsedKey(cachedRequest2.LastUsed, url));
					EnsureCapacity(content.Length);
					_consumedsize += cachedRequest.Data.Length;
					if (_trace)
					{
						Debug.WriteDebug("[broker/httpcache] consumedsize => {0}", _consumedsize);
					}
					WriteBatch writeBatch = new WriteBatch();
					writeBatch.Delete(MakeLastUsedKey(cachedRequest2.LastUsed, url));
					writeBatch.Put(MakeLastUsedKey(cachedRequest.LastUsed, url), MakeLastUsedValue(url, cachedRequest));
					writeBatch.Put(MakeUrlKey(url), cachedRequest.ToByteBuffer());
					_db.Write(writeBatch);
				}
				else
				{
					EnsureCapacity(content.Length);
					_consumedsize += cachedRequest.Data.Length;
					if (_trace)
					{
						Debug.WriteDebug("[broker/httpcache] consumedsize => {0}", _consumedsize);
					}
					WriteBatch writeBatch2 = new WriteBatch();
					writeBatch2.Put(MakeLastUsedKey(cachedRequest.LastUsed, url), MakeLastUsedValue(url, cachedRequest));
					writeBatch2.Put(MakeUrlKey(url), cachedRequest.ToByteBuffer());
					_db.Write(writeBatch2);
				}
			}
		}

		/// <summary>
		/// Takes no lock of its own; TryGetCachedRequest calls it while holding _lock. The old
		/// last-use key is deleted and the new one written in one batch, because the key changes
		/// with the ticks.
		/// </summary>
		public void UpdateLastUsedTime(string url)
		{
			ByteBuffer value;
			if (_db.TryGetValue(MakeUrlKey(url), out value))
			{
				if (_trace)
				{
					Debug.WriteDebug("[broker/httpcache] UPDATING LAST USED URL={0}", url);
				}
				CachedRequest cachedRequest = new CachedRequest(value);
				WriteBatch writeBatch = new WriteBatch();
				writeBatch.Delete(MakeLastUsedKey(cachedRequest.LastUsed, url));
				cachedRequest.LastUsed = DateTime.UtcNow.Ticks;
				writeBatch.Put(MakeLastUsedKey(cachedRequest.LastUsed, url), MakeLastUsedValue(url, cachedRequest));
				writeBatch.Put(MakeUrlKey(url), cachedRequest.ToByteBuffer());
				_db.Write(writeBatch);
			}
		}

		/// <summary>
		/// Evicts entries from the oldest last-use key onward until len more bytes fit strictly
		/// below _cachesize. For example, with a 10 MB budget, 9.5 MB used and len of 1 MB, entries
		/// are removed until less than 9 MB remains. A len at or above the budget evicts every
		/// entry.
		/// </summary>
		private void EnsureCapacity(long len)
		{
			lock (_lock)
			{
				if (_consumedsize + len >= _cachesize)
				{
					foreach (KeyValuePair<byte[], ByteBuffer> item in _db.LoadPrefixedBy(new byte[1] { LASTUSED_KEY }))
					{
						if (_consumedsize + len < _cachesize)
						{
							break;
						}
						// The bytes after the prefix byte and the 8 tick bytes are the URL.
						string @string = Encoding.UTF8.GetString(item.Key, 9, item.Key.Length - 9);
						ByteBuffer value;
						// A last-use key whose URL record is missing is skipped and left in place.
						if (_db.TryGetValue(MakeUrlKey(@string), out value))
						{
							CachedRequest cachedRequest = new CachedRequest(value);
							_consumedsize -= cachedRequest.Data.Length;
							if (_trace)
							{
								Debug.WriteDebug("[broker/httpcache] consumedsize => {0}", _consumedsize);
							}
							WriteBatch writeBatch = new WriteBatch();
							if (_trace)
							{
								Debug.WriteDebug("[broker/httpcache] AT CAPACITY, DELETING URL={0}", @string);
							}
							writeBatch.Delete(MakeUrlKey(@string));
							writeBatch.Delete(item.Key);
							_db.Write(writeBatch);
						}
					}
				}
			}
		}

		public void Dispose()
		{
			_db.Dispose();
		}
	}
}
