/*
 * Draws a scroll bar from two drawables: a bar stretched over the whole widget, and a handle whose
 * length and position follow the scroll range, view size and offset. Markup values arrive through
 * Zendazo properties and are applied in _Update, while the style supplies the bar and handle names
 * when markup does not. OnLayout computes the handle rectangle and stores it in the _handle_*
 * fields; TouchStart uses those fields to decide whether a press landed on the handle, and Clicked
 * maps each touch position back to a grid-fitted offset. The script setters and the touch handling
 * report changes through the scrolledaction, with a phase string in the event arguments.
 */
using System;
using System.Drawing;
using Base;
using Zendazo.Runtime;
using Zendazo;
using Action = System.Action;
namespace QuameRio
{
    [ZendazoObject("scrollbar")]
    public class ScrollBarWidget : RawContainer
    {
        /// <summary>
        /// Event arguments handed to the scrolledaction script as "args"; property_when carries the
        /// phase, which RunScrolledAction receives as "Set", "SetRange", "Begin", "Middle" or
        /// "End".
        /// </summary>
        public class scrolleventargs:uieventargs
        {
            public scrolleventargs(Widget self, string when) : base(new UIEvent(), self)
            {
                _when = when;
            }
            string _when;
            public string property_when
            {
                get { return _when; }
            }
        }
        /// <summary>
        /// Chooses the axis used by Clicked, TouchStart and OnLayout; false means horizontal.
        /// </summary>
        bool _vertical;
        /// <summary>
        /// Offset added to every touch coordinate during one press, so grabbing the handle away
        /// from its center does not make it jump; TouchStart sets it and TouchDone resets it to
        /// zero.
        /// </summary>
        float _xtouchoff;
        float _ytouchoff;
        /// <summary>
        /// Handle rectangle written by the last OnLayout that showed the handle, read back for hit
        /// testing in TouchStart and for the track length in Clicked; these stay zero until such a
        /// layout has run.
        /// </summary>
        float _handle_x;
        float _handle_y;
        float _handle_w;
        float _handle_h;
        /// <summary>
        /// Pixel position of the handle's center along the scroll axis, measured from the widget's
        /// start; OnLayout calls _NotifyChanged whenever it moves.
        /// </summary>
        float _middlepixeloffset;

        public float property_middle_pixel_offset
        {
            get { return _middlepixeloffset; }
        }

        /// <summary>
        /// Caches the last drawable name, so the bar is rebuilt only when the name really changes,
        /// whether the name came from markup or from the style.
        /// </summary>
        string _barname;
        DrawNode _bar;
        StringZendazoProperty _barprop;

        string _handlename;
        DrawNode _handle;
        StringZendazoProperty _handleprop;
        float _scrolloffset;
        DoubleZendazoProperty _scrolloffsetprop;

        /// <summary>
        /// With these defaults (range 100000, view size 1) the page fraction is 0.00001, so until
        /// real values arrive the handle is drawn at about its intrinsic length plus padding.
        /// </summary>
        float _scrollrange = 100000;
        DoubleZendazoProperty _scrollrangeprop;

        float _scrollviewsize = 1;
        DoubleZendazoProperty _scrollviewsizeprop;


        [ZendazoPropertyAttribute("bar",Type=typeof(string))]
        public object __barprop
        {
            set
            {
                _barprop.Set (this, value);
            }
        }

        [ZendazoPropertyAttribute("handle",Type=typeof(string))]
        public object __handleprop
        {
            set { _handleprop.Set (this,value); }
        }

        [ZendazoPropertyAttribute("scrolloffset",Type=typeof(double))]
        public object __scrolloffsetprop
        {
            set { _scrolloffsetprop.Set (this,value); }
        }
        /// <summary>
        /// Script-facing offset. The value is grid-fitted before the comparison, so setting a value
        /// that rounds to the current one does nothing; otherwise the scrolledaction runs with
        /// "Set" and a layout is requested. The value is not clamped to the range here.
        /// </summary>
        public float property_scroll_offset
        {
            get { return _scrolloffset; }
            set
            {
                var v = this.Engine.GridFitClosest (value);
                if (_scrolloffset == v)
                    return;
                _scrolloffset = v;
                RunScrolledAction ("Set");
                RequestLayout ();
            }
        }

