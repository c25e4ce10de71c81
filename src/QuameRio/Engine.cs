/*
 * Connects a platform Window to a hit-tested render tree and the widgets drawn in it. The window's
 * mouse, key and size events refresh the idle clock and pointer position, then hit-test
 * RootRenNode and send the result to TouchNode as start, move, done, double-click, right-click,
 * hover or wheel events. While a popup is open, clicks outside it dismiss it and are swallowed.
 * The engine keeps the stacking order of top-level windows, which sets each window's extra Z, and
 * three dirty lists that Update drains before Render builds, sorts and draws batches through the
 * DeviceTarget. Grid helpers snap values to device pixels using ScaleFactor.
 */
using Base;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using Zendazo.Runtime;
using Fontagoo;
using Action = System.Action;
using Zendazo;

namespace QuameRio
{
    public class Engine
    {
        #region Internal

        public delegate void TextureLoadedDelegate(
            DeviceTexture texture, ulong group, int memsize, float u1, float v1, float u2, float v2, int origw, int origh
        );

        public delegate DeviceTexture TextureNewDelegate(ulong group);

        public Timers Timers;
        public DeviceTarget DeviceTarget;

        public DynamicImageLoader DynamicImageLoader;

        #endregion

        #region Properties

        /// <summary>
        /// The setter reads KeyName and invokes the static SaveDefaultLanguage callback directly,
        /// so the value must be non-null and the callback must be assigned first.
        /// </summary>
        public Language CurrentLanguage
        {
            get { return _currlang; }
            set
            {
                _currlang = value;
                SaveDefaultLanguage(_currlang.KeyName);
            }
            
        }

        /// <summary>
        /// Refreshed by every window event handler and by NotIdle; IdleTimeMilliseconds measures
        /// from it.
        /// </summary>
        System.DateTime _lastnonidletime;
        /// <summary>
        /// Wall-clock difference truncated to int: a last event at 10.000 s and a current time of
        /// 12.750 s gives 2750.
        /// </summary>
        public int IdleTimeMilliseconds
        {
            get
            {
                return (int)(System.DateTime.Now - _lastnonidletime).TotalMilliseconds;
            }
        }   // IdleTimeMilliseconds

        public void NotIdle()
        {
            _lastnonidletime = System.DateTime.Now;
        }   // NotIdle

        /// <summary>
        /// Runs only on desktop with a known pointer. It hit-tests the pointer and takes the cursor
        /// from the first non-transparent window hit. While a popup is open, any window other than
        /// a popup gets the default cursor. Render calls it too, so the cursor follows content that
        /// moves under a still pointer.
        /// </summary>
        void _UpdateClickabilityIndicator()
        {
            if (Window.DeviceClass != Base.DeviceClass.Desktop)
                return;

            if (CurrentMousePosition == null)
                return;

            HitList hitlist = RenderHelper.HitTest(RootRenNode, CurrentMousePosition.Value.X, CurrentMousePosition.Value.Y);
            WindowWidget win = FindToplevelWindow(hitlist);
            if (win != null && (win is PopupWidget || !IsPopupShown()))
            {
                // A null cursor state becomes default(CursorType) through GetValueOrDefault.
                Window.Cursor = win.GetCursorState(hitlist).GetValueOrDefault();
                return;
            }
            Window.Cursor = CursorType.Default;
        }

        /// <summary>
        /// Returns a new list in stacking order, bottom first, leaving out transparent windows;
        /// changing it does not affect the engine's stack.
        /// </summary>
        public List<WindowWidget> GetWindows()
        {
            List<WindowWidget> windows = new List<WindowWidget>();
            foreach (WindowWidget win in _toplevel_widgets)
                if (!win.IsTransparent)
                    windows.Add(win);

            return windows;
        }   // GetWindows

        Language _currlang;

        #endregion

        #region Window event handlers

        /// <summary>
        /// Position, time and front widget of the last primary press that can start a double click;
        /// a null _dblclicktime means no press is pending.
        /// </summary>
        float _dblclickx;
        float _dblclicky;
        System.Nullable<System.DateTime> _dblclicktime;
        Widget _dblclickwidget;
        /// <summary>
        /// True between a TouchStart and the mouse-up that ends it; while set, moves go to
        /// TouchMove and secondary clicks are ignored.
        /// </summary>
        bool _pressed;
        bool _isshiftpressed;
        /// <summary>
        /// Hit list captured when a press is dispatched; later move and done events go to it, not
        /// to whatever is under the pointer at that moment.
        /// </summary>
        HitList _touchnoderoot;

