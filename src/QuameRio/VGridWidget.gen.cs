/*
 * Lays a data source out as a wrapping grid of equal-size cells, and creates widgets only for
 * cells inside the clip rectangle. _Update passes cellspacing and cellsize through
 * Engine.GridFitDown and requests layout when they or the data source change. OnMeasure and
 * OnLayout then place cells row by row with the same arithmetic. OnLayout reuses pooled widgets in
 * _cells, rebinds each context to the item it shows and hides unused ones, and cell contexts send
 * clicks to SelectionClick or SelectionClickRange.
 */
using QuameRio;
using System;
using System.Drawing;
using Zendazo.Runtime;
using Zendazo;
namespace QuameRio
{
	public class VGridChildProperties
	{
		public VGridCellItemCtx ctx;
		public Zendazo.IScope scope;
		public QuameRio.Widget widget;
	}
	/// <summary>
	/// Context placed as "ctx" in each cell's scope. Index and Data notify the Zendazo context only
	/// when the value actually changes, so rebinding a cell to the same item makes no notification.
	/// </summary>
	public class VGridCellItemCtx: ScriptObject
	{
		private Zendazo.Runtime.ZendazoContext _sc;
		private QuameRio.VGridWidget _parent;
		private int _idx;
		private object _data;
		public VGridCellItemCtx(Zendazo.Runtime.ZendazoContext sc, int index, QuameRio.VGridWidget parent)
		{
			_parent = parent;
			_sc = sc;
			_idx = index;
		}
		public QuameRio.VGridWidget property_parent
		{
			get
			{
				return _parent;
			}
		}
		public int property_index
		{
			get
			{
				return _idx;
			}
		}
		public int Index
		{
			get
			{
				return _idx;
			}
			set
			{
				if(_idx == value)
				{
					return;
				}
				_idx = value;
				_sc.NotifyChanged((object)this);
			}
		}
		public object property_data
		{
			get
			{
				return _data;
			}
		}
		public object Data
		{
			get
			{
				return _data;
			}
			set
			{
				if(ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value))
				{
					return;
				}
				_data = value;
				_sc.NotifyChanged((object)this);
			}
		}
		/// <summary>
		/// With shift held this is a range click from the selection's anchor; otherwise the item is
		/// toggled.
		/// </summary>
		public void method_selection_clicked(QuameRio.Selection selection, [Zendazo.Runtime.NamedAttribute("type", DefaultValue = null)] string type = null)
		{
			if(_parent.Engine.IsShiftPressed)
			{
				_parent.SelectionClickRange(selection, _data, type);
			}
			else
			{
				_parent.SelectionClick(selection, _data, type);
			}
		}
	}
	/// <summary>
	/// One instantiated cell template: its creation scope and the single widget child it requires.
	/// </summary>
	[Zendazo.Runtime.ZendazoObjectAttribute(ScopeVariables = new string[]{"ctx"}, ScopingBehavior = Zendazo.ScopingBehavior.Inherit)]
	public class VGridCellTemplateInstance
	{
		public QuameRio.Widget Widget;
		public Zendazo.IScope Scope;
		[Zendazo.Runtime.ZendazoConstructorAttribute()]
		public VGridCellTemplateInstance(Zendazo.IScope scope)
		{
			Scope = scope;
		}
		[Zendazo.Runtime.ZendazoChildObjectAttribute(Count = Zendazo.ChildCount.Required)]
		public void AddChild(QuameRio.Widget w)
		{
			this.Widget = w;
		}
	}
	[Zendazo.Runtime.ZendazoObjectAttribute("vgrid", ScopeNoDepsVariables = new string[]{"selectionobject"})]
	public class VGridWidget: QuameRio.RawContainer
	{
		private Zendazo.IScope _gridscope;
		private System.IDataSource _data;
		private SizeF _cellspacing;
		private QuameRio.SizeFZendazoProperty _cellspacingprop;
		private SizeF _cellsize;
		private QuameRio.SizeFZendazoProperty _cellsizeprop;
		private QuameRio.ReferenceObjectZendazoProperty<object> _selectionobjectprop;
		private QuameRio.DataSourceZendazoProperty _dataprop;
		private Zendazo.Template<QuameRio.VGridCellTemplateInstance> _template;
		private System.Collections.Generic.List<QuameRio.VGridChildProperties> _cells = new System.Collections.Generic.List<QuameRio.VGridChildProperties>();
		[Zendazo.Runtime.ZendazoConstructorAttribute()]
		public VGridWidget(QuameRio.Engine engine, QuameRio.LoadContext loadcontext, Zendazo.IScope scope): base (engine, loadcontext, "vgrid")
		{
			_gridscope = scope;
		}
		[Zendazo.Runtime.ZendazoChildObjectAttribute("cell", Count = Zendazo.ChildCount.Required)]
		public void AddCellTemplate(Zendazo.Template<QuameRio.VGridCellTemplateInstance> template)
		{
			_template = template;
		}
		[Zendazo.Runtime.ZendazoPropertyAttribute("cellspacing", Type = typeof(SizeF))]
		public object __cellspacingprop
		{
			set
			{
				_cellspacingprop.Set(this, value);
			}
		}
		[Zendazo.Runtime.ZendazoPropertyAttribute("cellsize", Type = typeof(SizeF))]
		public object _cellsizeeq
		{
			set
			{
				_cellsizeprop.Set(this, value);
			}
		}
		[Zendazo.Runtime.ZendazoPropertyAttribute("selectionobject")]
		public object _selectionobjecteq
		{
			set
			{
				_selectionobjectprop.Set(this, value);
			}
		}
		[Zendazo.Runtime.ZendazoPropertyAttribute("data", Required = true)]
		public object _datasourceeq
		{
			set
			{
				_dataprop.Set(this, value);
			}
		}
		public System.IDataSource property_data
		{
			get
			{
				return _data;
			}
		}
		// A data source change marks the data property dirty, so the next _Update resubscribes and
		// requests layout.
		private void evc_datachanged(System.IDataSource d)
		{
			_dataprop.ForceDirty(this);
		}
		protected override void _Dispose()
		{
			base._Dispose();
			if(_data != null)
			{
				_data.Changed -= evc_datachanged;
			}
			_cellspacingprop.Dispose();
			_cellsizeprop.Dispose();
			_selectionobjectprop.Dispose();
			_dataprop.Dispose();
		}
		protected override void _Update()
		{
			base._Update();
			if(_dataprop.IfDirtyDoClean())
			{
				if(_data != null)
				{
					_data.Changed -= evc_datachanged;
				}
				if(_dataprop.Value == null)
				{
					_data = null;
				}
				else
				{
					_data = _dataprop.Value;
					if(_data != null)
					{
						_data.Changed += evc_datachanged;
					}
				}
				RequestLayout();
			}
			if(_cellspacingprop.IfDirtyDoClean())
			{
				// Values are compared after passing through Engine.GridFitDown, so a change that
				// fits to the stored value causes no relayout.
				SizeF val = new SizeF(Engine.GridFitDown(_cellspacingprop.Value.Width), Engine.GridFitDown(_cellspacingprop.Value.Height));
				if(val != _cellspacing)
				{
					_cellspacing = val;
					RequestLayout();
				}
			}
			if(_cellsizeprop.IfDirtyDoClean())
			{
				SizeF val = new SizeF(Engine.GridFitDown(_cellsizeprop.Value.Width), Engine.GridFitDown(_cellsizeprop.Value.Height));
				if(val != _cellsize)
				{
					_cellsize = val;
					RequestLayout();
				}
			}
		}
		// Registers a new pool widget. Its context starts with the pool slot as its index, and
		// OnLayout rebinds it before use.
		private void AddCell(Zendazo.IScope scope, Widget c)
		{
			var ctx = new VGridCellItemCtx(_loadcontext.ZendazoContext, _cells.Count, this);
			var props = new VGridChildProperties{widget = c, ctx = ctx, scope = scope};
			c.ChildProperties = props;
			AddChild(c);
			_cells.Add(props);
			scope.Set("ctx", ctx);
		}
		// Cells are placed left to right, and a row wraps when the next cell would pass the right
		// padding. Example: span 250, no padding, cell width 100, spacing 10: cells sit at x 0 and
		// 110. The next would start at 220 and end at 320, so it wraps, giving two cells per row,
		// each row 110 lower.
		protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip)
		{
			Padding p = GetPadding();
			int datasource = _data == null ? 0 : _data.Count;
			float curx = p.Left;
			float cury = p.Top;
			float maxw = 0;
			float maxh = 0;
			for(int i = 0; i < datasource; i++)
			{
				maxw = Math.Max(maxw, curx + _cellsize.Width);
				maxh = Math.Max(maxh, cury + _cellsize.Height);
				curx += _cellsize.Width + _cellspacing.Width;
				if(curx + _cellsize.Width > w.Span - p.Right)
				{
					curx = p.Left;
					cury += _cellsize.Height + _cellspacing.Height;
				}
			}
			SetMeasureSize(Mezz.Resolve(maxw, w, Engine), Mezz.Resolve(maxh, h, Engine));
		}
		public override bool NeedsRelayoutOnScroll
		{
			get
			{
				return true;
			}
		}
		// Uses the same placement as OnMeasure in absolute coordinates. Only cells meeting the
		// clip rectangle get a widget, taken from the pool in order or instantiated from the
		// template when the pool is exhausted. The result depends on scroll position, which is why
		// relayout happens on scroll.
		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			_flags |= 2048;
			Padding p = GetPadding();
			float curx = x + p.Left;
			float cury = y + p.Top;
			int datasource = _data == null ? 0 : _data.Count;
			int childi = 0;
			for(int i = 0; i < datasource; i++)
			{
				float yd = cury;
				float yu = yd + _cellsize.Height;
				float xl = curx;
				float xr = xl + _cellsize.Width;
				if(yu > clipy && yd < clipy + cliph && xr > clipx && xl < clipx + clipw)
				{
					VGridChildProperties props;
					if (childi >= _cells.Count)
					{
						VGridCellTemplateInstance cellinstance = _template.Instantiate();
						AddCell(cellinstance.Scope, cellinstance.Widget);
						props = _cells[_cells.Count - 1];
						props.ctx.Index = i;
						props.ctx.Data = _data[i];
					}
					else
					{
						props = _cells[childi];
						props.ctx.Index = i;
						props.ctx.Data = _data[i];
					}
					props.widget.HideOverride = false;
					// Each visible cell is measured and laid out at exactly the cell size.
					Mezz.MeasureChild(props.widget, p, LayoutSize.New(_cellsize.Width, _cellsize.Height), Mezz.Exactly(_cellsize.Width), 0, Mezz.Exactly(_cellsize.Height), 0, RectangleF.All);
					props.widget.Layout(curx, cury, _cellsize.Width, _cellsize.Height, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
					childi++;
				}
				curx += _cellsize.Width + _cellspacing.Width;
				if(curx + _cellsize.Width > x + w - p.Right)
				{
					curx = x + p.Left;
					cury += _cellsize.Height + _cellspacing.Height;
				}
			}
			// Unused pool widgets are hidden rather than removed, so a later pass can reuse them.
			while(childi < _cells.Count)
			{
				_cells[childi++].widget.HideOverride = true;
			}
			_flags &= ~2048;
		}
		// When a selectionobject expression is set, the item is put in scope under that name and
		// the selection holds the expression's result; otherwise it holds the item itself.
		private object ConvertSelectionObject(object o)
		{
			if(_selectionobjectprop.IsSet)
			{
				_gridscope.Set("selectionobject", o);
				_selectionobjectprop.ClearCache();
				return _selectionobjectprop.Value;
			}
			return o;
		}
		// Toggles the converted item and makes it the anchor for the next range click.
		public void SelectionClick(QuameRio.Selection selection, object o, string type)
		{
			o = ConvertSelectionObject(o);
			selection.Toggle(o, type);
			selection.LastObject = o;
		}
		// Adds or removes every item between the anchor and the clicked item, both included, in
		// data order. It removes when the clicked item is already selected, otherwise it adds.
		// With no anchor, or a click on the anchor, it just toggles. Items are compared by
		// reference after conversion. Example: items A to E, anchor D, B clicked while unselected:
		// the scan meets B first, adds B, C and D, and stops at D.
		public void SelectionClickRange(QuameRio.Selection selection, object o, string type)
		{
			object togo = ConvertSelectionObject(o);
			object lastobject = selection.LastObject;
			if(lastobject == null || togo == lastobject)
			{
				selection.Toggle(togo, type);
				selection.LastObject = togo;
				return;
			}
			selection.LastObject = togo;
			bool state = true;
			int i = 0;
			bool contains = selection.Contains(togo);
			while (i < _data.Count)
			{
				object datum = ConvertSelectionObject(_data[i++]);
				if(state)
				{
					if(datum == lastobject)
					{
						state = false;
						if(contains) {
							selection.Remove(datum);
						} else {
							selection.Add(datum, type);
						}
						// The anchor was found first, so the ends are swapped and the scan now
						// stops at the clicked item.
						var swap = lastobject; lastobject = togo; togo = swap;
					}
					else if(datum == togo)
					{
						state = false;
						if(contains) {
							selection.Remove(datum);
						} else {
							selection.Add(datum, type);
						}
					}
				}
				else
				{
					if(contains) {
						selection.Remove(datum);
					} else {
						selection.Add(datum, type);
					}
					if(datum == lastobject)
					{
						break;
					}
				}
			}
		}
	}
}
