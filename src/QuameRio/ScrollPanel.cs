/*
 * Scrolls a single child inside a clipped panel, turning touch, mouse wheel and script calls into
 * positions on a Flickable, and draws an optional scrollbar handle. PreviewTouchStart decides per
 * gesture whether a touch belongs to the handle strip along the panel's trailing edge or to the
 * Flickable, and the later touch handlers follow that decision through _scrollbartouch. The
 * Flickable's Changed event stores the grid-fitted offset, marks it dirty, and _Update then clamps
 * it and asks descendants that need it to relayout. OnLayout records the child's measured extent
 * as the scrollable total, sets the Flickable's range, translates the children node and places the
 * handle through SetHandlePosition.
 */
using System;
using System.Drawing;
using Zendazo.Runtime;
using Zendazo;
using Action = System.Action;

namespace QuameRio {
	/// <summary>
	/// Hover shows the handle only while the mouse is over the panel, Always also reserves
	/// cross-axis room for it in measure and layout, and Never leaves it hidden.
	/// </summary>
	public enum ScrollIndicator {
		Hover,
		Never,
		Always,
	}

	[ZendazoObject("scrollpanel")]
	public class ScrollPanel : RawContainer {
		/// <summary>
		/// Holds the scroll position; its Changed event is what feeds _scrolloffset and _overpos.
		/// </summary>
		Flickable _flickable;
		bool _sbhandleshown;
		bool _fillchild;
		ScrollIndicator _scrollindicator;
		string _scrolldirection = "";
		string _handlename;
		DrawNode _handle;
		StringZendazoProperty _handleprop;
		/// <summary>
		/// Chosen in PreviewTouchStart and read by every later touch handler, so a whole gesture
		/// goes either to the scrollbar or to the Flickable.
		/// </summary>
		bool _scrollbartouch;
		/// <summary>
		/// True when the touch start paged instead of grabbing the handle; later moves are still
		/// blocked from children but do not drag.
		/// </summary>
		bool _scrollbarpaged;
		/// <summary>
		/// Handle start minus touch position at grab time, so the grabbed point stays under the
		/// finger while dragging.
		/// </summary>
		float _touchoff;
		/// <summary>
		/// Written by SetHandlePosition during layout and compared against touch positions in
		/// TouchStart.
		/// </summary>
		float _handle_pos;
		float _handle_size;
		/// <summary>
		/// Result of Flickable.CheckTouchMove in the preview phase, consumed by TouchMove to cancel
		/// children.
		/// </summary>
		bool _cancelmove;
		/// <summary>
		/// Both stay -1 until the first layout with a visible child.
		/// </summary>
		float _scrollableviewitemcount = -1;
		float _scrollabletotalitemcount = -1;
		float _scrolloffset;
		/// <summary>
		/// Second value from Flickable.GetY or GetX, grid-fitted and negated, forced to 0 when
		/// disablebounce is set; it is subtracted from the offset when translating children.
		/// </summary>
		float _overpos;
		bool _scrolloffsetdirty;

		[ZendazoConstructor]
		public ScrollPanel(Engine engine, LoadContext loadcontext)
		    : base(engine, loadcontext, "scrollpanel") {
			_flickable = new Flickable(engine, this, false);
			_flickable.EnableScrolling(false, true);
			_flickable.Changed += ev_flickable_changed;
			_flickable.FastFling += (x, y) => RunFlingAction();
			// Must run after the Flickable exists: until the setter runs, _scrolldirection is
			// empty and every direction check would take the horizontal branch.
			ScrollDirection = "vertical";
		}

		/// <summary>
		/// Runs the script in a fresh scope on each call; it also runs after scrollbar paging and
		/// dragging, not only on fast flings.
		/// </summary>
		void RunFlingAction() {
			if (FlingAction != null) {
				FlingAction.CreateScope().Run();
			}
		}

		[ZendazoChildObject(Count = ChildCount.One)]
		public void SetChild(Widget c, [ZendazoChildProperty("fill", Type=typeof(bool))] bool fill) {
			_fillchild = fill;
			AddChild(c);
			this.Dirty();
		}