        /// <summary>
        /// A resize can come with a DPI change, detected by comparing the font engine's scale with
        /// the window's.
        /// </summary>
        void ev_SizeChanged()
        {
            _lastnonidletime = System.DateTime.Now;
            if (FontEngine.Scale != Window.ScaleFactor)
            {
                ev_ScaleFactorChanged();
            }
        }

        void ev_ScaleFactorChanged()
        {
            ProcessScaleFactor(Window.ScaleFactor);
        }   // ev_ScaleFactorChanged

        /// <summary>
        /// The engine scale and font scale change and the glyph cache is emptied before
        /// ScaleFactorChanged is raised, so subscribers already see the new scale.
        /// </summary>
        void ProcessScaleFactor(float scale)
        {
            Log.WriteTrace("[quamerio] Window changed from {0} to {1}", FontEngine.Scale, scale);
            ScaleFactor = scale;
            FontEngine.Scale = scale;
            // Font textures with a different DPI need to cleared out of the cache.
            GlyphTextureCache.Clear();
            if (ScaleFactorChanged != null)
                ScaleFactorChanged();
        }   // ProcessScaleFactor

        public event Action ScaleFactorChanged;

        /// <summary>
        /// Ignored while the primary button is held, and a click over nothing does nothing. A click
        /// on a window that is not for input commits any active input first. Popups are then
        /// dismissed relative to the clicked window.
        /// </summary>
        void ev_SecondaryMouseClick(bool shifted, float x, float y)
        {
            if (_pressed)
                return;

            _lastnonidletime = System.DateTime.Now;

            _isshiftpressed = shifted;
            CurrentMousePosition = new PointF(x, y);
            HitList hitlist = RenderHelper.HitTest(RootRenNode, x, y);
            if (hitlist.Count == 0)
                return;
            WindowWidget win = FindToplevelWindow(hitlist);
            if (win != null)
            {
                // Read before OnDismissPopups, so a click that closes a popup is still swallowed
                // below even though no popup remains afterwards.
                bool popup_shown = IsPopupShown();
                if (!win.IsForInput)
                    InputWidget.CommitIfActive();

                UI.OnDismissPopups(win);

                // eat the first click if there is a popup shown
                if (!(win is PopupWidget) && popup_shown)
                    return;

                UI.OnPreMouseAction(hitlist);

                // Records the right-click hits as the touch root; nothing here clears it, and the
                // next primary press resets it.
                _touchnoderoot = hitlist;

                TouchNode.DoTouchRightClick(_touchnoderoot, new TouchRightClickEvent {
                    Shifted = shifted,
                    X = x,
                    Y = y,
                    Hits = hitlist
                });
            }
        }   // ev_SecondaryMouseClick

        public bool IsShiftPressed {
            get
            {
                return _isshiftpressed;
            }
        }

        #region Keyboard

        bool ev_KeyPress(KeyEvent ev)
        {
            _lastnonidletime = System.DateTime.Now;
            return false;
        }   // ev_KeyPress

        #endregion

        #region Single-Click

        /// <summary>
        /// Detects a double click by comparing the press with the pending one. For example, a first
        /// press at (100,100) and a second at (120,95) 250 ms later gives dx 20, dy -5 and 250 ms,
        /// all within the 30 and 300 limits, so the second press counts as a double click. Any
        /// press that follows a pending record consumes that record.
        /// </summary>
        void ev_PrimaryMouseDown(bool shifted, float x, float y)
        {
            _lastnonidletime = System.DateTime.Now;

            CurrentMousePosition = new PointF(x, y);

            HitList hitlist = RenderHelper.HitTest(RootRenNode, x, y);
            if (hitlist.Count == 0)
            {
                return;
            }

            bool dbl_click = false;
            if (_dblclicktime != null)
            {
                float dx = x - _dblclickx;

                float dy = y - _dblclicky;

                System.TimeSpan ts = System.DateTime.Now - _dblclicktime.Value;
                if (System.Math.Abs(dx) <= 30 && System.Math.Abs(dy) <= 30 && ts.TotalMilliseconds <= 300)
                    dbl_click = true;

                // Clearing the record here means a third quick press is not another double click;
                // it records a fresh pending press instead.
                _dblclicktime = null;
            }

            _isshiftpressed = shifted;
            WindowWidget win = FindToplevelWindow(hitlist);
            // A pending record is stored only for a single press that hit a window, so a press
            // over no window cannot start a double click.
            if (!dbl_click && _dblclicktime == null && win != null)
            {
                _dblclicktime = System.DateTime.Now;
                _dblclickx = x;
                _dblclicky = y;
                _dblclickwidget = hitlist[0].Widget;
            }

            // Reset before the popup checks, so a swallowed press leaves no stale target for later
            // move or up events.
            _touchnoderoot = null;
            if (win != null)
            {
                bool popup_shown = IsPopupShown();

                if (!win.IsForInput)
                    InputWidget.CommitIfActive();

                UI.OnDismissPopups(win);

                // eat the first click if there is a popup shown
                if (!(win is PopupWidget) && popup_shown && !dbl_click)
                    return;

                UI.OnPreMouseAction(hitlist);
                _touchnoderoot = hitlist;

                if (dbl_click)
                {
                    // The double click fires only if the front widget is the same one hit by the
                    // first press. Otherwise the press dispatches nothing, and since _pressed
                    // stays false, the following mouse-up returns early.
                    if (hitlist[0].Widget == _dblclickwidget)
                    {
                        TouchNode.DoTouchDoubleClick(hitlist, new TouchDoubleClickEvent {
                            Shifted = shifted,
                            X = x,
                            Y = y,
                            Hits = hitlist
                        });
                    }
                }
                else
                {
                    // Set only when TouchStart is sent, so ev_PrimaryMouseUp sends TouchDone only
                    // for presses that started a touch.
                    _pressed = true;
                    TouchNode.DoTouchStart(hitlist, new TouchStartEvent {
                        Shifted = shifted,
                        X = x,
                        Y = y,
                        Hits = hitlist
                    });
                }
            }
            _UpdateClickabilityIndicator();

        }   // ev_PrimaryMouseDown

