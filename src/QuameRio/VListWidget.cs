/*
 * Shows a vertical list of template-built rows that only builds and lays out the rows whose span
 * crosses the clip rectangle. _Update applies changes to the data, spacing, separator and
 * row-height properties, and then FixRowHeights rebuilds a table of per-row and running heights
 * plus _totalheight, which OnMeasure reports. On each layout pass, OnLayout walks every data
 * index, hands row widgets from _rows to the visible indices in order, creates more from the
 * template when it runs out, and hides the rest. Selection clicks map each item through the
 * optional selectionobject expression before toggling or range-selecting it.
 */
using Base;
using Cola;
using System;
using System.Collections.Generic;
using Zendazo.Runtime;
using Zendazo;

namespace QuameRio
{
	/// <summary>
	/// ConvertSelectionObject writes selectionobject into the list scope from code, and
	/// FixRowHeights writes row_height_index, before the dependent properties are read again.
	/// </summary>
	[ZendazoObject("vlist",ScopeNoDepsVariables=new[]{ "row_height_index", "selectionobject" })]
	public class VListWidget : RawContainer
	{
		// The scope this widget was built in, which FixRowHeights and ConvertSelectionObject write
		// variables into.
		IScope _listscope;
		IDataSource _data;
		// Height of all rows and separators plus the vertical padding, set by FixRowHeights and
		// reported by OnMeasure.
		float _totalheight;
		// Grid-fitted height of the separator drawable; the gap between rows is the larger of this
		// and _spacing.
		float _sepsize;
		float _spacing;
		string _separatorname;
		StringZendazoProperty _separatorprop;
		DoubleZendazoProperty _spacingprop;
		DoubleZendazoProperty _rowheightprop;
		DoubleZendazoProperty _eachrowheightprop;
		ReferenceObjectZendazoProperty<object> _selectionobjectprop;
		DataSourceZendazoProperty _dataprop;
		// Row widgets made from the template; OnLayout reuses them from index 0 on every pass and
		// hides those it does not need.
		List<VListChildProperties> _rows = new List<VListChildProperties>();

		Template<ListRowTemplateInstance> _template;
		[ZendazoChildObject("row",Count=ChildCount.One)]
		public void AddRowTemplate(Template<ListRowTemplateInstance> template)
		{
			_template=template;
		}

		[ZendazoConstructor]
		public VListWidget(Engine engine, LoadContext loadcontext, IScope scope): base(engine,loadcontext,"vlist") {
			_listscope=scope;
		}

		// Detaching from Changed stops the data source from calling back into a disposed widget.
		protected override void _Dispose() {
			base._Dispose();
			if(_data!=null)
				_data.Changed-=evc_datachanged;
			_separatorprop.Dispose();
			_spacingprop.Dispose();
			_rowheightprop.Dispose();
			_eachrowheightprop.Dispose();
			_selectionobjectprop.Dispose();
			_dataprop.Dispose();
		}

		// Style values apply only while the matching property is not set explicitly; a change
		// forces the row-height property dirty so the next _Update rebuilds the height table.
		protected override void OnStylePropertyChanged() {
			base.OnStylePropertyChanged();

			if(!_spacingprop.IsSet) {
				var spacing=Engine.GridFitClosest((float)Style.GetSpacing(_styleproperty.Value,State));
				if(spacing!=_spacing) {
					_spacing=spacing;
					_rowheightprop.ForceDirty(this);
				}
			}

			if(!_separatorprop.IsSet) {
				var sep=Style.GetSeparator(_styleproperty.Value,State);
				if(_separatorname!=sep) {
					_separatorname=sep;
					_UpdateSepNodes(Drawable.Parse(_loadcontext,sep));
					_rowheightprop.ForceDirty(this);
				}
			}
		}

		// Refreshes the separator size and rebuilds the separator node on every child from the
		// second one on; the first child is skipped.
		void _UpdateSepNodes(Drawable sepdrawable) {
			var sepsize=Engine.GridFitClosest(sepdrawable.IntrinsicSize.Height);
			if(_sepsize != sepsize) {
				_sepsize=sepsize;
			}

			if(_children.Count>1) {
				int index = 1;
				while(index < _children.Count) {
					var props=(VListChildProperties)_children.Items[index++].ChildProperties;
					props.sepnode=DrawNode.CreateHelper(this,sepdrawable,State,props.sepnode,Nodes.Self);
				}
			}
		}

		// height is the row's own height, and accumulated_height is the row's bottom edge measured
		// from the top of the content, including every separator gap above it.
		struct _RowHeightInfo {
			public float height;
			public float accumulated_height;
		}
		_RowHeightInfo[] _rowheights = new _RowHeightInfo[16];

		[ZendazoProperty("spacing",Type=typeof(double))]
		public object __spacingprop { set { _spacingprop.Set(this,value); } }

		[ZendazoProperty("separator",Type=typeof(string))]
		public object Separator { set { _separatorprop.Set(this,value); } }

		[ZendazoProperty("rowheight",Type=typeof(double))]
		public object _rowheighteq { set { _rowheightprop.Set(this,value); } }

