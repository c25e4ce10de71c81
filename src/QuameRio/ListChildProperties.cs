/*
 * Supplies the per-row pieces a list uses: a scripted template that opens a new scope exposing
 * "ctx" and holds one child widget, a script-visible context carrying a row's index, data and
 * parent list, and a record bundling these with a separator node. The context notifies its
 * ZendazoContext only when index or data actually change, and hands selection clicks to the parent
 * list.
 */
using System;
using Zendazo;
using Zendazo.Runtime;

namespace QuameRio {
	[ZendazoObject(ScopeVariables = new string[] { "ctx" }, ScopingBehavior = ScopingBehavior.NewScope)]
	public class ListRowTemplateInstance {
		public Widget Widget;
		public IScope Scope;
		[ZendazoConstructor]
		public ListRowTemplateInstance(IScope scope) {
			Scope = scope;
		}
		[ZendazoChildObject(Count = ChildCount.One)]
		public void AddChild(Widget w) {
			this.Widget = w;
		}
	}
	public class ListRowItemCtx : ScriptObject {
		ZendazoContext _sc;
		ListWidget _parent;
		int _idx;
		object _data;
		public ListRowItemCtx(ZendazoContext sc, int index, ListWidget parent) {
			_parent = parent;
			_sc = sc;
			_idx = index;
		}
		public ZendazoContext ZendazoContext { get { return _sc; } }
		public ListWidget property_parent { get { return _parent; } }
		public int property_index { get { return _idx; } }

		public int Index { get { return _idx; } set {
			if (_idx == value) {
				return;
			}
			_idx = value;
			_sc.NotifyChanged(this);
		} }

		public object property_data { get { return _data; } }

		public object Data { get { return _data; } set {
			// Comparing by reference or primitive value means reassigning the same object, or an
			// equal primitive, raises no change notification.
			if (ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value)) {
				return;
			}
			_data = value;
			_sc.NotifyChanged(this);
		} }

		public void method_selection_clicked(Selection selection,
		                                     [Named("type", DefaultValue=null)] string type=null) {
			// Holding shift turns the click into a range selection on the parent list; otherwise
			// it is a single selection click with this row's data.
			if (_parent.Engine.IsShiftPressed) {
				_parent.SelectionClickRange(selection, _data, type);
			}
			else {
				_parent.SelectionClick(selection, _data, type);
			}
		}
	}
	public class ListChildProperties {
		public ListRowItemCtx ctx;
		public IScope scope;
		public Widget widget;
		public DrawNode sepnode;
	}
}