        /// <summary>
        /// Last pointer position in window coordinates; set to null when the pointer leaves the
        /// window, which stops cursor updates.
        /// </summary>
        public System.Nullable<PointF> CurrentMousePosition;

        /// <summary>
        /// While pressed, moves go to the captured hit list, with the current hits attached.
        /// Otherwise, on desktop, hover goes to what is under the pointer. When a popup is open and
        /// the pointer is over a non-popup window, hover is cleared by passing null. A move over
        /// nothing returns before the cursor is updated.
        /// </summary>
        void ev_PrimaryMouseMove(bool shifted, float x, float y)
        {
            _lastnonidletime = System.DateTime.Now;

            CurrentMousePosition = new PointF(x, y);
            // HitFlags.IncludeToolTips must be included here to avoid intermittent flicker of tool tips
            HitList hitlist = RenderHelper.HitTest(RootRenNode, x, y, HitFlags.IncludeToolTips);
            if (hitlist.Count == 0)
                return;
            if (_pressed)
            {
                if (_touchnoderoot != null)
                {
                    TouchNode.DoTouchMove(_touchnoderoot, new TouchMoveEvent {
                        Shifted = shifted,
                        X = x,
                        Y = y,
                        Hits = hitlist
                    });
                }
            }
            else
            {
                if (Window.DeviceClass == Base.DeviceClass.Desktop)
                {
                    WindowWidget win = FindToplevelWindow(hitlist);
                    if (win != null && (win is PopupWidget || !IsPopupShown()))
                    {
                        TouchNode.DoMouseHover(hitlist, new MouseEnterEvent { X = x, Y = y, Hits = hitlist });
                    }
                    else
                    {
                        TouchNode.DoMouseHover(null, new MouseEnterEvent { X = x, Y = y, Hits = null });
                    }
                }
            }
            _UpdateClickabilityIndicator();
        }   // ev_PrimaryMouseMove

        /// <summary>
        /// The position is recorded even when no press is active. TouchDone carries the hits
        /// captured at the press. Hover is then re-evaluated at the release point, and the shift
        /// flag is cleared last.
        /// </summary>
        void ev_PrimaryMouseUp(bool shifted, float x, float y)
        {
            _lastnonidletime = System.DateTime.Now;
            CurrentMousePosition = new PointF(x, y);

            if (!_pressed)
                return;

            _pressed = false;
            if (_touchnoderoot != null)
            {
                TouchNode.DoTouchDone(_touchnoderoot, new TouchDoneEvent {
                    Shifted = shifted,
                    X = x,
                    Y = y,
                    Hits = _touchnoderoot
                });
                _touchnoderoot = null;
            }

            if (Window.DeviceClass == Base.DeviceClass.Desktop)
            {
                HitList hitlist = RenderHelper.HitTest(RootRenNode, x, y);
                TouchNode.DoMouseHover(hitlist, new MouseEnterEvent { X = x, Y = y, Hits = hitlist });
            }
            _UpdateClickabilityIndicator();
            _isshiftpressed = false;
        }   // ev_PrimaryMouseUp

        void ev_MouseEnter()
        {
            _lastnonidletime = System.DateTime.Now;
        }

