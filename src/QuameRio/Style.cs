using System;
using System.Collections.Generic;
using System.Drawing;
using Zendazo.Runtime;

namespace QuameRio
{
	// A <style>: looks values (fonts, colors, drawables, paddings, ...) for widgets, by widget state.
	//
	//   <style name="okbutton" font="bold" color="#ffffff" background="btn">
	//     <style state="hover" background="btn_hover"/>
	//     <style state="pressed,-insensitive" color="#cccccc"/>
	//   </style>
	//
	// A named style is registered as ("style", name); a <style> child of a widget is that widget's inline style.
	// Nested <style state="..."> children hold the values for a widget state (WidgetState.Set syntax: "+hover,-selected");
	// the first nested style whose state matches and that has the value wins, then the style's own value.
	// Each value's key is the name of its Style.GetX getter without "Get", in lower case.
	[ZendazoObject("style", Toplevel = true)]
	public class StyleRoot
	{
		// The style InitDefaultStyles registers in the root LoadContext: the values used when no style of a widget has one.
		public const string BuiltinName = "_builtin";

		readonly LoadContext _loadcontext;
		string _name;
		WidgetState _state;
		readonly List<StyleRoot> _states = new List<StyleRoot>();
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		[ZendazoConstructor]
		public StyleRoot(LoadContext loadcontext)
		{
			_loadcontext = loadcontext;
		}

		[ZendazoProperty("name", IsNameProperty = true, RegistryName = "style")]
		public string Name
		{
			get { return _name; }
			set
			{
				// Renaming first drops the old cache entry. Two styles with the same name in one
				// LoadContext throw.
				if (_name != null)
					_loadcontext.StyleRootCache.Remove(_name);
				_name = value;
				if (_name != null)
				{
					if (_loadcontext.StyleRootCache.ContainsKey(_name))
						throw new Exception("can't have more than one style named: " + _name);
					_loadcontext.StyleRootCache[_name] = this;
				}
			}
		}

		[ZendazoProperty("state")]
		public string State { set { _state.Set(value, true); } }

		[ZendazoChildObject("style")]
		public void AddStateStyle(StyleRoot style)
		{
			_states.Add(style);
		}

		[ZendazoProperty("background")] public string Background { set { _values["background"] = value; } }
		[ZendazoProperty("innerbackground")] public string InnerBackground { set { _values["innerbackground"] = value; } }
		[ZendazoProperty("overlay")] public string Overlay { set { _values["overlay"] = value; } }
		[ZendazoProperty("padding", Type = typeof(Padding))] public Padding Padding { set { _values["padding"] = value; } }
		[ZendazoProperty("innerpadding", Type = typeof(Padding))] public Padding InnerPadding { set { _values["innerpadding"] = value; } }
		[ZendazoProperty("font")] public string Font { set { _values["font"] = value; } }
		[ZendazoProperty("color")] public string Color { set { _values["color"] = value; } }
		[ZendazoProperty("dropshadowcolor")] public string DropShadowColor { set { _values["dropshadowcolor"] = value; } }
		[ZendazoProperty("dropshadow", Type = typeof(Point?))] public Point? DropShadow { set { _values["dropshadow"] = value; } }
		[ZendazoProperty("alignment")] public string Alignment { set { _values["alignment"] = value; } }
		[ZendazoProperty("wrap")] public bool Wrap { set { _values["wrap"] = value; } }
		[ZendazoProperty("underline")] public bool Underline { set { _values["underline"] = value; } }
		[ZendazoProperty("allcaps")] public bool AllCaps { set { _values["allcaps"] = value; } }
		[ZendazoProperty("extralinespacing")] public int ExtraLineSpacing { set { _values["extralinespacing"] = value; } }
		[ZendazoProperty("spacing")] public double Spacing { set { _values["spacing"] = value; } }
		[ZendazoProperty("separator")] public string Separator { set { _values["separator"] = value; } }
		[ZendazoProperty("scrollbarhandle")] public string ScrollBarHandle { set { _values["scrollbarhandle"] = value; } }
		[ZendazoProperty("scrollbarbar")] public string ScrollBarBar { set { _values["scrollbarbar"] = value; } }
		[ZendazoProperty("menutailtop")] public string MenuTailTop { set { _values["menutailtop"] = value; } }
		[ZendazoProperty("menutailbottom")] public string MenuTailBottom { set { _values["menutailbottom"] = value; } }
		[ZendazoProperty("menutailleft")] public string MenuTailLeft { set { _values["menutailleft"] = value; } }
		[ZendazoProperty("menutailright")] public string MenuTailRight { set { _values["menutailright"] = value; } }
		[ZendazoProperty("noneimage")] public string NoneImage { set { _values["noneimage"] = value; } }
		[ZendazoProperty("loadingimage")] public string LoadingImage { set { _values["loadingimage"] = value; } }
		[ZendazoProperty("overlayimage")] public string OverlayImage { set { _values["overlayimage"] = value; } }
		[ZendazoProperty("failedimage")] public string FailedImage { set { _values["failedimage"] = value; } }
		[ZendazoProperty("inputemptycolor")] public string InputEmptyColor { set { _values["inputemptycolor"] = value; } }