		[ZendazoProperty("flingaction")]
		public IAction FlingAction { get; set; }

		[ZendazoProperty("disablebounce")]
		public bool _disablebounce { get; set; }

		[ZendazoProperty("notouchscroll")]
		public bool _notouchscroll { get; set; }

		[ZendazoProperty("scrolldirection")]
		public string ScrollDirection
		{
			set {
				// Case-insensitive; any other value throws. The property has no getter.
				string @field = value.ToLower();
				if (@field != "vertical" && @field != "horizontal") {
					throw new Exception("invalid scrolldirection property value (must be vertical or horizontal): " + value);
				}
				_scrolldirection = @field;
				if (_scrolldirection == "vertical") {
					_flickable.EnableScrolling(false, true);
				}
				else {
					_flickable.EnableScrolling(true, false);
				}
			}
		}

		[ZendazoProperty("scrollindicator")]
		public string __scrollindicator {
			// Matching ignores case and unknown values throw.
			set {
				if (value.ToLower() == "never") {
					_scrollindicator = ScrollIndicator.Never;
				}
				else if (value.ToLower() == "always") {
					_scrollindicator = ScrollIndicator.Always;
				}
				else if (value.ToLower() == "hover") {
					_scrollindicator = ScrollIndicator.Hover;
				}
				else {
					throw new Exception("invalid scrollindicator value: " + value);
				}
			}
		}

		[ZendazoProperty("scrollhandle", Type=typeof(string))]
		public object __handleprop { set {
			// The name is only stored here; the handle drawable is rebuilt from it in _Update once
			// the property reports dirty.
			_handleprop.Set(this, value);
		} }

		protected override void _Dispose() {
			base._Dispose();
			_handleprop.Dispose();
		}

		protected override bool NeedsHitTest { get { return true; } }

		public override void PreviewTouchStart(TouchStartEvent ev) {
			if (_notouchscroll) {
				base.PreviewTouchStart(ev);
				return;
			}
			// TouchStart is what's preview here.  We do something quite unusual with
			// the scrollbar.  We want to intercept touches on the scrollbar before
			// widgets get them, and the casual observer might think that that's what
			// we're doing here.  But keeping with the pattern of PreviewTouch*, TouchStart
			// is a good place to 'preview' a touch to determine if it should be eaten by the
			// scrollbar, who will then proceed to use the start, move, and done inside
			// the scrollbar.
			// If we don't intercept, we let the flickable try to convert the start of
			// a touch to scroll motion.

			float w, h, x, y;

			// The touch's cross-axis position relative to the panel's real location decides
			// whether it lands in the handle strip.
			GetRealLocation(out x, out y);

			float mangledtouch;
			float mangledextent;
			if (_scrolldirection == "vertical") {
				mangledtouch = ev.X - x;
				mangledextent = this.Size.Width;
			}
			else {
				mangledtouch = ev.Y - y;
				mangledextent = this.Size.Height;
			}

			// The strip only counts while the handle can be visible. Example: vertical, width 200,
			// handle 8 wide, so touches at relative X of 192 or more go to the scrollbar.
			if (((_scrollindicator == ScrollIndicator.Always) || (_sbhandleshown))) {
				if (_handle != null && mangledtouch >= mangledextent - SB_GetCrossSize())
				{
					_scrollbartouch = true;
					_scrollbarpaged = false;
					return;
				}
			}
			// Reset for every new gesture so a previous scrollbar touch does not leak into this
			// one.
			_scrollbartouch = false;
			_flickable.TouchStart(ev);
		}
		public override void TouchStart(TouchStartEvent ev,
		                                          Action cancelchildren) {
			if (_notouchscroll) {
				base.TouchStart(ev, cancelchildren);
				return;
			}
			// Inside the handle span from the last layout starts a drag (handle_pos 100, size 40,
			// touch at 120 gives _touchoff -20); before it pages up, after it pages down.
			if (_scrollbartouch) {
				float mangledtouch =
				    _scrolldirection == "vertical" ? ev.Y : ev.X;
				if (mangledtouch >= _handle_pos &&
				    mangledtouch < _handle_pos + _handle_size) {
					_touchoff = _handle_pos - mangledtouch;
				}
				else {
					if (mangledtouch < _handle_pos) {
						method_scroll_page_up();
						RunFlingAction();
						_scrollbarpaged = true;
					}
					else {
						method_scroll_page_down();
						RunFlingAction();
						_scrollbarpaged = true;
					}
				}
				// Blocked so children never see a touch the scrollbar owns.
				ev.Block = true;
			}
		}

