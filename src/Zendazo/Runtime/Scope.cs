/*
 * Holds variable values for one lexical level, linked through Parent up to a root. Named slots
 * come from a descriptor whose entries must be sorted ordinally by name for the binary search, and
 * an entry may carry initializer code that runs on first read. Names absent from every descriptor
 * live in per-scope dynamic dictionaries, and new ones are created on the nearest global scope.
 * Equations subscribe per slot or per dynamic name, and writes dirty those subscribers. Compiled
 * code addresses slots by (scopeidx, slotidx), where scopeidx counts parents upward.
 */
using System;
using System.Collections.Generic;

namespace Zendazo.Runtime {

	public class Scope : IScope {
		private readonly ZendazoContext _cx;
		/// <summary>
		/// Marks the scope that receives names never declared anywhere in the chain.
		/// </summary>
		private readonly bool _isglobal;
		
		public readonly Scope Parent;
		public readonly BrooxScope ScopeDescriptor;
		public readonly Value[] Values;

		// index matches scopedescriptor
		// it'll have the same length as Values, but will only be populated if there are subscribers to notification
		public NotificationList[] Notifications;

		/// <summary>
		/// Values for names not in this descriptor, keyed by name.
		/// </summary>
		private Dictionary<string, Value> _dynamicvals;
		private Dictionary<string, NotificationList> _dynamicnotifications;

		public Scope(ZendazoContext cx, Scope parent, BrooxScope scopedesc, bool isglobal = false) {
			_cx = cx;
			_isglobal = isglobal;
			Parent = parent;
			ScopeDescriptor = scopedesc ?? BrooxScope.Empty;
			// Every slot starts null, meaning not yet initialized. The first read runs the entry's
			// code or stores Undefined.
			Values = new Value[ScopeDescriptor.Entries.Length];
		}
		
		public void Set(string s, object value) {
			Set(s, _cx.Binding.MakeDynamic(value));
		}

		public void Set(string s, bool value) {
			Set(s, Value.Make(value));
		}

		public void Set(string s, int value) {
			Set(s, Value.Make(value));
		}

		public void Set(string s, double value) {
			Set(s, Value.Make(value));
		}

		public void Set(string s, string value) {
			Set(s, Value.Make(value));
		}

		/// <summary>
		/// The callback is not invoked here but on the first read of the value.
		/// </summary>
		public void Set(string s, Func<object> value) {
			Set(s, new LazyScopeEntryValue(_cx, value));
		}

		public void Set(string name, Value val) {
			Set(name, val, null);
		}

		public Value Get(string name) {
			return Get(name, null);
		}


		public void Subscribe(string name, Equation eq) {
			Subscribe(name, eq, null);
		}

		public void Unsubscribe(string name, Equation eq) {
			Unsubscribe(name, eq, null);
		}

		/// <summary>
		/// Lookup order is this scope's slot, then its dynamic entry, then the parent. At the root,
		/// an unknown name becomes a new dynamic value in the nearest global scope, which is the
		/// first global scope met while walking up. Storing a new name therefore needs a global
		/// scope somewhere in the chain.
		/// </summary>
		private void Set(string name, Value val, Scope nearestglobal) {
			if (nearestglobal == null && _isglobal) { nearestglobal = this; }
			
			var idx = _BinarySearch(name);
			if (idx >= 0) {
				Values[idx] = val;
				// Writes by name dirty subscribers even for NoDeps entries, unlike Set by index.
				if (Notifications != null) { Notifications[idx].Dirty(); }
				return;
			}
			else {
				Value existingdynamic;
				if (_dynamicvals != null && _dynamicvals.TryGetValue(name, out existingdynamic)) {
					_dynamicvals[name] = val;
					NotificationList targets;
					if (_dynamicnotifications != null && _dynamicnotifications.TryGetValue(name, out targets)) {
						targets.Dirty();
					}
					return;
				}
				if (Parent == null) {
					if (nearestglobal._dynamicvals == null) {
						nearestglobal._dynamicvals = new Dictionary<string, Value>();
					}
					nearestglobal._dynamicvals[name] = val;
					return;
				}
				else {
					Parent.Set(name, val, nearestglobal);
					return;
				}
			}
		}
		
