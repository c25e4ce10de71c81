/*
 * Lays a data source out as fixed-width columns of variable-height cells, and creates widgets only
 * for cells that fall inside the clip rectangle. When layout inputs change, _Update calls
 * FixCellHeights, which evaluates the eachcellheight expression once per item into _cellheights.
 * OnMeasure and OnLayout read that array, so _Update must run before those passes. OnLayout reuses
 * pooled cell widgets from _cells, rebinds each one's context to the item it shows and hides the
 * rest. Cell contexts send clicks back to SelectionClick or SelectionClickRange, which can map
 * items through the selectionobject expression.
 */
using QuameRio;
using System;
using System.Drawing;
using Zendazo.Runtime;
using Zendazo;
namespace QuameRio
{
	/// <summary>
	/// Binds one pooled cell widget to its template scope and context; the same object is stored in
	/// the widget's ChildProperties and in the parent's _cells list.
	/// </summary>
	public class VBricksChildProperties
	{
		public VBricksCellItemCtx ctx;
		public Zendazo.IScope scope;
		public QuameRio.Widget widget;
	}
}
namespace QuameRio
{
	/// <summary>
	/// Per-cell context, placed in the cell's scope as "ctx". The parent rewrites Index and Data
	/// whenever it moves the pooled widget to another item.
	/// </summary>
	public class VBricksCellItemCtx: ScriptObject
	{
		private Zendazo.Runtime.ZendazoContext _sc;
		private QuameRio.VBricksWidget _parent;
		private int _idx;
		private object _data;
		public VBricksCellItemCtx(Zendazo.Runtime.ZendazoContext sc, int index, QuameRio.VBricksWidget parent)
		{
			_parent = parent;
			_sc = sc;
			_idx = index;
		}
		public QuameRio.VBricksWidget property_parent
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
			// Notifies only on a real change, so relaying out a cell at the same index triggers no
			// update. Data keeps the same guard using reference-or-primitive equality.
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
		/// Routes a click on this cell's item to the parent: a range click while shift is held,
		/// otherwise a single toggle.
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
}
namespace QuameRio
{
	/// <summary>
	/// Holds one instantiated cell template: the scope it was created in and the single widget
	/// child it requires.
	/// </summary>
	[Zendazo.Runtime.ZendazoObjectAttribute(ScopeVariables = new string[]{"ctx"}, ScopingBehavior = Zendazo.ScopingBehavior.Inherit)]
	public class VBricksCellTemplateInstance
	{
		public QuameRio.Widget Widget;
		public Zendazo.IScope Scope;
		[Zendazo.Runtime.ZendazoConstructorAttribute()]
		public VBricksCellTemplateInstance(Zendazo.IScope scope)
		{
			Scope = scope;
		}
		[Zendazo.Runtime.ZendazoChildObjectAttribute(Count = Zendazo.ChildCount.Required)]
		public void AddChild(QuameRio.Widget w)
		{
			this.Widget = w;
		}
	}
}
namespace QuameRio
{
	[Zendazo.Runtime.ZendazoObjectAttribute("vbricks", ScopeNoDepsVariables = new string[]{"cell_height_index", "selectionobject"})]
	public class VBricksWidget: QuameRio.RawContainer
	{
		// Scope the widget was created in. FixCellHeights writes cell_height_index into it and
		// ConvertSelectionObject writes selectionobject into it, each before evaluating the
		// matching expression.
		private Zendazo.IScope _bricksscope;
		private System.IDataSource _data;
		private SizeF _cellspacing;
		private QuameRio.SizeFZendazoProperty _cellspacingprop;
		private int _cellwidth;
		private QuameRio.IntZendazoProperty _cellwidthprop;
		private QuameRio.IntZendazoProperty _eachcellheightprop;
		private QuameRio.ReferenceObjectZendazoProperty<object> _selectionobjectprop;
		private QuameRio.DataSourceZendazoProperty _dataprop;
		private Zendazo.Template<QuameRio.VBricksCellTemplateInstance> _template;
		private System.Collections.Generic.List<QuameRio.VBricksChildProperties> _cells = new System.Collections.Generic.List<QuameRio.VBricksChildProperties>();
		// Cell height for each data item by index, filled by FixCellHeights; the array may be
		// longer than the data count.
		private int[] _cellheights = new int[16];
		[Zendazo.Runtime.ZendazoConstructorAttribute()]
		public VBricksWidget(QuameRio.Engine engine, QuameRio.LoadContext loadcontext, Zendazo.IScope scope): base (engine, loadcontext, "vbricks")
		{
			_bricksscope = scope;
		}
		[Zendazo.Runtime.ZendazoChildObjectAttribute("cell", Count = Zendazo.ChildCount.Required)]
		public void AddCellTemplate(Zendazo.Template<QuameRio.VBricksCellTemplateInstance> template)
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
		[Zendazo.Runtime.ZendazoPropertyAttribute("cellwidth", Type = typeof(int), Required = true)]
		public object _cellwidtheq
		{
			set
			{
				_cellwidthprop.Set(this, value);
			}
		}
		[Zendazo.Runtime.ZendazoPropertyAttribute("eachcellheight", Type = typeof(int), Required = true)]
		public object _eachcellheighteq
		{
			set
			{
				_eachcellheightprop.Set(this, value);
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
		// A data source change only marks the height expression dirty, so the next _Update
		// recomputes every height and requests layout.
		private void evc_datachanged(System.IDataSource d)
		{
			_eachcellheightprop.ForceDirty(this);
		}
		protected override void _Dispose()
		{
			base._Dispose();
			if(_data != null)
			{
				_data.Changed -= evc_datachanged;
			}
			_cellspacingprop.Dispose();
			_cellwidthprop.Dispose();
			_eachcellheightprop.Dispose();
			_selectionobjectprop.Dispose();
			_dataprop.Dispose();
		}
		protected override void _Update()
		{
			base._Update();
			bool layoutchanged = false;
			// The data property changed: move the Changed subscription from the old source to the
			// new one and force a layout.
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
				layoutchanged = true;
				RequestLayout();
			}
			if(_cellspacingprop.IfDirtyDoClean())
			{
				SizeF val = _cellspacingprop.Value;
				if(val != _cellspacing)
				{
					_cellspacing = val;
					layoutchanged = true;
				}
			}
			if(_cellwidthprop.IfDirtyDoClean())
			{
				int val = _cellwidthprop.Value;
				if(val != _cellwidth)
				{
					_cellwidth = val;
					layoutchanged = true;
				}
			}
			// The cache is cleared before the dirty check, since the cached value may be the one
			// last evaluated for a particular cell_height_index in FixCellHeights.
			_eachcellheightprop.ClearCache();
			if(_eachcellheightprop.IfDirtyDoClean())
			{
				layoutchanged = true;
			}
			if(layoutchanged)
			{
				FixCellHeights();
				RequestLayout();
			}
		}
		// Fills _cellheights by setting cell_height_index to each item index in turn and reading
		// the eachcellheight expression afresh. The array is reallocated to count plus 16 when it
		// is too small or has more than 500 unused slots. For example, a 1000-slot array with 400
		// items becomes 416 slots.
		private void FixCellHeights()
		{
			int datacount = _data == null ? 0 : _data.Count;
			if(_cellheights.Length - datacount > 500 || _cellheights.Length < datacount)
			{
				System.Array.Resize<int>(ref _cellheights, datacount + 16);
			}
			if(_data != null)
			{
				for(int i = 0; i < datacount; i++)
				{
					_bricksscope.Set("cell_height_index", i);
					_eachcellheightprop.ClearCache();
					_cellheights[i] = _eachcellheightprop.Value;
				}
			}
		}
		// Adds a newly instantiated widget to the pool. Its context starts with the pool slot as
		// its index, and OnLayout rebinds it before use.
		private void AddCell(Zendazo.IScope scope, Widget c)
		{
			var ctx = new VBricksCellItemCtx(_loadcontext.ZendazoContext, _cells.Count, this);
			var props = new VBricksChildProperties{widget = c, ctx = ctx, scope = scope};
			c.ChildProperties = props;
			AddChild(c);
			_cells.Add(props);
			scope.Set("ctx", ctx);
		}
		// Walks the items with the same column placement as OnLayout, in coordinates relative to
		// the widget, to find the bottom-right extent of the cells. With no cell width, the size
		// is resolved from zero.
		protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip)
		{
			Padding p = GetPadding();
			int datasource = _data == null ? 0 : _data.Count;
			float curx = p.Left;
			float cury = p.Top;
			float maxw = 0;
			float maxh = 0;
			if(_cellwidth == 0)
			{
				SetMeasureSize(Mezz.Resolve(0, w, Engine), Mezz.Resolve(0, h, Engine));
				return;
			}
			// Fits as many cellwidth columns as the inner width allows, counting spacing only
			// between columns, and never fewer than one. Example: width 340, padding 10 per side,
			// spacing 10 and cell width 100 give floor(330 / 110) = 3 columns.
			float[] colheights = new float[Math.Max(1, (int)Math.Floor((w.Span - p.Left - p.Right + _cellspacing.Width) / (_cellwidth + _cellspacing.Width)))];
			int ci = 0;
			int row = 0;
			for(int i = 0; i < datasource; i++)
			{
				// Cells go to the columns in turn. From the second row on, each cell starts below
				// the bottom of its own column plus the vertical spacing, so columns grow
				// independently.
				int childh = _cellheights[i];
				if(row > 0)
				{
					cury = colheights[ci] + _cellspacing.Height;
				}
				colheights[ci] = cury + childh;
				maxw = Math.Max (maxw, curx + _cellwidth);
				maxh = Math.Max (maxh, cury + childh);
				ci++;
				if(ci == colheights.Length)
				{
					ci = 0;
					row++;
				}
				curx += _cellwidth + _cellspacing.Width;
				if(curx + _cellwidth > w.Span - p.Right)
				{
					curx = p.Left;
				}
			}
			SetMeasureSize (Mezz.Resolve (maxw, w, Engine), Mezz.Resolve (maxh, h, Engine));
		}
		public override bool NeedsRelayoutOnScroll
		{
			get
			{
				return true;
			}
		}
		// Uses the same column arithmetic as OnMeasure in absolute coordinates. Only cells whose
		// rectangle meets the clip rectangle get a widget, taken from the pool in order or
		// instantiated from the template when the pool runs out. Which cells are visible depends
		// on scroll position, so the widget relays out on scroll.
		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			_flags |= 2048;
			Padding p = GetPadding();
			int childi = 0;
			if(_cellwidth != 0)
			{
				float[] colheights = new float[Math.Max(1, (int)Math.Floor((w - p.Left - p.Right + _cellspacing.Width) / (_cellwidth + _cellspacing.Width)))];
				int ci = 0;
				int row = 0;
				float curx = x + p.Left;
				int datasource = _data == null ? 0 : _data.Count;
				for(int i = 0; i < datasource; i++)
				{
					float childh = _cellheights[i];
					float cury;
					if(row == 0)
					{
						cury = y + p.Top;
					}
					else
					{
						cury = colheights[ci] + _cellspacing.Height;
					}
					float yd = cury;
					float yu = yd + childh;
					float xl = curx;
					float xr = xl + _cellwidth;
					colheights[ci] = yu;
					ci++;
					if(ci == colheights.Length)
					{
						ci = 0;
						row++;
					}
					if(yu > clipy && yd < clipy + cliph && xr > clipx && xl < clipx + clipw)
					{
						VBricksChildProperties props;
						if (childi >= _cells.Count)
						{
							VBricksCellTemplateInstance cellinstance = _template.Instantiate ();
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
						Mezz.MeasureChild(props.widget, p, LayoutSize.New((float)LayoutSize.Fill, (float)LayoutSize.Fill), Mezz.Exactly(_cellwidth), 0, Mezz.Exactly(childh), 0, RectangleF.All);
						props.widget.Layout(curx, cury, _cellwidth, childh, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
						childi++;
					}
					curx += _cellwidth + _cellspacing.Width;
					if(curx + _cellwidth > x + w - p.Right)
					{
						curx = x + p.Left;
					}
				}
			}
			// Pool widgets not used in this pass are hidden, not removed, so later passes can
			// reuse them.
			while(childi < _cells.Count)
			{
				_cells[childi++].widget.HideOverride = true;
			}
			_flags &= ~2048;
		}
		// When a selectionobject expression is set, the item is put in scope as selectionobject
		// and the selection stores the expression's result; otherwise it stores the item itself.
		private object ConvertSelectionObject(object o)
		{
			if(_selectionobjectprop.IsSet)
			{
				_bricksscope.Set("selectionobject", o);
				_selectionobjectprop.ClearCache();
				return _selectionobjectprop.Value;
			}
			return o;
		}
		// Toggles the clicked item and records it as the anchor for later range clicks.
		public void SelectionClick(QuameRio.Selection selection, object o, string type)
		{
			o = ConvertSelectionObject(o);
			selection.Toggle(o, type);
			selection.LastObject = o;
		}
		// Applies one action to every item from the anchor (selection.LastObject) to the clicked
		// item, both included, in data order. The action is remove when the clicked item is
		// already selected, otherwise add. With no anchor, or a click on the anchor itself, it is
		// a plain toggle. Items are compared by reference after conversion. Example: items A to E,
		// anchor B, D clicked while unselected: the scan adds B, C and D and stops.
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
						// The anchor was met first, so the end marker is swapped to the clicked
						// item; the loop then stops at whichever endpoint comes second.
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