		internal bool TryGet(string key, WidgetState state, out object value)
		{
			// Nested styles are tried in the order they were added, recursively. A nested style's
			// own children count only when its state matches too. The style's own values come
			// last.
			foreach (var s in _states)
			{
				if (WidgetState.Match(s._state, state) && s.TryGet(key, state, out value))
					return true;
			}
			return _values.TryGetValue(key, out value);
		}

		// true when a value depends on the pointer (hover/pressed): the widget must be hit tested to get those states
		internal bool HasPointerStates
		{
			get
			{
				const int pointer = WidgetState.Hover | WidgetState.Pressed | WidgetState.LongPressed;
				foreach (var s in _states)
				{
					// Recurses, so a pointer state at any nesting depth counts.
					if (((s._state.PlusState | s._state.MinusState) & pointer) != 0 || s.HasPointerStates)
						return true;
				}
				return false;
			}
		}

		// The style named name in loadcontext or its parents, loaded from the program on first use.
		public static StyleRoot GetStyle(LoadContext loadcontext, string name)
		{
			// Trimmed so that a padded name still matches the cache key.
			name = name.Trim();
			// Nearer contexts are searched first. In each one the cache is checked before the
			// program's objects.
			for (var lc = loadcontext; lc != null; lc = lc.Parent)
			{
				StyleRoot style;
				if (lc.StyleRootCache.TryGetValue(name, out style))
					return style;
				object o;
				if (lc.ZendazoContext != null && lc.ZendazoContext.TryGetObject("style", name, out o))
					return (StyleRoot)o;
			}
			return null;
		}

		// Registers the built-in fallback values in a root LoadContext (child contexts find them through Parent):
		// text black, an input's empty text grey, drop shadows transparent.
		public static void InitDefaultStyles(LoadContext loadcontext)
		{
			// Only a root context gets the built-in values; children reach them through Parent.
			if (loadcontext.Parent != null)
				return;
			// The object is not kept here: setting Name registers it in StyleRootCache.
			new StyleRoot(loadcontext)
			{
				Name = BuiltinName,
				Color = "#000000",
				DropShadowColor = "#00000000",
				InputEmptyColor = "#808080",
			};
		}
	}

	// The styles a widget looks values in, first to last: its inline <style>, its stylerefs, the default style of
	// its widget type, the built-in values.
	public class StyleLookup
	{
		public List<StyleRoot> Items = new List<StyleRoot>();

		// The widget's <style> child is read when a value is looked up: it may be added after stylerefs was set.
		internal Widget Widget;

