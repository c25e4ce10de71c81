/*
 * Shows a data source as a scrolling grid of cells built from one "cell" template, recycling a
 * small pool of cell widgets instead of making one per item. Scroll input (touch, wheel, scrollbar
 * drags and the scroll methods) goes through a Flickable, whose Changed callback stores the offset
 * and marks it dirty. The next _Update turns that offset into a first visible item index and a
 * sub-row offset, and rotates the pool so its first cell holds that index. OnMeasure sizes cells
 * and creates more from the template when the pool runs short. OnLayout places them, hides
 * leftovers, and sets the scroll range, clipping rectangle and scrollbar handle.
 */
using Cola;
using System;
using System.Collections.Generic;
using System.Linq;
using Zendazo.Runtime;
using Zendazo;
using Action = System.Action;
using System.Drawing;

namespace QuameRio
{
	[ZendazoObject("grid", ScopeNoDepsVariables=new string[] {"selectionobject"})]
	public class GridWidget : RawContainer
	{
		// Starts scrolling on the horizontal axis only; the orientation property switches it to
		// vertical.
		private Flickable _flickable;
		private bool _sbhandleshown;
		// Gap between cells and around the grid, about one twelfth of a cell slot; set by
		// ComputeCellInfo.
		private float _cellspace;
		// Cell length along the wrapping axis (width when vertical, height when horizontal).
		private float _cellsize;
		private IDataSource _data;
		private ICenterPosition _centerposition;
		private IScope _gridscope;
		// Number of cells per row (vertical) or per column (horizontal).
		private int _cellwrapcount = 1;
		private Template<GridCellTemplateInstance> _template;
		private string _handlename;
		private DrawNode _handle;
		private StringZendazoProperty _handleprop;
		private ScrollIndicator _scrollindicator;
		private bool _vertical;
		private ReferenceObjectZendazoProperty<Object> _selectionobjectprop;
		private DataSourceZendazoProperty _dataprop;
		// Data index of the first visible cell, a multiple of _cellwrapcount; set only by
		// SetScrollPosition.
		private int _scrollidx;
		// Scroll distance along the scrolling axis, grid-fitted; UpdatePosition clamps it to the
		// scrollable range.
		private float _scrolloffset;
		// Set by the Flickable callback so the cell recycling runs once in the next _Update.
		private bool _scrolloffsetdirty;
		// Pool of recycled cells, kept in ascending data-index order so that _cells[0] is the
		// first visible item.
		private readonly List<GridChildProperties> _cells = new List<GridChildProperties>();
		private bool _scrollbartouch;
		// True when a scrollbar press landed outside the handle and paged, so later moves of that
		// touch are ignored.
		private bool _scrollbarpaged;
		private float _sbtouchoff;
		private float _handle_pos;
		private float _handle_size;
		private bool _cancelmove;
		// Viewport length along the scrolling axis; -1 until the first layout, so the first
		// OnLayout always raises the change event.
		private float _scrollableviewitemcount = -1;
		// Content length along the scrolling axis from GetContentScrollSize; -1 until the first
		// layout.
		private float _scrollabletotalitemcount = -1;
		// -1 means the wrap count is chosen by ComputeCellInfo from the available width.
		private int _requested_wrap_count = -1;
		private float _overscroll;
		// Negated distance the first visible row is pushed past the top or left edge; 0 or less
		// after UpdatePosition.
		private float _subscrolloffset;
		private int _lastcenterposition = -1;
		// Cell width divided by cell height, applied through _cellothersize in both orientations.
		private float _cellsizeratio = 1F;

		[ZendazoConstructor]
		public GridWidget(Engine engine, LoadContext loadcontext, IScope scope) : base(engine, loadcontext, "grid")
		{
			_gridscope = scope;
			_flickable = new Flickable(engine, this, false);
			_flickable.EnableScrolling(true, false);
			_flickable.Changed += ev_flickable_changed;
			// Fast flings run the optional flingaction script, as do scrollbar paging and drags.
			_flickable.FastFling += delegate(Int32 a, Int32 b) { RunFlingAction(); };
		}

		[ZendazoChildObject("cell", Count=ChildCount.Exactly1)]
		public void AddCellTemplate(Template<GridCellTemplateInstance> template)
		{
			_template = template;
		}

		void RunFlingAction()
		{
			if (FlingAction!=null) FlingAction.CreateScope().Run();
		}