        [ZendazoPropertyAttribute("scrollrange",Type=typeof(double))]
        public object __scrollrangeprop
        {
            set { _scrollrangeprop.Set (this,value); }
        }
        /// <summary>
        /// Same pattern as property_scroll_offset, but it reports "SetRange" to the scrolledaction.
        /// </summary>
        public float property_scroll_range
        {
            get { return _scrollrange; }
            set
            {
                var v = this.Engine.GridFitClosest (value);
                if (_scrollrange == v)
                    return;
                _scrollrange = v;
                RunScrolledAction ("SetRange");
                RequestLayout ();
            }
        }

        [ZendazoPropertyAttribute("scrollviewsize",Type=typeof(double))]
        public object __scrollviewsizeprop
        {
            set { _scrollviewsizeprop.Set (this,value); }
        }

        [ZendazoPropertyAttribute("scrolledaction")]
        public IAction ScrolledAction { get; set; }

        [ZendazoPropertyAttribute("vertical")]
        public bool Vertical
        {
            set
            {
                _vertical = value;
            }
        }

        /// <summary>
        /// Applies markup property changes once per update. Each dirty property is cleaned before
        /// its value is compared, numeric values are grid-fitted first, and only a real change
        /// rebuilds a drawable or requests layout. Changes that arrive this way do not run the
        /// scrolledaction.
        /// </summary>
        protected override void _Update ()
        {
            base._Update ();
            if (_barprop.IfDirtyDoClean ())
            {
                string newname = _barprop.Value;
                if (newname != _barname)
                {
                    _barname = newname;
                    // The new parsed drawable is attached to Nodes.Self, which the constructor
                    // ensures exists, and the previous node is passed along with it.
                    _bar = DrawNode.CreateHelper (this, Drawable.Parse (_loadcontext, newname), State, _bar, Nodes.Self);
                    RequestLayout ();
                }
            }

            if (_handleprop.IfDirtyDoClean ())
            {
                string newname = _handleprop.Value;
                if (newname != _handlename)
                {
                    _handlename = newname;
                    _handle = DrawNode.CreateHelper (this, Drawable.Parse (_loadcontext, newname), State, _handle, Nodes.Self);
                    RequestLayout ();
                }
            }
            if (_scrolloffsetprop.IfDirtyDoClean ())
            {
                float newscrolloffset = this.Engine.GridFitClosest ((float)_scrolloffsetprop.Value);
                if (newscrolloffset != _scrolloffset)
                {
                    _scrolloffset = newscrolloffset;
                    RequestLayout ();
                }
            }
            if (_scrollrangeprop.IfDirtyDoClean ())
            {
                float v = this.Engine.GridFitClosest ((float)_scrollrangeprop.Value);
                if (v != _scrollrange)
                {
                    _scrollrange = v;
                    RequestLayout ();
                }
            }
            if (_scrollviewsizeprop.IfDirtyDoClean ())
            {
                float v = this.Engine.GridFitClosest ((float)_scrollviewsizeprop.Value);
                if (v != _scrollviewsize)
                {
                    _scrollviewsize = v;
                    RequestLayout ();
                }
            }
        }
        /// <summary>
        /// Style fallback: the style's bar and handle names are used only while the matching markup
        /// property has not been set, so an explicit bar or handle takes precedence over the style.
        /// </summary>
        protected override void OnStylePropertyChanged ()
        {
            base.OnStylePropertyChanged ();
            if (!_barprop.IsSet)
            {
                string newname = Style.GetScrollBarBar (_styleproperty.Value, State);
                if (newname != _barname)
                {
                    _barname = newname;
                    _bar = DrawNode.CreateHelper (this, Drawable.Parse (_loadcontext, newname), State, _bar, Nodes.Self);
                    RequestLayout ();
                }
            }

            if (!_handleprop.IsSet)
            {
                string newname = Style.GetScrollBarHandle (_styleproperty.Value, State);
                if (newname != _handlename)
                {
                    _handlename = newname;
                    _handle = DrawNode.CreateHelper (this, Drawable.Parse (_loadcontext, newname), State, _handle, Nodes.Self);
                    RequestLayout ();
                }
            }
            RequestLayout ();
        }

