/*
 * Holds a menu item's bound properties and batches their change notifications. A property change
 * calls Dirty, which queues the item with the engine once. The engine's later Update cleans all
 * four properties and sends a single NotifyChanged if any value changed. method_activate runs the
 * Action in a fresh scope with the item as args, but only while the item is sensitive.
 */
using System;
using Zendazo.Runtime;
using Zendazo;

namespace QuameRio
{
	// One entry of a <_menu>: its text, icon, marked and sensitive state and the action it runs.
	// The menu's ui template reads the items (ctx data) through the property_* members.
	public abstract class MenuItemBase
		: ScriptObject, IZendazoPropertyHost, IUpdatable, IDisposable
	{
		protected readonly LoadContext _loadcontext;
		readonly string _type;
		/// <summary>
		/// Set while the item waits in the engine's queue, so repeated Dirty calls add it only
		/// once.
		/// </summary>
		bool _queued;

		StringZendazoProperty _textprop;
		StringZendazoProperty _iconprop;
		BoolZendazoProperty _markedprop;
		/// <summary>
		/// Sensitivity defaults to true, so an item without that binding can be activated.
		/// </summary>
		BoolZendazoProperty _sensitiveprop = new BoolZendazoProperty(true);

		protected MenuItemBase(LoadContext loadcontext, string type)
		{
			_loadcontext = loadcontext;
			_type = type;
		}

		[ZendazoProperty("text", Type = typeof(string))]
		public object __textprop { set { _textprop.Set(this, value); } }

		[ZendazoProperty("icon", Type = typeof(string))]
		public object __iconprop { set { _iconprop.Set(this, value); } }

		[ZendazoProperty("marked", Type = typeof(bool))]
		public object __markedprop { set { _markedprop.Set(this, value); } }

		[ZendazoProperty("sensitivity", Type = typeof(bool))]
		public object __sensitiveprop { set { _sensitiveprop.Set(this, value); } }

		[ZendazoProperty("action")]
		public IAction Action { get; set; }

		public string property_type { get { return _type; } }
		public string property_text { get { return _textprop.Value; } }
		public string property_icon { get { return _iconprop.Value; } }
		public bool property_marked { get { return _markedprop.Value; } }
		public bool property_sensitive { get { return _sensitiveprop.Value; } }

		public void method_activate()
		{
			if (Action != null && _sensitiveprop.Value)
			{
				IRunnableScope scope = Action.CreateScope();
				scope.Set("args", this);
				scope.Run();
			}
		}

		public bool HasIcon()
		{
			return _iconprop.IsSet;
		}

		public bool HasMarked()
		{
			return _markedprop.IsSet;
		}

		// A bound value changed: re-read it on the engine's next update.
		public void Dirty()
		{
			if (_queued)
				return;
			_queued = true;
			_loadcontext.Engine.AddDirtyObject(this);
		}

		public void Update()
		{
			// Cleared first, so a change raised during the notification queues the item again.
			_queued = false;
			// Uses |= rather than ||, so every property is cleaned even after an earlier one
			// reported a change.
			bool changed = _textprop.IfDirtyDoClean();
			changed |= _iconprop.IfDirtyDoClean();
			changed |= _markedprop.IfDirtyDoClean();
			changed |= _sensitiveprop.IfDirtyDoClean();
			if (changed)
				_loadcontext.ZendazoContext.NotifyChanged(this);
		}

		/// <summary>
		/// For example, type item with text Open gives item:Open.
		/// </summary>
		public string Name { get { return _type + ":" + _textprop.Value; } }
		public Engine Engine { get { return _loadcontext.Engine; } }
		public LoadContext LoadContext { get { return _loadcontext; } }

		public virtual void Dispose()
		{
			_textprop.Dispose();
			_iconprop.Dispose();
			_markedprop.Dispose();
			_sensitiveprop.Dispose();
		}
	}
}