		private Value Get(string name, Scope nearestglobal) {
			if (nearestglobal == null && _isglobal) { nearestglobal = this; }
			
			var idx = _BinarySearch(name);
			if (idx >= 0) {
				var val = Values[idx];
				// A null slot is initialized on first read: Undefined when the entry has no code,
				// or else the result of running that code in this scope. An exception leaves the
				// slot null for a retry.
				if (val == null) {
					// potentially dynamic value
					var targetcode = ScopeDescriptor.Entries[idx].Code;
					if (targetcode == null) {
						return Values[idx] = Value.UndefinedValue;
					}
					else {
						var sw = System.Diagnostics.Stopwatch.StartNew();
						var interp = new Interpreter(_cx);
						val = Values[idx] = interp.Run(
							this, 
							targetcode, 
							ArgList.Empty, 
							"lazy variable " + ScopeDescriptor.Entries[idx].Name + " in scope " + ScopeDescriptor.Ptr.ToString("x6"));
						sw.Stop();
					}
				}
				return val;
			}
			else {
				Value existingdynamic;
				if (_dynamicvals != null && _dynamicvals.TryGetValue(name, out existingdynamic)) {
					return existingdynamic;
				}
				if (Parent != null) {
					return Parent.Get(name, nearestglobal);
				}
				else {
					if (nearestglobal._dynamicvals == null) {
						nearestglobal._dynamicvals = new Dictionary<string, Value>();
					}
					// Reading an unknown name records Undefined in the nearest global scope. A
					// later Subscribe by name then finds it instead of failing with the invariant
					// error.
					return nearestglobal._dynamicvals[name] = Value.UndefinedValue;
				}
			}

		}

		/// <summary>
		/// scopeidx 0 is this scope and 2 is the grandparent. nodeps reports the descriptor's
		/// NoDeps flag for the slot. Uninitialized slots are filled the same way as in the name
		/// lookup.
		/// </summary>
		public Value Get(int scopeidx, int slotidx, out bool nodeps) {
			if (scopeidx == 0) {
				if (slotidx >= Values.Length) {
					throw new IndexOutOfRangeException("slot index out of range! " + slotidx + " >= " + Values.Length);
				}
				var val = Values[slotidx];
				if (val == null) {
					// potentially dynamic value
					var targetcode = ScopeDescriptor.Entries[slotidx].Code;
					if (targetcode == null) {
						val = Values[slotidx] = Value.UndefinedValue;
					}
					else {
						var sw = System.Diagnostics.Stopwatch.StartNew();
						var interp = new Interpreter(_cx);
						val = Values[slotidx] = interp.Run(
							this, 
							targetcode, 
							ArgList.Empty, 
							"lazy variable " + ScopeDescriptor.Entries[slotidx].Name + " in scope " + ScopeDescriptor.Ptr.ToString("x6"));
						sw.Stop();
					}
				}
				nodeps = ScopeDescriptor.Entries[slotidx].NoDeps;
				return val;
			}
			else {
				return Parent.Get(scopeidx - 1, slotidx, out nodeps);
			}
		}
		
		private void Subscribe(string name, Equation eq, Scope nearestglobal) {
			if (nearestglobal == null && _isglobal) { nearestglobal = this; }
			
			var idx = _BinarySearch(name);
			if (idx >= 0) {
				if (Notifications == null) {
					// Allocated on first subscription with the same length as Values, which is why
					// most scopes never hold it.
					Notifications = new NotificationList[Values.Length];
				}
				// The struct result must be stored back, or the subscription is lost.
				Notifications[idx] = Notifications[idx].Subscribe(eq);
				return;
			}
			else {
				Value existingdynamic;
				if (_dynamicvals != null && _dynamicvals.TryGetValue(name, out existingdynamic)) {
					if (_dynamicnotifications == null) {
						_dynamicnotifications = new Dictionary<string, NotificationList>();
					}
					NotificationList targets;
					if (!_dynamicnotifications.TryGetValue(name, out targets)) {
						targets = new NotificationList();
					}
					// Mutates the local copy, which the next line writes back into the dictionary.
					targets.Subscribe(eq);
					_dynamicnotifications[name] = targets;
					return;
				}
				if (Parent != null) {
					Parent.Subscribe(name, eq, nearestglobal);
					return;
				}
				else {
					// Subscribe by name never creates a dynamic entry. The name must already have
					// been read or set in the chain.
					throw new ZendazoRuntimeException("invariant broken: subscribe without get/set");
				}
			}

		}