		public event ScrollableItemCountChangedHandler ScrollableViewItemCountChanged;
		public float ScrollableViewItemCount
		{
			get
			{
				// The result is a length in layout units along the scrolling axis, not a count of
				// items.
				return _GetScrollingSide(Size);
			}
		}
		void OnScrollableViewItemCountChanged()
		{
			float visibleitemcount = _GetScrollingSide(Size);
			if (visibleitemcount != _scrollableviewitemcount)
			{
				_scrollableviewitemcount = visibleitemcount;
				if (ScrollableViewItemCountChanged!=null) ScrollableViewItemCountChanged();
			}
		}
		float _GetWrappingSide(SizeF sz)
		{
			return _vertical ? sz.Width : sz.Height;
		}
		float _GetScrollingSide(SizeF sz)
		{
			return _vertical ? sz.Height : sz.Width;
		}
		float _GetWrappingSide(Padding p)
		{
			return _vertical ? p.TotalWidth : p.TotalHeight;
		}
		float _GetScrollingSide(Padding p)
		{
			return _vertical ? p.TotalHeight : p.TotalWidth;

		}
		public event ScrollableItemCountChangedHandler ScrollableTotalItemCountChanged;
		public float ScrollableTotalItemCount
		{
			get
			{
				return _scrollabletotalitemcount;
			}
		}
		protected override bool NeedsHitTest
		{
			get
			{
				return true;
			}
		}
		// Picks the wrap count, gap and cell size for an available size. An explicit wrapcellcount
		// wins; with no items everything is zeroed; otherwise it starts at 3 and adds columns
		// until a slot is at most 200 plus 40 per column beyond 3. Example: 700 wide, no padding:
		// 3 gives 233.3, too big; 4 gives 175 ≤ 240, so 4 columns, gap about 15, cell about (700 −
		// 3·15)/4.
		void ComputeCellInfo(SizeF sz)
		{
			var padding = GetPadding();
			var itemcount = _data == null ? 0 : _data.Count;
			float size;

			if (_requested_wrap_count != -1)
			{
				_cellwrapcount = _requested_wrap_count;
				size = (_GetWrappingSide(sz) - _GetWrappingSide(padding)) / _cellwrapcount;
				_cellspace = Engine.GridFitClosest(size / 12f);
				// The cell size takes the (count − 1) inner gaps out of the available length
				// before dividing.
				_cellsize = Engine.GridFitClosest((_GetWrappingSide(sz) - _GetWrappingSide(padding) - (_cellwrapcount - 1) * _cellspace) / _cellwrapcount);
				return;
			}

			if (itemcount == 0)
			{
				_cellwrapcount = 1;
				_cellspace = 0;
				_cellsize = 0;
				return;
			}

			_cellwrapcount = 3;
			
			size = 0F;
			while (true)
			{
				size = (_GetWrappingSide(sz) - _GetWrappingSide(padding)) / _cellwrapcount;
				if (size <= 200 + ((_cellwrapcount-3) * 40))
					break;
				_cellwrapcount++;
			}

			_cellspace = Engine.GridFitClosest(size / 12f);
			_cellsize = Engine.GridFitClosest((_GetWrappingSide(sz) - _GetWrappingSide(padding) - (_cellwrapcount-1) * _cellspace) / _cellwrapcount);
		}

		// Full content length: rows × (cell length + gap), minus the trailing gap, plus padding.
		// Example: 10 items, 4 per row → 3 rows; with length 150 and gap 15, 3·165 − 15 = 480 plus
		// padding.
		float GetContentScrollSize()
		{
			var padding = GetPadding();
			var itemcount = _data == null ? 0 : _data.Count;

			if (itemcount == 0) return 0;

			var tmp = ((float)Math.Ceiling((float)itemcount / (float)_cellwrapcount) * (_cellothersize + _cellspace) - _cellspace + _GetScrollingSide(padding));

			return Engine.GridFitUp(tmp);
		}

		[ZendazoProperty("scrollhandle", Type=typeof(String))]
		public object __handleprop {set{_handleprop.Set(this, value);}}
		[ZendazoProperty("wrapcellcount", Required=true)]
		public int __requested_wrap_count {set{_requested_wrap_count = value;}}
		// Cell length along the scrolling axis, derived from _cellsize and the width/height ratio:
		// height = width/ratio when vertical, width = height·ratio when horizontal.
		float _cellothersize
		{
			get
			{
				return Engine.GridFitClosest(_vertical ? (_cellsize/_cellsizeratio) : (_cellsize*_cellsizeratio));
			}
		}
		[ZendazoProperty("cellsizeratio")]
		public float __cellsizeratio {set{_cellsizeratio = value;}}
		[ZendazoProperty("scrollindicator")]
		public string __scrollindicator
		{
			// Matches case-insensitively and throws on any other value; "always" shows the handle
			// from the start.
			set
			{
				if (value.ToLower() == "never")
					_scrollindicator = ScrollIndicator.Never;
				else if (value.ToLower() == "always")
					_scrollindicator = ScrollIndicator.Always;
				else if (value.ToLower() == "hover")
					_scrollindicator = ScrollIndicator.Hover;
				else
					throw new Exception("invalid scrollindicator value: " + value);

				if (_scrollindicator == ScrollIndicator.Always)
					_sbhandleshown = true;
			}
		}
		[ZendazoProperty("orientation")]
		public string _orientation
		{
			set
			{
				// Only "vertical" changes state; "horizontal" keeps the constructor's
				// horizontal-only scrolling.
				if (value.Trim().ToLower() == "vertical")
				{
					_flickable.EnableScrolling(false, true);
					_vertical = true;
				}
				else if (value.Trim().ToLower() == "horizontal")
				{
					//nothing
				}
				else
				{
					throw new Exception("orientation property must be horizontal or vertical");
				}
			}
		}
		[ZendazoProperty("flingaction")]
		public IAction FlingAction {get;set;}
		[ZendazoProperty("disablebounce")]
		public bool _disablebounce{get;set;}
		[ZendazoProperty("selectionobject")]
		public Object _selectionobjecteq {set{_selectionobjectprop.Set(this, value);}}
		[ZendazoProperty("data")]
		public Object _datasourceeq {set{_dataprop.Set(this, value);}}
		public IDataSource property_data {get{return _data;}}
		// Runs on the data source's Changed event: reloads every pooled cell's data for its
		// current index, then relayouts.
		void evc_datachanged(IDataSource d)
		{
			RefreshCellIndexAndData();
			RequestLayout();
		}

