using System;
using Zendazo.Runtime;

namespace QuameRio {
	// The "args" a widget hands its actions: the widget, and the input event when there is one.
	public class uieventargs : ImmutableScriptObject {
		readonly UIEvent _ev;
		readonly Widget _self;
		/// <summary>
		/// ev may be null when the action has no input event behind it.
		/// </summary>
		public uieventargs(UIEvent ev, Widget self) { _ev = ev; _self = self; }
		public Widget property_self { get { return _self; } }
		public UIEvent property_event { get { return _ev; } }
	}

	// A pointer action: position relative to the widget, and whether shift was held.
	public class clickeventargs : uieventargs {
		readonly bool _shifted;
		readonly float _x, _y;
		/// <summary>
		/// x and y are stored as given. They are the position relative to the widget.
		/// </summary>
		public clickeventargs(UIEvent ev, Widget self, bool shifted, float x, float y) : base(ev, self) {
			_shifted = shifted; _x = x; _y = y;
		}
		public float property_x { get { return _x; } }
		public float property_y { get { return _y; } }
		public bool property_shifted { get { return _shifted; } }
	}

	// The pointer moving over a widget ("clickmove"): position relative to the widget.
	public class hovereventargs : ImmutableScriptObject {
		readonly Widget _self;
		readonly float _x, _y;
		public hovereventargs(Widget self, float x, float y) { _self = self; _x = x; _y = y; }
		public Widget property_self { get { return _self; } }
		public float property_x { get { return _x; } }
		public float property_y { get { return _y; } }
	}
}
