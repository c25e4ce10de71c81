using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eldelin;

namespace Base
{
    // Named configuration values served by the Bits config server. Parts register the key prefixes they read
    // (AddRequestPrefix); Update fetches those keys (GET <ServerUrl>?prefix=..., a JSON object key -> value) and
    // keeps them in <local app data>/Cache/bits.json, so that a later start has them without the server.
    // Get(key) gives the value or, through GetString(default), the default.
    public static class Bits
    {
        public static string ServerUrl { get; set; } = "https://bits.example/bits/";

        private static readonly object _lock = new object();
        private static readonly HashSet<string> _prefixes = new HashSet<string>();
        private static JDictionary _values;
        private static HashSet<string> _cachedprefixes;

        private static string _CachePath
        {
            get { return Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Cache", "bits.json"); }
        }

        public static void AddRequestPrefix(string prefix)
        {
            lock (_lock)
                _prefixes.Add(prefix);
        }

        public static BitsValue Get(string key)
        {
            object v;
            lock (_lock)
            {
                _LoadCache();
                _values.TryGetValue(key, out v);
            }
            return new BitsValue(v);
        }

        // Fetches from the server unless every registered prefix is already cached.
        public static Task UpdateIfUncached()
        {
            lock (_lock)
            {
                _LoadCache();
                if (_prefixes.All(_cachedprefixes.Contains))
                    return Task.FromResult(true);
            }
            return Update();
        }

        public static async Task Update()
        {
            string[] prefixes;
            lock (_lock)
                prefixes = _prefixes.ToArray();
            var r = await EasyHttp.GetAsync(new EasyHttp.Params
            {
                Url = ServerUrl + (prefixes.Length == 0 ? "" : "?" + string.Join("&", prefixes.Select(x => "prefix=" + Utils.UrlEncode(x)))),
                TimeOut = TimeSpan.FromSeconds(30),
            }).ConfigureAwait(false);
            if (!r.IsSuccess)
                throw new Exception(string.Format("[bits] update from {0} failed: {1} {2}", ServerUrl, r.StatusCode, r.Text));
            var got = (JDictionary)JSON.JsonDecode(r.Text);
            lock (_lock)
            {
                _LoadCache();
                foreach (var kv in got)
                    _values[kv.Key] = kv.Value;
                _cachedprefixes.UnionWith(prefixes);
                var cache = new JDictionary { { "prefixes", new JList(_cachedprefixes) }, { "values", _values } };
                Directory.CreateDirectory(Path.GetDirectoryName(_CachePath));
                File.WriteAllText(_CachePath, JSON.JsonEncode(cache));
            }
            Log.WriteDebug("[bits] updated {0} values from {1}", got.Count, ServerUrl);
        }

        private static void _LoadCache()
        {
            if (_values != null)
                return;
            _values = new JDictionary();
            _cachedprefixes = new HashSet<string>();
            try
            {
                if (!File.Exists(_CachePath))
                    return;
                var cache = (JDictionary)JSON.JsonDecode(File.ReadAllText(_CachePath));
                _values = cache.GetOptDictionary("values") ?? _values;
                foreach (var p in cache.GetOptList("prefixes") ?? new JList())
                    _cachedprefixes.Add((string)p);
            }
            catch (Exception e)
            {
                Log.WriteException("[bits] reading the cache failed:", e);
            }
        }
    }

    public class BitsValue
    {
        private readonly object _value;

        public BitsValue(object value)
        {
            _value = value;
        }

        public string GetString(string def)
        {
            return _value == null ? def : (_value as string ?? JSON.JsonEncode(_value));
        }

        // A JSON object value (also when the server sends it as JSON text); null when absent.
        public JDictionary GetJDictionary()
        {
            var s = _value as string;
            return s != null ? JSON.JsonDecode(s) as JDictionary : _value as JDictionary;
        }
    }
}
