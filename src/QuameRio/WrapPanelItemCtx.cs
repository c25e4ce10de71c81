/*
 * Gives each WrapPanel item a script-visible context with its index, display index and data, and
 * lets it forward selection clicks to the panel. Each setter notifies the ZendazoContext only when
 * the value actually changes. WrapPanelItemTemplateInstance holds one templated child widget with
 * its margin and size. WrapPanelChildProps attaches per-child layout properties only when those
 * differ from defaults.
 */
using Base;
using Cola;
using Fontagoo;
using System;
using Zendazo.Runtime;
using Zendazo;

namespace QuameRio
{
	public class WrapPanelItemCtx : ScriptObject
	{
		ZendazoContext _sc;
		WrapPanel _parent;

		public WrapPanelItemCtx(ZendazoContext sc, int index, WrapPanel parent) {
			_parent=parent;
			_sc=sc;
			_idx=index;
			Display=new DisplayProperties(this);
		}

		public ZendazoContext ZendazoContext { get { return _sc; } }

		public WrapPanel property_parent { get { return _parent; } }

		int _idx;
		public int property_index { get { return _idx; } }
		/// <summary>
		/// Setting the same index again does nothing. A change notifies with the ctx itself as the
		/// changed object.
		/// </summary>
		public int Index { get { return _idx; } set {
				if(_idx==value)
					return;
				_idx=value;
				_sc.NotifyChanged(this);
			}
		}

		/// <summary>
		/// Holds a separate display index. Its changes are announced with the DisplayProperties
		/// object, not the ctx.
		/// </summary>
		public class DisplayProperties {
			WrapPanelItemCtx _ctx;
			public DisplayProperties(WrapPanelItemCtx ctx) { _ctx=ctx; }

			int _idx;
			public int property_index { get { return _idx; } }
			public int Index { get { return _idx; } set {
					if(_idx==value)
						return;
					_idx=value;
					_ctx.ZendazoContext.NotifyChanged(this);
				}
			}
		}

		public DisplayProperties property_display { get { return Display; } }
		public DisplayProperties Display { get; private set; }

		object _data;
		public object property_data { get { return _data; } }
		public object Data { get { return _data; } set {
				// Values are compared with ReferenceOrPrimitiveEquals, so an equal primitive does
				// not cause a change notification.
				if(ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value)) 
					return;
				_data=value;
				_sc.NotifyChanged(this);
			}
		}

		public void method_selection_clicked(Selection selection,[Named("type",DefaultValue=null)]string type=null) {
			// With shift held, the click extends the selection as a range up to this item's data.
			// Otherwise it is a plain click on this item.
			if(_parent.Engine.IsShiftPressed) {
				_parent.SelectionClickRange(selection,_data,type);
			} else {
				_parent.SelectionClick(selection,_data,type);
			}
		}
	}

	/// <summary>
	/// The template scope exposes the "ctx" field to the child's expressions.
	/// </summary>
	[ZendazoObject(ScopingBehavior=ScopingBehavior.WithParent,ScopeVariables=new[]{ "ctx" })]
	public class WrapPanelItemTemplateInstance
	{
		public Widget Widget;
		public IScope Scope;
		public WrapPanelItemCtx ctx;
		public object Margin;
		public object Size;

		[ZendazoConstructor]
		public WrapPanelItemTemplateInstance(IScope scope) {
			Scope=scope;
		}

		[ZendazoChildObject(Count=ChildCount.One)]
		public void AddChild(Widget c,[ZendazoChildProperty("margin",Type=typeof(Padding))]object margin,[ZendazoChildProperty("size",Type=typeof(NullSize))]object size) {
			// Only one child is accepted. Its margin and size are stored raw for later use by
			// Consume.
			c.EnsureSelfNode();
			Widget=c;
			Margin=margin;
			Size=size;
		}
	}

	public class WrapPanelChildProps
	{
		public LayoutSizeZendazoProperty SizeProp;
		public PaddingZendazoProperty MarginProp;

		public WrapPanelChildProps() {
			SizeProp=new LayoutSizeZendazoProperty(LayoutSize.Auto,LayoutSize.Auto);
		}

		public bool IfDirtyDoClean() {
			// Both properties are cleaned before the results are combined, so a dirty size never
			// leaves the margin uncleaned.
			var a = SizeProp.IfDirtyDoClean();
			var b = MarginProp.IfDirtyDoClean();
			return a|b;
		}

		public static void Consume(WrapPanel parent, Widget c, object margin, object size) {
			// Child properties are created only when the margin or size is not a default value of
			// its type. A non-Padding margin value also counts. A child with default Padding and
			// default NullSize keeps its ChildProperties as they were.
			if(!(margin is Padding) || ((Padding)margin) != default(Padding) ||
				!(size is NullSize) || ((NullSize)size) != default(NullSize)) {
				var childprops = new WrapPanelChildProps();
				childprops.SizeProp.Set(parent,size);
				childprops.MarginProp.Set(parent,margin);
				c.ChildProperties=childprops;
			}
		}
	}
}
