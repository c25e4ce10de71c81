/*
 * Records analytics events in a LevelDB store and uploads them in debounced batches. Each key
 * starts with a record-type byte, and the constructor uses that byte to reload events, user ids,
 * super properties and local state. If loading fails, the constructor deletes the store and
 * recreates it; if that also fails, the manager disables itself. Report stamps events with the
 * registered user ids, persists them and starts a one-shot timer, whose callback sends the pending
 * events and deletes those acknowledged. Event supplies the versioned binary form used for storage
 * and the JSON form used for upload, with super properties merged into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Base;
using LevelDb;
using Eldelin;
using Zendazo.Runtime;
using Exception = System.Exception;

namespace Zalsabex.Analytics
{
	public class EventManager : IDisposable
	{
		public static EventManager Instance { get; set; }

		/// <summary>
		/// Guards every mutable field below and all database writes; FlushCallback releases it
		/// while awaiting the upload.
		/// </summary>
		private readonly object _lock = new object();
		private readonly Dictionary<string, PropertyValue> _superprops = new Dictionary<string, PropertyValue>();
		/// <summary>
		/// Holds only the latest 100 reported events, for GetDebugLog.
		/// </summary>
		private readonly Queue<Event> _recentevents = new Queue<Event>();
		private readonly LevelDb.Database _db;
		private readonly EventsProxy _eventsproxy = new EventsProxy(null);

		private bool _isdisposed = false;
		/// <summary>
		/// Set when even a freshly created store could not be opened; from then on the public
		/// methods return without effect.
		/// </summary>
		private bool _initfailed = false;
		/// <summary>
		/// Highest sequence number used in event keys, restored from the stored keys so that new
		/// keys sort after reloaded ones.
		/// </summary>
		private long _evseq = 0;
		/// <summary>
		/// Events that are stored but not yet acknowledged, each paired with its database key so it
		/// can be deleted on success.
		/// </summary>
		private List<(byte[], Event)> _pending = new List<(byte[], Event)>();
		private HashSet<string> _userids = new HashSet<string>();
		private Dictionary<string, PropertyValue> _localstate = new Dictionary<string, PropertyValue>();
		private Timer _timer = null;
		private const int DebouncePeriodMs = 60000;

		/// <summary>
		/// Values of the first key byte, which the constructor uses to tell record kinds apart.
		/// </summary>
		private const byte REC_EVENT = 1;
		private const byte REC_USERID = 2;
		private const byte REC_SUPERPROPERTY = 3;
		private const byte REC_LOCAL_STATE = 4;

		public EventManager(string datadir)
		{
			try
			{
				var dbpath = Path.Combine(datadir, "orbit_v3.db");
				try
				{
					_db = new LevelDb.Database(Path.Combine(datadir, "orbit_v3.db"));

					int nev = 0; // number of uncommitted events found

					// reload events
					var collection = new List<(byte[], Event)>();
					foreach (var entry in _db)
					{
						// An event key is the type byte followed by a long sequence number, and
						// its value is the Event serialization.
						if (entry.Key[0] == REC_EVENT)
						{
							int pos = 1;
							// restore sequence number for debounced flush
							_evseq = Math.Max(BinaryHelper.ReadLong(entry.Key, ref pos), _evseq);
							nev++;

							int pos2 = 0;
							var ev = new Event(entry.Value.Data, ref pos2);
							collection.Add((entry.Key, ev));
						}
						else if (entry.Key[0] == REC_SUPERPROPERTY)
						{
							int pos = 1;
							var name = BinaryHelper.ReadString(entry.Key, ref pos);
							int pos2 = 0;
							var value = new PropertyValue(entry.Value.Data, ref pos2);
							_superprops[name] = value;
						}
						else if (entry.Key[0] == REC_USERID)
						{
							int pos = 1;
							var name = BinaryHelper.ReadString(entry.Key, ref pos);
							// A user id record has an empty value, so only the presence of its key
							// counts.
							_userids.Add(name);
						}
						else if (entry.Key[0] == REC_LOCAL_STATE)
						{
							int pos = 1;
							var name = BinaryHelper.ReadString(entry.Key, ref pos);
							int pos2 = 0;
							var value = new PropertyValue(entry.Value.Data, ref pos2);
							_localstate[name] = value;
						}
					}
					// Reloaded events go back into the pending list, and the timer retries them
					// after the debounce period.
					_pending.AddRange(collection);
					OnEventsAdded();
					Log.WriteTrace(string.Format("[orbit] init seq={0}, pending={1}, spcount={2}, uidcount={3}", _evseq, nev, _superprops.Count, _userids.Count));
				}
				catch (Exception ex)
				{
					Log.WriteWarning("[orbit] init failed due to "+ex.Message+", reiniting");

					// Closes the partly opened database before its directory is deleted.
					try { if(_db != null) _db.Dispose(); } catch { }

					// Deletes the whole store, including unsent events, super properties, user ids
					// and local state, then opens an empty one.
					Directory.Delete(dbpath, true);
					_db = new LevelDb.Database(Path.Combine(datadir, "orbit_v3.db"));
				}
			}
			catch (Exception ex)
			{
				Log.WriteWarning(string.Format("[orbit] init failed again, disabling due to:\n{0}", ex));
				_initfailed = true;
			}
		}

		public void Reset()
		{
			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return;
			}
		}

		/// <summary>
		/// The colon check runs before the lock, so a malformed id throws even when the manager is
		/// disabled. A "zalsabex:" id first removes every stored id with that prefix, so the new id
		/// replaces them.
		/// </summary>
		public void AddUserId(string userid) {
			if (!userid.Contains(":"))
				throw new FormatException("invalid user id: " + userid + ", must have namespace prefix like 'zalsabex:XXX'");

			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return;

				if (userid.StartsWith("zalsabex:"))
				{
					// Iterates over a copy because RemoveUserId changes the set; RemoveUserId
					// takes the lock again, which is allowed because the lock is reentrant.
					foreach (var x in _userids.ToList())
					{
						if (x.StartsWith("zalsabex:"))
							RemoveUserId(x);
					}
				}

				_userids.Add(userid);
				_db.Put(PACK(REC_USERID, userid), new byte[0]);
			}
		}

		public void RemoveUserId(string userid) {
			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return;

				_userids.Remove(userid);
				_db.Delete(PACK(REC_USERID, userid));
			}
		}

		/// <summary>
		/// Each call disposes the previous timer and starts a new one, so the flush runs one
		/// debounce period after the latest addition.
		/// </summary>
		private void OnEventsAdded()
		{
			if (_initfailed || _isdisposed)
				return;

			// debounce
			if (_pending.Count > 0)
			{
				if(_timer != null)
					_timer.Dispose();
				// A period of -1 makes the timer fire only once.
				_timer = new Timer(FlushCallback, null, DebouncePeriodMs, -1);
			}
		}

		/// <summary>
		/// Runs the upload on the caller's thread up to its first await and leaves the timer
		/// running.
		/// </summary>
		public void Flush()
		{
			FlushCallback(null);
		}
		
		/// <summary>
		/// Moves the pending list into a local snapshot under the lock, so events reported during
		/// the await start a fresh list.
		/// </summary>
		private async void FlushCallback(object state)
		{
			var pend = new List<(byte[], Event)>();
			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return;

				pend.AddRange(_pending);
				_pending.Clear();
			}

			// The selector converts each event to JSON, including the super properties as they are
			// when the upload enumerates it.
			var results = await _eventsproxy.AddEvents(pend.Select(ch));

			lock (_lock)
			{
				if (_isdisposed)
					return;

				foreach(var entry in pend)
				{
					ushort code;
					// A result is matched by the event's first user id, ignoring case, and only a
					// code of 200 deletes the record. For ids ["zalsabex:1","web:2"] and results
					// {"ZALSABEX:1":200}, the record is deleted. A failed call or any other code
					// puts the entry back on the pending list for the next attempt.
					if (results.IsSuccess && results.Value.TryGetValueIgnoringCase(entry.Item2.UserIds.First(), out code))
					{
						if (code == 200)
						{
							_db.Delete(entry.Item1);
							continue;
						}
					}
					_pending.Add(entry);
				}
			}

			// Starts the timer again if any entries were put back.
			OnEventsAdded();
		}

		private void FlushIfNeeded()
		{
			if (_initfailed || _isdisposed)
				return;
			lock (_lock)
			{
				if (_isdisposed)
					throw new ObjectDisposedException("EventManager");
			}
		}

		private void ev_reachability_changed(NetworkReachability reachability)
		{
			if (_initfailed || _isdisposed)
				return;
			lock (_lock)
			{
				if (_isdisposed)
					throw new ObjectDisposedException("EventManager");
				FlushIfNeeded();
			}
		}

		/// <summary>
		/// If any event's Type lacks a '.', the method returns without recording any of the events.
		/// </summary>
		public void Report(params Event[] evs) {
			if (_initfailed || _isdisposed)
				return;

			foreach (var ev in evs) {
				if (!ev.Type.Contains("."))
					return;
			}

			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return;

				if (_isdisposed)
					throw new ObjectDisposedException("EventManager");
				foreach (var ev in evs)
				{
					_recentevents.Enqueue(ev);
					if (_recentevents.Count > 100)
						_recentevents.Dequeue();
				}
				DebugLogChangedEvent.Invoke(h => h(this));

				using (var batch = new WriteBatch())
				{
					foreach (var ev in evs)
					{
						// Ids with the "zalsabex:" prefix are added first, so when one exists it
						// becomes the first user id that FlushCallback uses to match results.
						foreach (var x in _userids.Where(x => x.StartsWith("zalsabex:")))
							ev.UserIds.Add(x);
						foreach (var x in _userids.Where(x => !x.StartsWith("zalsabex:")))
							ev.UserIds.Add(x);

						using (var memstream = new MemoryStream())
						using (var evstream = new MemoryStream())
						{
							BinaryHelper.WriteByte(REC_EVENT, memstream);
							// The key is REC_EVENT followed by the next sequence number, which is
							// incremented before it is written.
							BinaryHelper.WriteLong(++_evseq, memstream);
							// WriteTo validates the event and throws FormatException if, for
							// example, no user ids are registered; this happens before the batch
							// is written.
							ev.WriteTo(evstream);
							var key = memstream.ToArray();
							batch.Put(key, evstream.ToArray());
							_pending.Add((key, ev));
						}
					}
					// Writes all the events of this call to the database in a single batch.
					_db.Write(batch);
				}

				OnEventsAdded();
			}
		}

		/// <summary>
		/// Returns up to n recent events, newest first, as display strings.
		/// </summary>
		public IList<string> GetDebugLog(int n=50)
		{
			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return EmptyArray<string>.Instance;

				return _recentevents.Reverse().Take(n).Select(x => x.ToString()).ToList();
			}
		}

		public event Action<EventManager> DebugLogChanged {
			add { DebugLogChangedEvent.Add(value); }
			remove { DebugLogChangedEvent.Remove(value); }
		}
		private CallingThreadEvent<Action<EventManager>> DebugLogChangedEvent;

		public void RemoveSuperProperty(string name)
		{
			if (_initfailed || _isdisposed)
				return;

			lock (_lock)
			{
				if (_isdisposed)
					throw new ObjectDisposedException("EventManager");
				_superprops.Remove(name);
				_db.Delete(PACK(REC_SUPERPROPERTY, name));
			}
		}

		/// <summary>
		/// Super properties are stored separately, not inside events; ch merges them into every
		/// event at upload time.
		/// </summary>
		public void SetSuperProperty(string name, PropertyValue value)
		{
			if (_initfailed || _isdisposed)
				return;

			lock (_lock)
			{
				if (_isdisposed)
					throw new ObjectDisposedException("EventManager");
				_superprops[name] = value;
				_db.Put(PACK(REC_SUPERPROPERTY, name), value.ToArray());
			}
		}

		/// <summary>
		/// Builds a key from the record-type byte followed by the serialized string.
		/// </summary>
		private byte[] PACK(byte b, string s)
		{
			using (var key = new MemoryStream())
			{
				BinaryHelper.WriteByte(b, key);
				BinaryHelper.WriteString(s, key);
				return key.ToArray();
			}
		}

		public void RemoveLocalState(string name)
		{
			SetLocalState(name, null);
		}

		/// <summary>
		/// A null value deletes the entry from memory and from the database.
		/// </summary>
		public void SetLocalState(string name, PropertyValue value)
		{
			lock (_lock)
			{
				if (_initfailed || _isdisposed)
					return;

				if (value == null) {
					_localstate.Remove(name);
					_db.Delete(PACK(REC_LOCAL_STATE, name));
				}
				else
				{
					_localstate[name] = value;

					using (var mem = new MemoryStream())
					{
						value.WriteTo(mem);
						_db.Put(PACK(REC_LOCAL_STATE, name), mem.ToArray());
					}
				}
			}
		}

		public bool TryGetLocalState(string name, out PropertyValue value)
		{
			lock (_lock)
			{
				if (_initfailed || _isdisposed)
				{
					value = null;
					return false;
				}

				return _localstate.TryGetValue(name, out value);
			}
		}

		/// <summary>
		/// Typed overloads that read the matching accessor of the stored PropertyValue and return
		/// the type's default value when the name is missing.
		/// </summary>
		public bool TryGetLocalState(string name, out DateTime value)
		{
			PropertyValue pv;
			if (TryGetLocalState(name, out pv))
			{
				value = pv.DateTimeValue;
				return true;
			}
			value = default(DateTime);
			return false;
		}

		public bool TryGetLocalState(string name, out bool value)
		{
			PropertyValue pv;
			if (TryGetLocalState(name, out pv))
			{
				value = pv.BoolValue;
				return true;
			}
			value = default(bool);
			return false;
		}

		public bool TryGetLocalState(string name, out double value)
		{
			PropertyValue pv;
			if (TryGetLocalState(name, out pv))
			{
				value = pv.DoubleValue;
				return true;
			}
			value = default(double);
			return false;
		}

		public bool TryGetLocalState(string name, out int value)
		{
			PropertyValue pv;
			if (TryGetLocalState(name, out pv))
			{
				value = pv.IntValue;
				return true;
			}
			value = default(int);
			return false;
		}

		public bool TryGetLocalState(string name, out string value)
		{
			PropertyValue pv;
			if (TryGetLocalState(name, out pv))
			{
				value = pv.StringValue;
				return true;
			}
			value = default(string);
			return false;
		}

		/// <summary>
		/// Takes the lock because the upload enumerates this selector outside FlushCallback's
		/// locked sections, while the super properties may be changing.
		/// </summary>
		private Base.JDictionary ch((byte[], Event) x)
		{
			lock (_lock)
			{
				return x.Item2.ToJson(_superprops);
			}
		}

		#region IDisposable implementation

		/// <summary>
		/// Dispose can be called more than once. An upload still in flight then drops its results,
		/// and its records stay in the database for the next start.
		/// </summary>
		public void Dispose()
		{
			lock (_lock)
			{
				if (_isdisposed)
					return;

				_isdisposed = true;

				try { if(_db != null) _db.Dispose(); } catch { }
				try { if (_timer != null) _timer.Dispose(); } catch { }
			}
		}

		#endregion
	}


	public sealed class Event
	{
		public const int EventSerializationVersion = 1;

		/// <summary>
		/// Filled by EventManager.Report from the registered user ids.
		/// </summary>
		internal IList<string> UserIds {
			get;
			set;
		} = new List<string>();

		public DateTime Timestamp {
			get;
			set;
		} = RealTime.UtcNow;

		public string Type {
			get;
			set;
		}

		public IDictionary<string, PropertyValue> Properties {
			get;
			set;
		} = new Dictionary<string, PropertyValue>();

		/// <summary>
		/// Requires at least one user id, a colon in every id, a non-null Type and non-null
		/// property names.
		/// </summary>
		private void Validate()
		{
			if (UserIds == null || UserIds.Count == 0)
				throw new FormatException("UserIds must be non-empty");
			if (UserIds.Any(x => !x.Contains(":")))
				throw new FormatException("All UserIds must start with a namespace, e.g. zalsabex:xxxxx, web:xxxxx");
			if (Type == null)
				throw new FormatException("Type must be non-empty");
			foreach (var pair in Properties)
			{
				if (pair.Key == null)
					throw new FormatException("Properties must have non-null names");
			}
		}

		internal byte[] ToArray()
		{
			using (var memstream = new MemoryStream())
			{
				this.WriteTo(memstream);
				return memstream.ToArray();
			}
		}

		internal void WriteTo(Stream s)
		{
			Validate();

			// The layout is a version byte, the user ids, the timestamp, the type, a property
			// count, then name/value pairs.
			BinaryHelper.WriteByte(EventSerializationVersion, s);
			BinaryHelper.WriteStringList(UserIds, s);
			BinaryHelper.WriteDateTime(Timestamp, s);
			BinaryHelper.WriteString(Type, s);
			// Drops null-valued properties before the count is written, so the count matches the
			// pairs that follow.
			var props = Properties.Where(x=>x.Value != null && !x.Value.IsNull).ToList();
			BinaryHelper.WriteInteger(props.Count, s);
			foreach (var entry in props)
			{
				BinaryHelper.WriteString(entry.Key, s);
				entry.Value.WriteTo(s);
			}
		}

		/// <summary>
		/// Throws InvalidVersionException on a version mismatch; in the EventManager constructor,
		/// that sends loading into the path that recreates the store.
		/// </summary>
		internal Event(byte[] r, ref int pos)
		{
			var ver = BinaryHelper.ReadByte(r, ref pos);
			if (ver != EventSerializationVersion)
				throw new InvalidVersionException(string.Format("when loading analytics event: expected version {0}, got {1}", EventSerializationVersion, ver));

			UserIds = BinaryHelper.ReadStringList(r, ref pos);
			Timestamp = BinaryHelper.ReadDateTime(r, ref pos);
			Type = BinaryHelper.ReadString(r, ref pos);
			var ncount = BinaryHelper.ReadInteger(r, ref pos);
			for (int i = 0; i < ncount; i++)
			{
				var key = BinaryHelper.ReadString(r, ref pos);
				var val = new PropertyValue(r, ref pos);
				Properties[key] = val;
			}
		}

		public Event()
		{
		}

		public override string ToString()
		{
			var exceptname = string.Join("\n•   ", Properties.Where(x=>x.Value != null && !x.Value.IsNull).Select(x=>string.Format("{0}:{1}:    {2}",x.Key, x.Value.Type, x.Value.ToString())));
			if (exceptname != "")
				return Type + "\n•   " + exceptname;
			return Type;
		}
		
		/// <summary>
		/// Each property key becomes "name:type". The event's own properties are written after the
		/// super properties, so one with the same name and type overwrites the super property.
		/// </summary>
		internal JDictionary ToJson(Dictionary<string, PropertyValue> superprops = null)
		{
			var props = new JDictionary();
			if (superprops != null)
			{
				foreach (var x in superprops)
					props[x.Key + ":" + x.Value.Type.ToString()] = x.Value.ToJson();
			}
			foreach (var x in this.Properties.Where(x => x.Value != null && !x.Value.IsNull))
				props[x.Key + ":" + x.Value.Type.ToString()] = x.Value.ToJson();
			
			// The "o" format writes the timestamp in ISO 8601 round-trip form.
			return new JDictionary { 
				{ "user_ids", new JList(UserIds.Select(x=>(object)x)) },
				{ "timestamp", Timestamp.ToString("o") },
				{ "type", Type },
				{ "properties", props },
			};
		}
	}
}
