/*
 * Supplies what a stack panel uses for templated items. A per-item context carries the item's
 * index and data. A template instance captures one child widget with its margin, gravity and size.
 * The stackpanel element stores the data source and item template for StackPanelBase. Changes to
 * an item's index or data are reported through NotifyChanged on that item's ZendazoContext.
 */
using System;
using System.Drawing;

using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
        /// <summary>
        /// Per-item object; the property_ getters are read-only views of the same fields that Index
        /// and Data change.
        /// </summary>
        public class StackPanelItemCtx : ScriptObject
        {
        ZendazoContext _sc;

	        StackPanelBase _parent;
	        int _idx;
	        object _data;

	        public StackPanelItemCtx(ZendazoContext sc, int index, StackPanelBase parent)
	        {
	                _parent = parent;
	                _sc = sc;
	                _idx = index;
	        }

	        public ZendazoContext ZendazoContext { get { return _sc; } }

	        public StackPanelBase property_parent { get { return _parent; } }

	        public int property_index { get { return _idx; } }

	        /// <summary>
	        /// Assigning the current index again is a no-op, so no change notification fires.
	        /// </summary>
	        public int Index {
                        set {
                                if(_idx == value)
                                        return;
                                _idx = value;
                                _sc.NotifyChanged(this);
                        }

                        get {
                                return _idx;
                        }
                }

	        public object property_data { get { return _data; } }

	        /// <summary>
	        /// The ReferenceOrPrimitiveEquals check means assigning an equal primitive or the same
	        /// reference does not notify.
	        /// </summary>
	        public object Data {
                        set {
                                if(ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value))
                                        return;
                                _data = value;
                                _sc.NotifyChanged(this);
                        }

                        get {
                                return _data;
                        }
                }
        }

        /// <summary>
        /// Holds what one template expansion produced. The constructor stores only the scope; ctx
        /// and the child fields stay unset until assigned.
        /// </summary>
        [ZendazoObject(ScopeVariables=new[] { "ctx" }, ScopingBehavior=ScopingBehavior.Explicit)]
        public class StackPanelItemTemplateInstance
        {
	        public Widget Widget = null;
	        public IScope Scope;
	        public StackPanelItemCtx ctx;
	        public object Margin;
	        public object Gravity;
	        public object Size;

                [ZendazoConstructor]
                public StackPanelItemTemplateInstance(IScope scope)
                {
                        Scope = scope;
                }

                // Accepts exactly one child and gives it its own node. The raw margin, gravity and
                // size values are kept as given, for the panel to interpret.
                [ZendazoChildObject(Count=ChildCount.One)]
                public void AddChild(Widget c,
                         [ZendazoChildProperty("margin", Type=typeof(Padding))] object margin,
                         [ZendazoChildProperty("gravity", Type=typeof(string))] object gravity,
                         [ZendazoChildProperty("size", Type=typeof(NullSize))] object size)
                {
                        c.EnsureSelfNode();
                        Widget = c;
                        Margin = margin;
                        Gravity = gravity;
                        Size = size;
                }
        }

        [ZendazoObject("stackpanel", OnLoaded="OnLoaded")]
	public sealed class StackPanel : StackPanelBase
	{
	        [ZendazoConstructor]
	        public StackPanel(Engine engine, LoadContext loadcontext)
	                : base(engine, loadcontext, "stackpanel")
	        {
	        }

	        [ZendazoProperty("data")]
	        public object __stackpaneldataprop { set {
	                _dataprop.Set(this, value);
	        }}

	        /// <summary>
	        /// At most one item template is accepted; it is stored in the base's _template field.
	        /// </summary>
	        [ZendazoChildObject("item", Count=ChildCount.ZeroOrOne)]
	        public void AddItemTemplate(Template<StackPanelItemTemplateInstance> template)
	        {
	                _template = template;
	        }
        }
}
