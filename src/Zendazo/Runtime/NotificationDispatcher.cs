/*
 * Tracks which equations depend on which objects, so that a change to an object marks every
 * equation subscribed to it dirty. Each tracked object gets one container of subscribers. A
 * mutable ScriptObject keeps its container in its own _container field; any other object has its
 * container held in a weak table. The first subscription to an object registers it with the
 * Binding, and removing its last subscriber unregisters it, so Subscribe and Unsubscribe calls for
 * the same object and equation must pair up.
 */
using System;
using System.Runtime.CompilerServices;
using Base;

namespace Zendazo.Runtime
{
	class NotificationContainer
	{
		/// <summary>
		/// The equations that are dirtied when the owning object changes.
		/// </summary>
		CheapSet<Equation> _subs;

		public void Subscribe (Equation eq)
		{
			_subs.Add (eq);
		}

		public bool Unsubscribe (Equation eq)
		{
			_subs.Remove (eq);
			// True once no subscribers remain, telling the caller to drop the container and
			// unregister the object.
			return _subs.Count == 0;
		}

		public void Dirty ()
		{
			_subs.Apply (e => e.Dirty ());
		}
	}

	class NotificationDispatcher
	{
		readonly ZendazoContext _cx;
		/// <summary>
		/// The keys are held weakly, so a container entry does not keep its object alive.
		/// </summary>
		readonly ConditionalWeakTable<object, NotificationContainer> _containers = 
			new ConditionalWeakTable<object, NotificationContainer>();

		internal NotificationDispatcher(ZendazoContext cx)
		{
			_cx = cx;
		}

		/// <summary>
		/// Call when a value has changed, in order to let all subscribed equations know.
		/// </summary>
		/// <param name="o">The changed value</param>
		public void NotifyChanged (object o)
		{
			if (o == null) {
				return;
			}

			var so = o as ScriptObject;
			if (so != null) {
				// Immutable objects never get a container, so there is nothing to dirty.
				if (!so.IsMutable) {
					return;
				}
				var q = so._container;
				if (q != null) {
					q.Dirty ();
				}
			} else {
				NotificationContainer q;
				if (_containers.TryGetValue (o, out q)) {
					q.Dirty ();
				}
			}
		}

		public void Subscribe (object o, Equation eq)
		{
			if (o == null) {
				return;
			}

			// Simple cases:
			if (o is Function || o is Binding.BoundFunction) {
				// Function values are never tracked, and Unsubscribe skips them the same way.
				return;
			}

			var so = o as ScriptObject;
			NotificationContainer cont;
			if (so != null) {
				if (!so.IsMutable) {
					return;
				}
				cont = so._container;
				if (cont == null) {
					// On the first subscriber the object is registered with the Binding once,
					// before its container exists.
					_Subscribe (o);
					cont = so._container = new NotificationContainer ();
				}
			} else if (!_containers.TryGetValue (o, out cont)) {
				_Subscribe (o);
				cont = new NotificationContainer ();
				_containers.Add (o, cont);
			}
			
			cont.Subscribe (eq);
		}

		public void Unsubscribe (object o, Equation eq)
		{
			if (o == null) {
				return;
			}

			if (o is Function || o is Binding.BoundFunction) {
				return;
			}

			var so = o as ScriptObject;
			NotificationContainer cont;
			if (so != null) {
				if (!so.IsMutable) {
					return;
				}
				cont = so._container;
				if (cont == null) {
					return;
				}
				if (cont.Unsubscribe (eq)) {
					// The last subscriber is gone: clearing the field makes the next Subscribe
					// register the object with the Binding again.
					so._container = null;
					_Unsubscribe (o);
				}
			} else if (_containers.TryGetValue(o, out cont) && cont.Unsubscribe (eq)) {
				_containers.Remove (o);
				_Unsubscribe (o);
			}
		}

		private void _Unsubscribe (object o)
		{
			_cx.Binding.Unsubscribe (o);
		}

		private void _Subscribe (object o)
		{
			_cx.Binding.Subscribe (o);
		}
	}
}
