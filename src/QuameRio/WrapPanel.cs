/*
 * Places children from left to right and starts a new row when the next child would pass the
 * available width. The children are either declared explicitly or made from an item template, one
 * per data item, and OnLoaded rejects any mix of the two. _LayoutRows holds the wrapping logic
 * that measure and layout share. When the width is exact, OnMeasure measures again the children
 * sized Fill so they take up leftover row width or the full row height. An alignment string places
 * the block of rows vertically and each row horizontally, and selection clicks use the same
 * mapping and range walk as the vertical list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cola;
using SD = System.Drawing;
using Zendazo;
using Zendazo.Runtime;

namespace QuameRio {
	/// <summary>
	/// ConvertSelectionObject sets selectionobject in the list scope before it reads the
	/// selectionobject property.
	/// </summary>
	[ZendazoObject("wrappanel", OnLoaded = "OnLoaded", ScopeNoDepsVariables = new string[] { "selectionobject" } )]
	public class WrapPanel : RawContainer {

		/* Properties */

		private Template<WrapPanelItemTemplateInstance> _template;
		// Set by the explicit AddChild; OnLoaded throws if data or a template is also present.
		private bool _hasexplicitchildren;
		private ReferenceObjectZendazoProperty<Object> _selectionobjectprop; [ZendazoProperty("selectionobject")] public Object _selectionobjecteq { set { _selectionobjectprop.Set(this, value); } }
		private IScope _listscope;

		private System.IDataSource _data; private DataSourceZendazoProperty _dataprop; [ZendazoProperty("data")] public Object _datasourceeq { set { _dataprop.Set(this, value); } }
		public System.IDataSource property_data { get { return _data; } }
		// Rebuilds the item widgets right away when the data changes, and then asks for layout.
		private void evc_datachanged(System.IDataSource d) {
			RefreshDataItems();
			RequestLayout();
		}

		/* Items */

		public class DisplayProperties {
			private WrapPanel _parent;
			private int _count;

			public DisplayProperties(WrapPanel parent) {
				_parent = parent;
			}

			public int Count {
				get { return _count; }
				set {
					if(_count == value) { return; }
					_count = value;
					_parent.LoadContext.ZendazoContext.NotifyChanged(this);
				}
			}

			public int property_count { get { return _count; } }
		}

		public DisplayProperties Display { get; private set; }
		public DisplayProperties property_display { get { return Display; } }

		// Template instances. A data-driven panel gets all its children from AddTemplateChild, so
		// _items[i] belongs to _children.Items[i].
		private List<WrapPanelItemTemplateInstance> _items = new List<WrapPanelItemTemplateInstance>();

		/* Layout */

		private float _spacing; private DoubleZendazoProperty _spacingprop; [ZendazoProperty("spacing", Type = typeof(double))] public Object __spacingprop { set { _spacingprop.Set(this, value); } }
		private float _vspacing; private DoubleZendazoProperty _vspacingprop; [ZendazoProperty("vspacing", Type = typeof(double))] public Object __vspacingprop { set { _vspacingprop.Set(this, value); } }
		// OnLayout accepts only the nine top/middle/bottom and left/center/right strings and
		// throws on any other value.
		private string _alignment = "middleleft"; private StringZendazoProperty _alignmentprop; [ZendazoProperty("alignment", Type = typeof(String))] public Object __alignmentprop { set { _alignmentprop.Set(this, value); } }

		/* Object Life Cycle */

		[ZendazoConstructor]
		public WrapPanel(Engine engine, LoadContext loadcontext, IScope scope) : base(engine, loadcontext, "wrappanel") {
			EnsureSelfNode();

			_listscope = scope;

			Display = new DisplayProperties(this);
		}

		// Unsubscribes from Changed before disposal so the data source no longer reaches this
		// panel.
		protected override void _Dispose() {
			if(_data != null) { _data.Changed -= evc_datachanged; }
			base._Dispose();
			_selectionobjectprop.Dispose();
			_dataprop.Dispose();
			_spacingprop.Dispose();
			_vspacingprop.Dispose();
			_alignmentprop.Dispose();
		}

		/* Children */

		[ZendazoChildObject("item", Count = ChildCount._1)] public void AddItemTemplate(Template<WrapPanelItemTemplateInstance> template) {
			_template = template;
		}

		// Sets ctx.Index to the new count, which RefreshDataItems then replaces with the data
		// index.
		public void AddTemplateChild(WrapPanelItemTemplateInstance ti) {
			AddChild(ti.Widget);
			WrapPanelChildProps.Consume(this, ti.Widget, ti.Margin, ti.Size);
			_items.Add(ti);
			ti.ctx = new WrapPanelItemCtx(_loadcontext.ZendazoContext, _items.Count, this);
			ti.Scope.Set("ctx", ti.ctx);
		}

		// Declared children bring their own margin and size, which are stored as
		// WrapPanelChildProps.
		[ZendazoChildObject]
		public void AddChild(
			Widget c,
			[ZendazoChildProperty("margin", Type = typeof(Padding))] Object margin,
			[ZendazoChildProperty("size", Type = typeof(NullSize))] Object size
		) {
			_hasexplicitchildren = true;
			AddChild(c);
			WrapPanelChildProps.Consume(this, c, margin, size);
			RequestLayout();
			Dirty();
		}

		// Checks that the panel uses either data with a template or explicit children, and throws
		// on any other combination.
		public void OnLoaded() {
			if(_dataprop.IsSet && _template == null) { throw new Exception(String.Format("wrappanel '{0}' has <data>, but no <item> template", Name)); }
			if(!_dataprop.IsSet && _template != null) { throw new Exception(String.Format("wrappanel '{0}' has <item> template, but not <data>", Name)); }
			if(_hasexplicitchildren && (_dataprop.IsSet || _template != null)) { throw new Exception(String.Format("wrappanel '{0}' has child widgets, but also has a <item> template and/or <data>. You can only have item+data or children, but not both.", Name)); }
		}

		/* Update */

		protected override void _Update() {

			// A dirty margin or size on any child forces a relayout.
			for(int i = 0; i < _children.Count; i += 1) {
				var childprops = _children.Items[i].ChildProperties as WrapPanelChildProps;
				if(childprops == null) { continue; }
				if(childprops.IfDirtyDoClean()) {
					RequestLayout();
				}
			}

			base._Update();

			// Swaps the Changed subscription to the new source and rebuilds the item widgets.
			if(_dataprop.IfDirtyDoClean()) {
				if(_data != null) { _data.Changed -= evc_datachanged; }
				if(_dataprop.Value == null) {
					_data = null;
				} else {
					_data = _dataprop.Value;
					if(_data != null) { _data.Changed += evc_datachanged; }
				}
				RefreshDataItems();
				RequestLayout();
			}

			if(_spacingprop.IfDirtyDoClean()) {
				var v = Engine.GridFitClosest((float)_spacingprop.Value);
				if(v != _spacing) { _spacing = v; RequestLayout(); }
			}

			if(_vspacingprop.IfDirtyDoClean()) {
				var v = Engine.GridFitClosest((float)_vspacingprop.Value);
				if(v != _vspacing) { _vspacing = v; RequestLayout(); }
			}

			if(_alignmentprop.IfDirtyDoClean()) {
				var v = _alignmentprop.Value;
				if(v != _alignment) { _alignment = v; RequestLayout(); }
			}

		}

		// Only horizontal spacing comes from the style, and only while the property is unset;
		// vspacing has no style fallback.
		protected override void OnStylePropertyChanged() {
			base.OnStylePropertyChanged();
			if(!_spacingprop.IsSet) {
				var v = Engine.GridFitClosest((float)Style.GetSpacing(_styleproperty.Value, State));
				if(v != _spacing) { _spacing = v; RequestLayout(); }
			}
		}

		/* Measuring & Layout */

		private Padding _GetChildMargin(WrapPanelChildProps props) {
			if(props == null) { return Padding.ZeroPadding; }
			return props.MarginProp.Value.GridFitClosest(Engine.ScaleFactor);
		}

		private LayoutSize _GetChildSize(WrapPanelChildProps props) {
			if(props == null) { return LayoutSize.New(LayoutSize.Auto, LayoutSize.Auto); }
			return props.SizeProp.Value.GridFitClosest(Engine.ScaleFactor);
		}

		// Fill is measured as Auto first, because the row width and height are not known until the
		// rows are built.
		protected override void OnMeasure(Mezz mw, Mezz mh, RectangleF clip) {

			var allpadding = GetPadding();
			var allh = 0.0f;
			float maxw;

			var rows = _LayoutRows(
				(c, cprops, therows, row, fullp) => {
					var cs = _GetChildSize(cprops);
					float rw = cs.Width.Value, rh = cs.Height.Value;
					if(rw == LayoutSize.Fill) { rw = LayoutSize.Auto; }
					if(rh == LayoutSize.Fill) { rh = LayoutSize.Auto; }
					// Height still free for this child. With mh.Span=300, allh=120 and the third
					// row under way, it is 300-(120+2*vspacing).
					var rmh = Mezz.AtMost(mh.Span - (allh + _vspacing * (therows.Count - 1)));
					if(mw.Spec == MeasureSpec.Exactly) {
						Mezz.MeasureChild(c, fullp, new LayoutSize { Width = rw, Height = rh }, Mezz.AtMost(mw.Span), 0, rmh, 0, clip);
					} else {
						Mezz.MeasureChild(c, fullp, new LayoutSize { Width = rw, Height = rh }, mw, 0, rmh, 0, clip);
					}
				},
				mw.Span,
				out allh, out maxw);

			// With an exact width, every child in a row that is Fill-wide gets an equal,
			// grid-fitted-down share of the leftover width. With w=200, a row width of 140 and two
			// Fill children, each grows by 30. Fill-high children take the row height.
			if(mw.Spec == MeasureSpec.Exactly) {
				for(int i = 0; i < rows.Count; i += 1) {
					// m - remeasure autos so they expand to fill
					var row = rows[i];
					int hfills = 0;
					var needrecheight = false;
					foreach(var child in row) {
						var childprops = child.Item1.ChildProperties as WrapPanelChildProps;
						if(childprops != null) {
							if(childprops.SizeProp.Value.Width.Value == LayoutSize.Fill) {
								hfills += 1;
							}
						}
						if(childprops != null && childprops.SizeProp.Value.Height.Value == LayoutSize.Fill) {
							needrecheight = true;
						}
					}
					var overw = mw.Span - row.Width;
					if(overw != 0 || needrecheight) {
						foreach(var child in row) {
							var c = child.Item1;
							var cprops = c.ChildProperties as WrapPanelChildProps;
							var size = _GetChildSize(cprops);
							var mustremeasure = false;
							var nm = c.MeasuredHeight;
							if(size.Height.Value == LayoutSize.Fill) {
								nm = row.Height;
								mustremeasure = true;
							}
							var vm = c.MeasuredWidth;
							if(size.Width.Value == LayoutSize.Fill) {
								vm += Engine.GridFitDown(overw / hfills);
								mustremeasure = true;
							}
							if(mustremeasure) {
								var mmp = allpadding + _GetChildMargin(cprops);
								Mezz.MeasureChild(c, mmp, size, Mezz.Exactly(vm), 0, Mezz.Exactly(nm), 0, clip);
							}
						}
					}
				}
			}

			// The final size adds the panel padding and the vertical gaps between rows.
			maxw += allpadding.TotalWidth;
			allh += allpadding.TotalHeight + _vspacing * (rows.Count - 1);

			SetMeasureSize(Mezz.Resolve(maxw, mw, Engine), Mezz.Resolve(allh, mh, Engine));
		}

		// Wraps greedily. When a child does not fit, the current row is closed and the same child
		// is tried again in a new row (i and displaycount step back), so an empty row accepts any
		// child even if it is wider than w. When no data source is set, invisible children are
		// skipped.
		private List<Row> _LayoutRows(Action<Widget, WrapPanelChildProps, List<Row>, Row, Padding> measurefunc, float w, out float allh, out float maxw) {
			var allpadding = GetPadding();

			// measure
			var i = 0;
			allh = 0.0f;
			maxw = 0.0f;
			var rows = new List<Row>();
			var row = new Row(_spacing);
			rows.Add(row);
			var displaycount = 0;
			while(i < _children.Count) {
				var c = _children.Items[i];
				var cprops = c.ChildProperties as WrapPanelChildProps;
				if(_data == null && !c.ReallyVisible) { i += 1; continue; }
				if(i < _items.Count) { _items[i].ctx.Display.Index = displaycount; }
				displaycount += 1;
				var childpadding = _GetChildMargin(cprops);
				var fullp = allpadding + childpadding;
				// On a retry the child is measured again, so its height limit reflects the new
				// row.
				if(measurefunc != null) { measurefunc(c, cprops, rows, row, fullp); }
				if(row.Count == 0) {
					row.Add(c, childpadding);
					maxw = Math.Max(maxw, row.Width);
				} else {
					// Width the row would have after this child. With w=300, a row of 180, spacing
					// 10 and no margins or padding, a 100-wide child gives 290 and fits; a
					// 120-wide one gives 310 and wraps.
					var fw = row.Width + _spacing + c.MeasuredWidth + childpadding.TotalWidth + allpadding.TotalWidth;
					// The 0.001 margin lets a child whose width fits exactly still count as
					// fitting despite float error.
					if(w > fw - 0.001f) {
						row.Add(c, childpadding);
						maxw = Math.Max(maxw, row.Width);
					} else {
						allh += row.Height;
						row = new Row(_spacing);
						rows.Add(row);
						i -= 1;
						displaycount -= 1;
					}
				}
				i += 1;
			}
			// Earlier rows added their height when they were closed; the last row is still open
			// here. A row always exists, so with no children this adds 0.
			allh += rows[rows.Count - 1].Height;

			Display.Count = displaycount;

			return rows;
		}

		// Adds up the widths of its children including margins, puts spacing between entries, and
		// keeps the tallest MeasuredHeight; margins do not count toward the height.
		public class Row : IEnumerable<Tuple<Widget, Padding>> {
			private float _spacing;
			private float _w;
			private float _h;
			private List<Tuple<Widget, Padding>> _l = new List<Tuple<Widget, Padding>>();
			public Row(float spacing) {
				_spacing = spacing;
			}
			public float Height { get { return _h; } }
			public float Width { get { return Math.Max(0.0f, _w + _spacing * (_l.Count - 1)); } }
			public int Count { get { return _l.Count; } }
			public void Add(Widget w, Padding childpadding) {
				_l.Add(Tuple.Create(w, childpadding));
				_w += w.MeasuredWidth + childpadding.TotalWidth;
				_h = Math.Max(_h, w.MeasuredHeight);
			}
			IEnumerator<Tuple<Widget, Padding>> IEnumerable<Tuple<Widget, Padding>>.GetEnumerator() { foreach(var a in _l) { yield return a; } }
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { foreach(var a in _l) { yield return a; } }
		}

		// Builds the rows again without a measure callback, using the sizes from OnMeasure.
		protected override void OnLayout(float ox, float oy, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph) {
			base.OnLayout(ox, oy, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			var allpadding = GetPadding();

			// measure
			float allh, maxw;
			var rows = _LayoutRows(null, w, out allh, out maxw);
			allh += _vspacing * (rows.Count - 1);

			// layout now
			// vertical align
			var y = oy + allpadding.Top;
			// Top places the rows below the padding, middle centres them within h, and bottom puts
			// them above the bottom padding.
			switch(_alignment) {
				case "topleft": y = oy + allpadding.Top; break;
				case "topcenter": y = oy + allpadding.Top; break;
				case "topright": y = oy + allpadding.Top; break;
				case "middleleft": y = Engine.GridFitClosest(oy + h / 2 - allh / 2); break;
				case "middlecenter": y = Engine.GridFitClosest(oy + h / 2 - allh / 2); break;
				case "middleright": y = Engine.GridFitClosest(oy + h / 2 - allh / 2); break;
				case "bottomleft": ; y = oy + h - allpadding.Bottom - allh; break;
				case "bottomcenter": ; y = oy + h - allpadding.Bottom - allh; break;
				case "bottomright": ; y = oy + h - allpadding.Bottom - allh; break;
				default: throw new Exception("invalid alignment type for wrappanel: " + _alignment);
			}
			foreach(var row in rows) {
				// horizontal align
				float x;
				switch(_alignment) {
					case "topleft": x = ox + allpadding.Left; break;
					case "middleleft": x = ox + allpadding.Left; break;
					case "bottomleft": x = ox + allpadding.Left; break;
					case "topcenter": x = Engine.GridFitClosest(ox + w / 2 - row.Width / 2); break;
					case "middlecenter": x = Engine.GridFitClosest(ox + w / 2 - row.Width / 2); break;
					case "bottomcenter": x = Engine.GridFitClosest(ox + w / 2 - row.Width / 2); break;
					case "topright": ; x = ox + w - allpadding.Right - row.Width; break;
					case "middleright": ; x = ox + w - allpadding.Right - row.Width; break;
					case "bottomright": ; x = ox + w - allpadding.Right - row.Width; break;
					default: throw new Exception("invalid alignment type for wrappanel: " + _alignment);
				}
				foreach(var child in row) {
					var c = child.Item1;
					// Each child is placed inside its grid-fitted margin, and x moves on by the
					// child's width, its margins and the spacing.
					var cp = child.Item2.GridFitClosest(Engine.ScaleFactor);
					c.Layout(x + cp.Left, y + cp.Top, c.MeasuredWidth, c.MeasuredHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
					x += c.MeasuredWidth + cp.TotalWidth;
					x += _spacing;
				}
				y += row.Height + _vspacing;
			}
		}

		/* Child handling */

		protected override void OnChildVisibilityChanged(Widget child) {
			RequestLayout();
		}

		// Existing items keep their Index and get that index's current data, or null when it is
		// past the end. Missing indices get new template instances. Children at the end are then
		// disposed until their count matches the data count, or zero when the data is null.
		private void RefreshDataItems() {
			var i = 0;
			var newcount = 0;
			if(_data == null) {
				while(i < _items.Count) { _items[i++].ctx.Data = null; }
			} else {
				while(i < _items.Count) {
					var item = _items[i++];
					if(item.ctx.Data != null) {
						if(item.ctx.Index < _data.Count) {
							item.ctx.Data = _data[item.ctx.Index];
						} else {
							item.ctx.Data = null;
						}
					} else {
						if(item.ctx.Index < _data.Count) {
							item.ctx.Data = _data[item.ctx.Index];
						}
					}
				}
				newcount = _data.Count;
				while(i < newcount) {
					if(i >= _children.Count) {
						AddTemplateChild(_template.Instantiate());
						_items[_items.Count - 1].ctx.Index = i;
						_items[_items.Count - 1].ctx.Data = _data[i];
					}
					i += 1;
				}
			}
			while(newcount < _children.Count) {
				var oldw = _children.Items[_children.Count - 1];
				RemoveChild(oldw);
				oldw.Dispose();
				_items.RemoveAt(_items.Count - 1);
			}
		}

		/* Selection */

		// format the selection on the object
		private object ConvertSelectionObject(object o) {
			if(_selectionobjectprop.IsSet) {
				_listscope.Set("selectionobject", o);
				_selectionobjectprop.ClearCache();
				return _selectionobjectprop.Value;
			} else {
				return o;
			}
		}

		public void SelectionClick(Selection selection, object o, string type) {
			o = ConvertSelectionObject(o);
			selection.Toggle(o, type);
			selection.LastObject = o;
		}

		// A repeated click or no previous last object falls back to a plain toggle; SelectionClick
		// converts the original o itself.
		public void SelectionClickRange(Selection selection, object o, string type) {
			var nlast = ConvertSelectionObject(o);
			var last = selection.LastObject;
			// if there is no last, or you're clicking on last again, just do a plain toggle
			if(last == null || nlast == last) {
				SelectionClick(selection, o, type);
				return;
			}

			// set new last
			selection.LastObject = nlast;

			// do a range select
			var looking = true;
			var i = 0;
			// Whether the clicked object was already selected decides if the whole range is added
			// or removed.
			var selected = selection.Contains(nlast);
			// Selection starts at whichever end comes first in the data and stops on reaching the
			// other end, which the swap turns into last.
			while(i < _data.Count) {
				var so = ConvertSelectionObject(_data[i++]);
				if(looking) {
					// we are still looking for a boundary
					if(so == last) {
						looking = false;
						// we hit the last one first
						if(selected) {
							selection.Remove(so);
						} else {
							selection.Add(so, type);
						}
						var tmp = last;
						last = nlast;
						nlast = tmp;
					} else if(so == nlast) {
						looking = false;
						// we hit the new one first
						if(selected) {
							selection.Remove(so);
						} else {
							selection.Add(so, type);
						}
					}
				} else {
					// we are selecting the range from which ever we discovered first to the last
					if(selected) {
						selection.Remove(so);
					} else {
						selection.Add(so, type);
					}
					if(so == last) {
						break;
					}
				}
			}
		}
	}
}