		[ZendazoProperty("eachrowheight",Type=typeof(double))]
		public object _eachrowheighteq { set { _eachrowheightprop.Set(this,value); } }

		[ZendazoProperty("selectionobject")]
		public object _selectionobjecteq { set { _selectionobjectprop.Set(this,value); } }

		[ZendazoProperty("data")]
		public object _datasourceeq { set { _dataprop.Set(this,value); } }

		public IDataSource property_data { get { return _data; } }

		// Marks the data property dirty, so the next _Update subscribes again, recomputes heights
		// and lays out.
		void evc_datachanged(IDataSource d) {
			_dataprop.ForceDirty(this);
		}

		protected override void _Update() {
			base._Update();
			Log.WriteDebug(Name+" _Update");

			bool dorelayout=false;

			// The data source is handled first so that FixRowHeights sees the current item count.
			if(_dataprop.IfDirtyDoClean()) {
				if(_data!=null)
					_data.Changed-=evc_datachanged;

				if(_dataprop.Value==null) {
					_data=null;
				} else {
					_data = _dataprop.Value;
					if(_data != null)
						_data.Changed+=evc_datachanged;
				}

				dorelayout=true;
				RequestLayout();
			}

			if(_spacingprop.IfDirtyDoClean()) {
				var spacing=Engine.GridFitClosest((float)_spacingprop.Value);
				if(spacing!=_spacing) {
					_spacing=spacing;

					dorelayout=true;
				}
			}

			if(_separatorprop.IfDirtyDoClean()) {
				var sep=(string)_separatorprop.Value;
				if(_separatorname!=sep) {
					_separatorname=sep;
					_UpdateSepNodes(Drawable.Parse(_loadcontext,sep));

					dorelayout=true;
				}
			}


			_eachrowheightprop.ClearCache();
			dorelayout|=_eachrowheightprop.IfDirtyDoClean();

			// Heights are rebuilt when any input changes, because the running heights depend on
			// spacing, separator size and count.
			dorelayout|=_rowheightprop.IfDirtyDoClean();



			if(dorelayout) {
				FixRowHeights();
				RequestLayout();
			}
		}

		// Sums in whole device pixels so rounding does not build up. With sf=2, a row height of
		// 20.3 becomes 41 px (20.5), and spacing 4 gives a 8 px gap, so row 0 ends at 20.5 and row
		// 1 ends at (41+8+41)/2=45. The array grows when it is too small, and shrinks when it has
		// more than 500 spare slots, both times to count+16.
		void FixRowHeights() {
			var count = _data==null?0:_data.Count;
			if(_rowheights.Length - count > 500) {
				Array.Resize(ref _rowheights,count + 16);
			} else if(_rowheights.Length < count) {
				Array.Resize(ref _rowheights,count + 16);
			}

			if(_data!=null) {
				var sf = Engine.ScaleFactor;
				var separator = (int)Math.Round(Math.Max(_spacing,_sepsize) * sf,MidpointRounding.AwayFromZero);
				int accumulated = 0;
				int rowindex = 0;

				if(_eachrowheightprop.IsSet) {
					int per_row_height;

					// For each row, row_height_index is set and the cache is cleared, so the
					// eachrowheight expression is evaluated again for that row.
					while(rowindex < count) {
						_listscope.Set("row_height_index",rowindex);
						_eachrowheightprop.ClearCache();
						per_row_height = (int)Math.Round((float)_eachrowheightprop.Value * sf,MidpointRounding.AwayFromZero);

						accumulated += per_row_height;
						if(rowindex != 0)
							accumulated += separator;

						_rowheights[rowindex++] = new _RowHeightInfo
						{
							height=per_row_height / sf,
							accumulated_height=accumulated / sf+0
						};
					}
				} else {
					var row_height = (int)Math.Round((float)_rowheightprop.Value * sf,MidpointRounding.AwayFromZero);

					while(rowindex < count) {
						accumulated += row_height;
						if(rowindex != 0)
							accumulated += separator;

						_rowheights[rowindex++] = new _RowHeightInfo
						{
							height=row_height / sf,
							accumulated_height=accumulated / sf+0
						};
					}
				}
			}

			// With no rows, only the padding counts; otherwise the last row's running height is
			// the content height.
			_totalheight=(_data == null || _data.Count==0)?0:_rowheights[_data.Count - 1].accumulated_height;
			_totalheight+=GetPadding().TotalHeight;
		}

		// Names the widget by its position, attaches a context that carries Index and Data, gives
		// it a separator node when a separator exists, and publishes the context as "ctx" in the
		// row's scope.
		void AddRow(IScope scope, Widget c) {
			c._name2=_rows.Count.ToString();

			var ctx = new VListRowItemCtx(_loadcontext.ZendazoContext,_rows.Count,this);
			var props = new VListChildProperties {
				widget=c,
				ctx=ctx,
				scope=scope
			};
			c.ChildProperties=props;
			AddChild(c);

			if(_separatorname!=null) {
				props.sepnode=DrawNode.CreateHelper(this,Drawable.Parse(_loadcontext,_separatorname),State,props.sepnode,Nodes.Self);
			}

			_rows.Add(props);
			scope.Set("ctx",ctx);
		}