        /// <summary>
        /// Hides any tooltip, forgets the pointer so the cursor indicator stops updating, and tells
        /// TouchNode the pointer left the window.
        /// </summary>
        void ev_MouseLeave()
        {
            _lastnonidletime = System.DateTime.Now;
            Widget.HideToolTip();
            CurrentMousePosition = null;
            TouchNode.DoMouseLeaveWindow();
        }   // ev_MouseLeave

        /// <summary>
        /// Desktop only. The window is taken from the last hit, not from FindToplevelWindow, and
        /// wheel-transparent content is excluded from the hit test. Unlike clicks, the wheel
        /// dismisses no popups and is delivered even while one is open. Only the hover refresh
        /// follows the popup rule.
        /// </summary>
        void ev_MouseWheel(float x, float y, double verticallines, double horizontallines, bool reversed, bool ispixels, WheelPhase? phase)
        {
            _lastnonidletime = System.DateTime.Now;
            if (Window.DeviceClass != Base.DeviceClass.Desktop)
                return;

            HitList hitlist = RenderHelper.HitTest(RootRenNode, x, y, HitFlags.ExcludeTransparentForWheel);
            if (hitlist.Count == 0)
                return;
            WindowWidget win = hitlist[hitlist.Count - 1].Widget as WindowWidget;
            if (win != null)
            {
                if (!win.IsForInput)
                    InputWidget.CommitIfActive();

                UI.OnPreMouseAction(hitlist);

                TouchNode.DoMouseWheel(hitlist, new MouseWheelEvent {
                    X = x,
                    Y = y,
                    Hits = hitlist,
                    VerticalLines = verticallines,
                    HorizontalLines = horizontallines,
                    Reversed = reversed,
                    IsPixels = ispixels,
                    Phase = phase
                });


                if (win is PopupWidget || !IsPopupShown())
                {
                    TouchNode.DoMouseHover(hitlist, new MouseEnterEvent { X = x, Y = y, Hits = hitlist });
                }

            }
        }   // ev_MouseWheel

        /// <summary>
        /// Walks the stack from the top, skipping transparent windows, wheel-transparent ones when
        /// forwheel is set, and tooltips when skiptooltips is set; &amp;&amp; binds tighter than
        /// ||, so each flag guards only its own test. It returns false for an empty stack or when
        /// every window is skipped.
        /// </summary>
        bool IsTopMostWindow(WindowWidget win, bool skiptooltips = false, bool forwheel = false)
        {
            int i = _toplevel_widgets.Count - 1;

            while (i >= 0 && (_toplevel_widgets[i].IsTransparent || forwheel && _toplevel_widgets[i].IsTransparentToWheel || skiptooltips && _toplevel_widgets[i] is ToolTipWidget))
                --i;
            if (i < 0)
                return false;

            return win == _toplevel_widgets[i];
        }   // IsTopMostWindow

        /// <summary>
        /// Looks only at the topmost non-transparent window: a stack [Main, Popup, T], where T is
        /// transparent, skips T and finds Popup, so the result is true.
        /// </summary>
        bool IsPopupShown()
        {
            int i = _toplevel_widgets.Count - 1;

            while (i >= 0 && _toplevel_widgets[i].IsTransparent)
                --i;
            if (i < 0)
                return false;

            return _toplevel_widgets[i] is PopupWidget;
        }   // IsPopupShown

        /// <summary>
        /// Returns the first WindowWidget in hit-list order that passes the filters, or null when
        /// none does.
        /// </summary>
        WindowWidget FindToplevelWindow(HitList hits, bool skiptooltips = false, bool forwheel = false)
        {
            foreach (Hit h in hits)
                if (h.Widget is WindowWidget)
                {
                    WindowWidget win = (WindowWidget)h.Widget;
                    if (win.IsTransparent)
                        continue;
                    if (forwheel && win.IsTransparentToWheel)
                        continue;
                    if (skiptooltips && win is ToolTipWidget)
                        continue;
                    return win;
                }
            return null;
        }   // FindToplevelWindow

        #endregion

        #endregion

        #region Fonts

        /// <summary>
        /// Unknown names throw rather than return null; lookup uses the dictionary's default
        /// ordinal, case-sensitive string comparison.
        /// </summary>
        public TextFont GetFont(string fontname) {
            TextFont font;
            if (_fonts.TryGetValue(fontname, out font))
                return font;
            throw new System.Exception("font not found: " + fontname);
        }

        Dictionary<string, TextFont> _fonts = new Dictionary<string, TextFont>();

        /// <summary>
        /// A snapshot of the registered names; later font additions do not appear in it.
        /// </summary>
        public List<string> GetFontNames()
        {
            return new List<string>(_fonts.Keys);
        }

        #endregion  // Fonts

        #region Languages