        /// <summary>
        /// Converts a touch position, already shifted by the touch offset, into a scroll offset.
        /// The touch point is treated as the handle's center. Subtracting the widget origin, the
        /// bar's leading padding and half the handle length gives the handle's leading edge within
        /// the track, clamped to the track length. Example, vertical: height 200, handle 40 and no
        /// padding give a track of 160. A touch 100 pixels down gives 100 - 20 = 80, and 80 / 160 =
        /// 0.5. With range 1000 and view size 200, the offset is 0.5 × 800 = 400. A zero-length
        /// track yields 0.
        /// </summary>
        void Clicked(float x, float y, bool end, bool first)
        {
            float lx,ly;
            this.GetRealLocation (out lx, out ly);
            float newscrolloffset;
            if (_vertical)
            {
                var scrollrange = this.Size.Height - _handle_h - _bar.Drawable.Padding.TotalHeight;
                y -= (ly + _bar.Drawable.Padding.Top + _handle_h / 2);
                y = Math.Min (Math.Max (0, y), scrollrange);
                newscrolloffset = scrollrange != 0 ? this.Engine.GridFitClosest (y / scrollrange * (_scrollrange - _scrollviewsize)) : 0;
            }
            else
            {
                var scrollrange = this.Size.Width - _handle_w - _bar.Drawable.Padding.TotalWidth;
                x -= (lx + _bar.Drawable.Padding.Left + _handle_w / 2);
                x = Math.Min (Math.Max (0, x), scrollrange);
                newscrolloffset = scrollrange != 0 ? this.Engine.GridFitClosest (x / scrollrange * (_scrollrange - _scrollviewsize)) : 0;
            }
            // Clamps to [0, range - view size]. When the view size exceeds the range, the upper
            // bound is negative, and the second check lifts the result back to 0.
            if (newscrolloffset >= _scrollrange - _scrollviewsize)
            {
                newscrolloffset = _scrollrange - _scrollviewsize;
            }
            if (newscrolloffset < 0)
            {
                newscrolloffset = 0;
            }
            // Goes through the property setter, so a change also runs the scrolledaction with
            // "Set" before the phase event below.
            if (property_scroll_offset != newscrolloffset)
                property_scroll_offset = newscrolloffset;
            // Exactly one phase event follows each call: "Begin" for the press, "End" for the
            // release and "Middle" for each move.
            if (first)
            {
                RunScrolledAction ("Begin");
                return;
            }
            if (end)
            {
                RunScrolledAction ("End");
                return;
            }
            RunScrolledAction ("Middle");
        }

        /// <summary>
        /// Does nothing when no scrolledaction is bound; otherwise each call runs a fresh scope of
        /// the action with "args" set to a new scrolleventargs.
        /// </summary>
        void RunScrolledAction(string when)
        {
            if (ScrolledAction != null)
            {
                var action = ScrolledAction.CreateScope ();
                action.Set ("args", new scrolleventargs (this, when));
                action.Run ();
            }
        }
        [ZendazoConstructor]
        public ScrollBarWidget(Engine engine, LoadContext loadcontext):base(engine, loadcontext, "scrollbar")
        {
            // The bar and handle DrawNodes are attached to Nodes.Self, so the self node must exist
            // before _Update or a style change creates them.
            EnsureSelfNode ();
            CanMoveOut = true;
        }
		/// <summary>
		/// An insensitive scroll bar ignores hover and shows the default cursor; a sensitive one
		/// always asks for hover and shows the clickable cursor.
		/// </summary>
		public override bool NeedsHover(Hit hits)
		{
			if (!Sensitive)
				return false;
			return true;
		}

		public override CursorType? GetCursorState (HitList hits)
		{
			if (!Sensitive)
				return CursorType.Default;
			return CursorType.Clickable;
		}
		protected override bool NeedsHitTest {
			get {
				return true;
			}
		}

