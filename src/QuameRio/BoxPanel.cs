/*
 * Lays out child widgets in a single row, horizontally by default or vertically, with spacing,
 * optional separator drawables between children, and per-child margin, gravity, size and peg
 * settings. Children come either from explicit child elements or from an item template
 * instantiated once per entry of a bound data source. Each template instance gets a
 * BoxPanelItemCtx that exposes its data position, visible position and data item to scripts.
 * _Update applies dirty property values and rebuilds the item list when the data source changes;
 * OnMeasure and OnLayout then size and place the children, and vertical panels can pin pegged
 * children near the top while scrolling. Item contexts route selection clicks back to the panel,
 * which toggles single items or ranges in data-source order.
 */
using System;
using System.Collections.Generic;
using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
	/// <summary>
	/// Per-item context placed in an item template's scope as ctx. It holds the item's data
	/// position, its owning panel and its data item, and reports each real change to the Zendazo
	/// context so bound expressions can update.
	/// </summary>
	public class BoxPanelItemCtx : ScriptObject
	{
		private ZendazoContext _sc;
		private BoxPanel _parent;
		private int _idx;
		private object _data;

		/// <summary>
		/// The index passed by AddTemplateChild is later overwritten by RefreshDataItems with the
		/// zero-based data position. Display tracks a separate position counted among measured
		/// children.
		/// </summary>
		public BoxPanelItemCtx(ZendazoContext sc, int index, BoxPanel parent)
		{
			_parent = parent;
			_sc = sc;
			_idx = index;
			Display = new DisplayProperties(this);
		}

        public ZendazoContext ZendazoContext
        {
            get
            {
                return _sc;
            }
        }

		public BoxPanel property_parent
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

		/// <summary>
		/// Position of this item in the data source. The setter notifies only when the value
		/// differs, so reassigning the same index on each refresh raises no change event.
		/// </summary>
		public int Index
		{
			get
			{
				return _idx;
			}
			set
			{
				if (_idx == value)
					return;

				_idx = value;
                _sc.NotifyChanged(this);
			}
		}

		public DisplayProperties property_display { get { return Display; } }
		public DisplayProperties Display { get; private set; }

		public object property_data { get { return _data; } }
		/// <summary>
		/// Data item shown by this entry. Equality is tested with ReferenceOrPrimitiveEquals, so an
		/// identical reference or an equal primitive raises no change notification.
		/// </summary>
		public object Data
		{
			get
			{
				return _data;
			}
			set
			{
				if (ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value))
					return;

				_data = value;
                _sc.NotifyChanged(this);
			}
		}

		/// <summary>
		/// Script-callable click handler. With Shift held, the panel extends the selection as a
		/// range from the last clicked object; otherwise it toggles just this item's data. The type
		/// value is passed through unchanged to the selection.
		/// </summary>
		public void method_selection_clicked(Selection selection, [NamedAttribute("type", DefaultValue = null)]string type = null)
		{
			if (_parent.Engine.IsShiftPressed)
				_parent.SelectionClickRange(selection, _data, type);
			else
				_parent.SelectionClick(selection, _data, type);
		}

        /// <summary>
        /// Display-side index of an item, counting only children that OnMeasure counted. It is
        /// assigned on every measure pass and notifies only when it changes.
        /// </summary>
        public class DisplayProperties
        {
            private BoxPanelItemCtx _ctx;
            private int _idx;

            public DisplayProperties(BoxPanelItemCtx ctx)
            {
                _ctx = ctx;
            }

            public int Index
            {
                get
                {
                    return _idx;
                }
                set
                {
                    if (_idx == value)
                        return;

                    _idx = value;
                    _ctx.ZendazoContext.NotifyChanged(this);
                }
            }

            public int property_index
            {
                get
                {
                    return _idx;
                }
            }
        }
	}

	/// <summary>
	/// Holds the single widget produced by one instantiation of the item template, plus the scope
	/// where ctx is set. It also keeps the raw margin, gravity and size values that
	/// AddTemplateChild later turns into ChildProps.
	/// </summary>
	[ZendazoObject(ScopingBehavior = ScopingBehavior.LocalScopeOnly, ScopeVariables = new string[] { "ctx" })]
	public class BoxPanelItemTemplateInstance
	{
		public Widget Widget;
		public IScope Scope;
		public BoxPanelItemCtx ctx;
		public object Margin;
		public object Gravity;
		public object Size;

		[ZendazoConstructor]
		public BoxPanelItemTemplateInstance(IScope scope)
		{
			this.Scope = scope;
		}

		[ZendazoChildObject(Count = ChildCount.One)]
		public void AddChild(Widget c,
			[ZendazoChildProperty("margin", Type = typeof(Padding))]object margin,
			[ZendazoChildProperty("gravity", Type = typeof(string))]object gravity,
			[ZendazoChildProperty("size", Type = typeof(NullSize))]object size
			)
		{
			c.EnsureSelfNode();
			this.Widget = c;
			this.Margin = margin;
			this.Gravity = gravity;
			this.Size = size;
		}
	}

	[ZendazoObject("boxpanel", OnLoaded = "OnLoaded", ScopeNoDepsVariables = new string[] { "selectionobject" })]
	public class BoxPanel : RawContainer
	{
		// Per-child layout settings stored in Widget.ChildProperties, plus the separator draw node
		// drawn before that child. Children without ChildProps fall back to zero margin, null
		// gravity and the orientation-based default size.
		public class ChildProps
		{
			public LayoutSizeZendazoProperty SizeProp;
			public GravityZendazoProperty GravityProp;
			public PaddingZendazoProperty MarginProp;
			public DoubleZendazoProperty PegProp;
			public DrawNode sepnode;

			public ChildProps()
			{
				// Both dimensions start as LayoutSize.Parent, which _GetChildSize maps to Fill
				// across the panel and Auto along it.
				SizeProp = new LayoutSizeZendazoProperty(LayoutSize.Parent, LayoutSize.Parent);
			}

			public bool IfDirtyDoClean()
			{
				// Each result is stored before combining so that every property gets cleaned;
				// writing sz || gv || mg || pg directly would short-circuit and leave later
				// properties dirty.
				var sz = SizeProp.IfDirtyDoClean();
				var gv = GravityProp.IfDirtyDoClean();
				var mg = MarginProp.IfDirtyDoClean();
				var pg = PegProp.IfDirtyDoClean();
				return sz || gv || mg || pg;
			}

			public static void Consume(BoxPanel parent, Widget c,
				object margin, object gravity, object size, object peg)
			{
				// No ChildProps is created when nothing differs from the defaults: no gravity, no
				// peg, zero margin and a default NullSize. The child then uses the fallbacks of
				// the _GetChild helpers.
				if (gravity == null && peg == null
					&& margin is Padding && (Padding)margin == default(Padding)
					&& size is NullSize && (NullSize)size == default(NullSize))
					return;

				var cp = new ChildProps();
				// Only values actually supplied are set, so unset properties keep their defaults.
				if (size != null)
					cp.SizeProp.Set(parent, size);
				if (gravity != null)
					cp.GravityProp.Set(parent, gravity);
				if (margin != null)
					cp.MarginProp.Set(parent, margin);
				if (peg != null)
					cp.PegProp.Set(parent, peg);
				c.ChildProperties = cp;
			}
		}

		// Template instances in creation order. Because OnLoaded forbids mixing templates with
		// explicit children, entry i corresponds to _children.Items[i], which RefreshDataItems and
		// OnMeasure rely on.
		private List<BoxPanelItemTemplateInstance> _items = new List<BoxPanelItemTemplateInstance>();
		Template<BoxPanelItemTemplateInstance> _template;
		// Set by any explicit child. OnLoaded uses it to reject panels that also have an item
		// template or data.
		bool _hasexplicitchildren = false;

		// Script-visible summary of the panel. Count is the number of children counted in the last
		// measure pass, and it notifies the Zendazo context only on change.
		public class DisplayProperties
        {
            private BoxPanel _parent;
			private int _count;

			public DisplayProperties(BoxPanel parent)
			{
				_parent = parent;
			}

			public int Count
			{
				get
				{
					return _count;
				}
				set
				{
					if (_count == value)
						return;

					_count = value;
					_parent.LoadContext.ZendazoContext.NotifyChanged(this);
				}
			}

			public int property_count
			{
				get
				{
					return _count;
				}
			}
        }

		public DisplayProperties property_display { get { return Display; } }
		public DisplayProperties Display { get; private set; }


		[ZendazoConstructor]
		public BoxPanel(Engine engine, LoadContext loadcontext, IScope scope)
			: base(engine, loadcontext, "boxpanel")
		{
			Display = new DisplayProperties(this);
			_listscope = scope;
		}

		protected string _orientation = "horizontal";

		// Pegged children are positioned relative to the scroll offset in OnLayout. The panel
		// therefore needs relayout on scroll whenever _Update counted at least one child with a
		// nonzero peg.
		public override bool NeedsRelayoutOnScroll
		{
			get
			{
				return _pegged > 0;
			}
		}

		// Expression that maps a data item to the object stored in a selection.
		// ConvertSelectionObject evaluates it with the item bound as selectionobject.
		ReferenceObjectZendazoProperty<object> _selectionobjectprop;
		[ZendazoProperty("selectionobject")]
		public object _selectionobjecteq { set { _selectionobjectprop.Set(this, value); } }

		IScope _listscope;

		// Number of children with a nonzero peg, recounted from zero on each _Update.
		int _pegged = 0;

		// Grid-fitted gap between children. The gap actually used is the larger of this and the
		// separator thickness.
		float _spacing;
		DoubleZendazoProperty _spacingprop;
		[ZendazoProperty("spacing", Type = typeof(double))]
		public object __spacingprop { set { _spacingprop.Set(this, value); } }

		// Offset from the scrolled top at which peg level 1 sticks; it seeds pegcache[0] in
		// OnLayout.
		int _pegstart;
		IntZendazoProperty _pegstartprop;
		[ZendazoProperty("pegstart", Type = typeof(int))]
		public object __pegstartprop { set { _pegstartprop.Set(this, value); } }

        // Grid-fitted intrinsic height of the separator drawable, used as its thickness in both
        // orientations.
        float _sepsize;
        string _separatorname;
        StringZendazoProperty _separatorprop;

        [ZendazoProperty("separator", Type = typeof(string))]
        public object Separator { set { _separatorprop.Set(this, value); } }

		// False for horizontal, true for vertical. The primary axis, along which children are
		// stacked, follows this flag.
		protected bool _vertical;
		StringZendazoProperty _orientationprop;
		[ZendazoProperty("orientation", Type = typeof(string))]
		public object __orientationprop { set { _orientationprop.Set(this, value); } }

		System.IDataSource _data;
		DataSourceZendazoProperty _dataprop;
		[ZendazoProperty("data")]
		public object _datasourceeq { set { _dataprop.Set(this, value); } }
		public object property_data { get { return _data; } }

		// Handler for the bound data source's Changed event. It rebuilds the item widgets to match
		// the source and requests layout.
		private void evc_datachanged(System.IDataSource d)
		{
			RefreshDataItems();
			RequestLayout();
		}

		// Registers the item template, of which zero or one is allowed. RefreshDataItems
		// instantiates it once for each data entry that has no child yet.
		[ZendazoChildObject("item", Count = ChildCount.ZeroOrOne)]
		public void AddItemTemplate(Template<BoxPanelItemTemplateInstance> template)
		{
			_template = template;
		}

		// Adopts one template instance and adds its widget. It converts the margin, gravity and
		// size into ChildProps with no peg, records the instance, and binds a fresh context into
		// its scope as ctx.
		public void AddTemplateChild(BoxPanelItemTemplateInstance ti)
		{
			AddChild(ti.Widget);
			ChildProps.Consume(this, ti.Widget, ti.Margin, ti.Gravity, ti.Size, null);
			_items.Add(ti);
			ti.ctx = new BoxPanelItemCtx(_loadcontext.ZendazoContext, _items.Count, this);
			ti.Scope.Set("ctx", ti.ctx);

            // When a separator is configured, only the new last child gets a separator node, since
            // earlier children already have theirs.
            if( _separatorname != null )
            {
                var drawable = Drawable.Parse( _loadcontext, _separatorname );
                _UpdateSepNodes(drawable, _children.Count-1);
            }

			RequestLayout();
		}

		[ZendazoChildObject]
		public void AddChild(Widget c,
			[ZendazoChildProperty("peg", Type = typeof(int))]object peg,
			[ZendazoChildProperty("margin", Type = typeof(Padding))]object margin,
			[ZendazoChildProperty("gravity", Type=typeof(string))]object gravity,
			[ZendazoChildProperty("size", Type=typeof(NullSize))]object size
			)
		{
			// Explicit child path; unlike template items, it accepts a peg value.
			_hasexplicitchildren = true;
			AddChild(c);
			ChildProps.Consume(this, c, margin, gravity, size, peg);
			RequestLayout();
			Dirty();
		}

		// Validates the pairing rules after loading: data and item template must be both present
		// or both absent, and neither may be combined with explicit children. Any violation throws
		// with the widget type and name.
		public void OnLoaded()
		{
			if (_dataprop.IsSet && _template == null)
				throw new Exception(string.Format("{0} '{1}' has <data>, but no <item> template", _widgettype, Name));

			if (!_dataprop.IsSet && _template != null)
				throw new Exception(string.Format("{0} '{1}' has <item> template, but not <data>", _widgettype, Name));

			if (_hasexplicitchildren)
			{
				if (_dataprop.IsSet || _template != null)
					throw new Exception(string.Format("{0} '{1}' has child widgets, but also has a <item> template and/or <data>. You can only have item+data or children, but not both.", _widgettype, Name));
			}
		}

		// Unsubscribes from the data source so that it no longer calls into the disposed panel.
		protected override void _Dispose()
		{
			base._Dispose();
			if (_data != null)
				_data.Changed -= evc_datachanged;
		}

		// Applies dirty properties in a fixed order: child properties first, with a fresh count of
		// pegged children, then the base update, then data, peg start, spacing, separator and
		// orientation. Each step requests layout only when its effective value changes.
		protected override void _Update()
		{
			_pegged = 0;
			int idx = 0;
			while (idx < _children.Count)
			{
				var w = _children.Items[idx++];
				var cp = w.ChildProperties as ChildProps;
				if (cp != null)
				{
					if (cp.IfDirtyDoClean())
						RequestLayout();

					if (cp.PegProp.Value != 0)
						_pegged++;
				}
			}

			base._Update();

			// When the data property changes, the old source's handler is removed before the new
			// one is attached, so the panel listens to at most one source. The item list is then
			// rebuilt.
			if (_dataprop.IfDirtyDoClean())
			{
				if (_data != null)
					_data.Changed -= evc_datachanged;
				
				if (_dataprop.Value == null)
					_data = null;
				else
				{ 
					_data = _dataprop.Value;
					if (_data != null)
						_data.Changed += evc_datachanged;
				}

				RefreshDataItems();
				RequestLayout();
			}

			if (_pegstartprop.IfDirtyDoClean())
			{
				int ps = _pegstartprop.Value;
				if (ps != _pegstart)
				{
					_pegstart = ps;
					RequestLayout();
				}
			}

			if (_spacingprop.IfDirtyDoClean())
			{
				// Spacing is snapped to the pixel grid before the comparison, so values that round
				// to the same grid position cause no relayout.
				float sp = Engine.GridFitClosest((float)_spacingprop.Value);
				if (sp != _spacing)
				{
					_spacing = sp;
					RequestLayout();
				}
			}

            // An explicit separator reparses the drawable and refreshes separator nodes for all
            // children, starting at index 0.
            if (_separatorprop.IfDirtyDoClean())
            {
                string sep = _separatorprop.Value;
                if( _separatorname != sep )
                {
                    _separatorname = sep;
                    var drawable = Drawable.Parse( _loadcontext, _separatorname );

                    _UpdateSepNodes(drawable, 0);
                    RequestLayout();
                }
            }

			if (_orientationprop.IfDirtyDoClean())
			{
				string orie = _orientationprop.Value;
				if (orie != _orientation)
				{
					// The value is trimmed and compared case-insensitively, and anything other
					// than horizontal or vertical throws. If the result matches the current
					// orientation, no layout is requested.
					_orientation = orie.Trim();
					bool isv = false;
					if (_orientation.ToLower() == "vertical")
						isv = true;
					else if (_orientation.ToLower() != "horizontal")
						throw new Exception("orientation property must be horizontal or vertical, instead we got: " + _orientation);

					if (_vertical == isv)
						return;

					_vertical = isv;
					RequestLayout();
				}
			}
		}

		// Style-provided spacing and separator apply only while the matching explicit property is
		// unset, so an explicit value takes precedence over the style.
		protected override void OnStylePropertyChanged()
		{
			base.OnStylePropertyChanged();

			if (!_spacingprop.IsSet)
			{ 
				float sp = Engine.GridFitClosest((float)Style.GetSpacing(_styleproperty.Value, State));
				if (sp != _spacing)
				{
					_spacing = sp;
					RequestLayout();
				}
			}

			if (!_separatorprop.IsSet)
			{
                var sName = Style.GetSeparator(_styleproperty.Value, State);
				if (_separatorname != sName)
                {
					_separatorname = sName; 
					var drawable = Drawable.Parse( _loadcontext, _separatorname );
                    _UpdateSepNodes(drawable, 0);
					RequestLayout();
				}
			}
        }

        // Refreshes the separator thickness from the drawable's height. With at least two
        // children, it then gives every child from idx onward a ChildProps, created with null
        // size, null gravity and zero margin if missing. It also creates or updates that child's
        // separator node under the panel's own node.
        void _UpdateSepNodes( Drawable sepdrawable, int idx )
        {
            if( _sepsize != sepdrawable.IntrinsicSize.Height )
            {
                _sepsize = Engine.GridFitClosest( sepdrawable.IntrinsicSize.Height );
            }

            // With zero or one child there is no gap to separate, so no nodes are created; the
            // thickness is still updated first.
            if( _children.Count <= 1 )
            {
                return;
            }

            EnsureSelfNode();

            while( idx < _children.Count )
            {
                var w = _children.Items[idx++];
                var cp = w.ChildProperties as ChildProps;
                if( cp == null )
                {
                    cp = new ChildProps();
                    cp.SizeProp.Set( this, NullSize.Null );
                    cp.GravityProp.Set( this, null );
                    cp.MarginProp.Set( this, Padding.ZeroPadding );

                    w.ChildProperties = cp;
                }

                cp.sepnode = DrawNode.CreateHelper( this, sepdrawable, State, cp.sepnode, Nodes.Self );
            }
        }

        // Separator nodes of all children after the first, since the first child never has a
        // separator before it.
        IEnumerable<DrawNode> SepNodes
        {
            get
            {
                int idx = 1;
                while( idx < _children.Count )
                {
                    var n = _GetChildSepnode( _children.Items[idx++].ChildProperties as ChildProps );
                    if( n != null )
                        yield return n;
                }
            }
        }

        Padding _GetChildMargin( ChildProps props )
        {
            if( props == null )
                return Padding.ZeroPadding;

            return props.MarginProp.Value.GridFitClosest(Engine.ScaleFactor);
        }

		string _GetChildGravity( ChildProps props )
		{
			if( props == null )
				return null;

			return props.GravityProp.Value;
		}

		// Resolves a child's requested size. The Parent width sentinel, also used when there are
		// no ChildProps, becomes Fill across the stacking axis and Auto along it, e.g. (Fill,
		// Auto) in a vertical panel. Other sizes are grid-fitted at the engine scale factor.
		LayoutSize _GetChildSize( ChildProps props )
		{
			if( props != null )
			{
				if( props.SizeProp.Value.Width == LayoutSize.Parent )
				{
					if( _vertical )
						return LayoutSize.New( LayoutSize.Fill, LayoutSize.Auto );
					else
						return LayoutSize.New( LayoutSize.Auto, LayoutSize.Fill );
				}

				return props.SizeProp.Value.GridFitClosest(Engine.ScaleFactor);
			}

			if( _vertical )
				return LayoutSize.New( LayoutSize.Fill, LayoutSize.Auto );
			else
				return LayoutSize.New( LayoutSize.Auto, LayoutSize.Fill );
		}

		DrawNode _GetChildSepnode( ChildProps props )
		{
			if( props == null )
				return null;

			return props.sepnode;
		}

		// Peg level 0 means not pegged. It is also the result when there are no ChildProps or the
		// peg property was never set.
		void _GetChildPeg( ChildProps props, out int peg )
		{
			peg = 0;
			if( props == null )
				return;

			if( props.PegProp.IsSet )
				peg = (int)props.PegProp.Value;
		}

		// Measures along the primary axis: height when vertical, width otherwise. lastx
		// accumulates the padding, each child's measured extent plus margins, and the gaps between
		// counted children, while maxorth tracks the largest cross-axis extent including margins.
		protected override void OnMeasure(Mezz mw, Mezz mh, RectangleF clip)
		{
			var primarymezz = _vertical ? mh : mw;
			var secondarymezz = _vertical ? mw : mh;
			var p = GetPadding();

			float lastx = 0;
			bool first = true;
			var fillers = new List<Widget>();
			float maxorth = 0;
			bool hasfill = false;

			if( _vertical )
				lastx += p.TotalHeight;
			else
				lastx += p.TotalWidth;
			
			// First pass measures children that are measured at their
			// intrinsic size (not parent or fill).
			int visiblecount = 0;
			int idx = 0;
			while( idx < _children.Count )
			{
				var w = _children.Items[idx++];

				// Invisible children are skipped only when there is no data source. With data,
				// every child is counted, measured and assigned a visible index.
				if( _data == null && !w.ReallyVisible )
					continue;

				// Only template-created children have an entry in _items, so this check keeps
				// explicit children from indexing past the list.
				if( idx - 1 < _items.Count )
					_items[idx - 1].ctx.Display.Index = visiblecount;
				visiblecount++;

				var cp = w.ChildProperties as ChildProps;
				var margins = _GetChildMargin( cp );

				var sz = _GetChildSize(cp);
				if( (_vertical ? sz.Width : sz.Height) == LayoutSize.Fill )
					hasfill = true;

				// Each counted child after the first adds one gap of max(_spacing, _sepsize); e.g.
				// spacing 4 with a 1-pixel separator adds 4.
				if( !first )
					lastx += Math.Max(_spacing, _sepsize);
				else
					first = false;

				// Children that fill the primary axis are measured after all others, because their
				// size depends on the space the others leave.
				if( (_vertical ? sz.Height : sz.Width) == LayoutSize.Fill )
				{
					// fill size children we measure later
					fillers.Add( w );
					continue;
				}

				var wiresize = sz;

				if( primarymezz.Spec == MeasureSpec.Exactly )
				{
					if( _vertical )
					{
						Mezz.MeasureChild( w, margins, wiresize, mw, p.TotalWidth, mh, lastx, clip );
						maxorth = Math.Max(maxorth, w.MeasuredWidth + margins.TotalWidth);
                    }
					else
					{
						Mezz.MeasureChild( w, margins, wiresize, mw, lastx, mh, p.TotalHeight, clip );
						maxorth = Math.Max(maxorth, w.MeasuredHeight + margins.TotalHeight);
					}
				}
				else // Unspecified, just measure as big as needed in the primary direction
				{
					if( _vertical )
					{
						Mezz.MeasureChild( w, margins, wiresize, mw, p.TotalWidth, mh, lastx, clip );
						maxorth = Math.Max(maxorth, w.MeasuredWidth + margins.TotalWidth);
					}
					else
					{
						Mezz.MeasureChild( w, margins, wiresize, mw, lastx, mh, p.TotalHeight, clip );
						maxorth = Math.Max(maxorth, w.MeasuredHeight + margins.TotalHeight);
					}
				}

               if( _vertical )
					lastx += w.MeasuredHeight + margins.TotalHeight;
				else
					lastx += w.MeasuredWidth + margins.TotalWidth;
			}

			Display.Count = visiblecount;

			// Now do parent size items, if we are not exactly measured in primary direction
			if( primarymezz.Spec != MeasureSpec.Exactly )
			foreach( var w in fillers )
			{
				var cp = w.ChildProperties as ChildProps;
				var margins = _GetChildMargin( cp );
				var sz = _GetChildSize(cp);

				if( _vertical )
					sz.Height = LayoutSize.Auto;
				else
					sz.Width = LayoutSize.Auto;

				if( _vertical )
				{
					Mezz.MeasureChild( w, margins, sz, mw, p.TotalWidth, mh, lastx, clip );
					maxorth = Math.Max(maxorth, w.MeasuredWidth + margins.TotalWidth);
				}
				else
				{
					if( Debug )
						Base.Log.WriteInfo("measuring {0}, childp {1}, sz {2}, mw {3}, vsize{4}, mh {5}", w.Name, margins, sz, mw, lastx, mh);
					Mezz.MeasureChild( w, margins, sz, mw, lastx, mh, p.TotalHeight, clip );
					maxorth = Math.Max(maxorth, w.MeasuredHeight + margins.TotalHeight);
				}

				if( _vertical )
					lastx += w.MeasuredHeight + margins.TotalHeight;
				else
					lastx += w.MeasuredWidth + margins.TotalWidth;
			}

			// "Fill" children have greedy primary size measurement
			// divide up remaining space
			if( primarymezz.Spec == MeasureSpec.Exactly )
			{
				int i = fillers.Count;
				foreach( var w in fillers )
				{
					var cp = w.ChildProperties as ChildProps;
					var sz = _GetChildSize(cp);
					var margins = _GetChildMargin( cp );

					var space = Engine.GridFitClosest(Math.Max( 0, primarymezz.Span - lastx ) / (i--));

					if( _vertical )
					{
						Mezz.MeasureChild( w, margins, sz, mw, p.TotalWidth, Mezz.Exactly(space), 0, clip );
						maxorth = Math.Max(maxorth, w.MeasuredWidth + margins.TotalWidth);
					}
					else
					{
						Mezz.MeasureChild( w, margins, sz, Mezz.Exactly(space),  0, mh, p.TotalHeight, clip );
						maxorth = Math.Max(maxorth, w.MeasuredHeight + margins.TotalHeight);
					}

					if( _vertical )
						lastx += w.MeasuredHeight + margins.TotalHeight;
					else
						lastx += w.MeasuredWidth + margins.TotalWidth;
				}
			}

			// Now second pass measures fill-size children
			if( hasfill && secondarymezz.Spec != MeasureSpec.Exactly )
			{
				idx = 0;
				while( idx < _children.Count )
				{
					var w = _children.Items[idx++];
					var cp = w.ChildProperties as ChildProps;

					if( !w.ReallyVisible )
						continue;

					if( _vertical )
						if( _GetChildSize(cp).Width == LayoutSize.Fill )
						{
							Mezz.MeasureChild( w, Padding.ZeroPadding, _GetChildSize(cp), Mezz.Exactly(maxorth), 0, Mezz.Exactly(w.MeasuredHeight), 0, clip );
							continue;
						}

					if( !_vertical )
						if( _GetChildSize(cp).Height == LayoutSize.Fill )
							Mezz.MeasureChild( w, Padding.ZeroPadding, _GetChildSize(cp), Mezz.Exactly(w.MeasuredWidth), 0, Mezz.Exactly(maxorth), 0, clip );
				}
			}

			// The final size resolves both accumulated extents against the measure specs, after
			// adding padding to the cross extent.
			lastx = Mezz.Resolve( lastx, primarymezz, Engine );
			
			if( _vertical )
				maxorth += p.TotalWidth;
			else
				maxorth += p.TotalHeight;

			// How big do we want to be...
			if( _vertical )
				SetMeasureSize( Mezz.Resolve(maxorth, mw, Engine), lastx );
			else
				SetMeasureSize( lastx, Mezz.Resolve(maxorth, mh, Engine));
		}

		// Places children in three steps. First it computes each visible child's natural position
		// from gravity and shows or hides separators. Then it lays out unpegged children directly,
		// and, in vertical panels, lays out pegged children so they stick below the scrolled top.
		protected override void OnLayout(float ox, float oy, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(ox, oy, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			var p = GetPadding();

			float tl = ox + p.Left;
			float tt = oy + p.Top;

			float x, y;

			var pegged = new List<System.Tuple<Widget, int, float, float>>();

			bool first = true;
			int idx = 0;
			while( idx < _children.Count ) 
			{
				var c = _children.Items[idx++];
				var cp = c.ChildProperties as ChildProps;

				// Hidden children also hide their separator, so no stray separator is drawn where
				// they would be.
				if( !c.ReallyVisible )
				{
					if( _GetChildSepnode(cp) != null )
						_GetChildSepnode(cp).Hide();

					continue;
				}

				var props = _GetChildMargin(cp);

				if( !first )
				{
					if( _GetChildSepnode(cp) != null )
					{
						// The separator is centred in the gap. E.g. spacing 10 and separator 2
						// give thickness (10 - 2) / 2 = 4, so it is drawn from 4 to 6 within the
						// gap.
						float thickness = Engine.GridFitClosest((Math.Max(_spacing, _sepsize)-_sepsize) / 2);
                        if( thickness < 0 )
                            thickness = 0;
						if( _vertical )
							_GetChildSepnode(cp).Show( Nodes.Self, ox, tt+thickness, w, _sepsize, BaseThickness );
						else
							_GetChildSepnode(cp).Show( Nodes.Self, tl+thickness, oy, _sepsize, h, BaseThickness );
					}

					if( _vertical )
					{
						tt += Math.Max(_spacing, _sepsize);
                    }
					else
					{
                        tl += Math.Max(_spacing, _sepsize);
					}
				}
				else
				{
					first = false;
					if( _GetChildSepnode(cp) != null )
						_GetChildSepnode(cp).Hide();
				}

				// In a vertical panel, gravity only chooses the horizontal position: left
				// variants, right variants, or centred for any other or null value. The stored x
				// already includes the left margin; the top margin is added later.
				if( _vertical )
				{
					int peg;
					_GetChildPeg(cp, out peg);

					if( _GetChildGravity(cp) == "topleft" || _GetChildGravity(cp) == "middleleft" || _GetChildGravity(cp) == "bottomleft" )
					{
						x = tl + props.Left;
						pegged.Add( System.Tuple.Create(c, peg, x, tt) );

					}
					else if( _GetChildGravity(cp) == "topright" || _GetChildGravity(cp) == "middleright" || _GetChildGravity(cp) == "bottomright" )
					{
						x = tl + (w - p.TotalWidth) - (props.Right + c.MeasuredWidth);
						pegged.Add( System.Tuple.Create(c, peg, x, tt) );
					}
					else
					{
                        float space = c.MeasuredWidth + props.TotalWidth;
                        x = Engine.GridFitDown( tl + (w - p.TotalWidth) / 2 + props.Left - space / 2);
						pegged.Add( System.Tuple.Create(c, peg, x, tt) );
					}

					tt += props.Top + c.MeasuredHeight +  props.Bottom;
				}
				else // not _vertical
				{
					int peg;
					_GetChildPeg(cp, out peg);

					// In a horizontal panel, gravity chooses the vertical position: top variants,
					// bottom variants, or centred otherwise. The stored x is the slot start, so
					// the left margin is added later.
					if( _GetChildGravity(cp) == "topleft" || _GetChildGravity(cp) == "topright" || _GetChildGravity(cp) == "topcenter" )
					{
						y = tt + props.Top;
						pegged.Add( System.Tuple.Create(c, peg, tl, y) );
					}
					else if( _GetChildGravity(cp) == "bottomleft" || _GetChildGravity(cp) == "bottomcenter" || _GetChildGravity(cp) == "bottomright" )
					{
						y = tt + (h - p.TotalHeight) - (props.Bottom + c.MeasuredHeight);
						pegged.Add( System.Tuple.Create(c, peg, tl, y) );
					}
					else
					{
                        float space = c.MeasuredHeight + props.TotalHeight;
                        y = Engine.GridFitDown( tt + (h-p.TotalHeight) / 2 + props.Top - space / 2);
						pegged.Add( System.Tuple.Create(c, peg, tl, y) );
					}

					tl += props.Left + c.MeasuredWidth + props.Right;
				}
			}

			// Second pass lays out unpegged items
			// and collects the pegged ones
			var offscreen = new List<System.Tuple<Widget, int, float, float>>();
			// Every entry with peg 0 is laid out at its grid-fitted position, adding the
			// stacking-axis margin that the first pass left out. Pegged entries are deferred.
			foreach( var pegchild in pegged )
			{
				if( pegchild.Item2 == 0 ) // not pegged
				{
					var c = pegchild.Item1;
					var cp = c.ChildProperties as ChildProps;
					var props = _GetChildMargin(cp);

					x = Engine.GridFitClosest(pegchild.Item3);
					if( !_vertical )
						x += props.Left;

					y = Engine.GridFitClosest(pegchild.Item4);
					if( _vertical )
						y += props.Top;

					c.Layout( x, y, c.MeasuredWidth, c.MeasuredHeight,
							  scrolledx, scrolledy, clipx, clipy, clipw, cliph );
				}
				else
					offscreen.Add(pegchild);
			}

			// Do pegged offscreen items (virtualiztion)
			var offscreenpegged = new List<System.Tuple<Widget, int, float, float>>();
			// pegcache[n] is the y at which a child of peg level n+1 sticks. Level 1 sticks at the
			// scrolled top plus _pegstart, and each stuck child pushes the line for the next level
			// down by its height and vertical margins.
			if( _vertical )
			{
				var pegcache = new float[20];
				pegcache[0] = oy + scrolledy + _pegstart;

				y = oy + p.Top;

				idx = 0;
				while( idx < offscreen.Count ) 
				{
					var pegchild = offscreen[idx++];
					var c = pegchild.Item1;
					var peg = pegchild.Item2;

					x = Engine.GridFitClosest(pegchild.Item3);
					y = Engine.GridFitClosest(pegchild.Item4);

					var cp = c.ChildProperties as ChildProps;
					var props = _GetChildMargin(cp);

					// A pegged child whose natural y has reached or passed the line for its level
					// is stuck there. Otherwise it is laid out at its natural position plus its
					// top margin.
					if( y - pegcache[peg-1] <= 0 )
					{
						offscreenpegged.Add( System.Tuple.Create(c, peg, x, pegcache[peg-1]) );
						pegcache[peg] = pegcache[peg-1] + props.Top + c.MeasuredHeight + props.Bottom;
					}
					else
					{
						c.Layout( x, y+props.Top, c.MeasuredWidth, c.MeasuredHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph );

						y += props.Top + c.MeasuredHeight + props.Bottom;
					}

				}

				// Now view-sort off-screen pegged
				idx = 0;
				while( idx < offscreenpegged.Count ) 
				{
					var pegchild = offscreenpegged[idx++];
					var c = pegchild.Item1;
					int peg = pegchild.Item2;

					x = Engine.GridFitClosest(pegchild.Item3);
					y = Engine.GridFitClosest(pegchild.Item4);

					// A stuck child is laid out at its stuck position unless some entry of
					// offscreen, from position idx onward, has a smaller peg level p2 and lies at
					// or above pegcache[p2]. In that case the child is laid out at y = -1000
					// instead.
					bool dober = true;
					int j = idx;

					while( j < offscreen.Count )
					{
						var pc2 = offscreen[j++];
						var p2 = pc2.Item2;
						var y2 = pc2.Item4;

						if( p2 >= peg )
							continue;

						if( y2 - pegcache[p2] <= 0)
						{
							dober = false;
							break;
						}
					}

					if( dober )
					{
						c.Layout( x, y, c.MeasuredWidth, c.MeasuredHeight,
							      scrolledx, scrolledy, clipx, clipy, clipw, cliph );
					}
					else
					{
						y = -1000f;
						c.Layout( x, y, c.MeasuredWidth, c.MeasuredHeight,
							      scrolledx, scrolledy, clipx, clipy, clipw, cliph );
					}
				}
			} // vertical
		}

		// Visibility changes alter which children get gaps and separators, so layout is requested.
		protected override void OnChildVisibilityChanged(Widget child)
		{
			RequestLayout();
		}

		// Synchronises template items with the data source. Existing items take the entry at their
		// index, or are cleared when past the end; missing items are instantiated for the
		// remaining entries; surplus children are removed from the end and disposed. With no data
		// source, every item's data is cleared, and since count stays 0, every child is removed.
		void RefreshDataItems()
		{
			int i = 0;
			int count = 0;
			if( _data == null )
			{
				while( i < _items.Count )
				{
					_items[i++].ctx.Data = null;
				}
			}
			else
			{
				while( i < _items.Count )
				{
					var ctx = _items[i++];
					if( ctx.ctx.Data != null )
					{
						if( ctx.ctx.Index < _data.Count )
							ctx.ctx.Data = _data[ctx.ctx.Index];
						else
							ctx.ctx.Data = null;
					}
					else
					{
						if( ctx.ctx.Index < _data.Count )
							ctx.ctx.Data = _data[ctx.ctx.Index];
					}
				}

				count = _data.Count;

				// i starts at the number of existing items. E.g. 3 items and 5 entries create
				// items for entries 3 and 4, each given its zero-based index and data item.
				for( ; i < count; ++i )
				{
					if( i >= _children.Count )
					{
						var ti = _template.Instantiate();
						AddTemplateChild( ti );
						_items[_items.Count-1].ctx.Index = i;
						_items[_items.Count-1].ctx.Data = _data[i];
					}
				}
			}

			// Removes children from the end until the child count equals the entry count. Each
			// removal also drops the matching last _items entry and hides its separator.
			while( count < _children.Count )
			{
				var c = _children.Items[_children.Count-1];
				var cp = c.ChildProperties as ChildProps;
				if( _GetChildSepnode(cp) != null )
					_GetChildSepnode(cp).Hide();
				RemoveChild(c);
				c.Dispose();
				_items.RemoveAt(_items.Count-1);
			}
		}

        // Maps a data item to its selection object. When selectionobject is set, the item is bound
        // as selectionobject in the panel scope and the cached value is cleared, so the expression
        // is re-evaluated for that item. Otherwise the item itself is used.
        object ConvertSelectionObject( object o )
        {
            if( _selectionobjectprop.IsSet )
            {
                _listscope.Set( "selectionobject", o );
                _selectionobjectprop.ClearCache();
                return _selectionobjectprop.Value;
            }

            return o;
        }

        // Toggles one object in the selection and records it as the anchor for later range clicks.
        public void SelectionClick( Selection selection, object o, string type )
		{
            o = ConvertSelectionObject(o);
			
            selection.Toggle( o, type );
			selection.LastObject = o;
		}

		// Applies a range between the anchor (selection.LastObject) and the clicked object, in
		// data-source order and including both ends. Every object in the range is added if the
		// clicked object was unselected, or removed if it was selected. Objects are compared by
		// reference.
		public void SelectionClickRange( Selection selection, object o, string type )
		{
            object startobject = ConvertSelectionObject(o);
			object lastobject = selection.LastObject;

			// With no anchor, or the anchor clicked again, this acts as a single toggle. o is
			// passed unconverted because SelectionClick converts it itself.
			if( lastobject == null || startobject == lastobject )
			{
				SelectionClick( selection, o, type );
				return;
			}

			// The anchor moves to the clicked object before the range is applied; the previous
			// anchor is kept in lastobject.
			selection.LastObject = startobject;

			bool doingrange = true;
			int idx = 0;

			bool wassel = selection.Contains(startobject);

			// The scan starts the range at whichever end comes first. If that is the anchor, the
			// ends are swapped so the loop stops at the clicked object. E.g. data A, B, C, D with
			// anchor B and an unselected click on D: B, C and D are added, and the loop breaks at
			// D.
			while( idx < _data.Count )
			{
				object c = ConvertSelectionObject(_data[idx++]);

				if( doingrange )
				{
					if( c == lastobject )
					{
						doingrange = false;
						if( wassel )
							selection.Remove( c );
						else
                            selection.Add( c, type );

						var tmp = lastobject;
						lastobject = startobject;
                        startobject = tmp;
					}
					else if( c == startobject )
					{
						doingrange = false;
						if( wassel )
							selection.Remove( c );
						else
                            selection.Add( c, type );
					}
				}
				else
				{
					if( wassel )
						selection.Remove( c );
					else
                        selection.Add( c, type );
					if( c == lastobject )
						break;
				}
			}
		}
	}
}