        /// <summary>
        /// Linear search returning the first language with that key, or null; duplicate keys are
        /// not rejected, so a later duplicate is never found.
        /// </summary>
        public Language GetLanguage(string keyname)
        {
            foreach (Language lang in _languages) {
                if (lang.KeyName == keyname)
                    return lang;
            }
            return null;
        }

        /// <summary>
        /// Exposes the internal list itself, not a copy.
        /// </summary>
        public IList<Language> Languages
        {
            get
            {
                return _languages;
            }
        }

        #endregion  // Languages

        public bool RenderTrace {
            get {
                return _rendertrace;
            }
            set {
                _rendertrace = value;
            }
        }
        bool _rendertrace = false;

        public bool LayoutTrace;

        public string ProjectDirectory;

        /// <summary>
        /// Only the constructor assigns this. All handlers are unhooked from the previous window
        /// before the new one is stored, so events from at most one window reach the engine. Init
        /// runs before the new handlers are attached.
        /// </summary>
        public Window Window {
            get {
                return _win;
            }
            private set {
                if (_win != null) {
                    // unhook
                    _win.KeyPress -= ev_KeyPress;

                    _win.PrimaryMouseDown -= ev_PrimaryMouseDown;
                    _win.PrimaryMouseMove -= ev_PrimaryMouseMove;
                    _win.PrimaryMouseUp -= ev_PrimaryMouseUp;

                    _win.SecondaryMouseClick -= ev_SecondaryMouseClick;

                    _win.MouseWheel -= ev_MouseWheel;
                    _win.MouseEnter -= ev_MouseEnter;
                    _win.MouseLeave -= ev_MouseLeave;
                    _win.SizeChanged -= ev_SizeChanged;
                }
                _win = value;
                if (_win != null) {
                    // hook
                    _win.Init();

                    _win.KeyPress += ev_KeyPress;

                    _win.PrimaryMouseDown += ev_PrimaryMouseDown;
                    _win.PrimaryMouseMove += ev_PrimaryMouseMove;
                    _win.PrimaryMouseUp += ev_PrimaryMouseUp;

                    _win.SecondaryMouseClick += ev_SecondaryMouseClick;

                    _win.MouseWheel += ev_MouseWheel;
                    _win.MouseEnter += ev_MouseEnter;
                    _win.MouseLeave += ev_MouseLeave;
                    _win.SizeChanged += ev_SizeChanged;

                    // The scale is copied directly, without ProcessScaleFactor, so the font scale,
                    // glyph cache and ScaleFactorChanged are untouched.
                    ScaleFactor = _win.ScaleFactor;
                }
            }
        }
        Window _win;

        /// <summary>
        /// Multiplying a layout value by this gives device pixels.
        /// </summary>
        public float ScaleFactor { get; private set; }

        public UiScriptObject UI { get; set; }

        #region Widget lists and tables

        /// <summary>
        /// Moves the window to the top of the non-transparent windows while leaving transparent
        /// windows above it. For example, with [A, B, T] where T is transparent, adding C scans
        /// past T to B at index 1 and inserts at 2, giving [A, B, C, T]. ExtraZ is then renumbered
        /// 0, 8000, 16000, 24000, and only nodes whose value changed are marked dirty. An empty or
        /// fully transparent stack appends.
        /// </summary>
        internal void AddTopLevel(WindowWidget win)
        {
            _toplevel_widgets.Remove(win);

            int i = _toplevel_widgets.Count - 1;
            while (i >= 0)
            {
                if (!_toplevel_widgets[i].IsTransparent)
                    break;
                --i;
            }
            if (i < 0)
            {
                _toplevel_widgets.Add(win);
            }
            else
            {
                _toplevel_widgets.Insert(i + 1, win);
            }

            // These are used when processing mouse hits. For example, a tooltip window may cover several things under it
            // and it's important to know which window is really on top visually.
            i = 0;
            foreach (Widget w in _toplevel_widgets)
            {
                int z = i++ * 8000;
                if (w.Nodes.Self.ExtraZ != z)
                {
                    w.Nodes.Self.ExtraZ = z;
                    w.Nodes.Self.MarkDirty();
                }
            }

            // Makes the next Update report a change even if no widget does.
            ForceUpdate = true;
        }   // AddTopLevel

        /// <summary>
        /// ExtraZ is not renumbered here; the remaining windows keep their gaps until the next
        /// AddTopLevel.
        /// </summary>
        internal void RemoveTopLevel(WindowWidget win)
        {
            _toplevel_widgets.Remove(win);
        }   // RemoveTopLevel

        List<WindowWidget> _toplevel_widgets = new List<WindowWidget>();
        List<Language> _languages = new List<Language>();

        #endregion

        #region Scale Handling

