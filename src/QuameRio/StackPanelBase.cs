/*
 * Overlays its children in one rectangle: every child is measured against the panel's full space
 * and placed by its own gravity and margin, so children share the same area instead of following
 * one another. Children come either from markup, with per-child margin, gravity and size held in
 * ChildProps, or from an item template instantiated once per entry of a data source; OnLoaded
 * rejects any mix of the two. _Update cleans child properties and rebinds the data source, whose
 * Changed event triggers RefreshDataItems to grow, shrink and rebind the template instances. In
 * data mode _items and _children stay index-aligned, and removal always takes the last of both.
 */
using System;
using System.Drawing;
using Base;
using Cola;
using System.Collections.Generic;
using Zendazo.Runtime;
using Zendazo;

namespace QuameRio
{
	public class StackPanelBase:RawContainer
	{
		/// <summary>
		/// Per-child layout settings. A child without ChildProps gets a zero margin, a Fill × Fill
		/// size and null gravity, which layout treats as middlecenter.
		/// </summary>
		public class ChildProps
		{
			public LayoutSizeZendazoProperty SizeProp;
			public GravityZendazoProperty GravityProp;
			public PaddingZendazoProperty MarginProp;

			public ChildProps()
			{
				SizeProp = new LayoutSizeZendazoProperty(LayoutSize.Fill, LayoutSize.Fill);
			}

			/// <summary>
			/// All three calls run before the results are combined, so every dirty property is
			/// cleaned even when an earlier one has already reported a change.
			/// </summary>
			public bool IfDirtyDoClean()
			{
				bool sizedirty = SizeProp.IfDirtyDoClean();
				bool gravitydirty = GravityProp.IfDirtyDoClean();
				bool marginsdirty = MarginProp.IfDirtyDoClean();
				return sizedirty || gravitydirty || marginsdirty;
			}

			/// <summary>
			/// Skips creating ChildProps when gravity is null and margin and size hold their
			/// default values, which leaves the child on the defaults.
			/// </summary>
			public static void Consume(StackPanelBase parent, Widget c, object margin, object gravity, object size)
			{
				if(gravity == null && margin is Padding && (Padding)margin == default(Padding) && size is NullSize && (NullSize)size == default(NullSize))
					return;
				var props = new StackPanelBase.ChildProps();
				props.SizeProp.Set(parent, size);
				props.GravityProp.Set(parent, gravity);
				props.MarginProp.Set(parent, margin);
				c.ChildProperties = props;
			}
		}

		/// <summary>
		/// Template instances in the same order as the children they created; RefreshDataItems
		/// relies on index i of _items matching child i.
		/// </summary>
		protected Template<StackPanelItemTemplateInstance> _template;
		List<StackPanelItemTemplateInstance> _items = new List<StackPanelItemTemplateInstance>();
		/// <summary>
		/// Set by markup children; OnLoaded uses it to reject mixing them with &lt;data&gt; or an
		/// &lt;item&gt; template.
		/// </summary>
		bool _hasexplicitchildren;
		IDataSource _data;
		protected DataSourceZendazoProperty _dataprop;

		public StackPanelBase(Engine engine, LoadContext loadcontext, string widgettype):base(engine,loadcontext, widgettype)
		{
		}

		protected override void _Dispose ()
		{
			base._Dispose ();
			if(_data!=null)
				_data.Changed-=evc_datachanged;
			_dataprop.Dispose ();
		}
		public object property_data
		{
			get
			{
				return _data;
			}
		}
		/// <summary>
		/// A change in the data source rebinds, adds or removes template items before a new layout.
		/// </summary>
		void evc_datachanged(IDataSource d)
		{
			RefreshDataItems ();
			RequestLayout();
		}
		/// <summary>
		/// The instance's own margin, gravity and size go through the same Consume rule as markup
		/// children, and its ctx is stored in the item's scope as "ctx".
		/// </summary>
		public void AddTemplateChild(StackPanelItemTemplateInstance ti)
		{
			AddChild(ti.Widget);
			ChildProps.Consume(this,ti.Widget,ti.Margin, ti.Gravity, ti.Size);
			_items.Add (ti);
			ti.ctx = new StackPanelItemCtx (_loadcontext.ZendazoContext, _items.Count, this);
			ti.Scope.Set ("ctx", ti.ctx);
		}
		[ZendazoChildObject]
		public void AddChild(Widget c, [ZendazoChildProperty("margin", Type=typeof(Padding))] object margin,
			[ZendazoChildProperty("gravity", Type=typeof(string))] object gravity,
			[ZendazoChildProperty("size", Type=typeof(NullSize))] object size)
		{
			_hasexplicitchildren = true;
			AddChild (c);
			ChildProps.Consume(this,c,margin, gravity, size);
			RequestLayout ();
			Dirty ();
		}

