/*
 * Script-side objects for PageGridWidget cells. PageGridCellItemCtx exposes a cell's parent grid,
 * index and data item to Zendazo and reports changes through the ZendazoContext.
 * PageGridCellTemplateInstance holds the single widget and scope of a cell template whose scope
 * variable is ctx, and PageGridChildProperties groups ctx, scope and widget for one child.
 */
using QuameRio;
using System;
using Zendazo.Runtime;
using Zendazo;
namespace QuameRio
{
	public class PageGridChildProperties
	{
		public PageGridCellItemCtx ctx;
		public Zendazo.IScope scope;
		public QuameRio.Widget widget;
	}
	public class PageGridCellItemCtx: ScriptObject
	{
		private Zendazo.Runtime.ZendazoContext _sc;
		private QuameRio.PageGridWidget _parent;
		private int _idx;
		private object _data;
		public PageGridCellItemCtx(Zendazo.Runtime.ZendazoContext sc, int index, QuameRio.PageGridWidget parent)
		{
			_parent = parent;
			_sc = sc;
			_idx = index;
		}
		public QuameRio.PageGridWidget property_parent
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
		public int Index
		{
			get
			{
				return _idx;
			}
			set
			{
				// Setting the same index sends no change notification.
				if(_idx == value)
				{
					return;
				}
				_idx = value;
				_sc.NotifyChanged((object)this);
			}
		}
		public object property_data
		{
			get
			{
				return _data;
			}
		}
		public object Data
		{
			get
			{
				return _data;
			}
			set
			{
				// A value that is the same reference or an equal primitive sends no change
				// notification.
				if(ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value))
				{
					return;
				}
				_data = value;
				_sc.NotifyChanged((object)this);
			}
		}
		public void method_selection_clicked(QuameRio.Selection selection, [Zendazo.Runtime.NamedAttribute("type", DefaultValue = null)] string type = null)
		{
			// With Shift held, the click extends a range up to this cell's data item; otherwise it
			// is a plain click on that item.
			if(_parent.Engine.IsShiftPressed)
			{
				_parent.SelectionClickRange(selection, _data, type);
			}
			else
			{
				_parent.SelectionClick(selection, _data, type);
			}
		}
	}
	[Zendazo.Runtime.ZendazoObjectAttribute(ScopeVariables = new string[]{"ctx"}, ScopingBehavior = Zendazo.ScopingBehavior.Inherit)]
	public class PageGridCellTemplateInstance
	{
		public QuameRio.Widget Widget;
		public Zendazo.IScope Scope;
		[Zendazo.Runtime.ZendazoConstructorAttribute()]
		public PageGridCellTemplateInstance(Zendazo.IScope scope)
		{
			Scope = scope;
		}
		[Zendazo.Runtime.ZendazoChildObjectAttribute(Count = Zendazo.ChildCount.One)]
		public void AddChild(QuameRio.Widget w)
		{
			// A later call replaces the widget.
			this.Widget = w;
		}
	}
}