        /// <summary>
        /// Rounds halves away from zero: at scale 1.5, v = 3 gives 4.5, then 5, and v = -3 gives
        /// -5.
        /// </summary>
        public int ConvertToPixels(float v)
        {
            return (int)System.Math.Round(v * ScaleFactor, MidpointRounding.AwayFromZero);
        }   // ConvertToPixels

        /// <summary>
        /// Inverse without rounding: 5 pixels at scale 1.5 gives 3.333.
        /// </summary>
        public float ConvertFromPixels(int v)
        {
            return v / ScaleFactor;
        }   // ConvertFromPixels

        /// <summary>
        /// The grid-fit helpers snap to multiples of 1/ScaleFactor. At scale 2, v = 3.3 gives 6.6,
        /// which floors to 6 and returns 3.0; GridFitUp gives 3.5.
        /// </summary>
        public double GridFitDown(double v)
        {
            float scale = ScaleFactor;
            return System.Math.Floor(v * scale) / scale;
        }

        public double GridFitUp(double v)
        {
            float scale = ScaleFactor;
            return System.Math.Ceiling(v * scale) / scale;
        }

        /// <summary>
        /// Math.Round without a mode rounds halves to even, unlike the float overload: at scale 1,
        /// 2.5 gives 2 here but 3 in the float version.
        /// </summary>
        public double GridFitClosest(double v)
        {
            float scale = ScaleFactor;
            return System.Math.Round(v * scale) / scale;
        }

        public float GridFitDown(float v)
        {
            float scale = ScaleFactor;
            return (float)System.Math.Floor(v * scale) / scale;
        }

        public float GridFitUp(float v)
        {
            float scale = ScaleFactor;
            return (float)System.Math.Ceiling(v * scale) / scale;
        }

        public float GridFitClosest(float v)
        {
            float scale = ScaleFactor;
            return (float)System.Math.Round(v * scale, MidpointRounding.AwayFromZero) / scale;
        }

        /// <summary>
        /// A value is gridfit if it is an integer on the grid.
        /// </summary>
        /// <param name="v"></param>
        public void GridFitCheckThrow(float v, object tag = null)
        {
            // Tolerance grows with the scale. At scale 2, 3.26 gives 6.52, which rounds to 7, so
            // closest is 3.5; the diff of 0.24 exceeds 0.02 and throws. A value of 3.505 differs
            // by 0.005 and passes.
            double closest = GridFitClosest(v);
            double diff = System.Math.Abs(v - closest);
            if (diff > ScaleFactor * 0.01)
                throw new System.Exception(string.Format("{0} value {1} is not grid fit. Closest grid fit value is {2} (error of {3})", tag, v, closest, diff));
        }

        /// <summary>
        /// Both values are rounded to whole device pixels before subtracting, so at scale 2, 1.1
        /// (2.2 → 2) and 1.2 (2.4 → 2) compare equal. The result is the pixel difference, and its
        /// sign gives the order.
        /// </summary>
        public int GridCompare(float a, float b) {
            float scale = ScaleFactor;

            var ai = (int)Math.Round(a * scale, MidpointRounding.AwayFromZero);
            var bi = (int)Math.Round(b * scale, MidpointRounding.AwayFromZero);

            return ai - bi;
        }   // GridCompare

        /// <summary>
        /// A LayoutSize is gridfit if its positive width and height are grid fit.
        /// </summary>
        /// <param name="layoutSize"></param>
        public void GridFitCheckThrow(LayoutSize layoutSize)
        {
            // Only dimensions greater than zero are checked; the size itself becomes the tag in
            // the error message.
            if (layoutSize.Width > 0)
                GridFitCheckThrow(layoutSize.Width.Value, layoutSize);
            if (layoutSize.Height > 0)
                GridFitCheckThrow(layoutSize.Height.Value, layoutSize);
        }

        /// <summary>
        /// a padding is grid fit if all 4 padding sides are grid fit.
        /// </summary>
        /// <param name="padding"></param>
        public void GridFitCheckThrow(Padding padding)
        {
            // Sides are checked top, right, bottom, left, and the first failing side throws.
            GridFitCheckThrow(padding.Top, padding);
            GridFitCheckThrow(padding.Right, padding);
            GridFitCheckThrow(padding.Bottom, padding);
            GridFitCheckThrow(padding.Left, padding);
        }

        public void GridFitCheckThrow(Mezz mezz)
        {
            // A Span equal to float.MaxValue is exempt from the check.
            if (mezz.Span != float.MaxValue)
                GridFitCheckThrow(mezz.Span, mezz);
        }

        #endregion

        #region Graphics

        public Fontagoo.Engine FontEngine { get; }