		/// <summary>
		/// Validation after loading: &lt;data&gt; and an &lt;item&gt; template must come together,
		/// and neither may be combined with explicit child widgets; any violation throws with the
		/// panel's name.
		/// </summary>
		public void OnLoaded()
		{
			if (_dataprop.IsSet && _template == null)
			{
				throw new Exception (string.Format ("stackpanel '{0}' has <data>, but no <item> template", Name));
			}
			if (!_dataprop.IsSet && _template != null)
			{
				throw new Exception (string.Format ("stackpanel '{0}' has <item> template, but not <data>", Name));
			}
			if (_hasexplicitchildren)
			{
				if (_dataprop.IsSet || _template != null)
				{
					throw new Exception (string.Format ("stackpanel '{0}' has child widgets, but also has a <item> template and/or <data>. You can only have item+data or children, but not both.", Name));
				}
			}
		}


		protected override void _Update ()
		{
			// Child properties are cleaned before base._Update; a failure is logged with this
			// panel's name and then rethrown.
			for (int i = 0; i < _children.Count; i++)
			{
				var child = _children.Items [i];
				var props = child.ChildProperties as ChildProps;

				try
				{
					if (props != null)
					{
						if (props.IfDirtyDoClean ())
							RequestLayout ();
					}
				}
				catch
				{
					Log.WriteError ("failed to clean childproperty on widget {0}", Name);
					throw;
				}
			}

			base._Update ();
			// Replacing the data source unsubscribes from the old one first, so that source no
			// longer refreshes this panel; the panel then subscribes to the new source and
			// rebuilds the items.
			if(_dataprop.IfDirtyDoClean())
			{
				if(_data!=null)
					_data.Changed-=evc_datachanged;
				if(_dataprop.Value==null)
					_data = null;
				else
				{
					_data = _dataprop.Value;
					if(_data!=null)
						_data.Changed+=evc_datachanged;
				}
				RefreshDataItems();
				RequestLayout ();
			}
		}