		internal IEnumerable<StyleRoot> Roots
		{
			get
			{
				// The inline style always comes first and is read on every lookup.
				if (Widget != null && Widget.InlineStyle != null)
					yield return Widget.InlineStyle;
				foreach (var style in Items)
					yield return style;
			}
		}

		public bool NeedsHitTest
		{
			get
			{
				foreach (var style in Roots)
				{
					if (style.HasPointerStates)
						return true;
				}
				return false;
			}
		}
	}

	// <defaultstyle widget="button" style="okbutton"/>: the style every widget of that type uses. Registered as
	// ("defaultstyle", widget type).
	[ZendazoObject("defaultstyle", Toplevel = true)]
	public class DefaultStyle
	{
		readonly LoadContext _loadcontext;
		string _widget;
		string _style;

		[ZendazoConstructor]
		public DefaultStyle(LoadContext loadcontext)
		{
			_loadcontext = loadcontext;
		}

		[ZendazoProperty("widget", Required = true, IsNameProperty = true, RegistryName = "defaultstyle")]
		public string Widget { set { _widget = value; Register(); } }

		[ZendazoProperty("style", Required = true)]
		public string StyleName { set { _style = value; Register(); } }

		void Register()
		{
			// Registers only once both widget and style are set, whichever is assigned last.
			if (_widget != null && _style != null)
				_loadcontext.DefaultStyleCache[_widget] = _style;
		}

		public static StyleRoot GetDefaultStyle(LoadContext loadcontext, string widgettype)
		{
			for (var lc = loadcontext; lc != null; lc = lc.Parent)
			{
				string name;
				if (!lc.DefaultStyleCache.TryGetValue(widgettype, out name))
				{
					object o;
					// The returned object is not used. Getting it can fill DefaultStyleCache
					// through Register, which is why the cache is read again.
					if (lc.ZendazoContext != null)
						lc.ZendazoContext.TryGetObject("defaultstyle", widgettype, out o);
					if (!lc.DefaultStyleCache.TryGetValue(widgettype, out name))
						lc.DefaultStyleCache[widgettype] = null; // none here: don't ask the program again
				}
				// A stored null means this context has no default, so the search goes on to the
				// parent.
				if (name != null)
				{
					// The name is resolved from the widget's own context, not from lc, so a nearer
					// style with that name wins.
					var style = StyleRoot.GetStyle(loadcontext, name);
					if (style == null)
						throw new Exception("default style of " + widgettype + " not found: " + name);
					return style;
				}
			}
			return null;
		}
	}

	// Looks style values up: each GetX(lookup, state) returns the first value found in the lookup's styles.
	public static class Style
	{
		public static StyleLookup GetStyles(Widget w, string widgettype, string stylerefs, StyleRoot extra, bool usedefault)
		{
			var lookup = new StyleLookup { Widget = w };
			var lc = w.LoadContext;
			if (stylerefs != null)
			{
				// Splits on commas and spaces, dropping empty entries: "a, b" gives a and b. A
				// missing style throws.
				foreach (var name in stylerefs.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					var style = StyleRoot.GetStyle(lc, name);
					if (style == null)
						throw new Exception("style not found: " + name + " (widget " + w.Name + ")");
					lookup.Items.Add(style);
				}
			}
			// The resulting order is stylerefs, then extra, then the widget type's default, then
			// the built-in style.
			if (extra != null)
				lookup.Items.Add(extra);
			if (usedefault)
			{
				var style = DefaultStyle.GetDefaultStyle(lc, widgettype);
				if (style != null)
					lookup.Items.Add(style);
				style = StyleRoot.GetStyle(lc, StyleRoot.BuiltinName);
				if (style != null)
					lookup.Items.Add(style);
			}
			return lookup;
		}

