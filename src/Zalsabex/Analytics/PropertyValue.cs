/*
 * Wraps one typed analytics value (a scalar or an array of long, double, DateTime, bool or string)
 * with a type tag, and posts batches of event dictionaries to an HTTP events service. Implicit
 * conversions and typed constructors normalise inputs (ints widened to long, DateTimes moved to
 * UTC, Guid and Sooid turned into strings) so the casts in WriteTo, ToString and ToJson find the
 * stored type they expect. WriteTo and the byte-reading constructor form a matched binary format:
 * an int tag followed by the payload. EventsProxy's AddEvents calls Push and turns the reply's
 * "results" object into a map of string keys to numeric codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Zendazo.Runtime;
using Zalsabex.ServiceProxies;
using Eldelin;

namespace Zalsabex.Analytics
{
    /// <summary>
    /// The tag in _type decides how _value is cast everywhere, so the two must agree; only the
    /// typed constructors and conversions below guarantee that.
    /// </summary>
    public sealed class PropertyValue
    {
        private PropertyValueType _type;
        private object _value;
    
        /// <summary>
        /// Accepts any object without checking it against the tag; a mismatch, such as a boxed int
        /// under INTEGER, surfaces later as an InvalidCastException in WriteTo, ToJson or ToString.
        /// </summary>
        public PropertyValue(PropertyValueType type, object value)
        {
            _type = type;
            _value = value;
        }
    
        public PropertyValueType Type { get { return _type; } }
    
        /// <summary>
        /// Serialises through WriteTo into a temporary MemoryStream and returns its contents,
        /// giving the same bytes the reading constructor consumes.
        /// </summary>
        internal byte[] ToArray()
        {
            using (MemoryStream temp = new MemoryStream())
            {
                WriteTo(temp);
                return temp.ToArray();
            }
        }
    
        /// <summary>
        /// Layout is the tag as an int, then the payload written by the BinaryHelper method for
        /// that tag; the reading constructor must keep exactly this order.
        /// </summary>
        internal void WriteTo(Stream s)
        {
            BinaryHelper.WriteInteger((int)_type, s);
    
            switch (_type)
            {
                // Unboxing needs the stored object to be a long exactly, which is why the int
                // constructors and conversions widen with Convert.ToInt64 first.
                case PropertyValueType.INTEGER:                 BinaryHelper.WriteLong((long)_value, s); break;
                case PropertyValueType.FLOAT:                   BinaryHelper.WriteDouble((double)_value, s); break;
                case PropertyValueType.TIMESTAMP:               BinaryHelper.WriteDateTime((DateTime)_value, s); break;
                case PropertyValueType.BOOLEAN:                 BinaryHelper.WriteBoolean((bool)_value, s); break;
                case PropertyValueType.STRING:                  BinaryHelper.WriteString((string)_value, s); break;
                case PropertyValueType.INTEGER_REPEATED:        BinaryHelper.WriteLongList((long[])_value, s); break;
                case PropertyValueType.FLOAT_REPEATED:          BinaryHelper.WriteDoubleList((double[])_value, s); break;
                case PropertyValueType.TIMESTAMP_REPEATED:      BinaryHelper.WriteDateTimeList((DateTime[])_value, s); break;
                case PropertyValueType.BOOLEAN_REPEATED:        BinaryHelper.WriteBooleanList((bool[])_value, s); break;
                case PropertyValueType.STRING_REPEATED:         BinaryHelper.WriteStringList((string[])_value, s); break;
                default: throw new InvalidOperationException(string.Format("Invalid Type: {0}", _type));
            }
        }
    
        /// <summary>
        /// Reads the tag at pos, then the payload, leaving pos just past this value so a caller can
        /// read several values back to back from one buffer.
        /// </summary>
        internal PropertyValue(byte[] r, ref int pos)
        {
            _type = (PropertyValueType)BinaryHelper.ReadInteger(r, ref pos);
    
            switch (_type)
            {
                case PropertyValueType.INTEGER:                 _value = BinaryHelper.ReadLong(r, ref pos); break;
                case PropertyValueType.FLOAT:                   _value = BinaryHelper.ReadDouble(r, ref pos); break;
                case PropertyValueType.TIMESTAMP:               _value = BinaryHelper.ReadDateTime(r, ref pos); break;
                case PropertyValueType.BOOLEAN:                 _value = BinaryHelper.ReadBoolean(r, ref pos); break;
                case PropertyValueType.STRING:                  _value = BinaryHelper.ReadString(r, ref pos); break;
                case PropertyValueType.INTEGER_REPEATED:        _value = BinaryHelper.ReadLongList(r, ref pos); break;
                case PropertyValueType.FLOAT_REPEATED:          _value = BinaryHelper.ReadDoubleList(r, ref pos); break;
                case PropertyValueType.TIMESTAMP_REPEATED:      _value = BinaryHelper.ReadDateTimeList(r, ref pos); break;
                case PropertyValueType.BOOLEAN_REPEATED:        _value = BinaryHelper.ReadBooleanList(r, ref pos); break;
                case PropertyValueType.STRING_REPEATED:         _value = BinaryHelper.ReadStringList(r, ref pos); break;
                // An unknown tag stops reading here, because the payload length cannot be known
                // without it.
                default: throw new InvalidOperationException(string.Format("Invalid Type: {0}", _type));
            }
        }
    
        /// <summary>
        /// A null value gives "" whatever the tag; arrays are joined with commas and no spaces,
        /// e.g. a long array {1, 2} gives "1,2".
        /// </summary>
        public override string ToString()
        {
            if (_value == null)
                return "";
    
            switch (_type)
            {
                case PropertyValueType.INTEGER:                 return _value.ToString();
                case PropertyValueType.FLOAT:                   return _value.ToString();
                // The "o" round-trip format keeps the UTC kind, e.g. 2020-01-02T03:04:05.0000000Z;
                // the repeated timestamp case below uses DateTime's default ToString instead.
                case PropertyValueType.TIMESTAMP:               return ((DateTime)_value).ToString("o");
                case PropertyValueType.BOOLEAN:                 return _value.ToString();
                case PropertyValueType.STRING:                  return _value.ToString();
                case PropertyValueType.INTEGER_REPEATED:        return string.Join(",", ((long[])_value).Select(x => x.ToString()));
                case PropertyValueType.FLOAT_REPEATED:          return string.Join(",", ((double[])_value).Select(x => x.ToString()));
                case PropertyValueType.TIMESTAMP_REPEATED:      return string.Join(",", ((DateTime[])_value).Select(x => x.ToString()));
                case PropertyValueType.BOOLEAN_REPEATED:        return string.Join(",", ((bool[])_value).Select(x => x.ToString()));
                case PropertyValueType.STRING_REPEATED:         return string.Join(",", ((string[])_value));
                default: throw new InvalidOperationException(string.Format("Invalid Type: {0}", _type));
            }
        }
    
        /// <summary>
        /// Scalars go out as the boxed value itself, timestamps as "o" strings, and arrays as a
        /// JList of boxed elements for the JSON serialiser.
        /// </summary>
        internal object ToJson()
        {
            switch (_type)
            {
                case PropertyValueType.INTEGER:                 return _value;
                case PropertyValueType.FLOAT:                   return _value;
                case PropertyValueType.TIMESTAMP:               return ((DateTime)_value).ToString("o");
                case PropertyValueType.BOOLEAN:                 return _value;
                case PropertyValueType.STRING:                  return _value;
                case PropertyValueType.INTEGER_REPEATED:        return new JList(((long[])_value).Select(x => (object)x));
                case PropertyValueType.FLOAT_REPEATED:          return new JList(((double[])_value).Select(x => (object)x));
                case PropertyValueType.TIMESTAMP_REPEATED:      return new JList(((DateTime[])_value).Select(x => (object)x.ToString("o")));
                case PropertyValueType.BOOLEAN_REPEATED:        return new JList(((bool[])_value).Select(x => (object)x));
                case PropertyValueType.STRING_REPEATED:         return new JList(((string[])_value).Select(x => (object)x));
                default: throw new InvalidOperationException(string.Format("Invalid Type: {0}", _type));
            }
        }
    
        public bool IsNull { get { return _value == null; } }
        public string StringValue { get { return (string)_value; } }
        /// <summary>
        /// Convert.ToInt32 narrows the stored long, so values outside the int range throw
        /// OverflowException; a null value gives 0.
        /// </summary>
        public int IntValue { get { return Convert.ToInt32(_value); } }
        /// <summary>
        /// A direct unbox, so it works only on a FLOAT value; calling it on an INTEGER throws
        /// InvalidCastException.
        /// </summary>
        public double DoubleValue { get { return (double)_value; } }
        public bool BoolValue { get { return (bool)_value; } }
        public DateTime DateTimeValue { get { return (DateTime)_value; } }
    
        public PropertyValue(string s) : this(PropertyValueType.STRING, s) { }
        public PropertyValue(double d) : this(PropertyValueType.FLOAT, d) { }
        /// <summary>
        /// Widened to long so INTEGER always holds a boxed long, as the (long) casts in WriteTo and
        /// the reading side require.
        /// </summary>
        public PropertyValue(int i) : this(PropertyValueType.INTEGER, Convert.ToInt64(i)) { }
        public PropertyValue(long i) : this(PropertyValueType.INTEGER, i) { }
        public PropertyValue(bool b) : this(PropertyValueType.BOOLEAN, b) { }
        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local time, so the same clock reading can
        /// be stored differently on machines in different time zones.
        /// </summary>
        public PropertyValue(DateTime ts) : this(PropertyValueType.TIMESTAMP, ts.ToUniversalTime()) { }
        /// <summary>
        /// A null sequence keeps a null array under the repeated tag; otherwise ToArray takes a
        /// snapshot, so later changes to the source do not reach this value.
        /// </summary>
        public PropertyValue(IEnumerable<string> s) : this(PropertyValueType.STRING_REPEATED, s == null ? (string[])null : s.ToArray()) { }
        public PropertyValue(IEnumerable<double> d) : this(PropertyValueType.FLOAT_REPEATED, d == null ? (double[])null : d.ToArray()) { }
        public PropertyValue(IEnumerable<int> i) : this(PropertyValueType.INTEGER_REPEATED, i == null ? (long[])null : i.Select(x => Convert.ToInt64(x)).ToArray()) { }
        public PropertyValue(IEnumerable<long> i) : this(PropertyValueType.INTEGER_REPEATED, i == null ? (long[])null : i.ToArray()) { }
        public PropertyValue(IEnumerable<bool> b) : this(PropertyValueType.BOOLEAN_REPEATED, b == null ? (bool[])null : b.ToArray()) { }
        public PropertyValue(IEnumerable<DateTime> ts) : this(PropertyValueType.TIMESTAMP_REPEATED, ts == null ? (DateTime[])null : ts.Select(x => x.ToUniversalTime()).ToArray()) { }
    
        public static implicit operator PropertyValue(int v) { return new PropertyValue(Convert.ToInt64(v)); }
        public static implicit operator PropertyValue(long v) { return new PropertyValue(v); }
        public static implicit operator PropertyValue(double v) { return new PropertyValue(v); }
        public static implicit operator PropertyValue(string v) { return new PropertyValue(v); }
        public static implicit operator PropertyValue(bool v) { return new PropertyValue(v); }
        /// <summary>
        /// Guid and Sooid have no tag of their own and are stored as STRING through ToString.
        /// </summary>
        public static implicit operator PropertyValue(Guid v) { return new PropertyValue(v.ToString()); }
        public static implicit operator PropertyValue(Sooid v) { return new PropertyValue(v.ToString()); }
        /// <summary>
        /// A null nullable still produces a STRING value, with IsNull true, rather than a null
        /// PropertyValue.
        /// </summary>
        public static implicit operator PropertyValue(Guid? v) { return new PropertyValue(v == null ? (string)null : v.Value.ToString()); }
        public static implicit operator PropertyValue(Sooid? v) { return new PropertyValue(v == null ? (string)null : v.Value.ToString()); }
        /// <summary>
        /// Each int is widened to long before the IEnumerable&lt;long&gt; constructor runs; the
        /// casts in the other list and array conversions pick the matching sequence constructor.
        /// </summary>
        public static implicit operator PropertyValue(List<int> v) { return new PropertyValue(v == null ? (IEnumerable<long>)null : v.Select(x => Convert.ToInt64(x))); }
        public static implicit operator PropertyValue(List<long> v) { return new PropertyValue((IEnumerable<long>)v); }
        public static implicit operator PropertyValue(List<double> v) { return new PropertyValue((IEnumerable<double>)v); }
        public static implicit operator PropertyValue(List<string> v) { return new PropertyValue((IEnumerable<string>)v); }
        public static implicit operator PropertyValue(List<bool> v) { return new PropertyValue((IEnumerable<bool>)v); }
        public static implicit operator PropertyValue(List<Guid> v) { return new PropertyValue(v == null ? (IEnumerable<string>)null : v.Select(x => x.ToString())); }
        public static implicit operator PropertyValue(List<Sooid> v) { return new PropertyValue(v == null ? (IEnumerable<string>)null : v.Select(x => x.ToString())); }
        public static implicit operator PropertyValue(int[] v) { return new PropertyValue(v == null ? (IEnumerable<long>)null : v.Select(x => Convert.ToInt64(x))); }
        public static implicit operator PropertyValue(long[] v) { return new PropertyValue((IEnumerable<long>)v); }
        public static implicit operator PropertyValue(double[] v) { return new PropertyValue((IEnumerable<double>)v); }
        public static implicit operator PropertyValue(string[] v) { return new PropertyValue((IEnumerable<string>)v); }
        public static implicit operator PropertyValue(bool[] v) { return new PropertyValue((IEnumerable<bool>)v); }
        public static implicit operator PropertyValue(Guid[] v) { return new PropertyValue(v == null ? (IEnumerable<string>)null : v.Select(x => x.ToString())); }
        public static implicit operator PropertyValue(Sooid[] v) { return new PropertyValue(v == null ? (IEnumerable<string>)null : v.Select(x => x.ToString())); }
    }

    public class EventsProxy : BaseProxy
    {
        /// <summary>
        /// The constructor passes a lambda rather than the field's current value, so the base class
        /// reads this field each time it calls the lambda.
        /// </summary>
        public static string OverrideBaseUrl;
    
        public EventsProxy(string baseurl = null)
            : base("https://events.example/", 1, "eventservice", () => OverrideBaseUrl, baseurl)
        {
        }
    
        /// <summary>
        /// Starts from the base class's parameters and turns Trace off for every request this proxy
        /// sends.
        /// </summary>
        protected override Eldelin.EasyHttp.Params DefaultParams()
        {
            var p = base.DefaultParams();
            p.Trace = false;
            return p;
        }
    
        /// <summary>
        /// The body is {"events": [...], "branch": branch}; a null events sequence throws
        /// ArgumentNullException from Select before anything is sent.
        /// </summary>
        public Task<Result<JDictionary>> Push(IEnumerable<JDictionary> events, string branch = "stable", CancellationToken ctok = default(CancellationToken))
        { return PostJSON("events/push", new JDictionary {{ "events", new JList(events.Select(x => (object)x)) }, { "branch", branch }}, ctok); }

        // Pushes the events; the reply's "results" gives, per user id (the first of each event), a code: 200 = stored.
        public async Task<Result<Dictionary<string, ushort>>> AddEvents(IEnumerable<JDictionary> events)
        {
            // ConfigureAwait(false) lets the rest of the method continue without returning to the
            // caller's synchronisation context.
            var r = await Push(events).ConfigureAwait(false);
            // A failed call is rewrapped into the new result type so the caller sees the failure
            // rather than an empty map.
            if (!r.IsSuccess)
                return new Result<Dictionary<string, ushort>>(r);
            var codes = new Dictionary<string, ushort>();
            // A reply without "results" is treated as an empty object, so AddEvents then succeeds
            // with an empty dictionary.
            foreach (var x in r.Value.GetOptDictionary("results") ?? new JDictionary())
                codes[(string)x.Key] = Convert.ToUInt16(x.Value);
            // The dictionary is returned as a successful Result through an implicit conversion.
            return codes;
        }
    
    }
}
