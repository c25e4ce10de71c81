using System;
using System.Collections.Generic;
using Zendazo.Runtime;

namespace QuameRio {
	// The script global `ui` (ZendazoLoader); the engine asks it what a mouse action does to popups and tooltips.
	public class UiScriptObject : ScriptObject {
		readonly LoadContext _loadcontext;

		public UiScriptObject(LoadContext loadcontext) {
			_loadcontext = loadcontext;
			// Construction registers this object as Engine.UI, so the most recently built one
			// replaces any earlier one.
			loadcontext.Engine.UI = this;
		}

		// A press in `win` closes the popups above it (a press in a popup keeps the ones under it open).
		public void OnDismissPopups(WindowWidget win) {
			var windows = _loadcontext.Engine.GetWindows();
			// Walks from the last window down to win. Visible popups above win are hidden and
			// windows below it are left alone. If win is not in the list, every visible popup is
			// hidden.
			for (int i = windows.Count - 1; i >= 0 && windows[i] != win; i--) {
				if (windows[i] is PopupWidget && windows[i].Visible)
					windows[i].Visible = false;
			}
		}

		public void OnPreMouseAction(HitList hits) {
			Widget.HideToolTip();
		}
	}

	// The script global `os` (no member of it is used yet).
	public class OsScriptObject : ScriptObject {
		public OsScriptObject(Engine engine) {
		}
	}

	// The script global `droo` (no member of it is used yet).
	public class Droo : ScriptObject {
		public Droo(LoadContext loadcontext) {
		}
	}
}