        /// <summary>
        /// On a press, decides whether the touch hit the handle. Removing the real location and
        /// adding Location moves the event position into the frame where OnLayout stored _handle_x
        /// and _handle_y. A hit stores the distance from the touch to the handle center plus one,
        /// so Clicked keeps the handle where it was grabbed; a miss stores zero, so the handle's
        /// center jumps to the touch point. Example: a handle at y 60 with height 40 and a touch at
        /// 70 give 60 + 20 - 70 + 1 = 11.
        /// </summary>
        public override void TouchStart (TouchStartEvent ev, Action cancelchildren)
        {
            base.TouchStart (ev, cancelchildren);
            if (Sensitive)
            {
                float lx, ly;
                GetRealLocation (out lx, out ly);
                if (_vertical)
                {
                    _xtouchoff = 0;
                    float locy = ev.Y - ly + Location.Y;
                    if ((locy >= _handle_y) && (locy < _handle_y + _handle_h))
                    {
                        _ytouchoff = _handle_y + this._handle_h / 2 - locy + 1;
                    }
                    else
                        _ytouchoff = 0;
                }
                else
                {
                    _ytouchoff = 0;
                    float locx = ev.X - lx + Location.X;
                    if ((locx >= _handle_x) && (locx < _handle_x + _handle_w))
                    {
                        _xtouchoff = _handle_x + this._handle_w / 2 - locx + 1;
                    }
                    else
                        _xtouchoff = 0;
                }
                Clicked (ev.X + _xtouchoff, ev.Y + _ytouchoff, false, true);
                ev.Block = true;
            }
        }

        /// <summary>
        /// Drags are followed only while the widget is Pressed, reusing the offset chosen in
        /// TouchStart.
        /// </summary>
        public override void TouchMove (TouchMoveEvent ev, Action cancelchildren)
        {
            base.TouchMove (ev, cancelchildren);
            if (Pressed)
            {
                ev.Block = true;
                Clicked (ev.X + _xtouchoff, ev.Y + _ytouchoff, false, false);
            }
        }

        public override void TouchDone (TouchDoneEvent ev)
        {
            // Pressed is read before base.TouchDone, so the final "End" call to Clicked still runs
            // even if the base call changes that state; the offsets are cleared afterwards in
            // every case.
            var ispressed = Pressed;
            base.TouchDone (ev);
            if (ispressed)
            {
                ev.Block = true;
                Clicked (ev.X + _xtouchoff, ev.Y + _ytouchoff, true, false);
            }
            _xtouchoff = _ytouchoff = 0;
        }
		protected override void _Dispose ()
		{
			base._Dispose ();
			this._barprop.Dispose ();
			this._handleprop.Dispose ();
		}

        /// <summary>
        /// Asks for the larger of the bar's and the handle's intrinsic sizes on each axis, or zero
        /// when neither drawable exists, and lets Mezz.Resolve fit that size to the specs.
        /// </summary>
        protected override void OnMeasure (Mezz w, Mezz h, RectangleF clip)
        {
            float measuredwidth = 0;
            float measuredheight = 0;
            if (_bar != null)
            {
                measuredwidth = Math.Max (measuredwidth, _bar.Drawable.IntrinsicSize.Width);
                measuredheight = Math.Max (measuredheight, _bar.Drawable.IntrinsicSize.Height);
            }
            if (_handle != null)
            {
                measuredwidth = Math.Max (measuredwidth, _handle.Drawable.IntrinsicSize.Width);
                measuredheight = Math.Max (measuredheight, _handle.Drawable.IntrinsicSize.Height);
            }

            SetMeasureSize (Mezz.Resolve (measuredwidth, w, Engine), Mezz.Resolve (measuredheight, h, Engine));
        }

