/*
 * Holds per-row data for VListWidget. VListChildProperties ties a row widget to its scope, its
 * context and a draw node named sepnode. VListRowItemCtx carries the row's item index and data and
 * forwards selection clicks to the parent list.
 */
using QuameRio;
using System;
using System.Drawing;
using Zendazo.Runtime;
using Zendazo;
namespace QuameRio
{
	public class VListChildProperties
	{
		public VListRowItemCtx ctx;
		public QuameRio.DrawNode sepnode;
		public Zendazo.IScope scope;
		public QuameRio.Widget widget;
	}
}
namespace QuameRio
{
	public class VListRowItemCtx: ScriptObject
	{
		private Zendazo.Runtime.ZendazoContext _sc;
		private QuameRio.VListWidget _parent;
		private int _idx;
		private object _data;
		public VListRowItemCtx(Zendazo.Runtime.ZendazoContext sc, int index, QuameRio.VListWidget parent)
		{
			_parent = parent;
			_sc = sc;
			_idx = index;
		}
		/// <summary>
		/// Exposes the Zendazo context that Index and Data changes are reported to.
		/// </summary>
		public Zendazo.Runtime.ZendazoContext ZendazoContext
		{
			get
			{
				return _sc;
			}
		}
		public QuameRio.VListWidget property_parent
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
				// Uses reference-or-primitive equality, so assigning the same item again sends no
				// change notification.
				if(ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value))
				{
					return;
				}
				_data = value;
				_sc.NotifyChanged((object)this);
			}
		}
		/// <summary>
		/// With shift held this selects a range through the parent; otherwise the item is toggled.
		/// </summary>
		public void method_selection_clicked(QuameRio.Selection selection, [Zendazo.Runtime.NamedAttribute("type", DefaultValue = null)] string type = null)
		{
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
}
