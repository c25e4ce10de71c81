using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Base
{
    // A JSON object: keys are strings, held as object so that script code can enumerate it as KeyValuePair<object, object>.
    public class JDictionary : Dictionary<object, object>
    {
        public string GetString(string key)
        {
            object o;
            if (!TryGetValue(key, out o))
                throw new KeyNotFoundException("missing JSON property '" + key + "'");
            return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public string GetOptString(string key, string def = null)
        {
            object o;
            if (!TryGetValue(key, out o) || o == null)
                return def;
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public JList GetOptList(string key)
        {
            object o;
            return TryGetValue(key, out o) ? o as JList : null;
        }

        public JDictionary GetOptDictionary(string key)
        {
            object o;
            return TryGetValue(key, out o) ? o as JDictionary : null;
        }

        public string ToOneLine()
        {
            return JSON.JsonEncode(this);
        }

        public override string ToString()
        {
            return ToOneLine();
        }
    }

    public class JList : List<object>
    {
        public JList() { }
        public JList(IEnumerable<object> items) : base(items) { }

        public override string ToString()
        {
            return JSON.JsonEncode(this);
        }
    }

    // JSON text <-> JDictionary / JList / string / long / double / bool / null (parsing and writing by Newtonsoft.Json).
    public static class JSON
    {
        public static object JsonDecode(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read())
                    throw new JsonReaderException("unexpected text after the JSON value");
                return _FromToken(token);
            }
        }

        public static string JsonEncode(object o)
        {
            return JsonConvert.SerializeObject(o, Formatting.None);
        }

        private static object _FromToken(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    var d = new JDictionary();
                    foreach (var p in (JObject)t)
                        d[p.Key] = _FromToken(p.Value);
                    return d;
                case JTokenType.Array:
                    return new JList(((JArray)t).Select(_FromToken));
                case JTokenType.Integer:
                    var v = ((JValue)t).Value;
                    return v is long ? v : (object)double.Parse(t.ToString(), CultureInfo.InvariantCulture);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)t).Value;
            }
        }
    }
}
