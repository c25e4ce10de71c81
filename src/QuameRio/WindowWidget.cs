/*
 * Implements a top-level window that positions itself at an explicit location or relative to a
 * near widget using a named gravity. method_show_near_ records the widget, the gravity and
 * optionally the mouse position, clears any fixed location and makes the window visible. DoLayout
 * measures the window and picks a position inside the render area. For side-aware gravities it
 * also records where, and on which edge, a pointer tail belongs. Size and location changes request
 * a layout, as does an engine window resize while no location is fixed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
	[ZendazoObject("window", Toplevel=true)]
	public class WindowWidget : StackPanelBase
	{
	        /// <summary>
	        /// _nipplepos is the tail's centre coordinate: an x for Top and Bottom, a y for Left
	        /// and Right. It is null when no tail applies. _nippledir names the window edge the
	        /// tail sits on.
	        /// </summary>
	        protected float? _nipplepos = null;
	        protected NippleDirection _nippledir;
	        Widget _near;
	        string _gravity;

                SizeFZendazoProperty _sizeprop;
                PointFZendazoProperty _locprop;

	        /// <summary>
	        /// Mouse position captured by method_show_near_; only the top and bottom gravities use
	        /// it.
	        /// </summary>
	        PointF _nearmousepos;

	        protected override void _Dispose()
	        {
	                base._Dispose();
	                _sizeprop.Dispose();
	                _locprop.Dispose();
                }

	        public WindowWidget(Engine engine, LoadContext loadcontext, string widgettype)
	                : base(engine, loadcontext, widgettype)
	        {
	                _flags &= ~512;

	                IsEventRoot = true;

	                Nodes.Self = _engine.RootRenNode;
	                EnsureSelfNode();

	                // Without a fixed location the position depends on the render area, so a
	                // window resize must trigger a new layout; a fixed location is left alone.
	                _engine.Window.SizeChanged += () => {
	                        if(!_locprop.IsSet)
	                                RequestLayout();
                        };
	        }

	        [ZendazoConstructor]
	        public WindowWidget(Engine engine, LoadContext loadcontext)
	                : this(engine, loadcontext, "window")
	        {
	        }

		[ZendazoProperty("size", Type=typeof(SizeF))]
		public object __sizeprop { set {
		        _sizeprop.Set(this, value);
		} }

		[ZendazoProperty("location", Type=typeof(PointF))]
		public object __locprop { set {
		        _locprop.Set(this, value);
		} }

	        [ZendazoProperty("transparent")]
	        public bool IsTransparent { get; set; }
	        public bool property_transparent { get { return IsTransparent; } }

                [ZendazoProperty("is_for_input")]
                public bool IsForInput { get; set; }

	        /// <summary>
	        /// Only the listed gravities pass; anything else, including null, throws before any
	        /// state changes. Unsetting the location makes DoLayout take the gravity path instead
	        /// of the fixed position.
	        /// </summary>
	        public void method_show_near_(Widget w, string gravity, bool newmousepos)
	        {
	                if(newmousepos) {
	                        // With no current mouse position this falls back to the default point,
	                        // 0,0.
	                        _nearmousepos = _engine.CurrentMousePosition.GetValueOrDefault();
                        }

	                switch(gravity) {
                                case "center":
                                case "left":
                                case "right":
                                case "top":
                                case "topcenter":
                                case "bottomcenter":
                                case "bottom":
                                case "bottomright":
                                        break;
                        default:
                                throw new Exception("invalid gravity passed to window.show_near_(): "+gravity+" -- valid values include center, left, right, top, bottom");
                        }

                        _locprop.Unset();
			_gravity = gravity;
                        _near = w;
                        Visible = true;
                }

	        /// <summary>
	        /// A changed location or size only requests a layout; neither value is applied here.
	        /// </summary>
	        protected override void _Update()
	        {
	                base._Update();

	                if(_locprop.IfDirtyDoClean()) {
	                        RequestLayout();
                        }

	                if(_sizeprop.IfDirtyDoClean()) {
	                        RequestLayout();
                        }
                }

	        /// <summary>
	        /// On each axis, a nonzero size property gives an exact measure, otherwise a nonzero
	        /// MaxSize gives an upper bound, otherwise the axis is unconstrained. For example, size
	        /// 0x120 with MaxSize 300x0 measures with width AtMost 300 and height Exactly 120. Both
	        /// sizes are first passed through GridFitClosest for the engine's scale factor.
	        /// </summary>
	        void _Measure()
	        {
			var msize = MaxSize.GridFitClosest(this.Engine.ScaleFactor);
			var size = _sizeprop.Value.GridFitClosest(this.Engine.ScaleFactor);

			Mezz widthmezz;
	                Mezz heightmezz;

	                if(size.Width != 0)
	                        widthmezz = Mezz.Exactly(size.Width);
	                else if(msize.Width != 0)
	                        widthmezz = Mezz.AtMost(msize.Width);
	                else
	                        widthmezz = Mezz.Unspecified;

	                if(size.Height != 0)
	                        heightmezz = Mezz.Exactly(size.Height);
	                else if(msize.Height != 0)
	                        heightmezz = Mezz.AtMost(msize.Height);
	                else
	                        heightmezz = Mezz.Unspecified;

			Measure(widthmezz, heightmezz, RectangleF.All);
                }

	        /// <summary>
	        /// Returns without work unless bit 2048 of _flags is set. Measuring comes first because
	        /// every position below derives from MeasuredWidth and MeasuredHeight. _nipplepos is
	        /// cleared so that only the widget-relative gravity branches set it again.
	        /// </summary>
	        public void DoLayout()
	        {
	                if((_flags & 2048) == 0)
	                        return;

	                _Measure();
	                _nipplepos = null;

	                // A fixed location is used after grid fitting, with no clamping to the render
	                // area and no tail. The clip rectangle starts at -1e9 with size 2e9 on each
	                // axis, far larger than any window.
	                if(_locprop.IsSet) {
	                        var loc = _locprop.Value;
	                        Layout(this.Engine.GridFitClosest(loc.X), this.Engine.GridFitClosest(loc.Y),
	                               MeasuredWidth, MeasuredHeight, 0, 0, -1e9f, -1e9f, 2e9f, 2e9f);
	                        return;
                        }

	                var engine = this.Engine;
	                var area = _engine.Window.RenderAreaSize;
	                float x = 0;
	                float y = 0;
	                float nearx = 0;
	                float neary = 0;

	                if(_near != null)
	                        _near.GetRealLocation(out nearx, out neary);

	                // A null gravity, as before any call to method_show_near_, counts as center.
	                // With no near widget, each gravity aligns the window to the render area
	                // instead of to a widget.
	                if(_gravity == "center" || _gravity == null) {
	                        if(_near == null) {
	                                x = (area.Width - MeasuredWidth) / 2;
	                                y = (area.Height - MeasuredHeight) / 2;
                                } else {
	                                x = nearx + (_near.Size.Width - MeasuredWidth) / 2;
	                                y = neary + (_near.Size.Height - MeasuredHeight) / 2;
                                }
                        } else if(_gravity == "right") {
	                        if(_near == null) {
	                                x = area.Width - MeasuredWidth;
	                                y = (area.Height - MeasuredHeight) / 2;
                                } else {
	                                // Places the window right of the widget and vertically centred
	                                // on it. If it would run past the area's right edge, it flips
	                                // to the widget's left side and the tail moves to the window's
	                                // right edge. With nearx 400, widget width 50, window width
	                                // 200 and area width 600, x 450 would end at 650, so x becomes
	                                // 200 and the direction is Right.
	                                x = nearx + _near.Size.Width;
	                                y = neary + (_near.Size.Height - MeasuredHeight) / 2;
	                                if(x + MeasuredWidth > area.Width) {
	                                        x = nearx - MeasuredWidth;
	                                        _nippledir = NippleDirection.Right;
                                        } else {
	                                        _nippledir = NippleDirection.Left;
                                        }
	                                _nipplepos = neary + _near.Size.Height / 2;
                                }
                        } else if(_gravity == "left") {
	                        if(_near == null) {
	                                x = 0;
	                                y = (area.Height - MeasuredHeight) / 2;
                                } else {
	                                // Left mirrors right, flipping to the widget's right side when
	                                // x would go negative.
	                                x = nearx - MeasuredWidth;
	                                y = neary + (_near.Size.Height - MeasuredHeight) / 2;
	                                if(x < 0) {
	                                        x = nearx + _near.Size.Width;
	                                        _nippledir = NippleDirection.Left;
                                        } else {
	                                        _nippledir = NippleDirection.Right;
                                        }
	                                _nipplepos = neary + _near.Size.Height / 2;
                                }
                        } else if(_gravity == "bottomright") {
	                        if(_near == null) {
	                                x = 0;
	                                y = area.Height - MeasuredHeight;
                                } else {
	                                // bottomright aligns the window's left edge with the widget's
	                                // and places it below, flipping above when it would pass the
	                                // bottom; the tail sits at the widget's left x.
	                                x = nearx;
	                                y = neary + _near.Size.Height;
	                                if(y + MeasuredHeight > area.Height) {
	                                        y = neary - MeasuredHeight;
	                                        _nippledir = NippleDirection.Bottom;
                                        } else {
	                                        _nippledir = NippleDirection.Top;
                                        }
	                                _nipplepos = nearx;
                                }
                        } else if(_gravity == "bottom") {
	                        if(_near == null) {
	                                x = (area.Width - MeasuredWidth) / 2;
	                                y = area.Height - MeasuredHeight;
                                } else {
	                                // bottom and top centre the window on the captured mouse x
	                                // rather than on the widget, and the tail points at that x.
	                                // With area height 600, neary 500, widget height 30 and window
	                                // height 100, y 530 would end at 630, so the window goes above
	                                // at y 400 with direction Bottom.
	                                x = _nearmousepos.X - MeasuredWidth / 2;
	                                y = neary + _near.Size.Height;
	                                if(y + MeasuredHeight > area.Height) {
	                                        y = neary - MeasuredHeight;
	                                        _nippledir = NippleDirection.Bottom;
                                        } else {
	                                        _nippledir = NippleDirection.Top;
                                        }
	                                _nipplepos = _nearmousepos.X;
                                }
                        } else if(_gravity == "bottomcenter") {
	                        if(_near == null) {
	                                x = (area.Width - MeasuredWidth) / 2;
	                                y = area.Height - MeasuredHeight;
                                } else {
	                                // bottomcenter and topcenter centre on the widget's midpoint
	                                // instead.
	                                x = nearx + _near.Size.Width / 2 - MeasuredWidth / 2;
	                                y = neary + _near.Size.Height;
	                                if(y + MeasuredHeight > area.Height) {
	                                        y = neary - MeasuredHeight;
	                                        _nippledir = NippleDirection.Bottom;
                                        } else {
	                                        _nippledir = NippleDirection.Top;
                                        }
	                                _nipplepos = nearx + _near.Size.Width / 2;
                                }
                        } else if(_gravity == "top") {
	                        if(_near == null) {
	                                x = (area.Width - MeasuredWidth) / 2;
	                                y = 0;
                                } else {
	                                x = _nearmousepos.X - MeasuredWidth / 2;
	                                y = neary - MeasuredHeight;
	                                if(y < 0) {
	                                        y = neary + _near.Size.Height;
	                                        _nippledir = NippleDirection.Top;
                                        } else {
	                                        _nippledir = NippleDirection.Bottom;
                                        }
	                                _nipplepos = _nearmousepos.X;
                                }
                        } else if(_gravity == "topcenter") {
	                        if(_near == null) {
	                                x = (area.Width - MeasuredWidth) / 2;
	                                y = 0;
                                } else {
	                                x = nearx + _near.Size.Width / 2 - MeasuredWidth / 2;
	                                y = neary - MeasuredHeight;
	                                if(y < 0) {
	                                        y = neary + _near.Size.Height;
	                                        _nippledir = NippleDirection.Top;
                                        } else {
	                                        _nippledir = NippleDirection.Bottom;
                                        }
	                                _nipplepos = nearx + _near.Size.Width / 2;
                                }
                        }

	                // The final clamp keeps the window inside the render area on each axis. When
	                // the window is larger than the area, the far-edge test wins and x or y
	                // becomes negative.
	                if(x + MeasuredWidth > area.Width)
	                        x = area.Width - MeasuredWidth;
	                else if(x < 0)
	                        x = 0;

	                if(y + MeasuredHeight > area.Height)
	                        y = area.Height - MeasuredHeight;
	                else if(y < 0)
	                        y = 0;

	                // The tail coordinate is grid fitted like the window position so the two line
	                // up.
	                if(_nipplepos.HasValue)
	                        _nipplepos = engine.GridFitClosest(_nipplepos.Value);

	                Layout(engine.GridFitClosest(x), engine.GridFitClosest(y),
	                       MeasuredWidth, MeasuredHeight, 0, 0, -1e9f, -1e9f, 2e9f, 2e9f);
                }

	        /// <summary>
	        /// Only a really visible window is re-added to the engine's top-level list; otherwise
	        /// nothing happens.
	        /// </summary>
	        public void method_bring_to_front()
	        {
	                if(ReallyVisible)
	                        _RaiseTopLevelToTop();
                }

	        /// <summary>
	        /// Unlike method_bring_to_front, this removes a window that is not really visible from
	        /// the top-level list.
	        /// </summary>
	        public void WindowOrder()
	        {
	                if(ReallyVisible) {
	                        _RaiseTopLevelToTop();
	                        return;
                        }
	                _engine.RemoveTopLevel(this);
                }

	        protected void _RaiseTopLevelToTop()
	        {
	                _engine.AddTopLevel(this);
                }

	        /// <summary>
	        /// The window edge the tail is drawn on, which faces the near widget: Top means the
	        /// window sits below the widget.
	        /// </summary>
	        protected enum NippleDirection
	        {
	                Top = 0,
	                Left = 1,
	                Bottom = 2,
	                Right = 3,
                }
        }
}