		protected override void OnMeasure(Mezz w, Mezz h, RectangleF clip) {
			SetMeasureSize(Mezz.Resolve(10,w,Engine),Mezz.Resolve(_totalheight,h,Engine));
		}

		// Scrolling changes which rows cross the clip, so layout has to run again.
		public override bool NeedsRelayoutOnScroll { get { return true; } }

		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph) {
			base.OnLayout(x,y,w,h,scrolledx,scrolledy,clipx,clipy,clipw,cliph);

			_flags|=2048;

			var sep = Math.Max(_spacing,_sepsize);

			var padding = GetPadding();
			var px = x + padding.Left;
			var py = y + padding.Top;

			int datacount = _data==null?0:_data.Count;
			int rowindex = 0;
			int childrenindex = 0;

			var first = true;

			// py moves past every row, including skipped ones, so visible rows land at their true
			// offsets.
			while(rowindex < datacount) {
				var instance_first = first;
				if(first)
					first=false;
				else
					py+=sep;

				var v0 = py;
				var v1 = v0 + _rowheights[rowindex].height;

				// A row is laid out when it overlaps the clip. With clipy=100 and cliph=50, a row
				// from 90 to 110 qualifies, and a row starting at 150 does not.
				if(v1 > clipy && v0 < clipy + cliph) {
					VListChildProperties childprops;
					if(childrenindex >= _rows.Count) {
						var instance=_template.Instantiate();
						AddRow(instance.Scope,instance.Widget);
						childprops=_rows[_rows.Count-1];
					} else {
						childprops = _rows[childrenindex];
					}

					childprops.ctx.Index=rowindex;
					childprops.ctx.Data=_data[rowindex];

					// Separator
					if(instance_first) {
						if(childprops.sepnode != null)
							childprops.sepnode.Hide();
					} else if(childprops.sepnode != null) {
						// Centres the separator in the gap. With sep=8 and _sepsize=2, dy=3, so
						// the line is drawn 5 units above py.
						var dy = Engine.GridFitClosest((sep - _sepsize) / 2);
						if(dy < 0)
							dy=0;

						var sy = py - sep + dy;
						childprops.sepnode.Show(Nodes.Self,x,sy,w,_sepsize,BaseThickness);
					}

					var child = childprops.widget;
					child.HideOverride=false;

					// Widget
					Mezz.MeasureChild(child,padding,LayoutSize.New(w,v1 - v0),Mezz.Exactly(w),0,Mezz.Exactly(v1 - v0),0,RectangleF.All);
					child.Layout(
						px,py,
						w - padding.TotalWidth,v1 - v0,
						scrolledx,scrolledy,
						clipx,clipy,
						clipw,cliph);

					childrenindex++;
				}

				py=v1;
				rowindex++;
			}

			// Widgets left over are hidden, not removed, so later passes can reuse them.
			while(childrenindex < _rows.Count) {
				_rows[childrenindex++].widget.HideOverride=true;
			}

			_flags&=~2048;
		}

		// When selectionobject is set, it evaluates that expression with o bound as
		// "selectionobject"; otherwise it returns o unchanged.
		object ConvertSelectionObject(object o) {
			if(_selectionobjectprop.IsSet) {
				_listscope.Set("selectionobject",o);
				_selectionobjectprop.ClearCache();

				return _selectionobjectprop.Value;
			} else
				return o;
		}

		public void SelectionClick(Selection selection, object o, string type) {
			o=ConvertSelectionObject(o);
			selection.Toggle(o,type);
			selection.LastObject=o;
		}

		// Walks the data in order and starts at whichever end comes first, the previous last
		// object or the clicked one. It then applies the same add or remove to every item up to
		// the other end, chosen by whether the clicked object was already selected. == compares
		// object references.
		public void SelectionClickRange(Selection selection, object o, string type) {
			var obj = ConvertSelectionObject(o);

			var lastobj = selection.LastObject;
			if(lastobj==null || obj==lastobj) {
				selection.Toggle(obj,type);
				selection.LastObject=obj;
				return;
			}

			selection.LastObject=obj;

			bool origisset = true;
			{
				int index = 0;
				var contains = selection.Contains(obj);
				while(index < _data.Count) {
					var i = ConvertSelectionObject(_data[index++]);

					if(origisset) {
						if(i == lastobj) {
							origisset=false;
							if(contains)
								selection.Remove(i);
							else
								selection.Add(i,type);

							var tmp = lastobj;
							lastobj=obj;
							obj=tmp;
							continue;
						} else if(i == obj) {
							origisset=false;
							if(contains)
								selection.Remove(i);
							else
								selection.Add(i,type);

							// Continue until lastobj
							continue;
						} else
							continue;
					}

					if(contains)
						selection.Remove(i);
					else
						selection.Add(i,type);

					if(i == lastobj) {
						break;
					}
				}
			}
		}
	}
}
