/*
 * Implements a horizontally paged grid: each page is rows×columns cells built from a cell template
 * and bound to consecutive items of a data source, and the user moves between pages by dragging,
 * flinging, the mouse wheel or the page methods. The scroll position is a fractional page number
 * kept as a target value and a displayed value, and PageGridAnimator eases the displayed value
 * toward the target frame by frame while its callback marks the grid dirty. Property changes and
 * jump or scroll requests are only recorded, then applied in _Update, which renumbers cells,
 * requests layout and runs the change action. Layout places the page under the scroll offset and,
 * while between pages, a second page to its right, both clipped to the widget's bounds. Selection
 * helpers map items through an optional selectionobject expression and toggle single items or
 * ranges in data order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zendazo;
using Zendazo.Runtime;
using Action = System.Action;
using System.Drawing;

namespace QuameRio {
    /// <summary>
    /// Grid widget that lays out its own cells in pages; it listens to its data source's Changed
    /// event from the time data is applied in _Update until disposal or replacement.
    /// </summary>
    [ZendazoObjectAttribute("pagegrid", 
                            ScopeNoDepsVariables=new string[]{"selectionobject"})]
    // Uses RawContainer because it does it's own layout
    public class PageGridWidget: RawContainer 
    {
        // Tracks drags and swipes; its Changed and Finished events drive ev_pan_change and
        // ev_pan_done.
        PanGesture _pangesture;

        // Eases _scrolloffset's displayed value toward its target value and calls back into the
        // grid on every frame.
        PageGridAnimator _ani;

        System.IDataSource _data;
        ICenterPosition _centerposition;

        // Last center index pushed to _centerposition; -1 forces the next push after the data
        // source changes.
        int _lastcenterposition = -1;

        IScope _gridscope;

        // Set once a drag passes the distance threshold; while set, touch events are blocked so
        // child cells do not react to the drag.
        bool _cancelmove;

        // Set by the animator callback and by drags so the next _Update renumbers cells and
        // requests layout.
        private bool _scrolloffsetdirty;
        // Scroll position measured in pages; the fractional part is how far the view has moved
        // toward the next page.
        private Animating<double> _scrolloffset;

        // Number of items we are offset into the page
        private int _pageoffset;

        // Cell widgets in creation order: the first rows*cols show the current page and the next
        // rows*cols show the following page while scrolling between pages.
        readonly List<PageGridChildProperties> _cells = new List<PageGridChildProperties>();

        // Items per page, rows*cols with a minimum of 1, so divisions and modulo by it never see
        // zero.
        private int _pagesize = 1;

        private Template<PageGridCellTemplateInstance> _template;

        private bool _disabledrag;
        private BoolZendazoProperty _disabledragprop;

        private int _rows;
        private IntZendazoProperty _rowsprop;

        private int _cols;
        private IntZendazoProperty _colsprop;

        private SizeF _cellspacing;
        private SizeFZendazoProperty _cellspacingprop;

        private ReferenceObjectZendazoProperty<object> _selectionobjectprop;
        private DataSourceZendazoProperty _dataprop;

        // Pending requests from method_jump_to_index and property_page; stored here and applied in
        // _Update, then cleared.
        private int? _userindex;
        private double? _userscroll;

        [ZendazoConstructorAttribute]
        public PageGridWidget(Engine engine, LoadContext loadcontext, 
                                IScope scope)
            :base(engine, loadcontext, "pagegrid")
        {
            _gridscope = scope;

            // The pan handlers are attached here, so drags can change the scroll offset before any
            // data or grid size is applied.
            _pangesture = new PanGesture();
            _pangesture.Changed += ev_pan_change;
            _pangesture.Finished += ev_pan_done;


            _scrolloffset = new Animating<double>();

            // Redisplay and run the change action whenever the drawn scroll position moves,
            // including every animation frame.
            _scrolloffset.DisplayValueChanged += () => {
                _NotifyChanged();
                RunChangeAction();
            };

            // Runs on each animation frame; reaching page 0 or beyond clears the partial-page
            // offset so page 0 again starts the normal page sequence at item 0.
            _ani = new PageGridAnimator(_engine, _scrolloffset, () => {
                if(_scrolloffset.DisplayValue <= 0)
                {
                    _pageoffset = 0;
                    RenumberCells();
                    RequestLayout();
                    RunChangeAction();
                }
                _scrolloffsetdirty = true;
                Dirty();
            });
        }

        [ZendazoChildObjectAttribute("cell", Count=ChildCount.Two)]
        public void AddCellTemplate(Template<PageGridCellTemplateInstance> template)
        {
            _template = template;
        }

        // Always hit-tested so the grid gets touch and wheel events even over space between cells.
        protected override bool NeedsHitTest
        {
            get {
                return true;
            }
        }

        [ZendazoPropertyAttribute("disabledrag", Type=typeof(bool))]
        public object __disabledragrowsprop
        {
            set {
                _disabledragprop.Set(this, value);
            }
        }
        [ZendazoPropertyAttribute("rows", Type=typeof(int), Required=true)]
        public object __rowsprop
        {
            set {
                _rowsprop.Set(this, value);
            }
        }
        [ZendazoPropertyAttribute("columns", Type=typeof(int), Required=true)]
        public object __colsprop
        {
            set {
                _colsprop.Set(this, value);
            }
        }
        [ZendazoPropertyAttribute("cellspacing", Type=typeof(SizeF))]
        public object __cellspacingprop
        {
            set {
                _cellspacingprop.Set(this, value);
            }
        }

        [ZendazoPropertyAttribute("selectionobject")]
        public object _selectionobjecteq
        {
            set {
                _selectionobjectprop.Set(this, value);
            }
        }

        [ZendazoPropertyAttribute("data", Required=true)]
        public object _datasourceeq
        {
            set {
                _dataprop.Set(this, value);
            }
        }

        // For data-prop native fn-obj use
        public System.IDataSource property_data {
            // Returns the data source applied in the last _Update, not a value still pending in
            // _dataprop.
            get {
                return _data;
            }
        }

        // Handler for the data source's Changed event: cells rebind to their current indices
        // without renumbering.
        void evc_datachanged(System.IDataSource d) {
            _NotifyChanged();
            RefreshCellData();
            RequestLayout();
            RunChangeAction();
        }

        [ZendazoPropertyAttribute("changeaction")]
        public IAction ChangeAction { get; set; }

        // Runs the changeaction script, if any, with this widget in the event args; called after
        // data, index and scroll changes.
        void RunChangeAction() {
            if (ChangeAction != null) {
                IRunnableScope s = ChangeAction.CreateScope();
                s.Set("args", new uieventargs(null, this));
                s.Run();
            }
        }

        // Detaches from the data source's Changed event so the source does not keep calling into a
        // disposed widget.
        protected override void _Dispose()
        {
            base._Dispose();
            if(_data != null) {
                _data.Changed -= evc_datachanged;
            }
            _disabledragprop.Dispose();
            _rowsprop.Dispose();
            _colsprop.Dispose();
            _cellspacingprop.Dispose();
            _selectionobjectprop.Dispose();
            _dataprop.Dispose();
        }

        // Applies pending property changes in a fixed order: data, rows and columns, spacing, then
        // pending scroll and jump requests, and last any scroll dirtiness. Rows and columns come
        // before _userindex because RecomputeGridAndScrollOffset queues a jump that this same pass
        // then applies.
        protected override void _Update()
        {
            base._Update();
            if(_disabledragprop.IfDirtyDoClean())
            {
                _disabledrag = _disabledragprop.Value;
            }
            // The old source is unsubscribed before the new one is attached, so a source that is
            // set again is not subscribed twice.
            if(_dataprop.IfDirtyDoClean())
            {
                if(_data != null) {
                    _data.Changed -= evc_datachanged;
                }
                if(_dataprop.Value == null)
                {
                    _data = null;
                    _centerposition = null;
                } else {
                    _data = _dataprop.Value;
                    _centerposition = _data as ICenterPosition;
                    // Reset so _UpdateCenterPosition always pushes a center to the new source.
                    _lastcenterposition = -1;
                    _UpdateCenterPosition();
                    if(_data != null) {
                        _data.Changed += evc_datachanged;
                    }
                }
                _NotifyChanged();
                RefreshCellData();
                RequestLayout();
                RunChangeAction();
            }
            if(_rowsprop.IfDirtyDoClean())
            {
                // Zero or negative row and column counts are raised to 1, and an unchanged count
                // skips recomputing the grid.
                int rows = Math.Max(1, _rowsprop.Value);
                if(rows != _rows)
                {
                    _rows = rows;
                    RecomputeGridAndScrollOffset();
                }
            }
            if(_colsprop.IfDirtyDoClean())
            {
                int cols = Math.Max(1, _colsprop.Value);
                if(cols != _cols)
                {
                    _cols = cols;
                    RecomputeGridAndScrollOffset();
                }
            }
            if(_cellspacingprop.IfDirtyDoClean())
            {
                var spacing = _cellspacingprop.Value;
                if(_cellspacing != spacing)
                {
                    _cellspacing = spacing;
                    RequestLayout();
                }
            }
            // Pending page assignment: jump straight there, then FixScrollOffset clamps and
            // animates to a whole page.
            if(_userscroll != null) {
                _scrolloffset.Both = _userscroll.Value;
                FixScrollOffset(false);
                _userscroll = null;
            }
            if(_userindex != null) {
                // Splits the index into a partial-page offset and a page number. Example: index
                // 14, page size 6 gives _pageoffset 2 and scroll 12/6+1 = 3, and
                // ComputeIndexOfPage(2, 3, 6) returns 2+(3-1)*6 = 14 again.
                _pageoffset = _userindex.Value % _pagesize;
                _scrolloffset.Both 
                    = (_userindex.Value - _pageoffset) / _pagesize 
                    + ((_pageoffset==0)?0:1);
                FixScrollOffset(false);
                RenumberCells();
                RequestLayout();
                _NotifyChanged();
                RunChangeAction();
                _userindex = null;
            }
            // Cleared before use so a Dirty() raised during renumbering or layout can set it again
            // for the next pass.
            if(_scrolloffsetdirty)
            {
                _scrolloffsetdirty = false;
                RenumberCells();
                RequestLayout();
            }
        }

        protected override void OnStylePropertyChanged() {
            base.OnStylePropertyChanged();
            RequestLayout();
        }

        // Convenience overload for callers that do not need the fractional part.
        static int ComputeIndexOfPage(int pageoffset,
                                        double scrolloffset, int pagesize)
        {
            double subscrolloffset;
            return ComputeIndexOfPage(pageoffset, scrolloffset, 
                                        pagesize, out subscrolloffset);
        }

        // Maps a page position to the data index of that page's first cell and returns the
        // fractional part separately. Page 0 always starts at item 0; with a partial-page offset
        // p, page n≥1 starts at p+(n-1)*pagesize. Example: p=2, size 6, scroll 2.5 gives index 8
        // and fraction 0.5; with p=0 the same scroll gives 12.
        static int ComputeIndexOfPage(int pageoffset, 
                                        double scrolloffset, int pagesize,
                                        out double subscrolloffset)
        {
            // Any position below 1, including overscroll below 0, maps to item 0 and keeps the
            // whole value as the fraction.
            if(scrolloffset < 1) {
                subscrolloffset = scrolloffset;
                return 0;
            } else {
                subscrolloffset = scrolloffset % 1;
            }
            if(pageoffset != 0) {
                return pageoffset + (int)((Math.Truncate(scrolloffset)-1)*pagesize);
            } else {
                return (int)(Math.Truncate(scrolloffset)*pagesize);
            }
        }

        // True while the drawn position is between two pages, which is when a second page of cells
        // must be numbered, measured and laid out.
        bool NeedsTwoPages()
        {
            return (_scrolloffset.DisplayValue - Math.Truncate(_scrolloffset.DisplayValue)) != 0;                
        }

        // Gives cells consecutive data indices starting at the current page, rebinding Data only
        // when a cell's index changed. The second page's cells follow on from the first page only
        // while between pages.
        void RenumberCells()
        {
            var idx = ComputeIndexOfPage(_pageoffset,
                                            _scrolloffset.DisplayValue,
                                            _pagesize);
            int i = 0;
            int lastidx = _rows*_cols;
            while(i < _cells.Count && i < lastidx) {
                var c = _cells[i++];
                if(c.ctx.Index != idx) {
                    c.ctx.Index = idx;
                    c.ctx.Data = (_data != null && idx < _data.Count)?_data[idx]:null;
                }
                idx += 1;
            }
            if(NeedsTwoPages()) {
                lastidx *= 2;
                while(i < _cells.Count && i < lastidx) {
                    var c = _cells[i++];
                    if(c.ctx.Index != idx) {
                        c.ctx.Index = idx;
                        c.ctx.Data = (_data != null && idx < _data.Count)?_data[idx]:null;
                    }
                    idx++;
                }
            }
        }

        // Reads the first visible index with the old page size, switches to the new size and jumps
        // back to that index, so the same item stays first after the grid shape changes.
        void RecomputeGridAndScrollOffset()
        {
            int index = ComputeIndexOfPage(_pageoffset,
                                            _scrolloffset.Value,
                                            _pagesize);
            _pagesize = Math.Max(_rows*_cols, 1);
            // The running animation is stopped so it does not go on easing toward a target based
            // on the old page size.
            _ani.Stop();
            method_jump_to_index(index);
        }

        #region Methods

        // Moves to the previous whole page. From a fractional position it goes to the page
        // boundary below, e.g. 2.3 goes to 2 and 2.0 goes to 1. Below page 1 it snaps to 0,
        // bouncing if it was overscrolled below 0.
        public void method_page_up()
        {
            if(_scrolloffset.Value < 1) {
                if(_scrolloffset.Value != 0) {
                    if(_scrolloffset.Value < 0) {
                        _scrolloffset.Value = 0;
                        _ani.Bounce();
                    } else {
                        _scrolloffset.Value = 0;
                        _ani.Page();
                    }
                }
                return;
            }
            _scrolloffset.Value = Math.Max(0, Math.Ceiling(_scrolloffset.Value)-1);
            _ani.Page();
        }

        // Moves to the next whole page, e.g. 2.7 goes to 3. It does nothing when that page would
        // start at or past the last item, e.g. 20 items, size 6, no offset: page 3 starts at 18
        // and is allowed, page 4 starts at 24 and is refused.
        public void method_page_down()
        {
            double v = Math.Max(0, Math.Truncate(_scrolloffset.Value))+1;
            if(ComputeIndexOfPage(_pageoffset, v, _pagesize) >= (_data?.Count ?? 0)) {
                return;
            }
            _scrolloffset.Value = v;
            _ani.Page();
        }

        // Animates to page 0; the animator callback then clears any partial-page offset.
        public void method_scroll_to_home()
        {
            if(_scrolloffset.Value != 0) {
                _scrolloffset.Value = 0;
                _ani.Page();
            }
        }

        // Targets the last page by page count; with no data the target is 0.
        public void method_scroll_to_end()
        {
            int scrollmax = Math.Max(0, property_page_count - 1);
            if(_scrolloffset.Value != scrollmax) {
                _scrolloffset.Value = scrollmax;
                _ani.Page();
            }
        }

        // First item of the target page, not of the currently drawn page.
        public int property_index
        {
            get {
                return ComputeIndexOfPage(_pageoffset, _scrolloffset.Value, _pagesize);
            }
        }

        // Only records the request; _Update turns it into a partial-page offset and scroll
        // position.
        public void method_jump_to_index(int index)
        {
            _userindex = index;
            Dirty();
        }

        // How far the drawn position is past either end: negative before page 0, positive past the
        // last page, otherwise 0.
        public double property_over_scroll
        {
            get {
                if(_scrolloffset.DisplayValue < 0) {
                    return _scrolloffset.DisplayValue;
                }
                // Last page position: floor((count-offset)/size) plus 1 when the first page is
                // partial. Example: 20 items, size 6, no offset gives 3.
                double scrollmax = Math.Floor((double)((_data?.Count ?? 0) - _pageoffset)/_pagesize)
                                    + ((_pageoffset==0)?0:1);
                if(_scrolloffset.DisplayValue > scrollmax) {
                    return _scrolloffset.DisplayValue - scrollmax;
                }
                return 0;
            }
        }

        // Drawn position rounded to a whole page and limited to 0..page count; setting it jumps
        // without animation, then FixScrollOffset snaps and animates into range.
        public int property_scroll_page
        {
            get {
                return Math.Min(property_page_count, 
                                Math.Max(0, (int)Math.Round(_scrolloffset.DisplayValue)));
            }
            set {
                _scrolloffset.Both = value;
                FixScrollOffset();
            }
        }

        // Drawn position limited to 0..last page position, keeping any fraction; setting it is
        // deferred to _Update.
        public double property_page
        {
            get {
                double scrollmax
                    = Math.Floor((double)((_data?.Count ?? 0) - _pageoffset)/_pagesize)
                    + ((_pageoffset == 0)?0:1);

                return Math.Min(scrollmax, 
                                Math.Max(0, _scrolloffset.DisplayValue));
            }
            set {
                _userscroll = value;
                Dirty();
            }
        }

        // Target position the animator is heading toward, without clamping.
        public double property_real_page
        {
            get {
                return _scrolloffset.Value;
            }
        }

        // Pages needed for the items, plus one when the first page is partial. Example: 20 items,
        // size 6: 4 pages with no offset, and with offset 2, 18/6 = 3 plus 1 = 4.
        public int property_page_count
        {
            get {
                double scrollmax
                    = ((_data?.Count ?? 0) - _pageoffset) 
                        / (double)_pagesize;
                if(_pageoffset != 0) {
                    return (int)Math.Ceiling(scrollmax) + 1;
                } else {
                    return (int)Math.Ceiling(scrollmax);
                }
            }
        }

        #endregion

        // Each cell gets its own item context; ctx.Index starts as the cell's position in the list
        // until the cell is numbered.
        void AddCell(IScope scope, Widget c)
        {
            var ctx = new PageGridCellItemCtx(_loadcontext.ZendazoContext, 
                                                _cells.Count, this);
            var gl = new PageGridChildProperties() {
                widget = c,
                ctx = ctx,
                scope = scope
            };
            c.ChildProperties = gl;
            AddChild(c);
            _cells.Add(gl);
            // Exposes the context to the cell template's scope as "ctx".
            scope.Set("ctx", ctx);
        }

        // Rebinds every cell to the item at its existing index, or null past the end. The target
        // position is first pulled back to the last page when the data shrank below it.
        void RefreshCellData()
        {
            if(_scrolloffset.Value > property_page_count - 1) {
                method_scroll_to_end();
            }
            int i = 0;
            while(i < _cells.Count)
            {
                var c = _cells[i++];
                if(_data == null) {
                    c.ctx.Data = null;
                } else {
                    if(c.ctx.Data != null) {
                        if(c.ctx.Index < _data.Count) {
                            c.ctx.Data = _data[c.ctx.Index];
                        } else {
                            c.ctx.Data = null;
                        }
                    } else {
                        if(c.ctx.Index < _data.Count) {
                            c.ctx.Data = _data[c.ctx.Index];
                        }
                    }
                }
            }
        }

        // Reports roughly the middle item of the current page to a source that implements
        // ICenterPosition: first index plus half the page size, or half the item count when there
        // are fewer items. Example: index 12, size 6 gives center 15.
        void _UpdateCenterPosition()
        {
            if(_centerposition != null) {
                int size = Math.Min(_data?.Count ?? 0, _pagesize);
                int center = ComputeIndexOfPage(_pageoffset,
                                                _scrolloffset.DisplayValue,
                                                _pagesize) + size/2;
                // Pushed only on change, because this runs on every layout pass.
                if(_lastcenterposition != center) {
                    _centerposition.CenterPosition = center;
                    _lastcenterposition = center;
                }
            }
        }

        #region Gesture Handlers

        // When dragging is disabled touches go to the base container; otherwise a new touch clears
        // the drag flag and starts pan tracking.
        public override void PreviewTouchStart(TouchStartEvent ev)
        {
            if(_disabledrag) {
                base.PreviewTouchStart(ev);
                return;
            }
            _cancelmove = false;
            _pangesture.TouchStart(ev);
        }

        public override void PreviewTouchMove(TouchMoveEvent ev) {
            if(_disabledrag) {
                base.PreviewTouchMove(ev);
                return;
            }
            _pangesture.TouchMove(ev);
        }

        // If this touch turned into a drag, its end is blocked so cells do not treat it as a tap.
        public override void PreviewTouchDone(TouchDoneEvent ev) {
            if(_disabledrag) {
                base.PreviewTouchDone(ev);
                return;
            }
            _pangesture.TouchDone(ev);
            if(_cancelmove) {
                ev.Block = true;
            }
        }

        public override void TouchDone(TouchDoneEvent ev) {
            if(_disabledrag) {
                base.TouchDone(ev);
                return;
            }
            if(_cancelmove) {
                ev.Block = true;
            }
        }

        // Once dragging, moves are taken from the child cells and blocked.
        public override void TouchMove(TouchMoveEvent ev, System.Action cancelchildren)
        {
            if(_cancelmove) {
                cancelchildren();   // cancel children
                ev.Block = true;
            }
        }

        // A touch counts as a drag once it has moved more than 10 units in total; from then on the
        // scroll position follows the finger.
        void ev_pan_change()
        {
            if(!_cancelmove && _pangesture.TotalDistance > 10) {
                _cancelmove = true;
            }
            if(_cancelmove) {
                // Allowed overscroll of 0.75 page past either end while dragging; FixScrollOffset
                // pulls it back when the finger lifts.
                double mintempoffset = -0.75;

                double scrollmax 
                    = Math.Floor((double)((_data?.Count ?? 0) - _pageoffset)/_pagesize)
                    + ((_pageoffset==0)?0:1);
                double maxtempoffset 
                    = Math.Max(0, scrollmax) + 0.75;

                // Horizontal distance is converted to pages by the widget width and subtracted, so
                // moving right goes back. Example: width 400, XDistance 100 lowers the offset by
                // 0.25 page.
                _scrolloffset.Both = Math.Min(maxtempoffset, 
                                        Math.Max(mintempoffset,
                                                    _scrolloffset.Value
                                                    - (_pangesture.XDistance/Size.Width)));
                _scrolloffsetdirty = true;
                Dirty();
            }
        }

        void ev_pan_done()
        {
            FixScrollOffset(true);
        }

        // Settles the target onto a whole page and starts an animation. Overscroll before the
        // start or past the last item bounces back; a fling faster than 300 rightward goes back a
        // page and faster than 30 leftward goes forward; otherwise it rounds to the nearest page,
        // at most the last page.
        private void FixScrollOffset(bool fling = false)
        {
            float avx = 0;
            float avy = 0;
            float v = (float)_scrolloffset.Value;

            if(fling) {
                _pangesture.GetVelocity(out avx, out avy);
            }

            int countdatapage = _data?.Count ?? 0;
            // Checks run in order, so out-of-range positions are corrected before any fling is
            // considered.
            if(v < 0) {
                _scrolloffset.Value = 0;
                _ani.Bounce();
            } else if(ComputeIndexOfPage(_pageoffset, v, _pagesize) >= countdatapage) {
                _scrolloffset.Value = Math.Max(0, property_page_count - 1);
                _ani.Bounce();
            } else if(fling && avx > 300) {
                if(v >= 1) {
                    method_page_up();
                } else {
                    _scrolloffset.Value = 0;
                    _ani.Page();
                }
            } else if(fling && avx < -30 && v < property_page_count - 1) {
                method_page_down();
            } else {
                _scrolloffset.Value = Math.Min(property_page_count - 1, 
                                                        Math.Round(v));
                _ani.Page();
            }
        }

        // Ignored when dragging is disabled. Wheel events with a phase act as a horizontal swipe
        // through the pan gesture; others page once per event by the sign of the vertical amount.
        public override void MouseWheel(MouseWheelEvent ev)
        {
            if(_disabledrag) {
                base.MouseWheel(ev);
                return;
            }
            double swipelines;

            // Each axis is consumed and marked handled so an outer scroller does not also act on
            // it.
            if(ev.Phase != null) {

                // Mouse Wheel interpreted as horizontal swipe for smooth scrolling page

                if(ev.HandledHorizontal) {
                    return;
                }

                // The horizontal amount is negated before it reaches the pan gesture, and only
                // pixel-based events are fed to it.
                swipelines = -ev.HorizontalLines;
                ev.HorizontalLines = 0;
                ev.HandledHorizontal = true;
                if(ev.IsPixels) {
                    _pangesture.Swipe((int)swipelines, 0, ev.Time, ev.Phase);
                }
                return;
            }

            // Mouse Wheel interpreted as page forward/back

            if(ev.HandledVertical) {
                return;
            }

            swipelines = ev.VerticalLines;
            ev.VerticalLines = 0;
            ev.HandledVertical = true;

            if(swipelines < 0) {
                method_page_up();
            } else if(swipelines > 0) {
                method_page_down();
            }
        }

        #endregion


        #region Layout

        // Splits the inner space evenly among columns and rows after padding and spacing, then
        // snaps down to the device pixel grid. Example: width 400, padding 20, spacing 10, 3
        // columns gives (400-20-20)/3 = 120.
        SizeF ComputeCellSize(float w, float h)
        {
            float gf = _engine.ScaleFactor;
            var pad = GetPadding();
            var spacing = _cellspacing.GridFitClosest(gf);
            float cw = (w - pad.TotalWidth - spacing.Width 
                            * (_cols - 1))/_cols;   // No nice grid scaling for fill handling
            float ch = (h - pad.TotalHeight - spacing.Height
                            * (_rows - 1))/_rows;   // No nice grid scaling for fill handling

            var size = new SizeF(cw, ch);
            return size.GridFitDown(gf);
        }

        // Cells are measured only under exact width and height specs. The size reported for the
        // grid itself covers only padding and spacing, so any larger size comes from how
        // Mezz.Resolve applies the spec.
        protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip)
        {
            var pad = GetPadding();
            Padding cp = default(Padding);
            var spacing = _cellspacing.GridFitClosest(_engine.ScaleFactor);
            float ww, hh;

            // Only measure cells when we're measuring exactly
            // If we aren't being measured exactly, then ignore
            // the content.  Just return 0 * _cols (and 0 * _rows);

            if(w.Spec == MeasureSpec.Exactly && h.Spec == MeasureSpec.Exactly)
            {
                SizeF size = ComputeCellSize(w.Span, h.Span);
                int idx = ComputeIndexOfPage(_pageoffset,
                                            _scrolloffset.DisplayValue,
                                            _pagesize);

                MeasureCells(0, idx, cp, size, clip);     // Measure centered page

                // Between pages the second set of cells starts one page later; otherwise cells of
                // the second set are hidden so stale ones do not show.
                if(NeedsTwoPages()) {
                    MeasureCells(_rows * _cols, idx + _pagesize, cp,
                                    size, clip);  // Measure page on the right
                } else {
                    int i = _rows * _cols;

                    while(i < _cells.Count) {
                        _cells[i++].widget.HideOverride = true;
                    }
                }
            }

            // Need to compute sizes here

            ww = (spacing.Width * (_cols - 1) + pad.TotalWidth);
            hh = (spacing.Height * (_rows - 1) + pad.TotalHeight);

            SetMeasureSize(Mezz.Resolve(ww, w, _engine),
                            Mezz.Resolve(hh, h, _engine));
        }

        // Measures one page of cells starting at list position cellidx and data index idx,
        // creating cells from the template as needed; cells beyond the last item are created too
        // but hidden.
        void MeasureCells(int cellidx, int idx, Padding cp, SizeF cellsize, RectangleF clip)
        {
            int lastcell = cellidx + _rows*_cols;

            // New cells get their index and data here because RenumberCells may not have seen them
            // yet.
            while(cellidx < lastcell && idx < (_data?.Count ?? 0)) {
                if(cellidx >= _cells.Count) {
                    var c = _template.Instantiate();
                    AddCell(c.Scope, c.Widget);
                    _cells[_cells.Count - 1].ctx.Index = idx;
                    _cells[_cells.Count - 1].ctx.Data = _data[idx];
                } else {
                    _cells[cellidx].widget.HideOverride = false;
                }
                _cells[cellidx].widget.HideOverride = false;
                Mezz.MeasureChild(_cells[cellidx].widget, cp, 
                                LayoutSize.New((int)LayoutSize.Fill,
                                                (int)LayoutSize.Fill),
                                Mezz.Exactly(cellsize.Width), 0,
                                Mezz.Exactly(cellsize.Height), 0, clip);
                cellidx ++;
                idx ++;
            }
            // Cells past the end of the data are still created so the list always holds whole
            // pages, but stay hidden.
            while(cellidx < lastcell) {
                if(cellidx >= _cells.Count) {
                    var c = _template.Instantiate();
                    AddCell(c.Scope, c.Widget);
                }
                _cells[cellidx].widget.HideOverride = true;
                cellidx++;
            }
        }

        // Places one page of cells row by row from (x, y), each at its measured size with cell
        // spacing between them. It stops at the end of the data or of the created cells.
        void LayoutCells(float x, float y, int cellidx, int idx, SizeF cellsize, 
                            float scrolledx, float scrolledy,
                            float clipx, float clipy, float clipw, float cliph)
        {
            int countdata = _data?.Count ?? 0;

            float xx = x;
            var spacing = _cellspacing.GridFitClosest(_engine.ScaleFactor);

            for(int i=0; i<_rows && idx < countdata; ++i)
            {
                for(int j=0; j<_cols && idx < countdata && cellidx < _cells.Count; ++j)
                {
                    var c = _cells[cellidx++];
                    c.widget.HideOverride = false;
                    c.widget.Layout(xx, y, c.widget.MeasuredWidth,
                                            c.widget.MeasuredHeight,
                                                scrolledx, scrolledy,
                                                clipx, clipy, clipw, cliph);
                    xx += cellsize.Width + spacing.Width;
                    ++idx;
                }
                xx = x;
                y += cellsize.Height + spacing.Height;
            }
        }

        // Shifts the current page left by the fraction of a page scrolled and lays out the
        // following page one widget width to its right. Example: fraction 0.25, width 400 puts the
        // first page 100 units left and the second at 300.
        protected override void OnLayout(float x, float y, float w, float h, 
                                        float scrolledx, float scrolledy,
                                        float clipx, float clipy, float clipw, float cliph)
        {
            base.OnLayout(x, y, w, h, scrolledx, scrolledy,
                            clipx, clipy, clipw, cliph);

            var pad = GetPadding();

            // Handle scissor

            var scissor = new RectangleF(x, y, w, h);

            // Clips drawing to the widget's own rectangle so the partially scrolled pages do not
            // draw outside it; the node is marked dirty only when the rectangle changes.
            if(this.Nodes.Self.Scissor != scissor) {
                this.Nodes.Self.Scissor = scissor;
                this.Nodes.Self.MarkDirty();
            }

            double subscroll;
            int idx = ComputeIndexOfPage(_pageoffset,
                                            _scrolloffset.DisplayValue,
                                            _pagesize,
                                            out subscroll);

            x = _engine.GridFitClosest(x + pad.Left
                                        - (float)subscroll * w);
            y += pad.Top;

            SizeF cellsize = ComputeCellSize(w, h);

            LayoutCells(x, y, 0, idx, cellsize, scrolledx, scrolledy,
                            clipx, clipy, clipw, cliph);
            if(NeedsTwoPages()) {
                LayoutCells(x + w, y, _rows * _cols, idx + _pagesize, cellsize,
                            scrolledx, scrolledy,
                            clipx, clipy, clipw, cliph);
            }
            // Runs after layout so the reported center follows the drawn position during
            // animation.
            _UpdateCenterPosition();
        }

        #endregion

        // When selectionobject is set, puts the item into the grid scope as "selectionobject" and
        // re-evaluates the property to get the object to select; otherwise the item itself is
        // used.
        object ConvertSelectionObject(object o)
        {
            if(_selectionobjectprop.IsSet) {
                _gridscope.Set("selectionobject", o);
                _selectionobjectprop.ClearCache();
                return _selectionobjectprop.Value;
            }
            return o;
        }

        // Toggles one item and remembers it as the anchor for a later range click.
        public void SelectionClick(Selection selection, object o, string type)
        {
            o = ConvertSelectionObject(o);
            selection.Toggle(o, type);
            selection.LastObject = o;   // For range support
        }

        // Applies to every item between the anchor and the clicked item, inclusive, the opposite
        // of the clicked item's current state: all removed if it was selected, else all added.
        // With no anchor, or the same item, it acts like a single click.
        public void SelectionClickRange(Selection selection, object o, string type)
        {
            // o is not selectionobject converted, but near enough
            object frm = ConvertSelectionObject(o);
            object to = selection.LastObject;
            if(to == null || frm == to) {
                selection.Toggle(frm, type);
                selection.LastObject = frm;   // For range support
                return;
            }
            selection.LastObject = frm;   // For range support
            bool hitlast = true;

            // Cover cases where either direction is possible
            // Make it so "frm" is encountered first
            int i = 0;
            // State is read before the loop because the loop changes the selection.
            bool origsel = selection.Contains(frm);
            // Walks the data in order. Whichever endpoint comes first starts the range and to is
            // swapped to be the other endpoint. Example: items A B C D E, anchor B, click D: B, C
            // and D are changed, then the loop stops. Items are compared by reference.
            while(i < _data.Count) {
                var c = ConvertSelectionObject(_data[i++]);
                if(hitlast) {
                    if(c == to) {
                        hitlast = false; // Since this branch can only be hit once
                        if(origsel) {
                            selection.Remove(c);
                        } else {
                            selection.Add(c, type);
                        }
                        var temp = to; to = frm; frm = temp; // Swap to/from
                    } else if(c == frm) {
                        hitlast = false;
                        if(origsel) {
                            selection.Remove(c);
                        } else {
                            selection.Add(c, type);
                        }
                    }
                } else {
                    if(origsel) {
                        selection.Remove(c);
                    } else {
                        selection.Add(c, type);
                    }
                    if(c == to) {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Time-based easing of an Animating&lt;double&gt;'s displayed value toward its target, driven
    /// by per-frame calls and reporting each frame to a callback.
    /// </summary>
    public class PageGridAnimator
    {
        /// <summary>
        /// Durations in milliseconds for bounce-back and page-turn animations.
        /// </summary>
        private const int kBounceTime = 400;
        private const int kPageTime = 600;

        Engine _engine;
        Action _cb;
        bool _animating;
        double _start;
        double _end;
        long _time;
        long _length;
        Animating<double> _var;

        static Tween _bounce_tween = new TweenExponential(Tween.TweenType.Out);
        static Tween _page_tween = new TweenExponential(Tween.TweenType.Out);

        Tween _tween;

        public PageGridAnimator(Engine e, Animating<double> @var, Action cb)
        {
            _engine = e;
            _cb = cb;
            _var = @var;
        }

        /// <summary>
        /// Starts or restarts an animation from the drawn value to the current target over the
        /// bounce duration.
        /// </summary>
        public void Bounce()
        {
            _time = _engine.DeviceTarget.Ticks;
            _start = _var.DisplayValue;
            _end = _var.Value;
            _length = kBounceTime;
            _tween = _page_tween;
            _animating = true;

            _engine.DeviceTarget.RegisterFrameCall(_go);
        }

        /// <summary>
        /// Same as Bounce but over the longer page duration.
        /// </summary>
        public void Page()
        {
            _time = _engine.DeviceTarget.Ticks;
            _start = _var.DisplayValue;
            _end = _var.Value;
            _length = kPageTime;
            _tween = _bounce_tween;
            _animating = true;

            _engine.DeviceTarget.RegisterFrameCall(_go);
        }

        /// <summary>
        /// Per-frame step: returns true while time remains and false once the animation has
        /// finished or was stopped.
        /// </summary>
        bool _go(long now)
        {
            if(!_animating) 
                return false;
            double ms = _engine.Timers.GetDiffTimeFromTicks(now, _time);
            // Fraction of the duration elapsed, clamped to 0..1. Example: 300 ms into a 600 ms
            // page animation gives 0.5.
            double pct = Math.Max(0, Math.Min(1, ms/_length));

            _var.DisplayValue = _start + _tween.GetPos(pct)*(
                                                _end - _start);

            // The callback runs on every frame, including the final one, so the grid sees the end
            // position.
            _cb();

            // On completion the drawn value is set exactly to the target so easing rounding leaves
            // no fractional offset.
            if(pct >= 1) {
                _var.DisplayValue = _var.Value;
                _animating = false;
                return false;
            }

            return true;
        }

        public bool Animating
        {
            get {
                return _animating;
            }
        }

        /// <summary>
        /// Jumps the drawn value to the target and ends the animation; the next frame call then
        /// returns false.
        /// </summary>
        public void Stop()
        {
            if(_animating) {
                _var.DisplayValue = _var.Value;
                _animating = false;
            }
        }
    }

}