        public NotoFontSource FontSource { get; }

        /// <summary>
        /// Cleared by ProcessScaleFactor, because glyph textures depend on the scale.
        /// </summary>
        public GlyphTextureCache GlyphTextureCache {
            get; private set;
        }

        #endregion

        #region Dirtiness handling.

        /// <summary>
        /// Hand-grown arrays with separate counts, filled by the AddDirty methods and drained by
        /// Update. Nothing filters duplicates, so an entry added twice is visited twice in one
        /// pass. Update resets the counts without clearing the slots.
        /// </summary>
        internal Widget[] _dirtywidgets = new Widget[1000];
        internal IUpdatable[] _dirtyobjects = new IUpdatable[1000];
        internal WindowWidget[] _dirtytopwidgets = new WindowWidget[50];

        int _dirtywidgetcount;
        int _dirtyobjectcount;
        int _dirtytopwidgetcount;

        /// <summary>
        /// Read and cleared at the start of Update, which then returns true; AddTopLevel sets it.
        /// </summary>
        public bool ForceUpdate;

        #endregion

        #region RenNode tree

        /// <summary>
        /// Root of the render tree that every hit test and Render walks.
        /// </summary>
        public RenNode RootRenNode = new RenNode(null);

        /// <summary>
        /// While true, Update wraps each of its phases in PT.Start and PT.End calls.
        /// </summary>
        bool _firstrender = true;
        /// <summary>
        /// Created on the first Render.
        /// </summary>
        RenLayer _rootrenlayer;

        #endregion

        #region Methods

        ZendazoInspect _inspect;

        /// <summary>
        /// FontEngine can only be assigned here because it is a getter-only property. It is built
        /// from the window's scale before Window is assigned, so the hooked SizeChanged handler has
        /// a scale to compare against. The device target is given this engine before
        /// DynamicImageLoader and the inspector are created.
        /// </summary>
        public Engine(DeviceTarget target, Window win)
        {
            if (win == null)
                throw new System.Exception("Window passed in must be non-null");

            FontEngine = new Fontagoo.Engine(win.ScaleFactor, false);
            FontSource = new NotoFontSource(FontEngine);
            GlyphTextureCache = new GlyphTextureCache(this);
            _lastnonidletime = System.DateTime.Now;
            Window = win;
            Timers = new Timers();
            target.Engine = this;
            DeviceTarget = target;
            DynamicImageLoader = new DynamicImageLoader(this);
            _inspect = new ZendazoInspect(this);
        }

        /// <summary>
        /// The first language added becomes current. A later one becomes current only if its key
        /// equals GetDefaultLanguage(), which short-circuit evaluation leaves uncalled for the
        /// first language. For example, adding "en" then "de" with default "de" makes "de" current,
        /// and adding "fr" afterwards keeps "de". Assigning _currlang directly bypasses the setter,
        /// so nothing is saved.
        /// </summary>
        public void AddLanguage(string keyname, string displayname, string displaynativename, bool beta)
        {
            var l = new Language {
                KeyName = keyname,
                DisplayName = displayname,
                DisplayNativeName = displaynativename,
                Beta = beta
            };
            _languages.Add(l);
            if (_languages.Count <= 1 || keyname == GetDefaultLanguage())
                _currlang = l;
        }

        /// <summary>
        /// A font with an existing name replaces the earlier definition.
        /// </summary>
        public void AddFontDefinition(TextFont font) {
            _fonts[font.Name] = font;
        }

        void _CheckThread()
        {
        }   // _CheckThread

        /// <summary>
        /// When full, the array grows by a fixed 1000 slots: the 1001st widget triggers a copy into
        /// a 2000-slot array.
        /// </summary>
        internal void AddDirtyWidget(Widget w)
        {
            _CheckThread();
            if (_dirtywidgetcount == _dirtywidgets.Length)
            {
                Widget[] a = new Widget[_dirtywidgets.Length + 1000];
                _dirtywidgets.CopyTo(a, 0);
                _dirtywidgets = a;
            }
            _dirtywidgets[_dirtywidgetcount++] = w;
        }   // AddDirtyWidget

        internal void AddDirtyObject(IUpdatable w)
        {
            _CheckThread();
            if (_dirtyobjectcount == _dirtyobjects.Length)
            {
                IUpdatable[] a = new IUpdatable[_dirtyobjects.Length + 1000];
                _dirtyobjects.CopyTo(a, 0);
                _dirtyobjects = a;
            }
            _dirtyobjects[_dirtyobjectcount++] = w;
        }

