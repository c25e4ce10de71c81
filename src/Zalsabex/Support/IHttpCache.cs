using System;
using Base;

namespace Zalsabex.Support
{
	// A cache of HTTP responses by URL, kept with their ETag and expiry (HttpCache).
	public interface IHttpCache : IDisposable
	{
		bool TryGetCachedRequest(string url, out string etag, out ByteBuffer content);

		void PutCachedRequest(string url, string etag, TimeSpan? max_age, ByteBuffer content);

		void UpdateLastUsedTime(string url);
	}
}