		public override void PreviewTouchDone(TouchDoneEvent ev) {
			if (_notouchscroll) {
				base.PreviewTouchDone(ev);
				return;
			}
			// Scrollbar gestures need no end handling; _scrollbartouch is reset at the next
			// PreviewTouchStart.
			if (!_scrollbartouch) {
				_flickable.TouchDone(ev);
			}
		}

		public override void PreviewTouchMove(TouchMoveEvent ev) {
			if (_notouchscroll) {
				base.PreviewTouchMove(ev);
				return;
			}
			if (_scrollbartouch) {
				float mangledtouch, mangledextent, mangledsoffset;
				if (_scrolldirection == "vertical") {
					mangledtouch = ev.Y;
					mangledextent = this.Size.Height;
					mangledsoffset = this.Location.Y;
				}
				else {
					mangledtouch = ev.X;
					mangledextent = this.Size.Width;
					mangledsoffset = this.Location.X;
				}
				ev.Block = true;
				// Maps the handle's start along the track to a scroll position. Example: height
				// 400, handle 40 gives dstmax 360; total 2000 and view 400 give range 1600; dst
				// 180 scrolls to 800.
				if (!_scrollbarpaged) {
					float dstmax = mangledextent - _handle_size;
					float dst = mangledtouch + _touchoff - mangledsoffset;
					dst = Math.Min(Math.Max(0f, dst), dstmax);

					float scrollto = (dst / dstmax) *
					                  (ScrollableTotalItemCount -
					                   ScrollableViewItemCount);
					// Clamps the result into 0 to total minus view.
					if (scrollto >= ScrollableTotalItemCount -
					        ScrollableViewItemCount) {
						scrollto = ScrollableTotalItemCount -
						           ScrollableViewItemCount;
					}
					if (scrollto < 0) {
						scrollto = 0f;
					}
					if (_scrolldirection == "vertical") {
						_flickable.ScrollTo(0, scrollto);
					}
					else {
						_flickable.ScrollTo(scrollto, 0);
					}
					RunFlingAction();
				}
			}
			else {
				// The Flickable decides in preview whether movement counts as scrolling; TouchMove
				// acts on that result.
				_cancelmove = _flickable.CheckTouchMove(ev);
			}

		}

		/// <summary>
		/// Once the Flickable takes the movement as a scroll, children are cancelled and the event
		/// blocked.
		/// </summary>
		public override void TouchMove(TouchMoveEvent ev, Action cancelchildren) {
			if (_notouchscroll) {
				base.TouchMove(ev, cancelchildren);
				return;
			}
			if (!_scrollbartouch) {
				_flickable.DoTouchMove(ev);
				if (_cancelmove) {
					cancelchildren();
					ev.Block = true;
				}
			}
		}
		/// <summary>
		/// Reads the last offset from the Changed event; writing scrolls immediately without
		/// animation.
		/// </summary>
		public float property_scroll_position {
			get {
				return _scrolloffset;
			}
			set {
				this.method_scroll_to(value);
			}
		}
		/// <summary>
		/// Before any layout both counts are -1, so this yields 0.
		/// </summary>
		public float property_maximum_scroll_position {
			get {
				return Engine.GridFitClosest(_scrollabletotalitemcount - _scrollableviewitemcount);
			}
		}
		/// <summary>
		/// Uses the Flickable's live position rather than _scrolloffset, which only updates through
		/// the Changed event.
		/// </summary>
		public float property_scroll_position_from_end {
			get {
				float toend = _scrollabletotalitemcount - _scrollableviewitemcount -
				              (_scrolldirection == "vertical" ? _flickable.Position.Y : _flickable.Position.X);
				return Engine.GridFitClosest(toend);
			}
		}