        /// <summary>
        /// Grows by 50 slots instead of 1000.
        /// </summary>
        internal void AddDirtyTopWidget(WindowWidget w)
        {
            _CheckThread();
            if (_dirtytopwidgetcount == _dirtytopwidgets.Length)
            {
                WindowWidget[] a = new WindowWidget[_dirtytopwidgets.Length + 50];
                _dirtytopwidgets.CopyTo(a, 0);
                _dirtytopwidgets = a;
            }
            _dirtytopwidgets[_dirtytopwidgetcount++] = w;
        }   // AddDirtyTopWidget

        /// <summary>
        /// Drains the dirty lists in dependency order. Objects go first, then widgets, whose Update
        /// results decide the return value, then layout of visible top-level windows. A pass
        /// repeats while objects or widgets are dirty again. Each loop rereads its live count and
        /// array field, so entries added during a walk, even after a grow, are visited in that same
        /// walk.
        /// </summary>
        public bool Update()
        {
            if (_firstrender)
                PT.Start("Main.Update");

            bool retval = ForceUpdate;
            ForceUpdate = false;
            do
            {
                int i = 0;

                // It's important to call these in this order, any dirty objects that change dirty widgets,
                // any dirty widgets that make changes to layout.

                if (_firstrender)
                    PT.Start(string.Format("walking {0} dirty objects", _dirtyobjectcount));
                for (i = 0; i < _dirtyobjectcount; )
                {
                    _dirtyobjects[i++].Update();
                }
                _dirtyobjectcount = 0;
                if (_firstrender)
                    PT.End();

                if (_firstrender)
                    PT.Start(string.Format("walking {0} dirty widgets", _dirtywidgetcount));
                for (i = 0; i < _dirtywidgetcount; )
                {
                    if (_dirtywidgets[i++].Update())
                        retval = true;
                }
                _dirtywidgetcount = 0;
                if (_firstrender)
                    PT.End();

                // and this one needs to be last cause new top widgets might be created above
                if (_firstrender)
                    PT.Start(string.Format("doing layout on {0} toplevels", _dirtytopwidgetcount));
                for (i = 0; i < _dirtytopwidgetcount; )
                {
                    // Invisible windows are skipped and dropped when the count resets, so they are
                    // not laid out until added again.
                    if (!_dirtytopwidgets[i++].Visible)
                        continue;

                    if (LayoutTrace)
                        Log.WriteTrace("[quamerio] layout {0}", _dirtytopwidgets[i - 1]);
                    _dirtytopwidgets[i - 1].DoLayout();
                }
                _dirtytopwidgetcount = 0;
                if (_firstrender)
                    PT.End();

            } while (_dirtyobjectcount > 0 || _dirtywidgetcount > 0);
            if (_firstrender)
                PT.End();
            return retval;

        }   // Update

        /// <summary>
        /// The first call marks the whole tree dirty and creates the root layer. Each frame then
        /// refreshes the projection from the device target, rebuilds and sorts batches, and draws
        /// after DeviceTarget.Begin. The ren-buffer cache is discarded and the cursor refreshed
        /// afterwards.
        /// </summary>
        public void Render()
        {
            if (_rootrenlayer == null) {
                RootRenNode.MarkDirty();
                _rootrenlayer = new RenLayer(RootRenNode, 1);
                _rootrenlayer.SetRoot();
            }

            _rootrenlayer.Projection = DeviceTarget._rootprojection;

            RenderHelper.BuildBatches(DeviceTarget, _rootrenlayer, RootRenNode, RootRenNode, false, 0);

            _rootrenlayer.Sort();
            if (_rendertrace)
                foreach (var r in _rootrenlayer.Renderables)
                    Log.WriteTrace("[quamerio] render {0}", r);

            DeviceTarget.Begin();
            _rootrenlayer.Render(DeviceTarget);
            RenBatch.DiscardRenBufferCache();
            _UpdateClickabilityIndicator();

        }   // Render

        public void GuiMainLoop()
        {
            DeviceTarget.GuiMainLoop();
        }   // GuiMainLoop

        public void ForceRender()
        {
            DeviceTarget.ForceRenderImmediately();
        }   // ForceRender

        /// <summary>
        /// Need a way to set the selected language at startup. I will set the value and that will
        /// change the thing that creates language widgets to select the right one.
        /// </summary>
        public delegate string GetDefaultLanguageCB();
        public delegate void SaveDefaultLanguageCB(string name);

        /// <summary>
        /// Static, so shared by all engines; CurrentLanguage's setter and AddLanguage from the
        /// second language on invoke these callbacks without checking for null.
        /// </summary>
        public static SaveDefaultLanguageCB SaveDefaultLanguage;
        public static GetDefaultLanguageCB GetDefaultLanguage;

        #endregion

        public System.Action EntryThunk;

        public System.Action ExitThunk;
    }
}