		private void Unsubscribe(string name, Equation eq, Scope nearestglobal) {
			if (nearestglobal == null && _isglobal) { nearestglobal = this; }
			
			var idx = _BinarySearch(name);
			if (idx >= 0) {
				if (Notifications == null) {
					Notifications = new NotificationList[Values.Length];
				}
				Notifications[idx] = Notifications[idx].Unsubscribe(eq);
				return;
			}
			else {
				Value existingdynamic;
				if (_dynamicvals != null && _dynamicvals.TryGetValue(name, out existingdynamic)) {
					if (_dynamicnotifications == null) {
						_dynamicnotifications = new Dictionary<string, NotificationList>();
					}
					NotificationList targets;
					if (!_dynamicnotifications.TryGetValue(name, out targets)) {
						throw new ZendazoRuntimeException("unmatched unsubscribe");
					}
					targets.Unsubscribe(eq);
					_dynamicnotifications[name] = targets;
					return;
				}
				if (Parent != null) {
					Parent.Unsubscribe(name, eq, nearestglobal);
					return;
				}
				else {
					throw new ZendazoRuntimeException("invariant broken: subscribe without get/set");
				}
			}

		}
		
		/// <summary>
		/// An ordinal binary search over the descriptor entries that returns the index or -1. For
		/// ["a","c","e"], a search for "c" checks middle 1 and returns 1. A search for "d" checks
		/// 1, sets low to 2, checks 2, sets high to 2, and returns -1.
		/// </summary>
		public int _BinarySearch(string name) {
			var entries = ScopeDescriptor.Entries;
			var low = 0;
			var high = entries.Length;
			var middle = -1;
			while (high - low >= 1) {
				middle = low + (high - low) / 2;
				var cmp = string.Compare(name, entries[middle].Name, StringComparison.Ordinal);
				if (cmp > 0) {
					low = middle + 1;
				} else {					
					if (cmp < 0) {
						high = middle;
					} else {
						if (cmp == 0) { return middle; } 
					}
				}
			}
			return -1;
		}

		public void Set(int scopeidx, int slotidx, Value val) {
			if (scopeidx == 0) {
				Values[slotidx] = val;

				// Writes to NoDeps slots do not notify subscribers.
				if (!ScopeDescriptor.Entries[slotidx].NoDeps) {
					if (Notifications != null) { Notifications[slotidx].Dirty(); }
				}
			}
			else {
				Parent.Set(scopeidx - 1, slotidx, val);
			}
		}

		public Scope GetParent(int scopeidx) {
			if (scopeidx == 0) { return this; }
			else { return Parent.GetParent(scopeidx - 1); }
		}

		public void Unsubscribe(int scopeidx, int slotidx, Equation eq) {
			if (scopeidx == 0) {
				// Without a notification array no subscription can exist, so this is reported as
				// unmatched.
				if (Notifications == null) { throw new ZendazoRuntimeException("unmatched unsubscribe"); }
				Notifications[slotidx] = Notifications[slotidx].Unsubscribe(eq);
			}
			else {
				Parent.Unsubscribe(scopeidx - 1, slotidx, eq);
			}
		}

		
		public void Subscribe(int scopeidx, int slotidx, Equation eq) {
			if (scopeidx == 0) {
				if (Notifications == null) { Notifications = new NotificationList[Values.Length]; }
				Notifications[slotidx] = Notifications[slotidx].Subscribe(eq);
			}
			else {
				Parent.Subscribe(scopeidx - 1, slotidx, eq);
			}
		}
	}
}
