/*
 * Keeps a set of selected objects that all share one type tag, and adding under a different tag
 * first empties the set. Objects are keyed by their identity hash when byref is true, otherwise by
 * their own GetHashCode, so two objects with the same key replace each other. Each Add, Remove and
 * Clear reports the change through the load context's ZendazoContext. The subscript_, property_
 * and method_ members expose the same operations to scripts.
 */
using System.Collections.Generic;
using System.Linq;

using System.Runtime.CompilerServices;
using Zendazo.Runtime;

namespace QuameRio
{
	[ZendazoObject]
	public class Selection : System.Collections.IEnumerable
	{
		private Dictionary<int, object> _selection = new Dictionary<int, object>();
		private LoadContext _loadcontext;
		private object _lastobj;
		private string _type;

		// by reference?
		private bool _byref;

		[ZendazoConstructor]
		public Selection(LoadContext loadcontext, bool byref = true) {
			_loadcontext = loadcontext;
			_byref = byref;
		}

		public object LastObject {
			get {
				return _lastobj;
			}
			set {
				_lastobj = value;
			}
		}

		public void Toggle(object o, string type) {
			// An object is only removed when it is held under the current type. A hit under
			// another type falls through to Add, which clears the set and starts a selection of
			// the new type.
			if (_type == type && Contains(o)) {
				Remove(o);
			} else {
				Add(o, type);
			}
		}

		public void Add(object o, string type) {
			// Clear current selection if it is of a different type
			if (_type != type) {
				Clear();
			}
			// A null object still clears the set on a type change, but it returns before _type is
			// assigned, so the selection ends up empty with a null type.
			if (o == null) {
				return;
			}
			if (_byref) {
				_selection[RuntimeHelpers.GetHashCode(o)] = o;
			} else {
				_selection[o.GetHashCode()] = o;
			}
			_loadcontext.ZendazoContext.NotifyChanged(this);
			_type = type;
		}

		public bool Contains(object o) {
			if (o == null) {
				return false;
			}
			if (_byref) {
				return _selection.ContainsKey(RuntimeHelpers.GetHashCode(o));
			}
			return _selection.ContainsKey(o.GetHashCode());
		}

		public void Remove(object o) {
			if (o == null) {
				return;
			}
			if (_byref) {
				_selection.Remove(RuntimeHelpers.GetHashCode(o));
			} else {
				_selection.Remove(o.GetHashCode());
			}
			_loadcontext.ZendazoContext.NotifyChanged(this);
		}

		public void Clear() {
			_selection.Clear();
			_lastobj = null;
			_loadcontext.ZendazoContext.NotifyChanged(this);
			_type = null;
		}

		#region IEnumerable implementation

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return _selection.Values.GetEnumerator();
		}

		#endregion

		public bool subscript_get(object o) {
			return Contains(o);
		}

		public int property_count {
			get {
				return _selection.Count;
			}
		}

		public string property_type {
			get {
				return _type;
			}
		}

		public void method_clear() {
			Clear();
		}

		public void method_add(object o, string type) {
			Add(o, type);
		}

		/// <summary>
		/// Passes a null type, so any selection held under a non-null type is cleared first.
		/// </summary>
		public void method_add(object o) {
			Add(o, null);
		}

		public void method_remove(object o) {
			Remove(o);
		}

		public object property_first {
			get {
				if (_selection.Count == 0) {
					return null;
				}
				// Returns whichever entry the dictionary enumerates first, which need not be the
				// earliest one added.
				return _selection.First().Value;
			}
		}
	}
}