		protected override void _Dispose()
		{
			base._Dispose();
			// Detaches from the data source so it no longer calls back into this widget.
			if (_data != null)
				_data.Changed -= evc_datachanged;
		}
		
		protected override void _Update()
		{
			base._Update();

			// On a new data source, moves the Changed handler from the old source to the new one,
			// resets the remembered center so it is reported again, and reloads all cell data.
			if (_dataprop.IfDirtyDoClean())
			{
				
				if (_data != null)
				{
					_data.Changed -= evc_datachanged;
				}

				if (_dataprop.Value == null)
				{
					_data = null;
					_centerposition = null;
				}
				else
				{
					_data = _dataprop.Value;
					_centerposition = _data as ICenterPosition;
					_lastcenterposition = -1;

					_UpdateCenterPosition();

					if (_data != null)
					{
						_data.Changed += evc_datachanged;
					}
				}

				RefreshCellIndexAndData();
				RequestLayout();
			}
			if (_handleprop.IfDirtyDoClean())
			{
				var handlename = _handleprop.Value;
				if (handlename != _handlename)
				{
					_handlename = handlename;
					// Builds the handle drawable from the explicit scrollhandle name, reusing the
					// previous node where CreateHelper allows.
					_handle = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, handlename), State, _handle, Nodes.Self);
					RequestLayout();
				}
			}
			// Recycling is deferred to the update pass, so several Flickable changes between
			// updates cost one UpdatePosition.
			if (_scrolloffsetdirty)
			{
				_scrolloffsetdirty = false;
				UpdatePosition();
			}
		}
		protected override void OnStylePropertyChanged()
		{
			base.OnStylePropertyChanged();
			// The style's scrollbar handle is used only when the scrollhandle property was not set
			// explicitly.
			if (!_handleprop.IsSet)
			{
				var handlename = Style.GetScrollBarHandle(_styleproperty.Value, State);
				if (handlename != _handlename)
				{
					_handlename = handlename;
					_handle = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, handlename), State, _handle, Nodes.Self);

					RequestLayout();
				}
			}
			RequestLayout();
		}
		public void method_scroll_to_start()
		{
			_flickable.ScrollTo(0, 0);
		}
		// The end offset is content length minus viewport length, never below 0 for content that
		// fits.
		public void method_scroll_to_end()
		{
			float contentscrollsize = Math.Max(0, ScrollableTotalItemCount - _GetScrollingSide(Size));
			_flickable.ScrollTo(_vertical ? 0 : contentscrollsize, _vertical ? contentscrollsize : 0);
		}
		// Moves one viewport length forward, clamped to the last reachable offset.
		public void method_scroll_page_down()
		{
			float val = Math.Max(0, Math.Min(_scrolloffset + _GetScrollingSide(Size), ScrollableTotalItemCount - _GetScrollingSide(Size)));
			_flickable.SmoothScrollTo(_vertical ? 0 : val, _vertical ? val : 0);
		}
		public void method_scroll_page_up()
		{
			float val = Math.Max(0, _scrolloffset - _GetScrollingSide(Size));
			_flickable.SmoothScrollTo(_vertical ? 0 : val, _vertical ? val : 0);
		}
		// Scrolls to the row holding idx: row = idx / wrap count, offset = row × (cell length +
		// gap), clamped to the range. Example: idx 9 with 4 per row → row 2 → 2·165 = 330 with a
		// 150 cell and 15 gap.
		public void method_scroll_to_index(int idx)
		{
			var i = (int)Math.Floor((double)idx/_cellwrapcount);
			float val;
			if (i == 0)
				val = 0;
			else
				val = Math.Max(0, Math.Min(i * (_cellothersize + _cellspace), ScrollableTotalItemCount - _GetScrollingSide(Size)));
			_flickable.SmoothScrollTo(_vertical ? 0 : val, _vertical ? val : 0);
		}
		public int property_scroll_index
		{
			get
			{
				// Once more than half the first row has scrolled out, and a next row exists,
				// reports the next row's first index instead.
				if (-_subscrolloffset > (_cellothersize / 2f) && ((_scrollidx + _cellwrapcount) < _data.Count))
					return _scrollidx + _cellwrapcount;
				return _scrollidx;
			}
		}

		public float property_scroll_position
		{
			get
			{
				return _vertical ? _flickable.Position.Y : _flickable.Position.X;
			}
			set
			{
				if (_vertical)
					_flickable.ScrollTo(0, value);
				else
					_flickable.ScrollTo(value, 0);
			}
		}

		// Gives a new template instance a context whose index starts at the pool size and exposes
		// it to the cell's scope as "ctx". Callers set the real index and data right after.
		void AddCell(IScope scope, Widget c)
		{
			var ctx = new GridCellItemCtx(_loadcontext.ZendazoContext, _cells.Count, this);
			var cell = new GridChildProperties
				{
					widget = c,
					ctx = ctx,
					scope = scope,
				};
			c.ChildProperties = cell;
			AddChild(c);
			_cells.Add(cell);
			scope.Set("ctx", ctx);
		}
		// Flickable callback: the two outputs are taken as scroll offset and overscroll,
		// grid-fitted, with overscroll negated; unchanged values are ignored, otherwise the widget
		// is flagged for UpdatePosition.
		void ev_flickable_changed()
		{
			float y, x;
			if (_vertical)
			{
				_flickable.GetY(out y, out x);
			}
			else
			{
				_flickable.GetX(out y, out x);
			}
			y = Engine.GridFitClosest(y);
			x = Engine.GridFitClosest(x);
			x = -x;
			if (y == _scrolloffset && _overscroll == x)
				return;

			_scrolloffset = y;
			_overscroll = x;
			_scrolloffsetdirty = true;
			Dirty();
			// Raised on each scroll change, not only when the viewport length changes.
			if (ScrollableViewItemCountChanged != null)
				ScrollableViewItemCountChanged();
		}
		// Converts the scroll offset into a first row and a leftover offset within it. Example:
		// offset 400, top padding 10, stride 165: (400 − 10)/165 → row 2, leftover 400 − 2·165 =
		// 70, so SetScrollPosition(2·wrap, −70).
		void UpdatePosition()
		{
			float contentscrollsize = Engine.GridFitClosest(ScrollableTotalItemCount - _GetScrollingSide(Size));
			if (_scrolloffset > contentscrollsize)
				_scrolloffset = contentscrollsize;
			if (_scrolloffset < 0)
				_scrolloffset = 0;

			// At offset 0 the first item sits at the start with no partial row.
			if (_scrolloffset == 0)
			{
				SetScrollPosition(0, 0);
				return;
			}

			var padding = GetPadding();
			float temp;
			if (_vertical)
				temp = _scrolloffset - padding.Top;
			else
				temp = _scrolloffset - padding.Left;
			// This local shadows the field and counts rows; SetScrollPosition turns it into an
			// item index.
			var _scrollidx = (int)Math.Floor(temp / (_cellothersize + _cellspace));
			if (_scrollidx < 0)
				_scrollidx = 0;
			var subscrolloffset = 0f;
			if (_vertical)
				subscrolloffset = (temp + padding.Top) - (_scrollidx * (int)(_cellothersize + _cellspace));
			else
				subscrolloffset = (temp + padding.Left) - (_scrollidx * (int)(_cellothersize + _cellspace));

			SetScrollPosition(_scrollidx * _cellwrapcount, -subscrolloffset);
		}

		// Rotates the pool so _cells[0] holds idx, moving as few cells as possible; cells past the
		// end of the data get null data. Example: pool holds 4..11 and idx is 0: since 0 + 8 > 4,
		// the last cell is moved to the front four times, giving 0..7.
		void SetScrollPosition(int idx, float subscrolloffset)
		{
			_scrollidx = idx;

			// Tells the context that this widget changed, e.g. so property_scroll_index is read
			// again.
			_loadcontext.ZendazoContext.NotifyChanged(this);

			_UpdateCenterPosition();

			bool keepsame = false;

			// An empty pool is left for OnMeasure to fill; a pool already starting at idx needs no
			// change.
			if (_cells.Count == 0 || _cells[0].ctx.Index == idx)
			{
				keepsame = true;
			}
			else if (idx < _cells[0].ctx.Index)
			{
				// Rotation applies only when the new range overlaps the pool; with no overlap the
				// pool is renumbered below.
				if (idx + _cells.Count > _cells[0].ctx.Index)
				{
					while ((_cells[0].ctx.Index != idx))
					{
						var cell = _cells[_cells.Count - 1];
						var i = _cells[0].ctx.Index - 1;
						cell.ctx.Index = i;
						cell.ctx.Data = _data != null && i < _data.Count ? _data[i] : null;
						_cells.RemoveAt(_cells.Count - 1);
						_cells.Insert(0, cell);
					}
					keepsame = true;
				}
			}
			else if (idx < _cells[_cells.Count - 1].ctx.Index)
			{
				while (_cells[0].ctx.Index != idx)
				{
					var cell = _cells[0];
					var i = _cells[_cells.Count - 1].ctx.Index + 1;
					cell.ctx.Index = i;
					cell.ctx.Data = _data != null && i < _data.Count ? _data[i] : null;
					_cells.RemoveAt(0);
					_cells.Add(cell);
				}
				keepsame = true;
			}

			// No overlap: every cell is renumbered from idx upward, reloading data only where the
			// index changed.
			if (!keepsame)
			{
				var k = 0;
				while (k < _cells.Count)
				{
					var cell = _cells[k++];
					if (cell.ctx.Index != idx)
					{
						cell.ctx.Index = idx;
						cell.ctx.Data = _data != null && idx < _data.Count ? _data[idx] : null;
					}
					idx++;
				}
			}

			_subscrolloffset = subscrolloffset;

			RequestLayout();
		}

		// Reloads each cell's data from the current source by its index, giving null past the end
		// or when there is no source.
		void RefreshCellIndexAndData()
		{
			var k = 0;
			while (k < _cells.Count)
			{
				var cell = _cells[k++];
				if (_data == null)
				{
					cell.ctx.Data = null;
				}
				else if (cell.ctx.Data != null)
				{
					if (cell.ctx.Index < _data.Count)
						cell.ctx.Data = _data[cell.ctx.Index];
					else
						cell.ctx.Data = null;
				}
				else if (cell.ctx.Index < _data.Count)
				{
					cell.ctx.Data = _data[cell.ctx.Index];
				}
			}
		}

		// Only for sources that implement ICenterPosition: reports the item at the middle of the
		// visible cells. Example: 700×500 view, cell 160×150, gap 15: ceil(700/175) = 4 by
		// ceil(500/165) = 4 gives 16 cells, so with enough items the center is _scrollidx + 8.
		// Repeated values are not sent again.
		void _UpdateCenterPosition()
		{
			if (_centerposition != null)
			{
				var itemcount    = _data == null ? 0 : _data.Count;
				var wrapcells    = (int)Math.Ceiling((double)_GetWrappingSide(Size) / (double)(_cellsize + _cellspace));
				var scrollcells  = (int)Math.Ceiling((double)_GetScrollingSide(Size) / (double)(_cellothersize+_cellspace));
				var cellcount    = Math.Min(itemcount, wrapcells * scrollcells);
				var centercell   = _scrollidx + cellcount / 2;

				if (_lastcenterposition != centercell)
				{
					_centerposition.CenterPosition = centercell;
					_lastcenterposition = centercell;
				}
			}
		}

		public override void MouseWheel(MouseWheelEvent ev)
		{
			double lines;
			int offset;


			if (_vertical)
			{
				if (ev.HandledVertical)
					return;

				lines = -ev.VerticalLines;

				// With bounce disabled, a wheel delta that would push past the start or end is
				// dropped unhandled, so the event can reach other handlers.
				if (_disablebounce && _flickable.YIsAtStart && lines > 0)
					return;
				if (_disablebounce && _flickable.YIsAtEnd && lines < 0)
					return;

				// Pixel deltas pass through; line deltas move a third of a row stride per line, so
				// three lines scroll one row.
				offset = (ev.IsPixels) ? (int)lines : ((int)(lines * (_cellothersize + _cellspace) / 3.0));

				_flickable.Swipe(0, offset, ev.Phase);

				ev.VerticalLines = 0;
				ev.HandledVertical = true;
			}
			else
			{
				// With a null phase, a horizontal grid is driven by the vertical wheel and
				// consumes it; otherwise it uses the horizontal delta.
				if (ev.Phase == null)
				{
					if (ev.HandledVertical)
						return;

					// Vertical events invert vertical for horizontal panels
					lines = -ev.VerticalLines;

					if (_disablebounce && _flickable.XIsAtStart && lines > 0)
						return;
					if (_disablebounce && _flickable.XIsAtEnd && lines < 0)
						return;

					ev.VerticalLines = 0;
					ev.HandledVertical = true;
				}
				else
				{
					if (ev.HandledHorizontal)
						return;

					lines = -ev.HorizontalLines;

					if (_disablebounce && _flickable.XIsAtStart && lines > 0)
						return;
					if (_disablebounce && _flickable.XIsAtEnd && lines < 0)
						return;

					ev.HorizontalLines = 0;
					ev.HandledHorizontal = true;
				}

				// Convert to horizontal axis offset
				offset = (ev.IsPixels) ? (int)lines : ((int)(lines * (_cellothersize + _cellspace) / 3.0));

				_flickable.Swipe(offset, 0, ev.Phase);
			}
		}
		// When the handle is shown, a press in the strip of the handle's thickness along the far
		// edge (right when vertical, bottom when horizontal) becomes a scrollbar touch and skips
		// the Flickable.
		public override void PreviewTouchStart(TouchStartEvent ev)
		{
			if (_sbhandleshown && _handle != null)
			{
				if (_vertical && ev.X - Location.X >= Size.Width - SB_GetCrossSize())
				{
					_scrollbartouch = true;
					_scrollbarpaged = false;
					return;
				}
				else if (!_vertical && ev.Y - Location.Y >= Size.Height - SB_GetCrossSize())
				{
					_scrollbartouch = true;
					_scrollbarpaged = false;
					return;
				}
			}
			_scrollbartouch = false;
			_cancelmove = false;
			_flickable.TouchStart(ev);
		}
		float SB_GetCrossSize()
		{
			return _handle == null ? 0 : (_vertical ? _handle.Drawable.IntrinsicSize.Width : _handle.Drawable.IntrinsicSize.Height);
		}
		// For scrollbar touches: a press on the handle records the offset from the handle start
		// for dragging; a press before or after it pages up or down and marks the touch paged so
		// moves are ignored.
		public override void TouchStart(TouchStartEvent ev, Action cancelchildren)
		{
			if (_scrollbartouch)
			{
				var e = _vertical ? ev.Y : ev.X;
				if (e >= _handle_pos && e < _handle_pos + _handle_size)
				{
					_sbtouchoff = _handle_pos - e;
				}
				else if (e < _handle_pos)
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
		// Scrollbar touches never reached the Flickable, so their release is not passed on either.
		public override void PreviewTouchDone(TouchDoneEvent ev)
		{
			if (!_scrollbartouch)
				_flickable.TouchDone(ev);
		}
		public override void PreviewTouchMove(TouchMoveEvent ev)
		{
			// Latches once the Flickable claims the touch as a drag; the flag stays set until the
			// next touch start.
			if (!_scrollbartouch)
				_cancelmove = _cancelmove || _flickable.CheckTouchMove(ev);
		}
		public override void TouchMove(TouchMoveEvent ev, Action cancelchildren)
		{
			if (_scrollbartouch)
			{
				ev.Block = true;
				if (!_scrollbarpaged)
				{
					// Maps the handle position over the free track to the scroll range. Example:
					// 500 view, 100 handle → 400 track; a handle at 200 gives half of (content −
					// view).
					var area = _GetScrollingSide(Size) - _handle_size;
					var y = _vertical ? (ev.Y + _sbtouchoff - Location.Y) : (ev.X + _sbtouchoff - Location.X);
					y = Math.Min(Math.Max(0, y), area);
					var p = (float)(((double)y / (double)area) * (ScrollableTotalItemCount - ScrollableViewItemCount));
					if (p >= ScrollableTotalItemCount - ScrollableViewItemCount)
						p = ScrollableTotalItemCount - ScrollableViewItemCount;
					if (p < 0)
						p = 0;
					if (_vertical)
						_flickable.ScrollTo(0, p);
					else
						_flickable.ScrollTo(p, 0);
					RunFlingAction();
				}
			}
			else
			{
				_flickable.DoTouchMove(ev);
				if (_cancelmove)
				{
					// After a drag is recognised, children get their touch cancelled and the move
					// is blocked from them.
					cancelchildren();
					ev.Block = true;
				}
			}
		}
		public override void MouseEnter()
		{
			if (_scrollindicator == ScrollIndicator.Hover)
			{
				_sbhandleshown = true;
				RequestLayout();
			}
			base.MouseEnter();
		}
		public override void MouseLeave()
		{
			if (_scrollindicator == ScrollIndicator.Hover)
			{
				_sbhandleshown = false;
				RequestLayout();
			}
			base.MouseLeave();
		}

		// Measures cells row by row from the pool's first index until the row start passes the
		// view or the items run out, creating cells from the template when the pool is exhausted.
		// It then sizes the widget from the counted rows and columns, adding the handle's
		// thickness across the scrolling axis.
		protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip)
		{
			var padding = new Padding();
			var itemcount = _data == null ? 0 : _data.Count;
			var idx = _cells.Count == 0 ? 0 : _cells[0].ctx.property_index;
			var width = 0;
			var finalwidth = 0;
			int k = 0; // Counts cell
			float xy, xy2;
			if (_vertical)
			{
				// The scrollbar's thickness is taken out of the wrapping side before the cell size
				// is chosen.
				ComputeCellInfo(new SizeF(w.Span - SB_GetCrossSize(), h.Span));

				// The first row starts at the sub-row offset plus overscroll, matching where
				// OnLayout places it.
				xy2 = _subscrolloffset + _overscroll + _cellspace;
				var viewsize = h.Span;
				for (var i = 0; xy2 < viewsize && idx < itemcount; )
				{
					if (i < _cellwrapcount)
					{
						if (k >= _cells.Count)
						{
							var cell = _template.Instantiate();
							AddCell(cell.Scope, cell.Widget);
							_cells[_cells.Count-1].ctx.Index = idx;
							// Safe to index _data here because the loop runs only while idx is
							// below the item count.
							_cells[_cells.Count-1].ctx.Data = _data[idx];
						}
						_cells[k].widget.HideOverride = false;
						Mezz.MeasureChild(_cells[k].widget, padding, LayoutSize.New(LayoutSize.Fill, LayoutSize.Fill), Mezz.Exactly(_cellsize), 0, Mezz.Exactly(_cellothersize), 0, clip);
						k++;
						idx++;
						i++;
						finalwidth = Math.Max(i, finalwidth);
					}
					else
					{
						i = 0;
						xy2 += _cellothersize + _cellspace;
						// Here width counts finished rows and finalwidth the most cells seen in
						// one row; the horizontal branch swaps these roles.
						width++;
					}
				}
			}
			else
			{
				ComputeCellInfo(new SizeF(w.Span, h.Span - SB_GetCrossSize()));

				xy2 = _subscrolloffset + _overscroll + _cellspace;
				var viewsize = w.Span;
				for (var i = 0; xy2 < viewsize && idx < itemcount; )
				{
					if (i < _cellwrapcount)
					{
						if (k >= _cells.Count)
						{
							var cell = _template.Instantiate();
							AddCell(cell.Scope, cell.Widget);
							_cells[_cells.Count-1].ctx.Index = idx;
							_cells[_cells.Count-1].ctx.Data = _data[idx];
						}
						_cells[k].widget.HideOverride = false;
						Mezz.MeasureChild(_cells[k].widget, padding, LayoutSize.New(LayoutSize.Fill, LayoutSize.Fill), Mezz.Exactly(_cellothersize), 0, Mezz.Exactly(_cellsize), 0, clip);
						k++;
						idx++;
						i++;
						width = Math.Max(i, width);
					}
					else
					{
						i = 0;
						xy2 += _cellothersize + _cellspace;
						finalwidth++;
					}
				}
			}
			// Pooled cells not reached this pass are hidden but kept for reuse.
			while (k < _cells.Count)
			{
				_cells[k++].widget.HideOverride = true;
			}
			if (_vertical)
			{
				// Content size is n cells plus (n − 1) inner gaps plus a gap on each side.
				xy = (finalwidth * _cellsize + (finalwidth-1) * _cellspace + _cellspace * 2f);
				xy2 = (width * _cellothersize + (width-1) * _cellspace + _cellspace * 2F);
			}
			else
			{
				xy = (finalwidth * _cellothersize + (finalwidth-1) * _cellspace + _cellspace * 2f);
				xy2 = (width * _cellsize + (width-1) * _cellspace + _cellspace * 2F);
			}
			if (_handle != null)
			{
				if (_vertical)
					SetMeasureSize(Mezz.Resolve(xy + SB_GetCrossSize(), w, Engine), Mezz.Resolve(xy2, h, Engine));
				else
					SetMeasureSize(Mezz.Resolve(xy, w, Engine), Mezz.Resolve(xy2 + SB_GetCrossSize(), h, Engine));
			}
			else
			{
				SetMeasureSize(Mezz.Resolve(xy, w, Engine), Mezz.Resolve(xy2, h, Engine));
			}
		}
		// Sets the Flickable range and bounce, snaps back when the content ends inside the view,
		// raises size events, clips to the widget rect, places pooled cells in index order and
		// hides the rest, then updates the center and scrollbar handle.
		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			var padding = GetPadding();

			float oldscrollabletotalitemcount = _scrollabletotalitemcount;
			float oldscrollableviewitemcount = _scrollableviewitemcount;
			_scrollabletotalitemcount = GetContentScrollSize();

			if (_vertical)
			{
				_scrollableviewitemcount = h;
				// The reachable offset is content minus view, never negative; bounce may go half a
				// view further.
				_flickable.SetRange(0, 0, w, Math.Max(_scrollabletotalitemcount - h, 0));
				_flickable.SetBounceLimit(0, h / 2F);
				var _scrollidx = (int)Math.Floor((_scrolloffset - padding.Top) / (_cellothersize + _cellspace));
				if (_scrollidx < 0) _scrollidx = 0;
				var p = -(_scrollidx * (_cellothersize + _cellspace)) + _subscrolloffset;

				//See if there's any space at the end and correct
				if (p + _scrollabletotalitemcount < h && p != 0)
				{
					//Also considering small sizes that doesn't need scroll
					if (_scrollabletotalitemcount < h)
						_flickable.ScrollTo(0, 0);
					else
						_flickable.ScrollTo(0, _scrollabletotalitemcount - h);
				}

				if (oldscrollableviewitemcount != _scrollableviewitemcount && ScrollableViewItemCountChanged != null)
					ScrollableViewItemCountChanged();
				if (oldscrollabletotalitemcount != _scrollabletotalitemcount && ScrollableTotalItemCountChanged != null)
					ScrollableTotalItemCountChanged();

				// Cells are clipped to the widget's rectangle, and the node is marked dirty only
				// when that rectangle changes.
				var scissor = new RectangleF(x, y, w, h);
				if (Nodes.Self.Scissor != scissor)
				{
					Nodes.Self.Scissor = scissor;
					Nodes.Self.MarkDirty();
				}

				var xy = _subscrolloffset + _overscroll;
				var itemcount = _data == null ? 0 : _data.Count;
				var idx = _cells.Count == 0 ? 0 : _cells[0].ctx.property_index;
				var xpos = x + padding.Left;
				var i = 0;
				foreach (var cell in _cells)
				{
					var placed = false;
					// Each pooled cell takes the next slot; a full row resets the column position
					// and moves down one truncated stride before placing it.
					while (true)
					{
						if (!(xy < h && idx < itemcount))
							break;
						if (i < _cellwrapcount)
						{
							cell.widget.HideOverride = false;
							cell.widget.Layout(xpos, y + xy + padding.Top, cell.widget.MeasuredWidth, cell.widget.MeasuredHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
							xpos += _cellsize + _cellspace;
							idx++;
							i++;
							placed = true;
							break;
						}
						i = 0;
						xpos = x + padding.Left;
						xy += (int)(_cellothersize + _cellspace);
					}
					if (!placed)
						cell.widget.HideOverride = true;
				}
			}
			else
			{
				_scrollableviewitemcount = w;
				_flickable.SetRange(0, 0, Math.Max(_scrollabletotalitemcount - w, 0), h);
				_flickable.SetBounceLimit(w / 2F, 0);
				var _scrollidx = (int)Math.Floor((_scrolloffset - padding.Left) / (_cellothersize + _cellspace));
				if (_scrollidx < 0) _scrollidx = 0;
				var p = -(_scrollidx * (_cellothersize + _cellspace)) + _subscrolloffset;

				//See if there's any space at the end and correct
				if (p + _scrollabletotalitemcount < w && p != 0)
				{
					//Also considering small sizes that doesn't need scroll
					if (_scrollabletotalitemcount < w)
						_flickable.ScrollTo(0, 0);
					else
						_flickable.ScrollTo(_scrollabletotalitemcount - w, 0);
				}

				if (oldscrollableviewitemcount != _scrollableviewitemcount && ScrollableViewItemCountChanged != null)
					ScrollableViewItemCountChanged();
				if (oldscrollabletotalitemcount != _scrollabletotalitemcount && ScrollableTotalItemCountChanged != null)
					ScrollableTotalItemCountChanged();

				var scissor = new RectangleF(x, y, w, h);
				if (Nodes.Self.Scissor != scissor)
				{
					Nodes.Self.Scissor = scissor;
					Nodes.Self.MarkDirty();
				}

				var xy = _subscrolloffset + _overscroll;
				var itemcount = _data == null ? 0 : _data.Count;
				var idx = _cells.Count == 0 ? 0 : _cells[0].ctx.property_index;
				var ypos = y + padding.Top;
				var i = 0;
				foreach (var cell in _cells)
				{
					var placed = false;
					while (true)
					{
						if (!(xy < w && idx < itemcount))
							break;
						if (i < _cellwrapcount)
						{
							cell.widget.HideOverride = false;
							cell.widget.Layout(x + xy + padding.Left, ypos, cell.widget.MeasuredWidth, cell.widget.MeasuredHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
							ypos += _cellsize + _cellspace;
							idx++;
							i++;
							placed = true;
							break;
						}
						i = 0;
						ypos = y + padding.Top;
						xy += (int)(_cellothersize + _cellspace);
					}
					if (!placed)
						cell.widget.HideOverride = true;
				}
			}

			_UpdateCenterPosition();

			if (_handle != null)
			{
				// The handle shows when "always" is set, or when it is shown (hover or always) and
				// the content is longer than the view. SetHandlePosition also outputs the handle
				// start and length used by the touch handlers.
				if (_scrollindicator == ScrollIndicator.Always ||
					(_sbhandleshown && _scrollabletotalitemcount > _scrollableviewitemcount))
				{
					ScrollPanel.SetHandlePosition(SB_GetCrossSize(), _handle, BaseThickness, Nodes.Self, _scrollabletotalitemcount, _scrollableviewitemcount, _vertical, _scrolloffset, _overscroll, _vertical ? h / 2f : w / 2F, x, y, w, h, out _handle_pos, out _handle_size);
				}
				else
				{
					_handle.Hide();
				}
			}
		}

		// With a selectionobject expression set, the object is put into the grid scope as
		// "selectionobject" and the property is re-read after clearing its cache, so the result is
		// the expression's value for that object; otherwise the object is used as is.
		object ConvertSelectionObject(object o)
		{
			if (_selectionobjectprop.IsSet)
			{
				_gridscope.Set("selectionobject", o);
				_selectionobjectprop.ClearCache();
				return _selectionobjectprop.Value;
			}
			else
			{
				return o;
			}
		}
		public void SelectionClick(Selection selection, Object o, string type)
		{
			o = ConvertSelectionObject(o);
			selection.Toggle(o, type);
			selection.LastObject = o;
		}
		// Shift-style range selection from selection.LastObject to the clicked object. With no
		// anchor, or a click on the anchor, it just toggles. Otherwise the range is removed if the
		// clicked object was already selected and added if not.
		public void SelectionClickRange(Selection selection, Object o, string type)
		{
			object o2 = ConvertSelectionObject(o);
			var curr = selection.LastObject;
			 if (curr == null || o2 == curr)
			 {
				 selection.Toggle(o2, type);
				 selection.LastObject = o2;
				 return;
			 }
			 selection.LastObject = o2;
			 //if o.selected - unselect others, else select others
			 var go = true;
			 var i = 0;
			 var islast = selection.Contains(o2);
			 // Walks the data in order, comparing converted objects by reference; nothing changes
			 // until the first endpoint is met.
			 while (i < _data.Count)
			 {
				var oo = ConvertSelectionObject(_data[i++]);
				if (go)
				{
					if (oo == curr)
					{
						go = false;
						if (islast)
							selection.Remove(oo);
						else
							selection.Add(oo, type);
						// When the anchor comes first, the endpoints swap so the walk stops at the
						// clicked object. Example: A–E, anchor B, click D: B, C and D are changed,
						// then it breaks at D.
						var t = curr;
						curr = o2;
						o2 = t;
					}
					else if (oo == o2)
					{
						go = false;
						if (islast)
						{
							selection.Remove(oo);
						}
						else
						{
							selection.Add(oo, type);
						}
					}
				}
				else
				{
					if (islast)
					{
						selection.Remove(oo);
					}
					else
					{
						selection.Add(oo, type);
					}
					if (oo == curr)
					{
						break;
					}
				}
			 }
		}
	}
}
