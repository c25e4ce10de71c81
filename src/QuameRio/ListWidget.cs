/*
 * A virtualised vertical list. It keeps a small pool of row widgets made from one row template and
 * rebinds them as the view scrolls, so each pooled row's context points at one data item by index.
 * FixRowHeights turns row heights into a cumulative pixel table. Scrolling, jumping to an index
 * and drag reordering all read that table. Wheel, touch and scrollbar input drive a Flickable,
 * whose Changed event sets dirty flags. _Update then turns the flickable's Y into _scrolloffset,
 * UpdatePosition maps that to a first visible row and offset, and SetScrollPosition rotates the
 * pool before OnMeasure and OnLayout place rows, separators, the drag row and the scroll handle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using Zendazo.Runtime;
using Zendazo;
using Action = System.Action;

namespace QuameRio
{
	/// <summary>
	/// The two scope variables listed here are the ones this class writes itself (row_height_index
	/// in FixRowHeights, selectionobject in ConvertSelectionObject) just before it re-reads the
	/// eachrowheight and selectionobject property values.
	/// </summary>
	[ZendazoObject("list", ScopeNoDepsVariables = new string[] { "row_height_index", "selectionobject" })]
	public class ListWidget : RawContainer
	{
		#region Instance Variables
		// Scrolls vertically only (EnableScrolling(false, true) in the constructor); all scroll
		// positions pass through it and are read back in _Update.
		private Flickable _flickable;
		// True once scrollindicator is "always", and toggled by mouse enter and leave when it is
		// "hover"; PreviewTouchStart only treats a touch as a scrollbar touch while this is set.
		private bool _sbhandleshown;
		// Pool of recycled row children. OnMeasure and OnLayout assume _rows[k] shows data index
		// _scrollidx + k, and SetScrollPosition keeps that true by rotating rows rather than
		// creating new ones.
		private List<ListChildProperties> _rows = new List<ListChildProperties>();
		// Number of valid entries in _rowheights; the array itself is usually longer.
		private int _rowheights_count;
		private IScope _listscope;
		private IDataSource _data;
		// Extra child used only while dragging; it is created on the first drag, kept out of _rows
		// and laid out on top of the other rows.
		private ListChildProperties _dragrowchild;
		private float _sepsize;
		// Rows are spaced by Math.Max(_spacing, _sepsize), so a separator taller than the spacing
		// widens the gap between rows.
		private float _spacing;
		private ScrollIndicator _scrollindicator;
		private string _separatorname;
		private StringZendazoProperty _separatorprop;
		private DoubleZendazoProperty _spacingprop;
		private DoubleZendazoProperty _rowheightprop;
		private DoubleZendazoProperty _eachrowheightprop;
		private ReferenceObjectZendazoProperty<object> _selectionobjectprop;
		private DataSourceZendazoProperty _dataprop;
		private StringZendazoProperty _handleprop;
		// Set once by AddRowTemplate; every pooled row and the drag row are made from it, so it
		// must be set before the first measure.
		private Template<ListRowTemplateInstance> _template;
		private string _handlename;
		// Draw node for the scroll handle; it stays null until a handle name comes from the style
		// or the scrollhandle property, and every scrollbar path checks for that.
		private DrawNode _handle;
		#endregion

		[ZendazoChildObject("row", Count = ChildCount.One)]
		public void AddRowTemplate(Template<ListRowTemplateInstance> template)
		{
			_template = template;
		}

		// Only forwards the value; _Update applies it. Once set, OnStylePropertyChanged stops
		// taking spacing from the style.
		[ZendazoProperty("spacing", Type = typeof(double))]
		public object __spacingprop { set { _spacingprop.Set(this, value); } }

		[ZendazoProperty("separator", Type = typeof(string))]
		public object Separator { set { _separatorprop.Set(this, value); } }

		[ZendazoProperty("scrollindicator")]
		public string __scrollindicator
		{
			set
			{
				// Matching ignores case through ToLower, and any value other than never, always or
				// hover throws.
				if (value.ToLower() == "never")
					_scrollindicator = ScrollIndicator.Never;
				else if (value.ToLower() == "always")
					_scrollindicator = ScrollIndicator.Always;
				else if (value.ToLower() == "hover")
					_scrollindicator = ScrollIndicator.Hover;
				else
					throw new Exception("invalid scrollindicator value: " + value);

				// Only Always forces the handle flag on here; for Hover the flag follows
				// MouseEnter and MouseLeave.
				if (_scrollindicator == ScrollIndicator.Always)
					_sbhandleshown = true;
			}
		}

		// Viewport height recorded by OnLayout, and -1 until the first layout; it feeds the handle
		// position and property_scroll_position_from_end.
		private float _scrollableviewitemcount = -1;
		public float ScrollableViewItemCount
		{
			// Reads Size.Height directly rather than the field above, so it reflects the current
			// size even before the next layout.
			get { return Size.Height; }
		}

		// Total content height in units: the last row's accumulated height plus top and bottom
		// padding, set by FixRowHeights; it is -1 until that first runs.
		private float _scrollabletotalitemcount = -1;
		public float ScrollableTotalItemCount
		{
			get { return _scrollabletotalitemcount; }
		}

		[ZendazoProperty("scrollhandle", Type = typeof(string))]
		public object __handleprop { set { _handleprop.Set(this, value); } }

		// Uniform row height in units, used for every row unless eachrowheight is set.
		[ZendazoProperty("rowheight", Type = typeof(double))]
		public object _rowheighteq { set { _rowheightprop.Set(this, value); } }

		// Evaluated once per row inside FixRowHeights, with row_height_index set to that row's
		// index.
		[ZendazoProperty("eachrowheight", Type = typeof(double))]
		public object _eachrowheighteq { set { _eachrowheightprop.Set(this, value); } }

		[ZendazoProperty("selectionobject")]
		public object _selectionobjecteq { set { _selectionobjectprop.Set(this, value); } }

		[ZendazoProperty("disablebounce")]
		public bool _disablebounce { get; set; }

		[ZendazoProperty("flingaction")]
		public IAction FlingAction { get; set; }

		// Turns off wheel and touch scrolling, hit testing and the handle, and makes
		// FindLastScrollPoint report zero, so the last scroll offset becomes just the top padding.
		[ZendazoProperty("noscroll")]
		public bool _noscroll { get; set; }

		[ZendazoProperty("data")]
		public object _datasourceeq { set { _dataprop.Set(this, value); } }

		public IDataSource property_data { get { return _data; } }

		// Rebinds the existing pooled rows to the changed source and forces rowheight dirty, so
		// the next _Update recomputes the height table for the new count.
		private void evc_datachanged(IDataSource d)
		{
			RefreshRows();
			_rowheightprop.ForceDirty(this);
		}

		[ZendazoConstructor]
		public ListWidget(Engine engine, LoadContext loadcontext, IScope scope)
			: base(engine, loadcontext, "list")
		{
			// This scope is where row_height_index and selectionobject get set before properties
			// are re-evaluated.
			_listscope = scope;
			_flickable = new Flickable(engine, this, false);
			_flickable.EnableScrolling(false, true);
			_flickable.Changed += new Action(ev_flickable_changed);
			// A fast fling runs the optional FlingAction, the same hook that scrollbar paging and
			// scrollbar dragging call.
			_flickable.FastFling += (a, b) => { RunFlingAction(); };
		}

		protected override void _Dispose()
		{
			base._Dispose();
			// Detaches from the data source so it no longer calls back into this disposed list.
			if (_data != null)
				_data.Changed -= evc_datachanged;
			_separatorprop.Dispose();
			_spacingprop.Dispose();
			_rowheightprop.Dispose();
			_eachrowheightprop.Dispose();
			_selectionobjectprop.Dispose();
			_dataprop.Dispose();
			_handleprop.Dispose();
		}

		private void RunFlingAction()
		{
			// Each run gets a fresh scope from CreateScope.
			if (FlingAction != null)
				FlingAction.CreateScope().Run();
		}

		// The style supplies the handle, spacing and separator only where the matching property
		// was not set explicitly. A change in spacing or separator forces row heights dirty,
		// because the row pitch (max of spacing and separator height) is built into the
		// accumulated heights.
		protected override void OnStylePropertyChanged()
		{
			base.OnStylePropertyChanged();

			if (!_handleprop.IsSet)
			{
				String newhandlename = Style.GetScrollBarHandle(_styleproperty.Value, State);
				if (newhandlename != _handlename)
				{
					_handlename = newhandlename;
					_handle = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, newhandlename), State, _handle, Nodes.Self);
					RequestLayout();
				}
			}
			if (!_spacingprop.IsSet)
			{
				float newspacing = Engine.GridFitClosest((float)Style.GetSpacing(_styleproperty.Value, State));

				if (newspacing != _spacing)
				{
					_spacing = newspacing;
					_rowheightprop.ForceDirty(this);
				}
			}
			if (!_separatorprop.IsSet)
			{
				string newsepname = Style.GetSeparator(_styleproperty.Value, State);
				if (_separatorname != newsepname)
				{
					_separatorname = newsepname;
					_UpdateSepNodes(Drawable.Parse(_loadcontext, newsepname));
					_rowheightprop.ForceDirty(this);
				}
			}
		}

		// Records the grid-fitted separator height and then rebuilds the separator node of each
		// child from index 1 of _children onward; the child at index 0 is not touched. With one or
		// no child it returns after updating _sepsize.
		private void _UpdateSepNodes(Drawable sepdrawable)
		{
			float newsepsize = Engine.GridFitClosest(sepdrawable.IntrinsicSize.Height);
			if (_sepsize != newsepsize)
			{
				_sepsize = newsepsize;
			}
			if (_children.Count <= 1)
				return;

			int i = 1;
			while (i < _children.Count)
			{
				var child = (ListChildProperties)_children.Items[i++].ChildProperties;
				child.sepnode = DrawNode.CreateHelper(this, sepdrawable, State, child.sepnode, Nodes.Self);
			}
		}

		#region Scroller
		private bool _scrolloffsetdirty;
		private bool _flickabledirty;
		private bool _scrollbartouch;
		private bool _scrollbarpaged;
		private bool _cancelmove;
		private float _ytouchoff;
		private float _handle_y;
		private float _handle_h;

		// heightPixels is one row's height; accumulatedHeightPixels is the bottom edge of that row
		// measured from the first row's top, including the pitch between rows but no padding.
		private class _RowHeightInfo
		{
			public int heightPixels;
			public int accumulatedHeightPixels;
		}


		#region Internal Representation
		// _scrollidx is the first row at least partly visible, and _scrollrowoffset is how far
		// into that row the view has scrolled. _scrolloffset is the grid-fitted flickable Y, which
		// includes the top padding.
		private int _scrollidx;
		private float _scrollrowoffset;
		private float _scrolloffset;
		private float _oldscrolloffset = 0;
		// Overscroll from the flickable, stored negated so OnLayout can add it straight to row
		// positions.
		private float _overy;
		private float _oldovery;
		private _RowHeightInfo[] _rowheights = new _RowHeightInfo[16];
		// Y of the first row relative to the list: the negated in-row offset, or the top padding
		// when at offset 0.
		private float _yoffset;
		#endregion

		#region Public Interface

		public int property_scroll_index
		{
			get { return _scrollidx; }
			// These setters notify only when the value actually changes.
			set { if (_scrollidx != value) { _scrollidx = value; _NotifyChanged(); } }
		}
		public float property_scroll_index_offset
		{
			get { return _scrollrowoffset; }
			set { if (_scrollrowoffset != value) { _scrollrowoffset = value; _NotifyChanged(); } }
		}
		public float property_scroll_position
		{
			get { return _flickable.Position.Y; }
			// Setting this jumps without animation; the flickable's Changed event feeds the new
			// value back through _Update.
			set { _flickable.ScrollTo(0, value); }
		}
		public float property_scroll_position_from_end
		{
			// For example, total 1000, position 700 and viewport 250 give 50 units left to scroll.
			get { return Engine.GridFitClosest(_scrollabletotalitemcount - _flickable.Position.Y - _scrollableviewitemcount); }
		}
		public float property_scroll_height
		{
			get { return _scrollabletotalitemcount; }
		}
		#endregion

		#endregion

		#region Draggy

		// Limits for the drag row's top in content coordinates (no padding), set by
		// method_drag_row from its index bounds.
		private float _drag_min = 0;
		private float _drag_max = float.MaxValue;
		// _dragidx is -1 when no drag is in progress; _dragnewidx is the predicted drop index that
		// OnLayout recomputes on every layout.
		private int _dragidx = -1;
		private int _dragnewidx = -1;
		private float _dragrowheight;
		// Read by AddRow so that the child created during method_start_drag_row becomes
		// _dragrowchild instead of joining the pool.
		private bool _createdragrowchild = false;
		private float _current_dragy = 0;
		private float _extra_dragy = 0;
		// Timer id for drag auto-scrolling; 0 means no timer is running.
		private int _dragtimer;

		#region Helper Functions
		/// <summary>
		/// Divisor applied to the overshoot on each drag scroll step.
		/// </summary>
		private const int DRAG_SCROLL_DIVISOR = 8;

		/// <summary>
		/// The selection offset of the drag child, in local scroll coordinates
		/// </summary>
		private float _dragy
		{
			// Without clamping this equals _current_dragy - _extra_dragy. For example, offset 100,
			// current 30, row 40 and extra 10 give clamp(160) - 140 = 20. The clamp re-applies
			// _drag_min and _drag_max against the present _scrolloffset, which changes while the
			// timer auto-scrolls.
			get { return Math.Max(_drag_min, Math.Min(_drag_max, (_scrolloffset + _current_dragy + (_dragrowheight - _extra_dragy)))) - (_scrolloffset + (_dragrowheight - _extra_dragy) + _extra_dragy); }
		}

		/// <summary>
		/// How much two rows must overlap in order to switch, in pixels.
		/// </summary>
		private float _dragrowoverlap
		{
			// Half a row; OnLayout lets the drag row stick out this far past the top or bottom
			// edge while more content lies that way.
			get { return _dragrowheight / 2f; }
		}

		// Scrolling up is only needed when the drag row is above the view and the list is not
		// already at the top.
		private bool IsDragYNeedingToScrollUp { get { return _dragy < 0 && !(_scrolloffset == 0); } }

		private bool IsDragYNeedingToScrollDown { get { return (_dragy + _dragrowheight) > Size.Height; } }
		#endregion

		/// <summary>
		/// Starts to drag the given row.
		/// </summary>
		/// <param name="idx">The row index to drag</param>
		/// <param name="y">The drag y offset</param>
		/// <param name="extray">The tallest it will ever be</param>
		public void method_start_drag_row(int idx, int y, int extray)
		{
			_flickable.TouchDone(null);
			_dragidx = idx;
			_dragnewidx = idx;

			if (_dragrowchild == null)
			{
				// The flag makes AddRow name the child "drag", give its ctx _dragidx and store it
				// in _dragrowchild; it is cleared straight after so later rows go to the pool.
				_createdragrowchild = true;
				var template = _template.Instantiate();
				AddRow(template.Scope, template.Widget);
				_createdragrowchild = false;
			}
			else
				_dragrowchild.ctx.Index = _dragidx;

			_dragrowchild.ctx.Data = _data[_dragidx];

			// Converts with ScaleFactor directly, where other code in this class uses
			// ConvertFromPixels.
			_dragrowheight = _rowheights[_dragidx].heightPixels / Engine.ScaleFactor;

			_current_dragy = y;
			_extra_dragy = extray;

			Dirty();
			RequestLayout();

		}

		/// <summary>
		/// Offset the position of the drag child.
		/// </summary>
		/// <param name="y">the y offset relative to the list</param>
		public void method_drag_row(int y)
		{
			method_drag_row(y, 0, int.MaxValue);
		}

		/// <summary>
		/// Offset the position of the drag child.
		/// </summary>
		/// <param name="y">the y offset relative to the list</param>
		/// <param name="minidx"></param>
		/// <param name="maxidx"></param>
		public void method_drag_row(int y, int minidx, int maxidx)
		{
			Engine engine = Engine;

			if (minidx == 0)
				_drag_min = 0;
			else if (minidx < _rowheights_count)
				_drag_min = engine.ConvertFromPixels(_rowheights[minidx - 1].accumulatedHeightPixels) + _spacing;
			else
				_drag_min = 0;

			if (maxidx < _rowheights_count)
				_drag_max = engine.ConvertFromPixels(_rowheights[maxidx].accumulatedHeightPixels);
			else
				_drag_max = float.MaxValue;

			// Clamps the drag row's content position S + y + d - e and turns it back into a view
			// offset, so the result is just y unless a limit applies.
			_current_dragy = Math.Max(_drag_min, Math.Min(_drag_max, (_scrolloffset + y + (_dragrowheight - _extra_dragy)))) - (_scrolloffset + (_dragrowheight - _extra_dragy));

			// The auto-scroll timer is only started or stopped while the content is taller than
			// the view.
			if (IsScrollable)
			{
				if (IsDragYNeedingToScrollUp || IsDragYNeedingToScrollDown)
				{
					//Ensure the timer is running
					if (_dragtimer == 0)
						_dragtimer = _engine.Timers.AddRepeating(50, _ev_drag_scroll);
				}
				else
				{
					if (_dragtimer != 0)
					{
						_engine.Timers.Remove(_dragtimer);
						_dragtimer = 0;
					}
				}
			}

			Dirty();
			RequestLayout();
		}

		/// <summary>
		/// Is the list scrollable.
		/// </summary>
		private bool IsScrollable
		{
			get
			{
				if (_rowheights_count == 0)
					return GetPadding().TotalHeight > Size.Height;
				else
					return (Engine.ConvertFromPixels(_rowheights[_rowheights_count - 1].accumulatedHeightPixels) + GetPadding().TotalHeight) > Size.Height;
			}
		}

		// Each tick scrolls by an eighth of how far the drag row sticks out, rounded up, and
		// clamped so it stays within the top and the last offset. Going up, _dragy -20 gives
		// -Math.Ceiling(-2.5) = 2; going down, an overhang of 20 gives Math.Ceiling(2.5) = 3.
		private void _ev_drag_scroll(long now)
		{
			if (!IsScrollable)
				return;

			if (IsDragYNeedingToScrollUp)
			{
				float amount = -(float)Math.Ceiling(((_dragy) / DRAG_SCROLL_DIVISOR));

				if (amount > 0)
				{
					if (amount > _scrolloffset)
						amount = _scrolloffset;
					_flickable.ScrollTo(0, _scrolloffset - amount);

				}
				return;
			}
			if (IsDragYNeedingToScrollDown)
			{
				float amount = _dragy + _dragrowheight - Size.Height;

				amount = (float)Math.Ceiling((amount / DRAG_SCROLL_DIVISOR));

				if (amount > 0)
				{
					float end = GetLastScrollOffset();

					if (_scrolloffset + amount > end)
						amount = end - _scrolloffset;
					if (amount != 0)
						_flickable.ScrollTo(0, _scrolloffset + amount);
				}

				return;
			}
			//Nothing to do!
		}

		/// <summary>
		/// Returns the current estimated new row index without ending the drag.
		/// </summary>
		public int method_pre_end_drag_row()
		{
			return _dragnewidx;
		}

		/// <summary>
		/// Ends the dragging and returns the last estimated new row index.
		/// </summary>
		public int method_end_drag_row()
		{
			if (_dragtimer != 0)
			{
				_engine.Timers.Remove(_dragtimer);
				_dragtimer = 0;
			}

			_dragrowchild.widget.HideOverride = true;
			_dragidx = -1;

			Dirty();
			RequestLayout();

			return _dragnewidx;
		}

		#endregion

		#region scroll buttons
		public void method_scroll_to_start()
		{
			_flickable.ScrollTo(0, 0);
		}

		public void method_scroll_to_end()
		{
			_flickable.ScrollTo(0, GetLastScrollOffset());
		}

		// Page moves are one view height, clamped between 0 and GetLastScrollOffset.
		public void method_scroll_page_down()
		{
			_flickable.SmoothScrollTo(0, Math.Max(0, Math.Min(_scrolloffset + Size.Height, GetLastScrollOffset())));
		}

		public void method_scroll_page_up()
		{
			_flickable.SmoothScrollTo(0, Math.Max(0, _scrolloffset - (Size.Height)));
		}

		// The bottom of row _scrollidx plus the pitch puts the next row at the top, and the extra
		// 1 lands one unit inside it so UpdatePosition reports it as the first row. Example: 40 px
		// rows, pitch 2, no padding and _scrollidx 0 give 43, which maps to row 1 at offset 1.
		public void method_scroll_row_down()
		{
			if (_scrollidx >= _rowheights_count)
				_flickable.SmoothScrollTo(0, GetLastScrollOffset());
			else
			{
				float sep = Math.Max(_spacing, _sepsize);

				float end = Engine.ConvertFromPixels(_rowheights[_scrollidx].accumulatedHeightPixels) + sep + 1 + GetPadding().Top;
				_flickable.SmoothScrollTo(0, Math.Max(0, Math.Min(end, GetLastScrollOffset())));
			}
		}

		// Targets the bottom edge of row _scrollidx - 2. For example, with 40 px rows, pitch 2 and
		// _scrollidx 2 this scrolls to 40, which UpdatePosition maps to row 0 at offset 40,
		// leaving row 1 next below the gap.
		public void method_scroll_row_up()
		{
			if (_scrollidx <= 1)
				_flickable.SmoothScrollTo(0, 0);
			else
				_flickable.SmoothScrollTo(0, Engine.ConvertFromPixels(_rowheights[_scrollidx - 2].accumulatedHeightPixels) + GetPadding().Top);
		}

		// Holds a jump until _Update, which applies it after the row height table has been
		// refreshed.
		private int? _lazy_user_scroll_index = null;

		/// <summary>
		/// Scroll to the given index, but delay the update until the next layout stage. This is for scenarios where the UI layout has not happened yet.
		/// </summary>
		/// <param name="idx"></param>
		public void method_lazy_jump_to_index(int idx)
		{
			_lazy_user_scroll_index = idx;
			Dirty();
		}

		// accumulated[idx - 1] is the bottom edge of the previous row, so row idx appears just
		// after the separator gap. The target is capped at the last offset, and an idx past the
		// end goes to the end.
		public void method_jump_to_index(int idx)
		{
			if (idx == 0)
				_flickable.ScrollTo(0, 0);
			else if (idx < _rowheights_count)
				_flickable.ScrollTo(0, Math.Min(GetLastScrollOffset(), Engine.ConvertFromPixels(_rowheights[idx - 1].accumulatedHeightPixels) + GetPadding().Top));
			else
				_flickable.ScrollTo(0, GetLastScrollOffset());

		}

		public void method_scroll_to_index(int idx)
		{
			if (idx == 0)
				_flickable.SmoothScrollTo(0, 0);
			else if (idx < _rowheights_count)
				_flickable.SmoothScrollTo(0, Math.Min(GetLastScrollOffset(), Engine.ConvertFromPixels(_rowheights[idx - 1].accumulatedHeightPixels) + GetPadding().Top));
			else
				_flickable.SmoothScrollTo(0, GetLastScrollOffset());
		}

		/// <summary>
		/// Scrolls so that the given index is visible in the top half of the screen.
		/// </summary>
		/// <param name="idx"></param>
		public void method_ensure_index_is_visible_top_half(int idx)
		{
			if (idx <= 0)
				_flickable.ScrollTo(0, 0);
			else if (idx >= _rowheights_count)
				_flickable.ScrollTo(0, GetLastScrollOffset());
			else
			{
				Padding pad = GetPadding();

				float itemy = Engine.ConvertFromPixels(_rowheights[idx - 1].accumulatedHeightPixels);
				if (idx == _scrollidx)
				{
					if (_scrollrowoffset != 0)
						_flickable.ScrollTo(0, Math.Min(GetLastScrollOffset(), itemy + pad.Top));
				}
				else
				{
					float newy = (itemy - _scrolloffset) + pad.Top;
					if (newy < 0 || newy > (Size.Height / 2))
						_flickable.ScrollTo(0, Math.Min(GetLastScrollOffset(), itemy + pad.Top));
				}

			}
		}
		#endregion

		#region Row Children


		// The pool position becomes the child's name ("drag" for the drag child) and the ctx's
		// starting index. ChildProperties is assigned before AddChild, a separator node is created
		// only when a separator is configured, and the ctx is published to the row scope as "ctx".
		// Callers then set ctx.Index and ctx.Data.
		public void AddRow(IScope scope, Widget c)
		{
			c._name2 = _createdragrowchild ? "drag" : _rows.Count.ToString();
			ListRowItemCtx ctx = new ListRowItemCtx(_loadcontext.ZendazoContext, _createdragrowchild ? _dragidx : _rows.Count, this);
			var chprop = new ListChildProperties()
			{
				widget = c,
				ctx = ctx,
				scope = scope
			};
			c.ChildProperties = chprop;
			base.AddChild(c);
			if (_separatorname != null)
				chprop.sepnode = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, _separatorname), State, chprop.sepnode, Nodes.Self);

			if (_createdragrowchild)
				_dragrowchild = chprop;
			else
				_rows.Add(chprop);

			scope.Set("ctx", ctx);
		}
		#endregion


		#region Flickable

		// Reads no position here; _Update takes it from the flickable later.
		private void ev_flickable_changed()
		{
			_flickabledirty = true;
			Dirty();
			_NotifyChanged();
		}

		// Clamps _scrolloffset to the range 0 to the last offset and returns early when it is
		// unchanged, unless forced (it still relayouts if only the overscroll changed). It then
		// walks the rows, subtracting height plus pitch (the last row has no pitch). Example: 40
		// px rows, pitch 2, no padding and offset 90 leave 48, then 6, giving row 2 at offset 6.
		private void UpdatePosition(bool force = false)
		{
			var end = GetLastScrollOffset();

			if (_scrolloffset < 0)
				_scrolloffset = 0;

			if (_scrolloffset > end)
				_scrolloffset = end;

			if (_oldscrolloffset == _scrolloffset)
			{
				if (_overy != _oldovery)
				{
					RequestLayout();
				}
				if (!force)
					return;
			}

			_oldscrolloffset = _scrolloffset;
			_oldovery = _overy;

			// At the top the first row sits at the top padding instead of being found by the walk.
			if (_scrolloffset == 0)
			{
				SetScrollPosition(0, GetPadding().Top);
				return;
			}

			var engine = Engine;

			int spacing = engine.ConvertToPixels(Math.Max(_spacing, _sepsize));

			int scrolloffset_pixels = engine.ConvertToPixels(_scrolloffset - GetPadding().Top);

			int i;
			for (i = 0; i < _data.Count; i++)
			{
				int height = _rowheights[i].heightPixels;
				if (i != _data.Count - 1)
					height += spacing;
				if (scrolloffset_pixels < height)
					break;
				scrolloffset_pixels -= height;
			}
			// If the offset runs past every row, i ends at the data count.
			SetScrollPosition(i, -engine.ConvertFromPixels(scrolloffset_pixels));
		}

		// Points the pool at a new first index. When the new range overlaps the old one, rows move
		// from one end to the other and only the moved rows are rebound. For example, pool 5..9
		// with idx 3 moves two rows to the front (3..7), and with idx 7 it moves two to the back
		// (7..11). With no overlap, the loop at the end rebinds every row in sequence.
		private void SetScrollPosition(int idx, float yoffset)
		{
			property_scroll_index = idx;
			property_scroll_index_offset = -yoffset;
			_yoffset = yoffset;
			bool needssecondpass = false;

			// needssecondpass set to true means the full rebind loop below is skipped; an empty
			// pool has nothing to rebind, and OnMeasure will create rows.
			if (_rows.Count == 0)
				needssecondpass = true;

			else if (idx == _rows[0].ctx.Index)
				needssecondpass = true;

			else if (idx < _rows[0].ctx.Index)
			{
				if (idx + _rows.Count > _rows[0].ctx.Index)
				{
					//We're partially on-screen, do it inplace

					while (_rows[0].ctx.Index != idx)
					{
						var row = _rows[_rows.Count - 1];
						var newidx = _rows[0].ctx.Index - 1;
						_rows.RemoveAt(_rows.Count - 1);
						_rows.Insert(0, row);
						row.ctx.Index = newidx;
						// Rows rotated past the data end keep their index but get null data.
						row.ctx.Data = (_data != null && newidx < _data.Count) ? _data[newidx] : null;
					}
					needssecondpass = true;
				}
			}
			else if (idx <= _rows[_rows.Count - 1].ctx.Index)
			{
				while (_rows[0].ctx.Index != idx)
				{
					var row = _rows[0];
					var newidx = _rows[_rows.Count - 1].ctx.Index + 1;
					_rows.RemoveAt(0);
					_rows.Add(row);
					row.ctx.Index = newidx;
					row.ctx.Data = (_data != null && newidx < _data.Count) ? _data[newidx] : null;
				}
				needssecondpass = true;
			}

			if (!needssecondpass)
			{
				int i = 0;
				while (i < _rows.Count)
				{
					var row = _rows[i++];
					if (row.ctx.Index != idx)
					{
						row.ctx.Index = idx;
						row.ctx.Data = (_data != null && idx < _data.Count) ? _data[idx] : null;
					}
					idx++;
				}
			}
			RequestLayout();
		}

		// Rebinds data by each row's current index and leaves indices and heights unchanged; rows
		// past the end, or all rows when there is no data, get null.
		private void RefreshRows()
		{
			int count = _data?.Count ?? 0;
			foreach (var row in _rows)
			{
				int idx = row.ctx.Index;
				if (idx < count)
					row.ctx.Data = _data[idx];
				else
					row.ctx.Data = null;
			}
		}

		#endregion

		/// <summary>
		/// Determines row heights and total container height.
		/// Should do this even before layout because it is possible we do not arrange to layout if the size doesn't change.
		/// </summary>
		private void FixRowHeights()
		{
			var engine = Engine;
			int count = _data?.Count ?? 0;

			// Shrinks when more than 500 slots are spare and grows when too short, in both cases
			// leaving 16 spare.
			if (_rowheights.Length - count > 500)
			{
				Array.Resize(ref _rowheights, count + 16);
			}
			else if (_rowheights.Length < count)
			{
				Array.Resize(ref _rowheights, count + 16);
			}
			if (_data != null || _rowheights_count != 0)
			{
				_rowheights_count = count;
				int spacing = engine.ConvertToPixels(Math.Max(_spacing, _sepsize));
				int totalheightpixels = 0;
				int eachrowheightpixels = engine.ConvertToPixels((float)_rowheightprop.Value);
				bool didupdateeachrow = _eachrowheightprop.IsSet;

				for (int i = 0; i < count; i++)
				{
					if (didupdateeachrow)
					{
						// Each row re-evaluates eachrowheight with its own index in scope; the
						// cache is cleared so the new index is used.
						_listscope.Set("row_height_index", i);
						_eachrowheightprop.ClearCache();

						eachrowheightpixels = engine.ConvertToPixels((float)_eachrowheightprop.Value);
					}
					totalheightpixels += eachrowheightpixels;
					if (i > 0)
						totalheightpixels += spacing;

					_rowheights[i] = new _RowHeightInfo { heightPixels = eachrowheightpixels, accumulatedHeightPixels = totalheightpixels };

				}

				var oldtotal = _scrollabletotalitemcount;
				_scrollabletotalitemcount = count == 0 ? 0 : engine.ConvertFromPixels(_rowheights[count - 1].accumulatedHeightPixels);
				_scrollabletotalitemcount += GetPadding().TotalHeight;


				if (oldtotal != _scrollabletotalitemcount)//avoid unneeded updates.
					_NotifyChanged();

				float sbvisiblewidth = 0;
				if (_handle != null && !_noscroll)
					sbvisiblewidth = SB_GetCrossSize();

				// The last argument is the content height past the viewport, floored at 0, and the
				// bounce limit is half the view height.
				_flickable.SetRange(0, 0, (Size.Width - sbvisiblewidth), Math.Max(_scrollabletotalitemcount - Size.Height, 0));
				_flickable.SetBounceLimit(0, Size.Height / 2f);
			}
		}

		public override void OnPaddingChanged()
		{
			// Padding shifts both the total height and every row offset, so heights are redone in
			// the next _Update and the position is recomputed now.
			_fixrows = true;
			base.OnPaddingChanged();
			UpdatePosition(true);
		}

		#region Measure/Layout
		// Order matters. Data, spacing, separator and heights are settled first, so the lazy jump
		// and the scroll-to-row mapping read a current height table. The flickable's position is
		// taken last and turned into row positions by UpdatePosition.
		protected override void _Update()
		{
			base._Update();

			var engine = Engine;

			var anythingchanged = _fixrows;
			_fixrows = false;

			if (_dataprop.IfDirtyDoClean())
			{
				// Moves the Changed subscription from the old source to the new one so only the
				// current source triggers evc_datachanged.
				if (_data != null)
					_data.Changed -= evc_datachanged;

				_data = _dataprop.Value;

				if (_data != null)
					_data.Changed += evc_datachanged;

				anythingchanged = true;

				RefreshRows();

				RequestLayout();
			}

			if (_spacingprop.IfDirtyDoClean())
			{
				float newspacing = engine.GridFitClosest((float)_spacingprop.Value);
				if (newspacing != _spacing)
				{
					_spacing = newspacing;
					anythingchanged = true;
				}
			}

			if (_separatorprop.IfDirtyDoClean())
			{
				string newsepname = _separatorprop.Value;
				if (_separatorname != newsepname)
				{
					_separatorname = newsepname;
					_UpdateSepNodes(Drawable.Parse(_loadcontext, newsepname));
					anythingchanged = true;
				}
			}

			_eachrowheightprop.ClearCache();

			anythingchanged |= _eachrowheightprop.IfDirtyDoClean();

			anythingchanged |= _rowheightprop.IfDirtyDoClean();

			if (anythingchanged)
			{
				FixRowHeights();
				RequestLayout();
			}

			if (_handleprop.IfDirtyDoClean())
			{
				String newhandlename = _handleprop.Value;
				if (newhandlename != _handlename)
				{
					_handlename = newhandlename;
					_handle = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, newhandlename), State, _handle, Nodes.Self);
					RequestLayout();
				}
			}

			// Uses the same rules as method_jump_to_index, then clears the pending request so it
			// runs once.
			if (_lazy_user_scroll_index.HasValue)
			{
				var idx = _lazy_user_scroll_index.Value;
				if (idx == 0)
					_flickable.ScrollTo(0, 0);
				else if (idx < _rowheights_count)
					_flickable.ScrollTo(0, Math.Min(GetLastScrollOffset(), engine.ConvertFromPixels(_rowheights[idx - 1].accumulatedHeightPixels) + GetPadding().Top));
				else
					_flickable.ScrollTo(0, GetLastScrollOffset());
				_lazy_user_scroll_index = null;
			}

			if (_flickabledirty)
			{
				_flickabledirty = false;

				float newscrolloffset, newovery;
				_flickable.GetY(out newscrolloffset, out newovery);

				newscrolloffset = engine.GridFitClosest(newscrolloffset);
				newovery = engine.GridFitClosest(newovery);
				newovery = -newovery;

				// When nothing moved it still forces UpdatePosition, then returns, skipping the
				// _scrolloffsetdirty step.
				if (newscrolloffset == _scrolloffset && _overy == newovery)
				{
					UpdatePosition(true);
					return;
				}

				_scrolloffset = newscrolloffset;
				_overy = newovery;

				_NotifyChanged();

				_scrolloffsetdirty = true;
			}

			if (_scrolloffsetdirty)
			{
				_scrolloffsetdirty = false;
				UpdatePosition();
			}
		}
		#endregion
		#region Measure/Layout
		// Set by OnPaddingChanged and consumed at the start of _Update to force FixRowHeights.
		private bool _fixrows;

		/// <summary>
		/// Used to determine the lastest possible offset when scrolling.
		/// </summary>
		private float GetLastScrollOffset()
		{
			float lastoffset;
			int lastindex;
			FindLastScrollPoint(out lastindex, out lastoffset);
			return Engine.GridFitClosest(
				((lastindex == 0) ? 0f : Engine.ConvertFromPixels(_rowheights[lastindex - 1].accumulatedHeightPixels)) +
				GetPadding().Top + lastoffset
				);
		}

		/// <summary>
		/// Determines the scroll index and offset at the bottom of the list.
		/// </summary>
		/// <param name="lastindex"></param>
		/// <param name="lastoffset"></param>
		private void FindLastScrollPoint(out int lastindex, out float lastoffset)
		{
			// Walks back from the last row, subtracting height plus pitch from the view height
			// (less the bottom padding) until a row can hold the remainder. It also consumes the
			// rowheight and eachrowheight dirty flags and rebuilds the table when they were dirty
			// or the data outgrew it.
			if (_noscroll)
			{
				lastindex = 0;
				lastoffset = 0;
				return;
			}

			int count = _data?.Count ?? 0;
			//Fix the row heights.
			bool iseachrowheightdirty = _rowheightprop.IfDirtyDoClean();
			iseachrowheightdirty = _eachrowheightprop.IfDirtyDoClean() || iseachrowheightdirty;

			if (iseachrowheightdirty || count > _rowheights_count)
			{
				FixRowHeights();
			}

			if (count == 0)
			{
				lastindex = 0;
				lastoffset = 0;
				return;
			}
			var engine = Engine;
			int spacing = engine.ConvertToPixels(Math.Max(_spacing, _sepsize));
			int scrollviewsize = engine.ConvertToPixels(Size.Height - GetPadding().Bottom);
			lastindex = 0;
			lastoffset = 0;
			for (int i = count - 1; i >= 0; i--)
			{
				int height = _rowheights[i].heightPixels;
				if (i != 0)
					height += spacing;

				if (scrollviewsize <= height)
				{
					lastindex = i;
					lastoffset = engine.ConvertFromPixels(height - scrollviewsize);
					return;
				}
				scrollviewsize -= height;
			}
		}

		protected override bool NeedsHitTest { get { return !_noscroll; } }

		// Width reserved for the scroll handle: the handle drawable's grid-fitted width, or 0
		// without a handle.
		private float SB_GetCrossSize()
		{
			if (_handle == null)
				return 0;
			return Engine.GridFitClosest(_handle.Drawable.IntrinsicSize.Width);
		}
		#endregion

		/// <summary>
		/// Handles when the mouse is scrolling.
		/// </summary>
		/// <param name="ev"></param>
		public override void MouseWheel(MouseWheelEvent ev)
		{
			if (_noscroll)
				return;
			if (ev.HandledVertical)
				return;
			// Wheel lines are negated, and non-pixel wheels move 30 per line; for example, 2 lines
			// become a swipe of -60. With disablebounce, the wheel is ignored at either end in the
			// direction that would overscroll.
			double vlines = -ev.VerticalLines;
			//don't bounce up
			if (_disablebounce && _flickable.YIsAtStart && vlines > 0)
				return;
			//don't bounce down
			if (_disablebounce && _flickable.YIsAtEnd && vlines < 0)
				return;
			int twv = ev.IsPixels ? (int)vlines : (int)(vlines * 30);
			_flickable.Swipe(0, twv, ev.Phase);
			// The event is marked handled and its lines are zeroed, so containers further out
			// ignore it.
			ev.VerticalLines = 0;
			ev.HandledVertical = true;
		}

		public override void PreviewTouchStart(TouchStartEvent ev)
		{
			if (_noscroll)
			{
				base.PreviewTouchStart(ev);
				return;
			}
			// A touch in the handle-width strip at the right edge becomes a scrollbar touch, but
			// only while the handle is shown; such touches never go to the flickable.
			if (_sbhandleshown && _handle != null)
			{
				float visiblewidth = SB_GetCrossSize();

				if ((ev.X - Location.X) >= Size.Width - visiblewidth)
				{
					_scrollbartouch = true;
					_scrollbarpaged = false;
					return;
				}
			}
			_scrollbartouch = false;
			_flickable.TouchStart(ev);
		}

		public override void TouchStart(TouchStartEvent ev, Action cancelchildren)
		{
			// On the handle it remembers the offset between the handle's top and the finger for
			// dragging. Above or below the handle it pages once and sets _scrollbarpaged, so later
			// moves in the same touch do nothing.
			if (_scrollbartouch)
			{
				if (ev.Y >= _handle_y && ev.Y < _handle_y + _handle_h)
					_ytouchoff = _handle_y - ev.Y;
				else if (ev.Y < _handle_y)
				{
					method_scroll_page_up();
					RunFlingAction();
					_scrollbarpaged = true;
				}
				else
				{
					method_scroll_page_down();
					RunFlingAction();
					_scrollbarpaged = true;
				}

				ev.Block = true;
			}
		}

		public override void PreviewTouchDone(TouchDoneEvent ev)
		{
			if (_noscroll)
			{
				base.PreviewTouchDone(ev);
				return;
			}
			if (!_scrollbartouch)
				_flickable.TouchDone(ev);

		}

		public override void PreviewTouchMove(TouchMoveEvent ev)
		{
			if (_noscroll)
			{
				base.PreviewTouchMove(ev);
				return;
			}
			if (_scrollbartouch)
			{
				ev.Block = true;
				if (_scrollbarpaged)
					return;

				// Maps the handle's top linearly onto the scroll range. Example: view 400 and
				// handle 100 leave 300; with a total of 1000 the range is 600, so y 150 scrolls to
				// 300.
				float available = Size.Height - _handle_h;
				float y = ((ev.Y + _ytouchoff) - Location.Y);//calculate y coord relative to parent,
				y = Math.Min(Math.Max(0, y), available);//analagous to mathf.clamp

				float val = y / available * (ScrollableTotalItemCount - ScrollableViewItemCount);
				if (val >= (ScrollableTotalItemCount - ScrollableViewItemCount))
					val = (ScrollableTotalItemCount - ScrollableViewItemCount);
				if (val < 0)
					val = 0;
				_flickable.ScrollTo(0, val);

				RunFlingAction();
				return;
			}
			// Remembered so TouchMove can take the touch away from the children once the flickable
			// claims it.
			_cancelmove = _flickable.CheckTouchMove(ev);
		}

		public override void TouchMove(TouchMoveEvent ev, Action cancelchildren)
		{
			if (_noscroll)
				return;
			if (!_scrollbartouch)
			{
				_flickable.DoTouchMove(ev);
				if (_cancelmove)
				{
					cancelchildren();
					ev.Block = true;
				}
			}
		}

		public override void MouseEnter()
		{
			if (_scrollindicator == ScrollIndicator.Hover && !_noscroll)
			{
				_sbhandleshown = true;
				RequestLayout();
			}
			base.MouseEnter();
		}

		public override void MouseLeave()
		{
			if (_scrollindicator == ScrollIndicator.Hover && !_noscroll)
			{
				_sbhandleshown = false;
				RequestLayout();
			}
			base.MouseLeave();
		}

		// Measures only the rows that fill the available height, starting at _scrollidx, and
		// creates rows from the template when the pool runs short. The dragged row's own slot gets
		// height 0 and is hidden, while the drag child is measured on its own. Any leftover pool
		// rows are hidden, and the reported height is the full content height.
		protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip)
		{
			var engine = Engine;

			float sep = Math.Max(_spacing, _sepsize);
			float y = _yoffset;
			int count = _data == null ? 0 : _data.Count;
			int idx = _scrollidx;
			var pad = GetPadding();
			// Top and bottom padding are dropped because vertical padding is applied through
			// scroll offsets, not per row.
			pad = new Padding(0, pad.Left, 0, pad.Right);
			float maxheight = h.Span;
			float scrollwidth = 0;
			if (_scrollindicator != ScrollIndicator.Never && _handle != null && !_noscroll)
				scrollwidth = SB_GetCrossSize();
			int rowidx = 0;
			float rowheight;
			while (y < maxheight && idx < count)
			{
				if (rowidx >= _rows.Count)
				{
					var ch = _template.Instantiate();
					AddRow(ch.Scope, ch.Widget);
					_rows[_rows.Count - 1].ctx.Index = idx;
					_rows[_rows.Count - 1].ctx.Data = _data[idx];
				}
				if (idx != _dragidx)
				{
					_rows[rowidx].widget.HideOverride = false;
					rowheight = engine.ConvertFromPixels(_rowheights[idx].heightPixels);
					Mezz.MeasureChild(_rows[rowidx].widget, pad, LayoutSize.New(LayoutSize.Fill, LayoutSize.Fill), w, scrollwidth, Mezz.Exactly(rowheight), 0f, clip);
				}
				else
				{
					_rows[rowidx].widget.HideOverride = true;
					rowheight = 0;
				}
				// The pitch is added only between visible rows, never above the first or after a
				// hidden drag slot.
				if (rowidx != 0 && rowheight != 0)
					rowheight += sep;

				idx++;
				rowidx++;
				y += rowheight;

			}
			if (_dragidx >= 0)
			{
				_dragrowchild.widget.HideOverride = false;
				rowheight = engine.ConvertFromPixels(_rowheights[_dragidx].heightPixels);
				Mezz.MeasureChild(_dragrowchild.widget, pad, LayoutSize.New(LayoutSize.Fill, LayoutSize.Fill), w, scrollwidth, Mezz.Exactly(rowheight), 0f, clip);
				if (_dragidx != 0)
					rowheight += sep;
				y += rowheight;
			}

			while (rowidx < _rows.Count)
			{
				_rows[rowidx++].widget.HideOverride = true;
			}

			SetMeasureSize(
				Mezz.Resolve(10f, w, engine),
				Mezz.Resolve(_scrollabletotalitemcount, h, engine));
		}

		// Updates the flickable range from the real height and pulls the scroll back when
		// shrinking left the view past the end. It then lays out the pool from the in-row offset
		// plus overscroll, with separators between rows. During a drag it moves rows aside and
		// works out _dragnewidx, then places the drag row, the scroll handle and the clip
		// rectangle.
		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			float sep = Math.Max(_spacing, _sepsize);

			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			var engine = Engine;


			var pad = GetPadding();
			float px = x + pad.Left;
			float projectedsbvisiblewidth = 0;

			if (_handle != null && !_noscroll)
				projectedsbvisiblewidth = SB_GetCrossSize();

			float oldsize = _scrollableviewitemcount;
			_scrollableviewitemcount = h;
			_flickable.SetRange(0, 0, (w - projectedsbvisiblewidth), Math.Max(_scrollabletotalitemcount - h, 0));
			_flickable.SetBounceLimit(0, engine.GridFitClosest(h / 2));
			// Example: total 500, offset 300 and height 300 leave only 200 to show, so it scrolls
			// to 500 - 300 = 200, or to 0 when everything fits.
			if (engine.GridCompare(_scrollabletotalitemcount - _scrolloffset, h) < 0 && _scrolloffset != 0)
			{
				if (_scrollabletotalitemcount < h)
				{
					_flickable.ScrollTo(0, 0);
					_scrolloffsetdirty = false;
					UpdatePosition();
				}
				else
				{
					_flickable.ScrollTo(0, _scrollabletotalitemcount - h);
					_scrolloffsetdirty = false;
					UpdatePosition();
				}
			}
			if (oldsize != _scrollableviewitemcount)
				_NotifyChanged();

			float myy = engine.GridFitUp(_yoffset + _overy);
			float rowy = myy;
			int count = _data == null ? 0 : _data.Count;
			int idx = _scrollidx;
			bool firstrow = true;
			_dragnewidx = -1;
			foreach (var data in _rows)
			{
				if (idx < count)
				{
					float myheight = engine.ConvertFromPixels(_rowheights[idx].heightPixels);
					// Rows that start at or past the bottom edge get no separator and no pitch.
					if (!firstrow && rowy < h)
					{
						if (data.sepnode != null)
						{
							// Centres the separator within the pitch; for example, a pitch of 8
							// with a 2 high separator gives 3 above it.
							float tophalfsep = this.Engine.GridFitClosest((sep - _sepsize) / 2);
							if (tophalfsep < 0)
								tophalfsep = 0;

							data.sepnode.Show(
								Nodes.Self,
								x, y + rowy + tophalfsep,
								w - projectedsbvisiblewidth,
								_sepsize,
								BaseThickness);
						}
						rowy += sep;
					}
					else
					{
						if (data.sepnode != null)
							data.sepnode.Hide();
					}

					firstrow = false;


					// Rows above the dragged one whose midpoint is at or below the drag row's top
					// slide down by its height plus the pitch, and the first such row is the new
					// index. Rows below whose midpoint is at or above the drag row's bottom slide
					// up, and the last one, plus any zero-height rows after it, sets the new
					// index.
					if (_dragidx >= 0)
					{
						if (idx != _dragidx)
						{
							if (idx < _dragidx && (rowy + (myheight / 2f)) >= _dragy)
							{
								data.widget.Layout(px, _dragrowheight + sep + y + rowy, w - pad.TotalWidth - projectedsbvisiblewidth, myheight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
								if (_dragnewidx == -1)
									_dragnewidx = idx;
							}
							else if (idx > _dragidx && (rowy + (myheight / 2f)) <= _dragy + _dragrowheight)
							{
								data.widget.Layout(px, y + rowy - (_dragrowheight + sep), w - pad.TotalWidth - projectedsbvisiblewidth, myheight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
								_dragnewidx = idx;
								int j = idx + 1;
								while (j < count && _rowheights[j].heightPixels == 0)
								{
									j++;
									_dragnewidx++;
								}
							}
							else
								data.widget.Layout(px, y + rowy, w - pad.TotalWidth - projectedsbvisiblewidth, myheight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

						}
					}
					else
						data.widget.Layout(px, y + rowy, w - pad.TotalWidth - projectedsbvisiblewidth, myheight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);


					rowy += myheight;

				}
				else
				{
					if (data.sepnode != null)
						data.sepnode.Hide();
				}
				idx++;
			}
			// When no row was crossed the drop index stays at the original row.
			if (_dragnewidx == -1)
				_dragnewidx = _dragidx;

			if (_dragidx >= 0)
			{
				// The drag row may stick half a row past the top unless at offset 0, and past the
				// bottom unless at the last offset; a list that cannot scroll keeps it within the
				// content.
				float mindragy = _scrolloffset == 0 ? myy : Math.Max(myy, -_dragrowoverlap);
				float maxdragy;
				if (IsScrollable)
				{
					maxdragy = Size.Height - _dragrowheight;
					if (_scrolloffset != GetLastScrollOffset())
						maxdragy += _dragrowoverlap;
				}
				else
					maxdragy = _scrollabletotalitemcount - _dragrowheight;
				float dragy = _dragy;
				if (dragy < mindragy)
					dragy = mindragy;
				else if (dragy > maxdragy)
					dragy = maxdragy;
				_dragrowchild.widget.Layout(
					px, y + dragy,
					w - pad.TotalWidth - projectedsbvisiblewidth,
					_dragrowchild.widget.MeasuredHeight,
					scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			}
			EnsureSelfNode();
			//if slider stuff is set, or scrolled beyond the viewport, show sb and layout scroll
			RectangleF clipr;
			if (_noscroll)
			{
				clipr = RectangleF.All;
				if (_handle != null)
					_handle.Hide();
			}
			else
			{

				// The handle is shown when the indicator is Always, or when it is flagged as shown
				// and the content is taller than the view.
				if (_handle != null && ((_scrollindicator == ScrollIndicator.Always) || (_sbhandleshown && _scrollabletotalitemcount > _scrollableviewitemcount)))
				{
					ScrollPanel.SetHandlePosition(SB_GetCrossSize(), _handle, BaseThickness, Nodes.Self, _scrollabletotalitemcount, _scrollableviewitemcount, true, _scrolloffset, _overy, h / 2, x, y, w, h, out _handle_y, out _handle_h);
				}
				else
				{
					if (_handle != null)
						_handle.Hide();
				}
				//scroll clip stuff.
				clipr = new RectangleF(x, y, w, h);

			}
			// The scissor is only reassigned when it changes, to avoid marking the node dirty on
			// every layout.
			if (Nodes.Self.Scissor != clipr)
			{
				Nodes.Self.Scissor = clipr;
				Nodes.Self.MarkDirty();
			}
		}

		#region Selection Code

		// With selectionobject set, it evaluates that property with the scope variable bound to o
		// and clears the cache first, because the value depends on that variable. Otherwise the
		// item itself is the selection key.
		private object ConvertSelectionObject(object o)
		{
			if (_selectionobjectprop.IsSet)
			{
				_listscope.Set("selectionobject", o);
				_selectionobjectprop.ClearCache();
				return _selectionobjectprop.Value;
			}
			else
				return o;
		}

		public void SelectionClick(Selection selection, object o, string type)
		{
			o = ConvertSelectionObject(o);
			selection.Toggle(o, type);
			selection.LastObject = o;
		}

		/// <summary>
		/// Used to click an object, and if shift is taken, filling in all items between them.
		/// </summary>
		/// <param name="selection">The selection</param>
		/// <param name="o">The clicked object</param>
		public void SelectionClickRange(Selection selection, object o, string type)
		{
			object o2 = ConvertSelectionObject(o);
			object lastobj = selection.LastObject;

			// With no previous click, or a click on the same key, it acts as a plain toggle.
			if (lastobj == null || o2 == lastobj)
			{
				selection.Toggle(o2, type);
				selection.LastObject = o2;
				return;
			}

			selection.LastObject = o2;

			bool first = true;

			int i = 0;
			bool mode = selection.Contains(o2);
			while (i < _data.Count)
			{
				object o3 = ConvertSelectionObject(_data[i++]);
				if (first)
				{
					if (o3 == lastobj)
					{
						first = false;
						if (mode)
							selection.Remove(o3);
						else
							selection.Add(o3, type);

						// Swaps the ends when LastObject comes first, so the loop stops at the
						// clicked key instead.
						object t = lastobj;
						lastobj = o2;
						o2 = t;
					}
					else if (o3 == o2)
					{
						first = false;
						if (mode)
							selection.Remove(o3);
						else
							selection.Add(o3, type);
					}
				}
				else
				{
					if (mode)
						selection.Remove(o3);
					else
						selection.Add(o3, type);

					if (o3 == lastobj)
						break;
				}
			}
		}
		#endregion
	}
}