		static object Find(StyleLookup lookup, WidgetState state, string key)
		{
			object value;
			// A null lookup yields null for every key, so the getters return their defaults.
			if (lookup != null)
			{
				foreach (var style in lookup.Roots)
				{
					if (style.TryGet(key, state, out value))
						return value;
				}
			}
			return null;
		}

		public static string GetBackground(StyleLookup l, WidgetState s) { return (string)Find(l, s, "background"); }
		public static string GetInnerBackground(StyleLookup l, WidgetState s) { return (string)Find(l, s, "innerbackground"); }
		public static string GetOverlay(StyleLookup l, WidgetState s) { return (string)Find(l, s, "overlay"); }
		/// <summary>
		/// When unset, value types fall back to zero padding, Point.Empty, false or 0. Wrap and
		/// Underline stay nullable so callers can tell that no style set them.
		/// </summary>
		public static Padding GetPadding(StyleLookup l, WidgetState s) { return (Padding?)Find(l, s, "padding") ?? Padding.ZeroPadding; }
		public static Padding GetInnerPadding(StyleLookup l, WidgetState s) { return (Padding?)Find(l, s, "innerpadding") ?? Padding.ZeroPadding; }
		public static string GetFont(StyleLookup l, WidgetState s) { return (string)Find(l, s, "font"); }
		public static string GetColor(StyleLookup l, WidgetState s) { return (string)Find(l, s, "color"); }
		public static string GetDropShadowColor(StyleLookup l, WidgetState s) { return (string)Find(l, s, "dropshadowcolor"); }
		public static Point GetDropShadow(StyleLookup l, WidgetState s) { return (Point?)Find(l, s, "dropshadow") ?? Point.Empty; }
		public static string GetAlignment(StyleLookup l, WidgetState s) { return (string)Find(l, s, "alignment"); }
		public static bool? GetWrap(StyleLookup l, WidgetState s) { return (bool?)Find(l, s, "wrap"); }
		public static bool? GetUnderline(StyleLookup l, WidgetState s) { return (bool?)Find(l, s, "underline"); }
		public static bool GetAllCaps(StyleLookup l, WidgetState s) { return (bool?)Find(l, s, "allcaps") ?? false; }
		public static int GetExtraLineSpacing(StyleLookup l, WidgetState s) { return (int?)Find(l, s, "extralinespacing") ?? 0; }
		public static double GetSpacing(StyleLookup l, WidgetState s) { return (double?)Find(l, s, "spacing") ?? 0; }
		public static string GetSeparator(StyleLookup l, WidgetState s) { return (string)Find(l, s, "separator"); }
		public static string GetScrollBarHandle(StyleLookup l, WidgetState s) { return (string)Find(l, s, "scrollbarhandle"); }
		public static string GetScrollBarBar(StyleLookup l, WidgetState s) { return (string)Find(l, s, "scrollbarbar"); }
		public static string GetMenuTailTop(StyleLookup l, WidgetState s) { return (string)Find(l, s, "menutailtop"); }
		public static string GetMenuTailBottom(StyleLookup l, WidgetState s) { return (string)Find(l, s, "menutailbottom"); }
		public static string GetMenuTailLeft(StyleLookup l, WidgetState s) { return (string)Find(l, s, "menutailleft"); }
		public static string GetMenuTailRight(StyleLookup l, WidgetState s) { return (string)Find(l, s, "menutailright"); }
		public static string GetNoneImage(StyleLookup l, WidgetState s) { return (string)Find(l, s, "noneimage"); }
		public static string GetLoadingImage(StyleLookup l, WidgetState s) { return (string)Find(l, s, "loadingimage"); }
		public static string GetOverlayImage(StyleLookup l, WidgetState s) { return (string)Find(l, s, "overlayimage"); }
		public static string GetFailedImage(StyleLookup l, WidgetState s) { return (string)Find(l, s, "failedimage"); }
		public static string GetInputEmptyColor(StyleLookup l, WidgetState s) { return (string)Find(l, s, "inputemptycolor"); }
	}
}