		Padding _GetChildMargin(ChildProps props)
		{
			if (props == null)
				return Padding.ZeroPadding;
			return props.MarginProp.Value.GridFitClosest (Engine.ScaleFactor);
		}
		string _GetChildGravity(ChildProps props)
		{
			if (props == null)
				return null;
			return props.GravityProp.Value;
		}
		LayoutSize _GetChildSize(ChildProps props)
		{
			if (props == null)
				return LayoutSize.New (LayoutSize.Fill, LayoutSize.Fill);
			return props.SizeProp.Value.GridFitClosest (Engine.ScaleFactor);
		}
		/// <summary>
		/// The measured size is the largest value, over the measured children, of panel padding
		/// plus child margin plus child size. When the panel's own spec is exact and a child fills
		/// an axis, the child is given that exact span. Data-bound children are measured even when
		/// they are not visible.
		/// </summary>
		protected override void OnMeasure (Mezz w, Mezz h, RectangleF clip)
		{
			Padding padding = GetPadding ();
			float measuredwidth = padding.TotalWidth;
			float measuredheight = padding.TotalHeight;
			for (int i = 0; i < _children.Count; i++)
			{
				Widget child = _children.Items [i];
				ChildProps childprops = child.ChildProperties as ChildProps;
				LayoutSize childsize = _GetChildSize (childprops);
				if (_data != null || child.ReallyVisible)
				{
					// take map padding + item margin into account
					var margin = padding + _GetChildMargin (childprops);
					var hspec = w;
					var vspec = h;

					if (w.Spec == MeasureSpec.Exactly)
						if (childsize.Width == LayoutSize.Fill)
							hspec = Mezz.Exactly (w.Span);
					if (h.Spec == MeasureSpec.Exactly)
						if (childsize.Height == LayoutSize.Fill)
							vspec = Mezz.Exactly (h.Span);

					Mezz.MeasureChild (child, margin, childsize, hspec, 0, vspec, 0, clip);

					// Example: padding 5 and a child margin of 10 on each side combine to 15 + 15
					// = 30, so a child 80 wide needs 110.
					measuredwidth = Math.Max (margin.TotalWidth + child.MeasuredWidth, measuredwidth);
					measuredheight = Math.Max (margin.TotalHeight + child.MeasuredHeight, measuredheight);
				}
			}
			SetMeasureSize (Mezz.Resolve (measuredwidth, w, Engine), Mezz.Resolve (measuredheight, h, Engine));
		}
		protected override void OnLayout (float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout (x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			Padding padding = GetPadding ();
			for (int i = 0; i < _children.Count; i++)
			{
				Widget child = _children.Items [i];
				var childprops = child.ChildProperties as ChildProps;
				if (child.ReallyVisible)
				{
					// take map padding into account
					var margin = padding + _GetChildMargin (childprops);
					float deltax = 0;
					float deltay = 0;
					// Half the child's outer size, used to center it. Example, middlecenter with w
					// 100, a margin of 10 on each side and a child 40 wide: offsetx = (20 + 40) /
					// 2 = 30 and deltax = 10 + 50 - 30 = 30, so the child spans 30 to 70. A
					// gravity string not listed below leaves both deltas at 0.
					float offsetx = (margin.TotalWidth + child.MeasuredWidth) / 2;
					float offsety = (margin.TotalHeight + child.MeasuredHeight) / 2;
					string gravity = _GetChildGravity (childprops);
					if (gravity == "topleft")
					{
						deltax = margin.Left;
						deltay = margin.Top;
					}
					else if (gravity == "topcenter")
					{
						deltax = Engine.GridFitClosest (margin.Left + w / 2 - offsetx);
						deltay = margin.Top;
					}
					else if (gravity == "topright")
					{
						deltax = Engine.GridFitClosest (w - (margin.Right + child.MeasuredWidth));
						deltay = margin.Top;
					}
					else if (gravity == "middleleft")
					{
						deltax = margin.Left;
						deltay = Engine.GridFitClosest (margin.Top + h / 2 - offsety);
					}
					else if (gravity == null || gravity == "middlecenter")
					{
						deltax = Engine.GridFitClosest (margin.Left + w / 2 - offsetx);
						deltay = Engine.GridFitClosest (margin.Top + h / 2 - offsety);
					}
					else if (gravity == "middleright")
					{
						deltax = w - (margin.Right + child.MeasuredWidth);
						deltay = Engine.GridFitClosest (margin.Top + h / 2 - offsety);
					}
					else if (gravity == "bottomleft")
					{
						deltax = margin.Left;
						deltay = h - (margin.Bottom + child.MeasuredHeight);
					}
					else if (gravity == "bottomcenter")
					{
						deltax = Engine.GridFitClosest (margin.Left + w / 2 - offsetx);
						deltay = h - (margin.Bottom + child.MeasuredHeight);
					}
					else if (gravity == "bottomright")
					{
						deltax = w - (margin.Right + child.MeasuredWidth);
						deltay = h - (margin.Bottom + child.MeasuredHeight);
					}
					child.Layout (x + deltax, y + deltay, child.MeasuredWidth, child.MeasuredHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
				}
			}
			// With scissor on, the self node's clip rectangle is kept equal to the layout
			// rectangle, and the node is marked dirty only when that rectangle changes.
			if (_scissor)
			{
				var sc = new RectangleF (x, y, w, h);
				EnsureSelfNode ();
				if (Nodes.Self.Scissor != sc)
				{
					Nodes.Self.Scissor = sc;
					Nodes.Self.MarkDirty ();
				}
			}
		}

		[ZendazoProperty("scissor")]
		public bool _scissor { get; set;}
		protected override void OnChildVisibilityChanged(Widget child)
		{
			RequestLayout ();
		}
		/// <summary>
		/// Brings the template instances in line with the data. Existing items are rebound by their
		/// stored index, missing ones are instantiated and appended, and surplus ones are removed
		/// and disposed from the end. Example: with five items and a source now holding three,
		/// items 3 and 4 get null Data and are then removed; with seven entries, items 0 to 4 are
		/// rebound and two new instances get indices 5 and 6.
		/// </summary>
		void RefreshDataItems()
		{
			int datacount = 0;
			// With no source, every item loses its data, and since datacount stays 0, every child
			// is removed and disposed.
			if (_data == null)
			{
				// clear item data
				for (int i = 0; i < _items.Count; i++)
				{
					_items [i].ctx.Data = null;
				}
				// remove template items
				while (datacount < _children.Count)
				{
					Widget c = _children.Items [_children.Count - 1];
					RemoveChild (c);
					c.Dispose ();
					_items.RemoveAt (_items.Count - 1);
				}
				return;
			}

			datacount = _data.Count;

			// do a quick '1-pass' refresh, where if the data lines up directly with
			// the data items, no adding or removing will be necessary

			// go through our item collection and clear those that don't line up with data item. This will
			// let us use them later
			for (int i = 0; i < _items.Count; i++)
			{
				var item = _items [i];
				if(item.ctx.Data!=null)
				{
					if (item.ctx.Index < _data.Count)
					{
						item.ctx.Data = _data [item.ctx.Index];
					}
					else
					{
						item.ctx.Data = null;
					}
				}
				else if (item.ctx.Index < _data.Count)
				{
					item.ctx.Data = _data [item.ctx.Index];
				}
			}

			// add any remaining items that we need
			for (int i = 0; i < datacount; i++)
			{
				// Only indices beyond the current child count need new instances; each one gets
				// its index and entry right after it is added.
				if (i >= _children.Count)
				{
					AddTemplateChild(_template.Instantiate());
					_items[_items.Count-1].ctx.Index = i;
					_items[_items.Count-1].ctx.Data = _data [i];
				}
			}

			// remove any items that we don't have data for
			while (datacount < _children.Count)
			{
				Widget c = _children.Items [_children.Count - 1];
				RemoveChild (c);
				c.Dispose ();
				_items.RemoveAt (_items.Count - 1);
			}

		}
	}
}