        /// <summary>
        /// Shows the bar over the full rectangle, then sizes and places the handle. The handle is
        /// hidden when the range is 0, or when view size / range falls outside (0, 1). Its position
        /// fraction is offset / (range - view size), clamped to 0..1.
        /// </summary>
        protected override void OnLayout (float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
        {
            base.OnLayout (x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

            Padding barpadding;
            if (_bar != null)
            {
                _bar.Show (Nodes.Self, x, y, w, h, BaseThickness);

                barpadding = _bar.Drawable.Padding;
            }
            else
                barpadding = Padding.ZeroPadding;
            Padding handlepadding;
            if (_handle != null)
            {

                handlepadding = _handle.Drawable.Padding;

            }
            else
                handlepadding = Padding.ZeroPadding;

            // Without a handle there is nothing more to lay out; the bar has already been shown.
            if (_handle == null)
                return;
            if (_scrollrange == 0)
            {
                _handle.Hide ();
                return;
            }
            float pagepercent = _scrollviewsize / _scrollrange;
            if (pagepercent >= 1 || pagepercent <= 0)
            {
                pagepercent = 0;
            }
            if (pagepercent == 0)
            {
                _handle.Hide ();
                return;
            }

            float percent;
            // Guards the division below; a range that does not exceed the view size cannot scroll,
            // so the handle sits at the start.
            if (_scrollrange - _scrollviewsize <= 0)
            {
                percent = 0;
            }
            else
            {
                percent = _scrolloffset / (_scrollrange - _scrollviewsize);
            }
            percent = Math.Min (1, Math.Max (0, percent));
            // The handle length scales the free space (the length minus the handle's intrinsic
            // size and both paddings) by the page fraction, then adds the intrinsic size and
            // handle padding back, so the handle never gets shorter than its drawable. Example:
            // height 200, intrinsic 20, no padding and a view of 250 in a range of 1000 give 0.25
            // × 180 + 20 = 65. The travel is 200 - 65 = 135, and an offset of 375 gives fraction
            // 0.5, a leading edge at 67.5 and a middle pixel offset of 67.5 + 32.5 = 100, before
            // grid fitting.
            if (_vertical)
            {
                float handlesize = this.Engine.GridFitClosest (pagepercent * (float)(this.Size.Height - (_handle.Drawable.IntrinsicSize.Height + barpadding.TotalHeight + handlepadding.TotalHeight)) + handlepadding.TotalHeight + _handle.Drawable.IntrinsicSize.Height);
                float buttonrange = this.Engine.GridFitClosest ((float)this.Size.Height - barpadding.TotalHeight) - handlesize;
                float desiredmidpos = barpadding.Top;
                float middlepixeloffset = this.Engine.GridFitClosest (desiredmidpos + percent * buttonrange + handlesize / 2);
                if (_middlepixeloffset != middlepixeloffset)
                {
                    _middlepixeloffset = middlepixeloffset;
                    _NotifyChanged ();
                }
                if (_handle != null)
                {
                    // Centers the handle across the bar using its intrinsic width, then shifts it
                    // by the bar's left padding; the stored _handle_* values are what TouchStart
                    // and Clicked read back.
                    x = x + this.Engine.GridFitClosest (w / 2 - _handle.Drawable.IntrinsicSize.Width / 2);
                    _handle.Show (Nodes.Self, _handle_x = this.Engine.GridFitClosest (x + barpadding.Left), _handle_y = this.Engine.GridFitClosest (y + desiredmidpos + percent * buttonrange), _handle_w = this.Engine.GridFitClosest ((float)_handle.Drawable.IntrinsicSize.Width), _handle_h = handlesize, BaseThickness + (_bar == null ? 0 : _bar.Thickness));
                }
            }
            else
            {
                // Horizontal mirror of the vertical branch, with widths and heights swapped.
                float handlesize = this.Engine.GridFitClosest (pagepercent * (float)(this.Size.Width - (_handle.Drawable.IntrinsicSize.Width + barpadding.TotalWidth + handlepadding.TotalWidth)) + handlepadding.TotalWidth + _handle.Drawable.IntrinsicSize.Width);
                float buttonrange = this.Engine.GridFitClosest ((float)this.Size.Width - barpadding.TotalWidth) - handlesize;
                float desiredmidpos = barpadding.Left;
                float scrollpos = this.Engine.GridFitClosest (desiredmidpos + percent * buttonrange + handlesize / 2);
                if (_middlepixeloffset != scrollpos)
                {
                    _middlepixeloffset = scrollpos;
                    _NotifyChanged ();
                }
                if (_handle != null)
                {
                    y = y + this.Engine.GridFitClosest (h / 2 - _handle.Drawable.IntrinsicSize.Height / 2);
                    _handle.Show (Nodes.Self, _handle_x = this.Engine.GridFitClosest (x + desiredmidpos + percent * buttonrange), _handle_y = this.Engine.GridFitClosest (y + barpadding.Top), _handle_w = handlesize, _handle_h = this.Engine.GridFitClosest ((float)_handle.Drawable.IntrinsicSize.Height), BaseThickness + (_bar == null ? 0 : _bar.Thickness));
                }
            }
        }
    }
}