		public void method_scroll_to(float offset) {
			if (_scrolldirection == "vertical") {
				_flickable.ScrollTo(0, offset);
			}
			else {
				_flickable.ScrollTo(offset, 0);
			}
		}

		public void method_smooth_scroll_to(float offset) {
			if (_scrolldirection == "vertical") {
				_flickable.SmoothScrollTo(0, offset);
			}
			else {
				_flickable.SmoothScrollTo(offset, 0);
			}
		}

		public void method_scroll_to_start() {
			_flickable.ScrollTo(0, 0);
		}

		/// <summary>
		/// Returns the distance moved. Example: total 1000, height 300, offset 200 gives toend 500
		/// and scrolls to 700; content shorter than the panel targets 0 and returns minus the
		/// offset.
		/// </summary>
		public float method_scroll_to_end() {
			float toend;
			if (_scrolldirection == "vertical") {
				toend = Math.Max(0, ScrollableTotalItemCount - this.Size.Height) - _scrolloffset;
				_flickable.ScrollTo(0, toend + _scrolloffset);
			}
			else {
				toend = Math.Max(0, ScrollableTotalItemCount - this.Size.Width) - _scrolloffset;
				_flickable.ScrollTo(toend + _scrolloffset, 0);
			}
			return toend;
		}

		/// <summary>
		/// Animates forward by one viewport, clamped to 0 to total minus viewport. Example: offset
		/// 700, height 300, total 1000 stays at 700.
		/// </summary>
		public void method_scroll_page_down() {
			if (_scrolldirection == "vertical") {
				_flickable.SmoothScrollTo(0, Math.Max(0, Math.Min(_scrolloffset +
				                                           this.Size.Height,
				                                           ScrollableTotalItemCount - this.Size.Height)));
			}
			else {
				_flickable.SmoothScrollTo(Math.Max(0, Math.Min(_scrolloffset +
				                                           this.Size.Width,
				                                           ScrollableTotalItemCount - this.Size.Width)), 0);
			}
		}

		public void method_scroll_page_up() {
			if (_scrolldirection == "vertical") {
				_flickable.SmoothScrollTo(0, Math.Max(0, _scrolloffset -
				                                          this.Size.Height));
			}
			else {
				_flickable.SmoothScrollTo(Math.Max(0, _scrolloffset -
				                                          this.Size.Width), 0);
			}
		}

		/// <summary>
		/// Steps a fixed 30 units without animation, with the same clamping as paging.
		/// </summary>
		public void method_scroll_row_down() {
			if (_scrolldirection == "vertical") {
				_flickable.ScrollTo(0, Math.Max(0, Math.Min(_scrolloffset + 30,
				                                           ScrollableTotalItemCount - this.Size.Height)));
			}
			else {
				_flickable.ScrollTo(Math.Max(0, Math.Min(_scrolloffset + 30,
				                                           ScrollableTotalItemCount - this.Size.Width)), 0);
			}
		}

		public void method_scroll_row_up() {
			if (_scrolldirection == "vertical") {
				_flickable.ScrollTo(0, Math.Max(0, _scrolloffset - 30));
			}
			else {
				_flickable.ScrollTo(Math.Max(0, _scrolloffset - 30), 0);
			}
		}

		/// <summary>
		/// With a phase, the wheel axis matching the scroll direction is used; without one,
		/// vertical lines are used in either direction. Zeroing the lines and marking them handled
		/// stops enclosing panels from scrolling again.
		/// </summary>
		public override void MouseWheel(MouseWheelEvent ev) {
			if (_notouchscroll) {
				base.MouseWheel(ev);
				return;
			}
			double val;
			if (ev.Phase != null) {
				if (_scrolldirection == "vertical") {
					if (ev.HandledVertical) {
						return;
					}
					val = -ev.VerticalLines;
					ev.VerticalLines = 0;
					ev.HandledVertical = true;
				}
				else {
					if (ev.HandledHorizontal) {
						return;
					}
					val = -ev.HorizontalLines;
					ev.HorizontalLines = 0;
					ev.HandledHorizontal = true;
				}
			}
			else {
				if (ev.HandledVertical) {
					return;
				}
				val = -ev.VerticalLines;
				ev.VerticalLines = 0;
				ev.HandledVertical = true;
			}
			// Sign is flipped and line counts are scaled by 30 unless the event is in pixels; two
			// lines down become -60.
			int addoffset = ev.IsPixels ? (int)(val) : (int)(val * 30);
			if (_scrolldirection == "vertical") {
				_flickable.Swipe(0, addoffset, ev.Phase);
			}
			else {
				_flickable.Swipe(addoffset, 0, ev.Phase);
			}
		}

		/// <summary>
		/// Only Hover mode tracks the pointer; relayout shows or hides the handle.
		/// </summary>
		public override void MouseEnter() {
			base.MouseEnter();
			if (_scrollindicator == ScrollIndicator.Hover) {
				_sbhandleshown = true;
				this.RequestLayout();
			}
		}

		public override void MouseLeave() {
			base.MouseLeave();
			if (_scrollindicator == ScrollIndicator.Hover) {
				_sbhandleshown = false;
				this.RequestLayout();
			}
		}

		protected override void _Update() {
			base._Update();
			// Rebuilds the handle only when the resolved name actually changed.
			if (_handleprop.IfDirtyDoClean()) {
				string handlename = _handleprop.Value;
				if (handlename != _handlename) {
					_handlename = handlename;
					_handle = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, handlename), State, _handle, Nodes.Self);
					this.RequestLayout();
				}
			}

			// Clamping and child updates happen here, once per update, rather than on every
			// Changed event.
			if (_scrolloffsetdirty) {
				_scrolloffsetdirty = false;
				UpdatePosition();
			}

		}

		protected override void OnStylePropertyChanged() {
			base.OnStylePropertyChanged();
			// The style's handle applies only while the scrollhandle property is unset.
			if (!_handleprop.IsSet) {
				string handlename = Style.GetScrollBarHandle(_styleproperty.Value, this.State);
				if (handlename != _handlename) {
					_handlename = handlename;
					_handle = DrawNode.CreateHelper(this, Drawable.Parse(_loadcontext, handlename), State, _handle, Nodes.Self);
					this.RequestLayout();
				}
			}
			this.RequestLayout();
		}

		/// <summary>
		/// Clamps the offset to 0 to total minus viewport; when content is shorter, or total is
		/// still -1, scrollmax is negative and the second check leaves 0.
		/// </summary>
		void UpdatePosition() {
			float scrollmax;
			if (_scrolldirection == "vertical") {
				scrollmax = ScrollableTotalItemCount - this.Size.Height;
			}
			else {
				scrollmax = ScrollableTotalItemCount - this.Size.Width;
			}
			if (_scrolloffset > scrollmax) {
				_scrolloffset = scrollmax;
			}
			if (_scrolloffset < 0) {
				_scrolloffset = 0;
			}
			_NotifyChanged();
			this.RequestLayout();
			UpdateChildrenOnScroll(this);
		}

		/// <summary>
		/// Walks visible descendants in both _children and _internal_children, requesting layout
		/// from those that need it; hidden subtrees are skipped entirely.
		/// </summary>
		void UpdateChildrenOnScroll(Widget w) {
			int i = 0;
			while (i < w._children.Count) {
				Widget child = w._children.Items[i];
				i++;
				if (child.ReallyVisible) {
					if (child.NeedsRelayoutOnScroll) {
						child.RequestLayout();
					}
					UpdateChildrenOnScroll(child);
				}
			}
			i = 0;
			while (i < w._internal_children.Count) {
				Widget child = w._internal_children.Items[i];
				i++;
				if (child.ReallyVisible) {
					if (child.NeedsRelayoutOnScroll) {
						child.RequestLayout();
					}
					UpdateChildrenOnScroll(child);
				}
			}
		}

		/// <summary>
		/// Both branches fill posy with the scroll-axis value and posx with the second value the
		/// Flickable reports.
		/// </summary>
		void ev_flickable_changed() {
			float posy, posx;
			if (_scrolldirection == "vertical") {
				_flickable.GetY(out posy, out posx);
			}
			else {
				_flickable.GetX(out posy, out posx);
			}

			posy = this.Engine.GridFitClosest(posy);
			posx = this.Engine.GridFitClosest(posx);

			posx = -posx;
			if (_disablebounce) {
				posx = 0;
			}
			// Returning when nothing changed after grid fitting avoids redundant notifications and
			// relayouts.
			if (posy == _scrolloffset && _overpos == posx) {
				return;
			}
			_scrolloffset = posy;
			_overpos = posx;
			_NotifyChanged();
			_scrolloffsetdirty = true;
			this.Dirty();
			// The script runs only for scrolls the Flickable marks as user scrolls, with the panel
			// passed in args.
			if (_flickable.UserScroll) {
				if (UserScrollAction != null) {
					var runner = UserScrollAction.CreateScope();
					runner.Set("args", new uieventargs(null, this));
					runner.Run();
				}
			}
		}

		[ZendazoProperty("userscrollaction")]
		public IAction UserScrollAction { get; set; }

		/// <summary>
		/// The live panel size on the scroll axis, not the _scrollableviewitemcount stored at
		/// layout.
		/// </summary>
		public float ScrollableViewItemCount {
			get {
				if (_scrolldirection == "vertical") {
					return this.Size.Height;
				}
				else {
					return this.Size.Width;
				}
			}
		}

		/// <summary>
		/// The child's measured extent from the last layout, or -1 before one.
		/// </summary>
		public float ScrollableTotalItemCount {
			get {
				return _scrollabletotalitemcount;
			}
		}

		/// <summary>
		/// Measures the first child with Fill across and Auto along the scroll axis, reserving room
		/// for the handle only in Always mode, and clipping to the window starting at the current
		/// offset.
		/// </summary>
		protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip) {
			float mangledmeasurew = 0;
			float mangledmeasureh = 0;
			Padding padding = GetPadding();
			float crosssize = _scrollindicator == ScrollIndicator.Always ? SB_GetCrossSize() : 0;
			if (_children.Count > 0 && _children.Items[0].ReallyVisible) {
				Widget child = _children.Items[0];
				if (_scrolldirection == "vertical") {
					if (_fillchild) {
						Mezz.MeasureChild(child, padding, LayoutSize.New(LayoutSize.Fill, LayoutSize.Auto), w, crosssize, h, 0, RectangleF.Intersect(clip, new RectangleF(0, _scrolloffset, float.MaxValue, _scrolloffset + h.Span)));
					}
					else {
						Mezz.MeasureChild(child, padding, LayoutSize.New(LayoutSize.Fill, LayoutSize.Auto), w, crosssize, Mezz.Unspecified, 0, RectangleF.Intersect(clip, new RectangleF(0, _scrolloffset, float.MaxValue, _scrolloffset + h.Span)));
					}
				}
				else {
					if (_fillchild) {
						Mezz.MeasureChild(child, padding, LayoutSize.New(LayoutSize.Fill, LayoutSize.Fill), w, 0, h, crosssize, RectangleF.Intersect(clip, new RectangleF(_scrolloffset, 0, _scrolloffset + w.Span, float.MaxValue)));
					}
					else {
						Mezz.MeasureChild(child, padding, LayoutSize.New(LayoutSize.Auto, LayoutSize.Fill), Mezz.Unspecified, 0, h, crosssize, RectangleF.Intersect(clip, new RectangleF(_scrolloffset, 0, _scrolloffset + w.Span, float.MaxValue)));
					}
				}

				mangledmeasurew = child.MeasuredWidth;
				mangledmeasureh = child.MeasuredHeight;
			}

			// Padding is added even without a visible child, so an empty panel measures as its
			// padding.
			mangledmeasurew += padding.TotalWidth;
			mangledmeasureh += padding.TotalHeight;

			this.SetMeasureSize(
			    Mezz.Resolve(mangledmeasurew, w, this.Engine),
			    Mezz.Resolve(mangledmeasureh, h, this.Engine)
			);
		}

		/// <summary>
		/// The handle drawable's intrinsic thickness across the scroll axis, or 0 with no handle.
		/// </summary>
		float SB_GetCrossSize() {
			if (_handle == null) {
				return 0;
			}
			if (_scrolldirection == "vertical") {
				return _handle.Drawable.IntrinsicSize.Width;
			}
			else {
				return _handle.Drawable.IntrinsicSize.Height;
			}
		}

		protected override void OnLayout(float x, float y, float w, float h,
		                                            float scrolledx, float scrolledy,
		                                            float clipx, float clipy, float clipw, float cliph) {
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			float crosssize = _scrollindicator == ScrollIndicator.Always ? SB_GetCrossSize() : 0;
			if (_children.Count > 0 && _children.Items[0].ReallyVisible) {
				Widget child = _children.Items[0];

				float oldscrollable = _scrollabletotalitemcount;
				float oldscrollableview = _scrollableviewitemcount;

				float mangled_viewport;
				if (_scrolldirection == "vertical") {
					_scrollabletotalitemcount = child.MeasuredHeight;
					// Maximum scroll is total minus viewport, floored at 0; bounce is limited to
					// half the viewport.
					_flickable.SetRange(0, 0, w - crosssize, Math.Max(_scrollabletotalitemcount - h, 0));
					_flickable.SetBounceLimit(0, h / 2);
					mangled_viewport = h;
				}
				else {
					_scrollabletotalitemcount = child.MeasuredWidth;
					mangled_viewport = w;
					_flickable.SetRange(0, 0, Math.Max(_scrollabletotalitemcount - w, 0), h - crosssize);
					_flickable.SetBounceLimit(w / 2, 0);
				}

				_scrollableviewitemcount = mangled_viewport;

				// If content shrank so the end passes the viewport, snap back. Example: total
				// 1000, view 300, offset 800 leaves 200, so scroll to 700; content smaller than
				// the view scrolls to 0.
				if (_scrollabletotalitemcount - _scrolloffset < mangled_viewport) {
					if (_scrolloffset != 0) {
							if (_scrollabletotalitemcount < mangled_viewport) {
								_flickable.ScrollTo(0, 0);
							}
							else {
								if (_scrolldirection == "vertical") {
									_flickable.ScrollTo(0, _scrollabletotalitemcount - mangled_viewport);
							   }
								else {
									_flickable.ScrollTo(_scrollabletotalitemcount - mangled_viewport, 0);
								}
						 }
					}
				}

				// Change is notified only when total or viewport size actually changed.
				bool sizechanged = false;
				if (oldscrollableview != _scrollableviewitemcount) {
					sizechanged = true;
				}
				if (oldscrollable != _scrollabletotalitemcount) {
					sizechanged = true;
				}
				if (sizechanged) {
					_NotifyChanged();
				}

				EnsureChildrenNode();

				if (_scrolldirection == "vertical") {
					// Children are translated by offset minus _overpos, so they move together
					// without each being repositioned.
					Nodes.Children.Transform = GlMatrix.NewTranslate(x, y - (_scrolloffset - _overpos), 0);
				}
				else {
					Nodes.Children.Transform = GlMatrix.NewTranslate(x - (_scrolloffset - _overpos), y, 0);
				}
				Nodes.Children.MarkDirty();

				Padding padding = GetPadding();

				if (_scrolldirection == "vertical") {
					child.Layout(padding.Left, padding.Top, child.MeasuredWidth, child.MeasuredHeight,
					             0, _scrolloffset - _overpos, 0, _scrolloffset - _overpos, w, h);
				}
				else {
					child.Layout(padding.Left, padding.Top, child.MeasuredWidth, child.MeasuredHeight,
					             _scrolloffset - _overpos, 0, _scrolloffset - _overpos, 0, w, h);
				}

				EnsureSelfNode();
				// The scissor clips drawn children to the panel's own rectangle.
				RectangleF sciccsors = new RectangleF(x, y, w, h);
				if (Nodes.Self.Scissor != sciccsors) {
					Nodes.Self.Scissor = sciccsors;
					Nodes.Self.MarkDirty();
				}

				// ok, now handle the scroll bar handle if any
				if (_handle != null) {
					// Always shows the handle even when nothing scrolls; Hover needs the pointer
					// over the panel and content larger than the view.
					if ((_scrollindicator == ScrollIndicator.Always) ||
					    (_sbhandleshown &&
					     _scrollabletotalitemcount > _scrollableviewitemcount)) {
						SetHandlePosition(
						    SB_GetCrossSize(), _handle, 900, Nodes.Self,
						    _scrollabletotalitemcount, _scrollableviewitemcount,
						    _scrolldirection == "vertical",
						    _scrolloffset, _overpos, mangled_viewport / 2,
						    x, y, w, h,
						    out _handle_pos, out _handle_size);
					}
					else {
						_handle.Hide();
					}
				}
			}
		}

		/// <summary>
		/// Handle span is the visible fraction of content along the track, shortened at either end
		/// by over relative to overmax. Example: total 2000, view 400, offset 0, track 400 gives 0
		/// to 80; with over 100 and overmax 200 it shrinks to 40. Spans under 30 grow to 30,
		/// shifting the start back by the growth times the start fraction.
		/// </summary>
		public static void SetHandlePosition(float crosssize, DrawNode handle, int z, RenNode self, float totalitems, float viewitems, bool vertical, float offset, float over, float overmax, float x, float y, float w_, float h_, out float handlestart, out float handlesize) {
			over = Math.Abs(over);
			over = Math.Min(over, overmax);

			if (vertical) {
				int handletop, handlebottom;
				if (totalitems == 0) {
					handlesize = handletop = handlebottom = 0;
				}
				else {
					double ftop = (double)(offset) / (double)(totalitems);
					double fbottom = ((double)(offset) + (double)(viewitems)) / totalitems;
					if (ftop < 0) {
						ftop = 0;
					}
					if (fbottom > 1) {
						fbottom = 1;
					}
					if (ftop == 0) {
						fbottom = ftop + ((fbottom - ftop) * ((double)(overmax - over) / (double)overmax));
					}
					else if (fbottom == 1) {
						ftop = fbottom - ((fbottom - ftop) * ((double)(overmax - over) / (double)overmax));
					}
					handletop = (int)(ftop * (double)(h_));
					handlebottom = (int)(fbottom * (double)(h_));
					handlesize = handlebottom - handletop;
					if (handlesize < 30) {
						float extra = 30 - handlesize;
						y -= (int)Math.Floor(extra * ftop);
						handlesize = 30;
					}
				}
				handle.Show(self, x + w_ - crosssize, y + handletop, crosssize, handlesize,
				                        z);
				// Stored for TouchStart's hit test of the handle span.
				handlestart = y + handletop;
			}
			else {
				int handleleft, handleright;
				if (totalitems == 0) {
					handlesize = handleleft = handleright = 0;
				}
				else {
					double fleft = (double)(offset) / (double)(totalitems);
					double fright = ((double)(offset) + (double)(viewitems)) / totalitems;
					if (fleft < 0) {
						fleft = 0;
					}
					if (fright > 1) {
						fright = 1;
					}
					if (fleft == 0) {
						fright = fleft + ((fright - fleft) * ((double)(overmax - over) / (double)overmax));
					}
					else if (fright == 1) {
						fleft = fright - ((fright - fleft) * ((double)(overmax - over) / (double)overmax));
					}
					handleleft = (int)(fleft * (double)(w_));
					handleright = (int)(fright * (double)(w_));
					handlesize = handleright - handleleft;

					if (handlesize < 30) {
						float extra = 30 - handlesize;
						x -= (int)Math.Floor(extra * fleft);
						handlesize = 30;
					}
				}
				handle.Show(self, x + handleleft, y + h_ - crosssize, handlesize, crosssize, z);
				handlestart = x + handleleft;
			}
		}

		/// <summary>
		/// The child's visibility decides whether measure and layout use it, so any change relays
		/// out.
		/// </summary>
		protected override void OnChildVisibilityChanged(Widget child) {
			this.RequestLayout();
		}
	}
}
