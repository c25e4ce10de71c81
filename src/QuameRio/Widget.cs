/*
 * Implements the shared behaviour of every UI element in a scripted widget tree. Widgets form a
 * parent/child tree whose bit flags track visibility, press, hover and selection state. Markup and
 * script writes go into deferred property objects, which `Update` applies later: `_PreUpdate`
 * always runs, then `_Update` and `_PostUpdate` run only for a dirty, really visible widget.
 * Visibility changes spread down the tree through `update_really_visible`, which maps or unmaps
 * render nodes and requests layout up to the top window. The engine then calls `Measure` and
 * `Layout`, which skip work when their inputs are unchanged. Touch, mouse, key and tooltip input
 * run script actions whose coordinates are made relative to the widget's transformed location.
 */
using System ;
using System.Collections.Generic ;
using System.Diagnostics ;
using System.Drawing ;
using System.Linq ;

using Base ;
using Zendazo.Runtime ;
using Zendazo ;
using Action = System.Action ;

namespace QuameRio
{
	/// <summary>
	/// Disposal runs down the whole subtree. Each instance takes a process-wide unique id at
	/// construction.
	/// </summary>
	public abstract class Widget
		: ScriptObject, IZendazoPropertyHost, IDisposable
	{

		#region widget id

		/// <summary>
		/// Shared by every widget in every engine. Each constructor takes the current value and
		/// then increments it, so the first widget gets id 1, the next 2, and so on.
		/// </summary>
		private static ulong __id = 1 ;
		private ulong _id ;

		#endregion

		#region private tooltip stuff

		/// <summary>
		/// The one tooltip widget currently shown, shared by all widgets; `HideToolTip` hides it
		/// and `IsAnyToolTipShown` tests it.
		/// </summary>
		private static ToolTipWidget __currtooltipwidget = null ;

		/// <summary>
		/// Engine whose timer list holds the pending hover timer, kept so the timer can be removed
		/// from the right engine even after another widget schedules one.
		/// </summary>
		private static Engine __lasttooltipengine ;
		/// <summary>
		/// Widget that most recently asked for a tooltip; the hover timer shows a tooltip only if
		/// the topmost hit under the mouse is still this widget.
		/// </summary>
		private static Widget __lasttooltipwidget = null ;
		/// <summary>
		/// Id of the pending 500 ms hover timer, or 0 when none is pending.
		/// </summary>
		private static int __lasttooltiphovertimer = 0 ;

		#endregion

		#region widget properties/fields

		/// <summary>
		/// Read-only script view of `_rootlocation` whose reads are live. Once created, it is the
		/// object the `Location` setter reports to the ZendazoContext.
		/// </summary>
		public class scriptrootlocation
			: ScriptObject
		{
			private Widget _w ;
			public scriptrootlocation ( Widget w )
			{
				_w = w ;
			}
			public float property_x
			{
				get { return _w._rootlocation.X ; }
			}
			public float property_y
			{
				get { return _w._rootlocation.Y ; }
			}
		}

		/// <summary>
		/// Read-only script view of `Size`; its reads are live, and size changes are reported for
		/// the widget itself through `_NotifyChanged`.
		/// </summary>
		public class scriptsize
			: ImmutableScriptObject
		{
			private Widget _w ;
			public scriptsize ( Widget w )
			{
				_w = w ;
			}
			public float property_width
			{
				get { return _w.Size.Width ; }
			}
			public float property_height
			{
				get { return _w.Size.Height ; }
			}
		}

		// unspecial fields

		protected readonly LoadContext _loadcontext ;
		/// <summary>
		/// Protected so subclasses can reach timers, the root render node and the dirty queues.
		/// </summary>
		protected Engine _engine ;
		private Widget _parent ;

		public Engine Engine
		{
			get { return _engine ; }
		}

		public LoadContext LoadContext
		{
			get { return _loadcontext ; }
		}

		public Widget Parent
		{
			get { return _parent ; }
			// Any widget that is a `WindowWidget` throws here whatever the value, null included,
			// so windows always stay tree roots. `OnParentChanged` runs after the field is stored.
			set
			{
				if ( this is WindowWidget )
				{
					throw new Exception ( "trying to parent a <window> widget" ) ;
				}
				_parent = value ;
				OnParentChanged ( ) ;
			}
		}

		/// <summary>
		/// Walks up recursively and returns the widget with no parent; for A &gt; B &gt; C,
		/// `C.ToplevelParent` asks B, B asks A, and A returns itself.
		/// </summary>
		public Widget ToplevelParent
		{
			get
			{
				return _parent != null ? _parent.ToplevelParent : this ;
			}
		}

		private ToolTipWidget _tooltipwidget ;
		private object _tooltip ;
		private string _name = "" ;

		[ZendazoProperty("zindex")]
		public int ExtraZ { get ; set ; }

		/// <summary>
		/// Keyed by widget, but registration only ever uses this widget as the key, so the outer
		/// map holds at most one entry; it is created on the first registration.
		/// </summary>
		private Dictionary<Widget, Dictionary<string, Func<KeyEvent, bool>>> _keyhandlers ;

		/// <summary>
		/// Filled by `AddTrigger` as markup child objects; this class only appends to it.
		/// </summary>
		private FastArray<Trigger> _triggers = new FastArray<Trigger>() ;

		/// <summary>
		/// Not created in this class; both lists must be assigned before `AddChild`, `RemoveChild`,
		/// visibility propagation, key dispatch or `Dispose` iterate them.
		/// </summary>
		public FastArray<Widget> _children ;
		public FastArray<Widget> _internal_children ;
		
		// for RenderHelper
		public struct WidgetNodes
		{
			/// <summary>
			/// `Self` is the render node this widget draws into and `Children` is the node its
			/// children hang under. `SelfIsOurs` tells whether `Self` was created by
			/// `EnsureSelfNode` or borrowed from the parent's `Children` node.
			/// </summary>
			public RenNode Self ;
			public RenNode Children ;
			public bool SelfIsOurs ;
		}
		/// <summary>
		/// Passed to the constructor; it appears in `Name` and `property_class`, selects the
		/// default style, and seeds the style property.
		/// </summary>
		protected string _widgettype ;
		/// <summary>
		/// Set by `SetInlineStyle`; when not null, `AddState` and `RemoveState` force the style to
		/// be recomputed.
		/// </summary>
		public StyleRoot InlineStyle ;

		// <style>
		private string _backgroundname ;
		private DrawNode _background ;
		private string _innerbackgroundname ;
		private DrawNode _innerbackground ;
		private string _overlayname ;
		private DrawNode _overlay ;

		/// <summary>
		/// A struct field, so code mutates its members in place through `Nodes.Self = ...` rather
		/// than through a copy.
		/// </summary>
		public WidgetNodes Nodes ;

		// _flags
		protected class Flags
		{
			/// <summary>
			/// Each constant is a distinct power of two from 0x1 to 0x80000, packed into `_flags`.
			/// `Dirty` is set by `Dirty()` and cleared by `IfDirtyDoClean`.
			/// </summary>
			public const int Dirty = 0x1 ;
			public const int Sensitive = 0x2 ;
			public const int Selected = 0x4 ;
			public const int Selected2 = 0x8 ;
			public const int Marked = 0x10 ;
			public const int Checked = 0x20 ;

			/// <summary>
			/// `Subscribed` gates `_NotifyChanged`; `Pressed` can toggle while the pointer slides
			/// off and back during one touch.
			/// </summary>
			public const int Subscribed = 0x40 ;
			public const int Pressed = 0x80 ;
			public const int Hovered = 0x100 ; //mouse pointer is directly on widget

			/// <summary>
			/// `Visible` is the widget's own setting. `ReallyVisible` is derived in
			/// `update_really_visible` from `Visible`, `HideOverride` and the parent's
			/// `ReallyVisible`.
			/// </summary>
			public const int Visible = 0x200 ;
			public const int ReallyVisible =  0x400 ;

			/// <summary>
			/// Set by `RequestLayout` to force the next `Measure` and to stop repeated upward
			/// propagation; `Measure` clears it.
			/// </summary>
			public const int ForceLayout = 0x800 ;
			
			/// <summary>
			/// Set when `OnMeasure` actually ran, so the following `Layout` runs even if the
			/// rectangle is unchanged.
			/// </summary>
			public const int LayoutRequired = 0x1000 ;

			public const int Debug = 0x2000 ;

			/// <summary>
			/// Set when a touch starts on this widget; `TouchMove`, `TouchDone` and `TouchCancel`
			/// act only while it is set. `HideOverride` hides the widget regardless of `Visible`.
			/// </summary>
			public const int InitiallyPressed = 0x4000 ;
			public const int LongPressed = 0x8000 ;
			public const int HideOverride = 0x10000 ;

			public const int BlockKeys = 0x20000 ;

			public const int Floated = 0x40000 ;

			public const int Mapped = 0x80000 ;
		}
		/// <summary>
		/// New widgets are sensitive and visible but not `ReallyVisible` until
		/// `update_really_visible` runs for them, for example when they are attached.
		/// </summary>
		protected int _flags = Flags.Sensitive | Flags.Visible ;

		protected PointF _rootlocation ; // in the ui space

		/// <summary>
		/// Deferred properties: setters store into these, and `_PreUpdate` or `_Update` applies a
		/// value only when its `IfDirtyDoClean` reports a change.
		/// </summary>
		private ReferenceObjectZendazoProperty<ToolTipWidget> _tooltipwidgetprop = new ReferenceObjectZendazoProperty<ToolTipWidget> ( ) ;
		private ReferenceObjectZendazoProperty<object> _tooltipprop = new ReferenceObjectZendazoProperty<object> ( ) ;

		private VisibilityZendazoProperty _visibilityprop = new VisibilityZendazoProperty ( ) ;
		/// <summary>
		/// Sensitivity starts as true, matching the initial `Sensitive` flag.
		/// </summary>
		private BoolZendazoProperty _sensitivityprop = new BoolZendazoProperty ( true ) ;
		private BoolZendazoProperty _checkedprop = new BoolZendazoProperty ( ) ;
		private BoolZendazoProperty _selectedprop = new BoolZendazoProperty ( ) ;
		private BoolZendazoProperty _selected2prop = new BoolZendazoProperty ( ) ;
		private BoolZendazoProperty _markedprop = new BoolZendazoProperty ( ) ;

		/// <summary>
		/// Created only on first script access; while null, the `Location` setter sends no
		/// notification.
		/// </summary>
		private scriptsize _scriptsize ;
		private scriptrootlocation _scriptrootlocation ;

		private SizeF _size ;
		/// <summary>
		/// Seeded with a Span of `float.MaxValue`; `Measure` compares incoming constraints against
		/// these to decide whether `OnMeasure` must run again.
		/// </summary>
		private Mezz _oldmeasuredwidth = new Mezz ( ) { Span = float.MaxValue } ;
		private Mezz _oldmeasuredheight = new Mezz ( ) { Span = float.MaxValue } ;
		/// <summary>
		/// Stored by `SetMeasureSize` and exposed through `MeasuredWidth` and `MeasuredHeight`;
		/// `Measure` itself never reads them.
		/// </summary>
		private float _measuredwidth ;
		private float _measuredheight ;

		// for computed dependencies
		private Padding _padding_from_background ;
		/// <summary>
		/// Outer padding has three sources (the explicit property, the style and the background
		/// drawable), and `GetOuterPadding` sums them; inner padding follows the same pattern.
		/// </summary>
		private Padding _padding_from_style ;

		// <padding> property
		private PaddingZendazoProperty _paddingproperty = new PaddingZendazoProperty ( ) ;
		private Padding _innerpadding_from_innerbackground ;
		private Padding _innerpadding_from_style ;
		private PaddingZendazoProperty _innerpaddingproperty = new PaddingZendazoProperty ( ) ;

		/// <summary>
		/// Created in the constructor with this widget and its type. It is also forced dirty on
		/// state changes when a style could apply.
		/// </summary>
		protected StyleZendazoProperty _styleproperty ; //optional type override

		private SizeFZendazoProperty _minsizeprop = new SizeFZendazoProperty ( ) ;
		private SizeFZendazoProperty _maxsizeprop = new SizeFZendazoProperty ( ) ;

		// longpress / down / up
		private int _longpresstimer = 0 ;

		// angle transform
		private bool _transformdirty = false ;
		/// <summary>
		/// `_transformdirty` is set whenever the angle changes, so `OnLayout` resets the transform
		/// once to identity when the angle returns to 0.
		/// </summary>
		private int _angle = 0 ;
		private IntZendazoProperty _angleprop = new IntZendazoProperty ( ) ;

		private StringZendazoProperty _backgroundprop = new StringZendazoProperty ( ) ;
		private StringZendazoProperty _innerbackgroundprop = new StringZendazoProperty ( ) ;
		private StringZendazoProperty _overlayprop = new StringZendazoProperty ( ) ;

		/// <summary>
		/// State bits used for style lookups; they are changed only through `AddState` and
		/// `RemoveState`, which also schedule restyling.
		/// </summary>
		public WidgetState State ;

		/// <summary>
		/// Stored but never read within this class.
		/// </summary>
		public object ChildProperties ;

		#endregion

		#region depth constants

		public const int BITS_FOR_WIN = 3 ;
		public const int BITS_FOR_WIDGET = 6 ;
		public const int BITS_FOR_OPS = 6 ;

		public const int WINDEPTH_MAX = 4095 ;
		/// <summary>
		/// With `BITS_FOR_WIDGET` = 6 this is (1 &lt;&lt; 6) - 1 = 63. None of these constants is
		/// used in this class.
		/// </summary>
		public const int WIDGETDEPTH_MAX = ( 1 << BITS_FOR_WIDGET ) - 1 ;

		#endregion

		#region layout state

		private int InnerBackgroundThickness
		{
			get { return _innerbgthickness ; }
			set { _innerbgthickness = value ; }
		}
		private int BackgroundThickness
		{
			// Adds `ExtraZ` to the stored background thickness, so a zindex lifts everything
			// summed through `BaseThickness`; thickness 2 with zindex 5 reads as 7.
			get { return _bgthickness + ExtraZ ; }
			set { _bgthickness = value ; }
		}
		private int _innerbgthickness = 0 ;
		private int _bgthickness = 0 ;

		/// <summary>
		/// When not null, `Name` appends it after a "/" inside the parentheses.
		/// </summary>
		public string _name2 ;

		#endregion

		#region misc

		public float MeasuredWidth
		{
			get { return _measuredwidth ; }
		}
		public float MeasuredHeight
		{
			get { return _measuredheight ; }
		}

		#endregion

		#region widget.Location/Size

		public void Subscribe ( ZendazoContext cx )
		{
			// Only toggles a flag, and `cx` is ignored; subscriptions do not nest, so one
			// `Unsubscribe` clears it however many `Subscribe` calls came before.
			_flags |= Flags.Subscribed ;
		}

		public void Unsubscribe ( ZendazoContext cx )
		{
			_flags &= ~ Flags.Subscribed ;
		}

		/// <summary>
		/// Tells the load context's ZendazoContext that this widget changed, only while subscribed;
		/// `Size`, `Visible` and the applied state properties call it.
		/// </summary>
		protected void _NotifyChanged ( )
		{
			if ( ( _flags & Flags.Subscribed ) != 0 )
			{
				_loadcontext.ZendazoContext.NotifyChanged ( this ) ;
			}
		}

		public PointF Location
		{
			get { return _rootlocation ; }
			// Skips unchanged values and reports to the `scriptrootlocation` object rather than
			// the widget, and only once that object has been created; the `Subscribed` flag is not
			// consulted.
			private set
			{
				if ( _rootlocation == value ) return ;
				_rootlocation = value ;
				if ( _scriptrootlocation != null )
				{
					_loadcontext.ZendazoContext.NotifyChanged (
						_scriptrootlocation ) ;
				}
			}
		}

		public SizeF Size
		{
			get { return _size ; }
			// Equal sizes return early, so repeated layouts with the same size send no
			// notifications.
			set
			{
				if ( _size == value )
				{
					return ;
				}
				_size = value ;
				_NotifyChanged ( ) ;
			}
		}

		#endregion

		#region »init«

		/// <summary>
		/// Only sets identity, engine, load context and type; render nodes and child lists are
		/// created elsewhere, and the style property gets null as its third argument.
		/// </summary>
		public Widget (
			Engine r ,
			LoadContext loadcontext ,
			string widgettype
			)
		{
			_id = __id ++ ; // 1

			_engine = r ; // 2

			_loadcontext = loadcontext ; // 3

			_widgettype = widgettype ; // 4

			_styleproperty
				= new StyleZendazoProperty (
					this ,
					widgettype ,
					null ) ;

		}

		#endregion

		#region child management

		public void RemoveChild ( Widget child )
		{
			// Hiding first, while the child is still linked, sends it and its subtree through the
			// hide path (`Unmap`, hide action) before it leaves the lists.
			child.HideOverride = true ;
			_children.Remove ( child ) ;
			_internal_children.Remove ( child ) ;
			_engine.ForceUpdate = true ;
			// Flags are cleared directly rather than through `HideOverride`, so the child is not
			// recomputed as visible; its `Parent` field is left as it is.
			child._flags &= ~ Flags.HideOverride ;
			child._flags &= ~ Flags.ForceLayout ;
			RequestLayout ( ) ;
		}

		protected void AddChild ( Widget child )
		{
			// Clears any `HideOverride` or `ForceLayout` left from an earlier `RemoveChild`, so
			// the visibility recompute and `RequestLayout` in `_SetupChild` are not swallowed. The
			// child's own `RequestLayout` returns at once unless it is already `ReallyVisible`.
			child._flags &= ~ Flags.HideOverride ;
			child._flags &= ~ Flags.ForceLayout ;
			child.RequestLayout ( ) ;
			_SetupChild ( child ) ;
			_children.Add ( child ) ;
		}

		[ZendazoChildObject]
		public void AddTrigger ( Trigger t )
		{
			// Only stores the trigger; nothing else in this class reads the list.
			_triggers.Add ( t ) ;
		}

		protected void AddInternalChild ( Widget child )
		{
			// Unlike `AddChild`, this appends before setup and clears no flags. Internal children
			// take part in visibility, `AllChildren` and `Dispose`, but not in key dispatch.
			_internal_children.Add ( child ) ;
			_SetupChild ( child ) ;
		}

		protected virtual void OnParentChanged ( )
		{
		}

		private void _SetupChild ( Widget child )
		{

			// Guarantees a `Children` node for the child to attach to.
			EnsureChildrenNode ( ) ;

			// A child with its own `Self` node is hung under our `Children` node. Otherwise the
			// child borrows our `Children` node as its `Self` and draws into it, with its own
			// `Children` node, if any, placed inside.
			if ( child.Nodes.SelfIsOurs )
			{
				Nodes.Children.Add ( child.Nodes.Self ) ;
			}
			else
			{
				child.Nodes.Self = Nodes.Children ;
				if ( child.Nodes.Children != null )
				{
					child.Nodes.Self.Add ( child.Nodes.Children ) ;
				}
				child.OnSelfNodeChanged ( ) ;
			}

			// Parenting comes last because the setter throws for windows and
			// `update_really_visible` needs `_parent` to decide visibility, which may map nodes
			// and run show actions.
			child.Parent = this ;
			child.update_really_visible ( ) ;
		}

		private void OnSelfNodeChanged ( )
		{
			RequestLayout ( ) ;
		}

		private void update_really_visible ( )
		{

			if ( Parent == null && ! ( this is WindowWidget ) )
			{
				if ( ! ReallyVisible ) return ;
				ReallyVisible = false ;
				_engine.ForceUpdate = true ;
			}

			// Hidden (not `Visible`, or `HideOverride`) means false; a root or a child of a really
			// visible parent means true; anything else means false. Each branch returns early when
			// the value is unchanged, so the rest of the method runs only on a real transition.
			if ( ! Visible || HideOverride )
			{
				if ( ! ReallyVisible ) return ;
				ReallyVisible = false ;
				_engine.ForceUpdate = true ;
			}
			else if ( _parent == null || _parent.ReallyVisible )
			{
				if ( ReallyVisible ) return ;
				ReallyVisible = true ;
				// `Dirty()` queues only really visible widgets, so a widget dirtied while hidden
				// is queued here when it becomes visible.
				if ( ( _flags & Flags.Dirty ) != 0 )
				{
					_engine.AddDirtyWidget ( this ) ;
				}
			}
			else
			{
				if ( ! ReallyVisible ) return ;
				ReallyVisible = false ;
				_engine.ForceUpdate = true ;
			}

			// A top-level window that changed visibility gets its window order refreshed.
			if ( Parent == null && this is WindowWidget )
			{
				( ( WindowWidget ) this ).WindowOrder ( ) ;
			}

			// When the widget has just been hidden this returns at once, because `RequestLayout`
			// ignores widgets that are not really visible.
			RequestLayout ( ) ;

			if ( _parent != null )
			{
				_parent.OnChildVisibilityChanged ( this ) ;
			}

			// `OnVisibilityChanged` maps or unmaps render nodes and runs the show or hide action
			// before the public event fires.
			OnVisibilityChanged ( ) ;

			if ( VisibilityChanged != null )
			{
				VisibilityChanged ( ) ;
			}

			{
				int i = 0 ;
				// Recursion makes hiding a parent hide the whole subtree. Showing it restores only
				// the children whose own `Visible` is set and who are not overridden.
				while ( i < _children.Count )
				{
					_children.Items[i++].update_really_visible ( ) ;
				}
			}
			{
				int i = 0 ;
				while ( i < _internal_children.Count )
				{
					_internal_children.Items[i++].update_really_visible ( ) ;
				}
			}

			// Clearing the bit on hide ensures that the first `RequestLayout` after the widget is
			// shown again is not blocked by a stale bit.
			if ( ! ReallyVisible )
			{
				_flags &= ~ Flags.ForceLayout ;
			}

		}

		protected virtual void
			OnChildVisibilityChanged ( Widget child ) { }

		/// <summary>
		/// Script actions that `OnVisibilityChanged` runs when the widget becomes really visible or
		/// stops being so.
		/// </summary>
		[ZendazoProperty("show_action")]
		public IAction ShowAction { get ; set ; }

		[ZendazoProperty("hide_action")]
		public IAction HideAction { get ; set ; }

		public bool Mapped
		{
			// Tracks whether this widget's render nodes are currently attached, which makes `Map`
			// and `Unmap` idempotent.
			get { return ( _flags & Flags.Mapped ) != 0 ; }
			set
			{
				if ( value )
					_flags |= Flags.Mapped ;
				else
					_flags &= ~ Flags.Mapped ;
			}
		}

		public void Map ( )
		{
			// Attaches the nodes only on the first call; a second `Map` without an `Unmap` in
			// between does nothing.
			if ( ! Mapped )
			{
				_Map ( ) ;
				Mapped = true ;
			}
		}
		public void Unmap ( )
		{
			if ( Mapped )
			{
				_Unmap ( ) ;
				Mapped = false ;
			}
		}
		/// <summary>
		/// An owned `Self` node goes under the engine's root node for a root widget, otherwise
		/// under the parent's `Children` node. A widget with a borrowed `Self` only attaches its
		/// own `Children` node, and without a parent it logs an error with a stack trace instead.
		/// </summary>
		protected virtual void _Map ( )
		{
			if ( Nodes.SelfIsOurs )
			{
				if ( Parent == null )
				{
					_engine.RootRenNode.Add ( Nodes.Self ) ;
				}
				else
				{
					Parent.Nodes.Children.Add ( Nodes.Self ) ;
				}
			}
			else if ( Nodes.Children != null )
			{
				if ( Parent == null )
				{
					Log.WriteError (
						"unable to _Map() beacuse parent was null: {0}",
						Name ) ;
					Log.WriteError ( Environment.StackTrace ) ;
				}
				else
				{
					Parent.Nodes.Children.Add ( Nodes.Children ) ;
				}
			}
		}
		protected virtual void _Unmap ( )
		{
			// Detaches each node from whatever node currently holds it; a node with no parent is
			// skipped, so unmapping an unattached widget does nothing.
			if ( Nodes.SelfIsOurs )
			{
				if ( Nodes.Self.Parent != null )
					Nodes.Self.Parent
						.Remove ( Nodes.Self ) ;
			}
			else if ( Nodes.Children != null )
			{
				if ( Nodes.Children.Parent != null )
				{
					Nodes.Children.Parent
						.Remove ( Nodes.Children ) ;
				}
			}
			Mapped = false ;
		}

		protected virtual void OnVisibilityChanged ( )
		{
			// The show action runs before the nodes are mapped, and the hide action runs after
			// they are unmapped; both get a `uieventargs` with a null event and this widget.
			if ( ReallyVisible )
			{
				if ( ShowAction != null )
				{
					IRunnableScope s = ShowAction.CreateScope ( ) ;
					s.Set ( "args" , new uieventargs ( null , this ) ) ;
					s.Run ( ) ;
				}
				Map ( ) ;
			}
			else
			{
				Unmap ( ) ;
				if ( HideAction != null )
				{
					IRunnableScope s = HideAction.CreateScope ( ) ;
					s.Set ( "args" , new uieventargs ( null , this ) ) ;
					s.Run ( ) ;
				}
			}
		}

		public event Action VisibilityChanged ;

		#endregion

		#region widget.Measure/Layout/Remeasure/Relayout

		public void Measure ( Mezz w , Mezz h , RectangleF clip )
		{

			// `OnMeasure` runs only if a layout was requested or either constraint differs from
			// the previous call; the same constraints twice with no request in between only clears
			// the flag.
			if ( ( _flags & Flags.ForceLayout ) != 0
				|| w != _oldmeasuredwidth
				|| h != _oldmeasuredheight )
			{

				// Cleared before `OnMeasure`, so a `RequestLayout` made during measuring sets it
				// again and propagates instead of being lost.
				_flags &= ~ Flags.ForceLayout ;

				Stopwatch sw = new Stopwatch ( ) ;
				sw.Start ( ) ;
				OnMeasure ( w , h , clip ) ;
				var ms = sw.ElapsedMilliseconds ;
				// Measuring that takes over 200 ms is logged as a slowness warning with the widget
				// name.
				if ( ms > 200 )
				{
					Log.WriteWarning (
						"[ui/slowness] widget {0} took {1}ms to OnMeasure" ,
						Name ,
						ms
						) ;
				}

				// Remembers the constraints and forces the next `Layout` to run, since measuring
				// may have changed what the widget lays out.
				_flags |= Flags.LayoutRequired ;
				_oldmeasuredwidth = w ;
				_oldmeasuredheight = h ;

			}
			else
			{
				_flags &= ~ Flags.ForceLayout ;
			}
		}

		public void SetMeasureSize ( float w , float h )
		{
			// Only stores the result for `MeasuredWidth` and `MeasuredHeight`; it triggers no
			// layout.
			_measuredwidth = w ;
			_measuredheight = h ;
		}

		public void Layout (
			float x , float y , float w , float h ,
			float scrolledx , float scrolledy ,
			float clipx , float clipy , float clipw , float cliph
			)
		{

			// Skipped when no measure asked for layout and the rectangle equals the current
			// `Location` and `Size`; scroll and clip values are not compared.
			if ( ( _flags & Flags.LayoutRequired ) == 0
				&& x == Location.X && y == Location.Y && w == _size.Width
					&& h == _size.Height )
			{
				return ;
			}

			_flags &= ~ Flags.LayoutRequired ;

			Stopwatch sw = new Stopwatch ( ) ;
			sw.Start ( ) ;
			OnLayout ( x , y , w , h , scrolledx , scrolledy , clipx , clipy , clipw , cliph ) ;
			var ms = sw.ElapsedMilliseconds ;
			if ( ms > 200 )
			{
				Log.WriteWarning (
					"[ui/slowness] widget {0} took {1}ms to OnLayout" ,
					Name ,
					ms
					) ;
			}

			// Fills the hit-test quad allocated by `_PreUpdate` clockwise from the top-left with
			// inclusive edges; x=10, y=20, w=100, h=50 gives (10,20), (109,20), (109,69), (10,69).
			if ( Nodes.Self != null && Nodes.Self.HitTestVertexes != null )
			{
				Nodes.Self.HitTestVertexes[0].x = x ;
				Nodes.Self.HitTestVertexes[0].y = y ;
				Nodes.Self.HitTestVertexes[1].x = x + w - 1 ;
				Nodes.Self.HitTestVertexes[1].y = y ;
				Nodes.Self.HitTestVertexes[2].x = x + w - 1 ;
				Nodes.Self.HitTestVertexes[2].y = y + h - 1 ;
				Nodes.Self.HitTestVertexes[3].x = x ;
				Nodes.Self.HitTestVertexes[3].y = y + h - 1 ;
				Nodes.Self.HitTestExtraZ = ExtraZ ;
			}

		}
		protected virtual void OnLayout (
			float x , float y , float w , float h ,
			float scrolledx , float scrolledy ,
			float clipx , float clipy , float clipw , float cliph
			)
		{
			// The base layout stores `Location` and `Size` first (with their notifications), then
			// positions its transform and drawables from the same rectangle.
			Location = new PointF ( x , y ) ;
			Size = new SizeF ( w , h ) ;

			// A non-zero angle is rebuilt on every layout because the centre moves with the
			// rectangle; a change back to 0 sets identity once.
			if ( _transformdirty || _angle != 0 )
			{
				_transformdirty = false ;

				EnsureSelfNode ( ) ;

				if ( _angle == 0 )
				{
					Nodes.Self.Transform = GlMatrix.Identity ;
				}
				else
				{
					// Rotation is about the rectangle's centre: a translation by minus the centre,
					// a Z rotation in radians and a translation back. For x=0, y=0, w=100, h=40 at
					// 90 degrees, the centre is (50,20) and the angle is about 1.5708.
					var neg
						= GlMatrix.NewTranslate (
							-( x + w / 2 ) ,
							-( y + h / 2 ) , 0 ) ;
					var pos
						= GlMatrix.NewTranslate ( x + w / 2 , y + h / 2 , 0 ) ;
					Nodes.Self.Transform
						= neg
							* GlMatrix.NewRotateZ (
							( float ) ( ( _angle * Math.PI ) / 180.0 ) )
							* pos ;
				}
				Nodes.Self.MarkDirty ( ) ;
			}

			// The background fills the whole rectangle at depth `ExtraZ`.
			if ( _background != null )
			{
				_background.Show (
					Nodes.Self ,
					x , y ,
					w , h ,
					ExtraZ ) ;
			}

			if ( _innerbackground != null )
			{
				// The inner background is inset by the outer padding snapped to the engine's scale
				// factor; padding left 4, top 2, total width 8, total height 4 on a 100x40 widget
				// at (x,y) draws at (x+4,y+2) with size 92x36.
				Padding outerpadding = GetOuterPadding ( )
					.GridFitClosest ( Engine.ScaleFactor ) ;
				_innerbackground.Show (
					Nodes.Self ,
					x + outerpadding.Left ,
					y + outerpadding.Top ,
					w - outerpadding.TotalWidth ,
					h - outerpadding.TotalHeight ,
					ExtraZ ) ;
			}

			if ( _overlay != null )
			{
				// The overlay is drawn at depth `BaseThickness` + `ContentThickness`, so it sits
				// above the backgrounds and the content.
				_overlay.Show (
					Nodes.Self ,
					x , y , w , h ,
					BaseThickness + ContentThickness ) ;
			}

		}

		/// <summary>
		/// The base does nothing, so `MeasuredWidth` and `MeasuredHeight` keep whatever
		/// `SetMeasureSize` last stored (0 at first).
		/// </summary>
		protected virtual void OnMeasure ( Mezz w , Mezz h , RectangleF clip )
		{
		}

		public virtual void RequestLayout ( )
		{
			// Hidden widgets ignore requests. A set `ForceLayout` means a request is already
			// pending, so the upward walk stops at the first ancestor that is already flagged.
			if ( ! ReallyVisible ) return ;
			if ( ( _flags & Flags.ForceLayout ) != 0 ) return ;
			_flags |= Flags.ForceLayout ;
			// In window A > B > C, a request from C flags C, B and A and queues A with the engine;
			// a later request from a sibling of C stops at B. A root that is not a window queues
			// nothing.
			if ( Parent != null )
			{
				Parent.RequestLayout ( ) ;
			}
			else
			{
				WindowWidget ww = this as WindowWidget ;
				if ( ww != null )
				{
					_engine.AddDirtyTopWidget ( ww ) ;
				}
			}
		}

		#endregion

		#region debug
		
		[ZendazoProperty("debug")]
		public bool Debug
		{
			set
			{
				// Only stores a flag; nothing else in this class reads it.
				if ( value )
					_flags |= Flags.Debug ;
				else
					_flags &= ~ Flags.Debug ;
			}
			get { return ( _flags & Flags.Debug ) != 0 ; }
		}

		#endregion

		#region widget.Name/Id/CanMoveOut/property_class
		
		[ZendazoProperty("name",IsNameProperty=true)]
		public string Name
		{
			get
			{
				// A set name gives "name(id)", e.g. "ok(7/x)" with `_name2` "x". Without a name, a
				// root gives "|type(id)" and a child gives its parent's `Name` + " > type(id)",
				// e.g. "|window(1) > button(7)".
				if ( _name != "" )
				{
					return _name
						+ "("
						+ _id
						+ ( _name2 == null ? "" : "/" + _name2 )
						+ ")" ;
				}
				else if ( Parent == null )
				{
					return "|" + _widgettype
						+ "("
						+ _id
						+ ( _name2 == null ? "" : "/" + _name2 )
						+ ")" ;
				}
				else
				{
					return Parent.Name
						+ " > " + _widgettype
						+ "("
						+ _id
						+ ( _name2 == null ? "" : "/" + _name2 )
						+ ")" ;
				}
			}
			set
			{
				// Stores the raw name, which `RawName` returns without the id decoration.
				_name = value ;
			}
		}
		public string RawName
		{
			get
			{
				return _name ;
			}
		}

		public ulong Id
		{
			get
			{
				return _id ;
			}
		}

		/// <summary>
		/// When true, `TouchMove` leaves `Pressed` set as the pointer leaves the widget, so
		/// releasing elsewhere still clicks.
		/// </summary>
		[ZendazoProperty("canmoveout")]
		public bool CanMoveOut { get ; set ; }

		/// <summary>
		/// Exposes the widget type string given to the constructor.
		/// </summary>
		public string property_class
		{
			get { return _widgettype ; }
		}

		#endregion

		#region widget.Visiblity/Hidden/ReallyVisible/isTransparentToWheel

		[ZendazoProperty("hidden")]
		public bool Hidden
		{
			// Write-only inverse of `Visible`; it takes effect immediately, not on the next
			// update.
			set { Visible = ! value ; }
		}

		[ZendazoProperty("transparenttowheel")]
		public bool IsTransparentToWheel { get ; set ; }

		[ZendazoProperty("eventroot")]
		public bool IsEventRoot { get ; set ; }

		public bool Visible
		{
			get { return ( _flags & Flags.Visible ) != 0 ; }
			set
			{
				// Unchanged values return early. Otherwise it notifies subscribers before
				// recomputing `ReallyVisible` for the whole subtree.
				if ( ( ( _flags & Flags.Visible ) != 0 ) == value ) return ;
				if ( value )
					_flags |= Flags.Visible ;
				else
					_flags &= ~ Flags.Visible ;
				_NotifyChanged ( ) ;
				update_really_visible ( ) ;
			}
		}

		public bool ReallyVisible
		{
			get { return ( _flags & Flags.ReallyVisible ) != 0 ; }
			// Only sets the bit. Propagation and mapping happen in `update_really_visible`, which
			// is the only caller here.
			protected set
			{
				if ( value )
					_flags |= Flags.ReallyVisible ;
				else
					_flags &= ~ Flags.ReallyVisible ;
			}
		}

		[ZendazoProperty("blockkeys")]
		public bool BlockKeys
		{
			// Stored and exposed through `property_block_keys`; key dispatch in this class does
			// not read it.
			get { return ( _flags & Flags.BlockKeys ) != 0 ; }
			set
			{
				if ( value )
					_flags |= Flags.BlockKeys ;
				else
					_flags &= ~ Flags.BlockKeys ;
			}
		}

		public bool property_block_keys
		{
			get { return BlockKeys ; }
		}

		[ZendazoProperty("visibility",Type=typeof(bool))]
		public object _Visibility
		{
			set
			{
				// Deferred: the value is applied in `_PreUpdate`, which `Update` runs even for
				// widgets that are not dirty or visible, so queuing directly here lets a hidden
				// widget become visible.
				_visibilityprop.Set ( this , value ) ;
				_engine.AddDirtyWidget ( this ) ;
			}
		}
		public bool property_visible
		{
			// Unlike the `visibility` property, this applies at once.
			get { return Visible ; }
			set { Visible = value ; }
		}
		public bool HideOverride
		{
			get { return ( _flags & Flags.HideOverride ) != 0 ; }
			set
			{
				// Visibility is recomputed only if the bit actually changed, so repeated sets cost
				// nothing.
				int orig = _flags ;

				if ( value )
					_flags |= Flags.HideOverride ;
				else
					_flags &= ~ Flags.HideOverride ;

				if ( orig != _flags )
				{
					update_really_visible ( ) ;
				}

			}
		}

		[ZendazoProperty("sensitivity",Type=typeof(bool))]
		public object _Sensitivity
		{
			set
			{
				// Deferred; `_Update` copies it into `Sensitive` and then updates the state and
				// notifies.
				_sensitivityprop.Set ( this , value ) ;
			}
		}
		public bool Sensitive
		{
			// The raw setter changes only the flag; `property_sensitive` and `_Update` also call
			// `OnSensitivityChanged` to update the style state.
			get { return ( _flags & Flags.Sensitive ) != 0 ; }
			set
			{
				if ( value )
					_flags |= Flags.Sensitive ;
				else
					_flags &= ~ Flags.Sensitive ;
			}
		}

		public bool property_sensitive
		{
			get { return Sensitive ; }
			set { Sensitive = value ; OnSensitivityChanged ( ) ; }
		}

		protected virtual void OnSensitivityChanged ( )
		{
			// The state is inverted relative to the flag: a sensitive widget removes
			// `WidgetState.Insensitive`.
			if ( ! Sensitive )
			{
				AddState ( WidgetState.Insensitive ) ;
			}
			else
			{
				RemoveState ( WidgetState.Insensitive ) ;
			}
		}

		[ZendazoProperty("checked",Type=typeof(bool))]
		public object _Checked
		{
			set
			{
				// Deferred like the other boolean properties and applied in `_Update`.
				_checkedprop.Set ( this , value ) ;
			}
		}

		public bool Checked
		{
			get { return ( _flags & Flags.Checked ) != 0 ; }
			// The raw setter changes only the flag; `property_checked` and `_Update` also update
			// the style state.
			set
			{
				if ( value )
					_flags |= Flags.Checked ;
				else
					_flags &= ~ Flags.Checked ;
			}
		}

		public bool property_checked
		{
			get { return Checked ; }
			set { Checked = value ; OnCheckedChanged ( ) ; }
		}

		protected virtual void OnCheckedChanged ( )
		{
			// Mirrors the flag into `WidgetState.Checked`; `AddState` and `RemoveState` ignore
			// no-op changes.
			if ( Checked )
			{
				AddState ( WidgetState.Checked ) ;
			}
			else
			{
				RemoveState ( WidgetState.Checked ) ;
			}
		}

		[ZendazoProperty("selected",Type=typeof(bool))]
		public object _Selected
		{
			set
			{
				// Deferred like the other boolean properties and applied in `_Update`.
				_selectedprop.Set ( this , value ) ;
			}
		}

		public bool Selected
		{
			get { return ( _flags & Flags.Selected ) != 0 ; }
			// The raw setter changes only the flag; `property_selected` and `_Update` also update
			// the style state.
			set
			{
				if ( value )
					_flags |= Flags.Selected ;
				else
					_flags &= ~ Flags.Selected ;
			}
		}

		public bool property_selected
		{
			get { return Selected ; }
			set { Selected = value ; OnSelectedChanged ( ) ; }
		}

		protected virtual void OnSelectedChanged ( )
		{
			// Mirrors the flag into `WidgetState.Selected`.
			if ( Selected )
			{
				AddState ( WidgetState.Selected ) ;
			}
			else
			{
				RemoveState ( WidgetState.Selected ) ;
			}
		}

		[ZendazoProperty("selected2",Type=typeof(bool))]
		public object _Selected2
		{
			set
			{
				// Deferred like the other boolean properties and applied in `_Update`.
				_selected2prop.Set ( this , value ) ;
			}
		}

		public bool Selected2
		{
			get { return ( _flags & Flags.Selected2 ) != 0 ; }
			// The raw setter changes only the flag; `property_selected2` and `_Update` also update
			// the style state.
			set
			{
				if ( value )
					_flags |= Flags.Selected2 ;
				else
					_flags &= ~ Flags.Selected2 ;
			}
		}

		public bool property_selected2
		{
			get { return Selected2 ; }
			set { Selected2 = value ; OnSelected2Changed ( ) ; }
		}

		protected virtual void OnSelected2Changed ( )
		{
			// Mirrors the flag into `WidgetState.Selected2`.
			if ( Selected2 )
			{
				AddState ( WidgetState.Selected2 ) ;
			}
			else
			{
				RemoveState ( WidgetState.Selected2 ) ;
			}
		}

		[ZendazoProperty("marked",Type=typeof(bool))]
		public object _Marked
		{
			set
			{
				// Deferred like the other boolean properties and applied in `_Update`.
				_markedprop.Set ( this , value ) ;
			}
		}

		public bool Marked
		{
			get { return ( _flags & Flags.Marked ) != 0 ; }
			// The raw setter changes only the flag; `property_marked` and `_Update` also update
			// the style state.
			set
			{
				if ( value )
					_flags |= Flags.Marked ;
				else
					_flags &= ~ Flags.Marked ;
			}
		}

		public bool property_marked
		{
			get { return Marked ; }
			set { Marked = value ; OnMarkedChanged ( ) ; }
		}

		protected virtual void OnMarkedChanged ( )
		{
			// Mirrors the flag into `WidgetState.Marked`.
			if ( Marked )
			{
				AddState ( WidgetState.Marked ) ;
			}
			else
			{
				RemoveState ( WidgetState.Marked ) ;
			}
		}

		public bool Floated
		{
			// Only stores a flag, and unchanged values return early; nothing else in this class
			// reads it.
			get { return ( _flags & Flags.Floated ) != 0 ; }
			set
			{
				if ( ( ( _flags & Flags.Floated ) != 0 ) == value ) return ;
				if ( value )
					_flags |= Flags.Floated ;
				else
					_flags &= ~ Flags.Floated ;
			}
		}

		public bool Hovered
		{
			get { return ( _flags & Flags.Hovered ) != 0 ; }
			set
			{
				// State is added or removed only on a real transition, so style dirtying happens
				// once per hover change.
				if ( ( ( _flags & Flags.Hovered ) != 0 ) == value )
					return ;
				if ( value )
				{
					_flags |= Flags.Hovered ;
					AddState ( WidgetState.Hover ) ;
				}
				else
				{
					_flags &= ~ Flags.Hovered ;
					RemoveState ( WidgetState.Hover ) ;
				}
			}
		}

		public bool LongPressed
		{
			get { return ( _flags & Flags.LongPressed ) != 0 ; }
			set
			{
				// Same transition-only pattern, driving `WidgetState.LongPressed`; the long-press
				// timer sets it and `TouchCancel` and `TouchDone` clear it.
				if ( ( ( _flags & Flags.LongPressed ) != 0 ) == value )
					return ;
				if ( value )
				{
					_flags |= Flags.LongPressed ;
					AddState ( WidgetState.LongPressed ) ;
				}
				else
				{
					_flags &= ~ Flags.LongPressed ;
					RemoveState ( WidgetState.LongPressed ) ;
				}
			}
		}

		public bool Pressed
		{
			get { return ( _flags & Flags.Pressed ) != 0 ; }
			set
			{
				// Same transition-only pattern, driving `WidgetState.Pressed`; `TouchMove` may
				// flip it while the touch is still down.
				if ( ( ( _flags & Flags.Pressed ) != 0 ) == value )
					return ;
				if ( value )
				{
					_flags |= Flags.Pressed ;
					AddState ( WidgetState.Pressed ) ;
				}
				else
				{
					_flags &= ~ Flags.Pressed ;
					RemoveState ( WidgetState.Pressed ) ;
				}
			}
		}

		public bool
			InitiallyPressed
		{
			get
			{
				return ( _flags & Flags.InitiallyPressed ) != 0 ;
			}
			// Carries no style state; it only records that the current touch began on this widget.
			set
			{
				if ( ( ( _flags & Flags.InitiallyPressed ) != 0 ) == value )
					return ;
				if ( value )
					_flags |= Flags.InitiallyPressed ;
				else
					_flags &= ~ Flags.InitiallyPressed ;
			}
		}

		public void method_click ( )
		{
			// Script-side click with a synthetic unshifted touch at (0,0). `OnClickArgs` subtracts
			// the real location, so a widget at (30,40) reports (-30,-40); sensitivity and
			// visibility are not checked.
			if ( ClickAction != null )
			{
				IRunnableScope scope = ClickAction.CreateScope ( ) ;
				OnClickArgs ( scope , new TouchDoneEvent ( ) { Shifted = false , X = 0 , Y = 0 } ) ;
				scope.Run ( ) ;
			}
		}

		#endregion

		#region update

		public bool Update ( )
		{
			Stopwatch sw = new Stopwatch ( ) ;
			sw.Start ( );
			// `_PreUpdate` runs on every call, so hit-test setup and the deferred visibility apply
			// even when the widget is clean or hidden.
			_PreUpdate ( ) ;
			var ms = sw.ElapsedMilliseconds ;
			if ( ms > 200 )
			{
				Log.WriteWarning (
					"[ui/slowness] widget {0} took {1}ms to _PreUpdate" ,
					Name ,
					ms
					) ;
			}

			// The dirty bit is cleared before `_Update`, so a `Dirty()` call during the update
			// re-queues the widget for another pass. The method returns whether a full update ran.
			if ( IfDirtyDoClean ( ) )
			{
				try
				{
					sw.Restart ( );
					_Update ( ) ;
					ms = sw.ElapsedMilliseconds ;
					if ( ms > 200 )
					{
						Log.WriteWarning (
							"[ui/slowness] widget {0} took {1}ms to _Update" ,
							Name ,
							ms
							) ;
					}
					sw.Restart ( );
					_PostUpdate ( ) ;
					ms = sw.ElapsedMilliseconds ;
					if ( ms > 200 )
					{
						Log.WriteWarning (
							"[ui/slowness] widget {0} took {1}ms to _PostUpdate" ,
							Name ,
							ms
							) ;
					}
				}
				catch
				{
					// Logs which widget failed and rethrows the original exception unchanged.
					Log.WriteError ( "Exception updating widget " + Name ) ;
					throw ;
				}

				return true ;
			}
			else
			{
				return false ;
			}
		}

		/// <summary>
		/// Cached per `_PreUpdate`; `BaseThickness` adds one layer when it is set.
		/// </summary>
		private bool _needshittest = false ;
		private void _PreUpdate ( )
		{
			try
			{
			// Disposed widgets skip all work, since their deferred properties have been disposed.
			if ( _disposed )
			{
				return ;
			}
			_needshittest = NeedsHitTest ;
			if ( _needshittest )
			{
				EnsureSelfNode ( ) ;
				// The four hit-test vertices are allocated once; `Layout` fills them on each
				// layout that runs.
				if ( Nodes.Self.HitTestVertexes == null )
				{
					Nodes.Self.HitTestVertexes = new Vertex[4] ;
				}
			}

			if ( _visibilityprop.IfDirtyDoClean ( ) )
			{
				Visible = _visibilityprop.Value ;
			}
			} catch ( Exception ex )
			{
				throw new Exception ( "Exception preupdating widget " + Name , ex ) ;
			}
		}
		private void _PostUpdate ( )
		{
			if ( _disposed )
			{
				return ;
			}
			// Keeps the children node's `ExtraZ` equal to `Thickness`, so children draw above this
			// widget's own layers; the node is marked dirty only when the value changes.
			if ( Nodes.Children != null
				&& Nodes.Children.ExtraZ != Thickness )
			{
				Nodes.Children.ExtraZ = Thickness ;
				Nodes.Children.MarkDirty ( ) ;
			}
		}

		// <style>
		public int BaseThickness
		{
			// Sums the background (including zindex), the inner background, the overlay and one
			// extra layer when hit testing is needed; background 2, inner 1, overlay 1 and hit
			// testing with zindex 0 give 5.
			get
			{
				int t = BackgroundThickness + InnerBackgroundThickness ;
				if ( _overlay != null )
					t += _overlay.Thickness ;
				if ( _needshittest )
					++ t ;
				return t ;
			}
		}

		// only of interest to renderer
		public virtual int ContentThickness
		{
			// The base has no content layers; subclasses that draw content report their depth
			// here.
			get { return 0 ; }
		}

		// </style>


		public int Thickness
		{
			// Adds the overlay's thickness to `ContentThickness` + `BaseThickness`; `_PostUpdate`
			// and `EnsureChildrenNode` use the result as the children node's `ExtraZ`.
			get
			{
				return ContentThickness
					+ BaseThickness
					+ ( _overlay != null
							   ? _overlay.Thickness
							   : 0 ) ;
			}
		}

		// <style>
		private void SetBackground ( string background )
		{
			// Drawables are shown into this widget's own `Self` node, so one is created first. The
			// previous DrawNode is passed in, and a missing drawable gives thickness 0.
			EnsureSelfNode ( ) ;
			_debug_background = background ;
			_background = DrawNode.CreateHelper (
				this ,
				Drawable.Parse ( _loadcontext , background ) ,
				State ,
				_background ,
				Nodes.Self ) ;
			BackgroundThickness = _background != null
				? _background.Thickness
				: 0 ;

		}

		private void SetInnerBackground ( string innerbackground )
		{
			// Same steps as `SetBackground`, feeding `InnerBackgroundThickness`.
			EnsureSelfNode ( ) ;
			_debug_innerbackground = innerbackground ;
			_innerbackground = DrawNode.CreateHelper (
				this ,
				Drawable.Parse ( _loadcontext , innerbackground ) ,
				State ,
				_innerbackground ,
				Nodes.Self ) ;
			InnerBackgroundThickness = _innerbackground != null
				? _innerbackground.Thickness
				: 0 ;
		}

		private void SetOverlay ( string overlay )
		{
			// Same steps as the background setters, but the overlay's thickness is read live from
			// `_overlay` rather than cached.
			EnsureSelfNode ( ) ;
			_debug_overlay = overlay ;
			_overlay = DrawNode.CreateHelper (
				this ,
				Drawable.Parse ( _loadcontext , overlay ) ,
				State ,
				_overlay ,
				Nodes.Self ) ;
		}

		protected void EnsureChildrenNode ( )
		{
			// Created once. It is attached under `Self` only if one exists; otherwise
			// `EnsureSelfNode` moves it under the new node later.
			if ( Nodes.Children == null )
			{
				Nodes.Children = new RenNode ( this ) ;
				Nodes.Children.ExtraZ = Thickness ; // as _PostUpdate keeps it: children made after the last update (list rows) stack above
				if ( Nodes.Self != null )
				{
					Nodes.Self.Add ( Nodes.Children ) ;
				}
			}
		}

		public void EnsureSelfNode ( )
		{
			// Runs once per widget. The new node goes inside the previously borrowed node only
			// while the widget is really visible, otherwise `_Map` attaches it later. Existing
			// children move under it, and the change requests layout.
			if ( !Nodes.SelfIsOurs )
			{
				Nodes.SelfIsOurs = true ;
				RenNode newself = new RenNode ( this ) ;
				if ( ReallyVisible && Nodes.Self != null )
				{
					Nodes.Self.Add ( newself ) ;
				}
				if ( Nodes.Children != null )
				{
					newself.Add ( Nodes.Children ) ;
				}
				Nodes.Self = newself ;
				OnSelfNodeChanged ( ) ;
			}
		}

		#endregion

		#region virtual update thyself

		protected virtual void _Update ( )
		{

			// widget state

			if ( _statedirty )
			{
				_statedirty = false ;
				OnStateChanged ( ) ;
			}

			if ( _styleproperty.IfDirtyDoClean ( ) )
			{
				OnStylePropertyChanged ( ) ;
			}

			// Each boolean property copies its value into the flag, refreshes the matching style
			// state and notifies subscribers, only when its value was set since the last update.
			if ( _sensitivityprop.IfDirtyDoClean ( ) )
			{
				Sensitive = _sensitivityprop.Value ;
				OnSensitivityChanged ( ) ;
				_NotifyChanged ( ) ;
			}
			if ( _checkedprop.IfDirtyDoClean ( ) )
			{
				Checked = _checkedprop.Value ;
				OnCheckedChanged ( ) ;
				_NotifyChanged ( ) ;
			}
			if ( _selectedprop.IfDirtyDoClean ( ) )
			{
				Selected = _selectedprop.Value ;
				OnSelectedChanged ( ) ;
				_NotifyChanged ( ) ;
			}
			if ( _selected2prop.IfDirtyDoClean ( ) )
			{
				Selected2 = _selected2prop.Value ;
				OnSelected2Changed ( ) ;
				_NotifyChanged ( ) ;
			}
			if ( _markedprop.IfDirtyDoClean ( ) )
			{
				Marked = _markedprop.Value ;
				OnMarkedChanged ( ) ;
				_NotifyChanged ( ) ;
			}

			// e.g. ToolTip

			if ( _tooltipwidgetprop.IfDirtyDoClean ( ) )
			{
				// The tooltip widget and the tooltip data go through handlers that re-show an
				// active tooltip.
				OnToolTipWidetChanged ( _tooltipwidgetprop.Value ) ;
			}
			if ( _tooltipprop.IfDirtyDoClean ( ) )
			{
				OnToolTipChanged ( _tooltipprop.Value ) ;
			}

			// An explicit background replaces the style's background; the padding taken from the
			// drawable triggers `OnPaddingChanged` only when it differs.
			if ( _backgroundprop.IfDirtyDoClean ( ) )
			{
				var value = _backgroundprop.Value ;
				if ( value != _backgroundname )
				{
					_backgroundname = value ;
					SetBackground ( value ) ;
					RequestLayout ( ) ;

					Padding p
						= _background == null
							? Padding.ZeroPadding
							: _background.Drawable.Padding ;

					if ( _padding_from_background != p )
					{
						_padding_from_background = p ;
						OnPaddingChanged ( ) ;
					}

				}
			}
			// Same logic as the background, feeding the inner padding.
			if ( _innerbackgroundprop.IfDirtyDoClean ( ) )
			{
				var value = _innerbackgroundprop.Value ;
				if ( value != _innerbackgroundname )
				{
					_innerbackgroundname = value ;
					SetInnerBackground ( value ) ;
					RequestLayout ( ) ;
					Padding p
						= _innerbackground == null
							? Padding.ZeroPadding
							: _innerbackground.Drawable.Padding ;
					if ( _innerpadding_from_innerbackground != p )
					{
						_innerpadding_from_innerbackground = p ;
						OnInnerPaddingChanged ( ) ;
					}
				}
			}
			// The overlay has no padding of its own, so only layout is requested.
			if ( _overlayprop.IfDirtyDoClean ( ) )
			{
				var value = _overlayprop.Value ;
				if ( value != _overlayname )
				{
					_overlayname = value ;
					SetOverlay ( value ) ;
					RequestLayout ( ) ;
				}
			}

			// Padding
			if ( _paddingproperty.IfDirtyDoClean ( ) )
			{
				OnPaddingChanged ( ) ;
			}
			if ( _innerpaddingproperty.IfDirtyDoClean ( ) )
			{
				OnInnerPaddingChanged ( ) ;
			}

			// minsize/maxsize
			if ( _minsizeprop.IfDirtyDoClean ( ) )
			{
				RequestLayout ( ) ;
			}
			if ( _maxsizeprop.IfDirtyDoClean ( ) )
			{
				RequestLayout ( ) ;
			}

			// angle
			if ( _angleprop.IfDirtyDoClean ( ) )
			{
				// Only records the angle; `OnLayout` rebuilds the transform once the requested
				// layout runs.
				int angle = _angleprop.Value ;
				if ( angle != _angle )
				{
					_angle = angle ;
					_transformdirty = true ;
					RequestLayout ( ) ;
				}
			}

		}

		#endregion

		#region ToolTip

		[ZendazoProperty("tooltipwidget",Type=typeof(object))]
		public object __tooltipwidgetprop
		{
			set
			{
				// Deferred; `_Update` passes the value to `OnToolTipWidetChanged`.
				_tooltipwidgetprop.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("tooltip",Type=typeof(string))]
		public object __tooltipprop
		{
			set
			{
				// "tooltip" and "tooltipobject" both write the same property, so the last write
				// wins.
				_tooltipprop.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("tooltipobject", Type = typeof ( object ) )]
		public object __tooltipobjprop
		{
			set
			{
				_tooltipprop.Set ( this , value ) ;
			}
		}

		private void OnToolTipWidetChanged ( ToolTipWidget widget )
		{
			// If this widget holds the shared tooltip slot, the visible tooltip is hidden, swapped
			// and shown again only if it was showing; otherwise only the reference changes.
			if ( this == __lasttooltipwidget )
			{
				bool activetooltip = HideToolTip ( ) ;
				_tooltipwidget = widget ;
				if ( activetooltip )
				{
					ShowToolTip ( ) ;
				}
			}
			else
			{
				_tooltipwidget = widget ;
			}
		}

		private void OnToolTipChanged ( object val )
		{
			// Stores the new data and, if this widget's tooltip was visible, re-shows it so the
			// data action runs with the new value.
			_tooltip = val ;
			if ( this == __lasttooltipwidget )
			{
				if ( HideToolTip ( ) )
				{
					ShowToolTip ( ) ;
				}
			}
		}

		public bool HasToolTip
		{
			get
			{
				// Null or whitespace-only strings mean no tooltip; " " gives false, "Save" gives
				// true, and any non-string object counts.
				if ( _tooltip == null ) return false ;
				if ( _tooltip is string && ( ( string ) _tooltip ).Trim ( ) == "" )
				{
					return false ;
				}
				return true ;
			}
		}
		private bool ShowToolTip ( )
		{
			// Returns false only when there is no content. Without a tooltip widget it falls back
			// to `DefaultToolTipWidget.Default`, keeps it, and throws if there is none.
			if ( ! HasToolTip ) return false ;
			if ( _tooltipwidget == null )
			{
				_tooltipwidget = DefaultToolTipWidget.Default ;
				if ( _tooltipwidget == null )
				{
					throw new Exception (
						string.Format (
							"widget {0} uses tooltip, but has no tooltipwidget='' or <defaulttooltiplayout> widget defined" ,
							Name ) ) ;
				}
			}

			// The tooltip widget's data action runs first with the tooltip data, then it is linked
			// to this widget and shown near its top.
			IRunnableScope scope = _tooltipwidget.DataAction.CreateScope ( ) ;
			scope.Set (
				"args" , new tooltipeventargs ( null , this , _tooltip ) ) ;
			scope.Run ( ) ;
			_tooltipwidget.AssociatedWidget = this ;
			__currtooltipwidget = _tooltipwidget ;
			__currtooltipwidget.method_show_near_ (
				this , "top" , true ) ;
			return true ;
		}
		public class tooltipeventargs
			: uieventargs
		{
			/// <summary>
			/// Carries the raw tooltip value, which may be a string or any object, to the data
			/// action as `property_data`.
			/// </summary>
			private object _data ;
			public tooltipeventargs ( UIEvent ev , Widget self , object data )
				: base ( ev , self )
			{
				_data = data ;
			}
			public object property_data
			{
				get { return _data ; }
			}
		}

		public bool IsToolTipShown
		{
			get
			{
				// True only when this widget made the last request and the shared tooltip is
				// visible.
				return
					this == __lasttooltipwidget
					&& IsAnyToolTipShown
				;
			}
		}
		
		public void SoonShowTooltip ( )
		{
			// Claims the shared slot and cancels any earlier pending timer on the engine that
			// created it, so only the latest hover can show a tooltip.
			__lasttooltipwidget = this ;
			if ( __lasttooltiphovertimer != 0 )
			{
				__lasttooltipengine.Timers.Remove (
					__lasttooltiphovertimer ) ;
			}
			__lasttooltipengine = _engine ;
			__lasttooltiphovertimer = _engine.Timers.AddOnce (
				500 , ( hover_id ) =>
				{
					// When the 500 ms timer fires, a known mouse position is required. The root
					// node is hit-tested there, and the tooltip appears only if the topmost hit is
					// still the last requesting widget.
					__lasttooltiphovertimer = 0 ;
					if ( ! __lasttooltipengine.CurrentMousePosition.HasValue
						)
					{
						return ;
					}
					HitList hits
						= RenderHelper.HitTest (
							__lasttooltipengine.RootRenNode ,
							__lasttooltipengine.CurrentMousePosition.Value
								.X ,
							__lasttooltipengine.CurrentMousePosition.Value
								.Y ,
							HitFlags.None ) ;
					if ( hits.Count > 0
						&&
						hits[0].Widget == __lasttooltipwidget
						)
					{
						ShowToolTip ( ) ;
					}
				}
				) ;
		}

		public static bool HideToolTip ( )
		{
			// Static so any code can dismiss the shared tooltip; it also cancels a pending hover
			// show. `__lasttooltipwidget` is not cleared.
			if ( __lasttooltiphovertimer != 0 )
			{
				__lasttooltipengine.Timers.Remove (
					__lasttooltiphovertimer ) ;
				__lasttooltiphovertimer = 0 ;
			}
			// Returns true only if a tooltip was visible; callers use this to decide whether to
			// show it again.
			if ( IsAnyToolTipShown )
			{
				__currtooltipwidget.Visible = false ;
				__currtooltipwidget.AssociatedWidget = null ;
				return true ;
			}
			return false ;
		}

		private static bool IsAnyToolTipShown
		{
			get
			{
				// Tests the shared tooltip widget, not the one belonging to a particular widget.
				return __currtooltipwidget != null
					&& __currtooltipwidget.Visible ;
			}
		}

		#endregion

		#region <style>

		[ZendazoProperty("angle",Type=typeof(int))]
		public object Angle
		{
			set
			{
				// Deferred, like all the style-related setters below; `_Update` compares and
				// applies the value.
				_angleprop.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("background",Type=typeof(string))]
		public object Background
		{
			set
			{
				// Writing the property marks it as set, and `OnStylePropertyChanged` then stops
				// taking the background from the style.
				_backgroundprop.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("innerbackground",Type=typeof(string))]
		public object InnerBackground
		{
			set
			{
				_innerbackgroundprop.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("overlay",Type=typeof(string))]
		public object Overlay
		{
			set
			{
				_overlayprop.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("padding",Type=typeof(Padding))]
		public object __paddingprop
		{
			set
			{
				// Adds to the padding from the style and the background rather than replacing
				// them.
				_paddingproperty.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("innerpadding",Type=typeof(Padding))]
		public object __innerpaddingprop
		{
			set
			{
				_innerpaddingproperty.Set ( this , value ) ;
			}
		}

		[ZendazoProperty("stylerefs",Type=typeof(string))]
		public object __styleprop
		{
			set
			{
				// Style references go into the style property, which `_Update` re-evaluates
				// through `OnStylePropertyChanged`.
				_styleproperty.Set ( this , value ) ;
			}
		}

		[ZendazoChildObject("style")]
		public void SetInlineStyle ( StyleRoot style )
		{
			// Only stores the style; it dirties nothing by itself.
			InlineStyle = style ;
		}

		[ZendazoProperty("maxsize",Type=typeof(SizeF))]
		public object __maxsizeprop
		{
			set
			{
				_maxsizeprop.Set ( this , value ) ;
			}
		}

		public SizeF MaxSize
		{
			// The raw property value, with no adjustment from drawables, unlike `MinSize`.
			get { return _maxsizeprop.Value ; }
		}

		[ZendazoProperty("minsize",Type=typeof(SizeF))]
		public object __minsizeprop
		{
			set
			{
				_minsizeprop.Set ( this , value ) ;
			}
		}

		public virtual SizeF MinSize
		{
			get
			{
				// Takes the component-wise maximum of the minsize property and each drawable's
				// intrinsic size; minsize 10x50, background 24x24 and overlay 30x8 give 30x50.
				SizeF size = _minsizeprop.Value ;
				if ( _background != null )
				{
					SizeF intrinsic = _background.Drawable.IntrinsicSize ;
					size = new SizeF (
						Math.Max ( intrinsic.Width , size.Width ) ,
						Math.Max ( intrinsic.Height , size.Height ) ) ;
				}
				if ( _innerbackground != null )
				{
					SizeF intrinsic = _innerbackground.Drawable.IntrinsicSize ;
					size = new SizeF (
						Math.Max ( intrinsic.Width , size.Width ) ,
						Math.Max ( intrinsic.Height , size.Height ) ) ;
				}
				if ( _overlay != null )
				{
					SizeF intrinsic = _overlay.Drawable.IntrinsicSize ;
					size = new SizeF (
						Math.Max ( intrinsic.Width , size.Width ) ,
						Math.Max ( intrinsic.Height , size.Height ) ) ;
				}
				return size ;
			}
		}

		protected Padding GetOuterPadding ( )
		{
			// Sums the three outer-padding sources; `OnLayout` uses this, grid-fitted, to inset
			// the inner background.
			return _paddingproperty.Value
				+ _padding_from_style
				+ _padding_from_background ;
		}

		protected Padding GetInnerPadding ( )
		{
			// Sums the three inner-padding sources in the same way.
			return _innerpaddingproperty.Value
				+ _innerpadding_from_style
				+ _innerpadding_from_innerbackground ;
		}

		protected Padding GetPadding ( )
		{
			// Outer plus inner padding, snapped as a whole to the engine's scale factor.
			return ( GetOuterPadding ( ) + GetInnerPadding ( ) )
				.GridFitClosest ( Engine.ScaleFactor ) ;
		}

		protected virtual void OnStylePropertyChanged ( )
		{

			// Changes are collected and each hook fires at most once at the end, even when several
			// sources changed.
			bool paddingchanged = false ;
			bool innerpaddingchanged = false ;
			bool requestlayout = false ;

			// first compute from <style>

			if ( ! _backgroundprop.IsSet )
			{
				// The style fills only slots whose property was never set, so explicit background,
				// innerbackground and overlay always win.
				string backgroundvalue
					= Style.GetBackground (
						_styleproperty.Value , State ) ;
				if ( _backgroundname != backgroundvalue )
				{
					_backgroundname = backgroundvalue ;
					SetBackground ( backgroundvalue ) ;
					requestlayout = true ;

					Padding p
						= _background == null
							? Padding.ZeroPadding
							: _background.Drawable.Padding ;

					if ( _padding_from_background != p )
					{
						_padding_from_background = p ;
						paddingchanged = true ;
					}

				}
			}

			if ( ! _innerbackgroundprop.IsSet )
			{
				string value
					= Style.GetInnerBackground ( _styleproperty.Value , State ) ;
				if ( _innerbackgroundname != value )
				{
					_innerbackgroundname = value ;
					SetInnerBackground ( value ) ;
					requestlayout = true ;

					Padding p
						= _innerbackground == null
							? Padding.ZeroPadding
							: _innerbackground.Drawable.Padding ;

					if ( _innerpadding_from_innerbackground != p )
					{
						_innerpadding_from_innerbackground = p ;
						innerpaddingchanged = true ;
					}
				}
			}

			if ( ! _overlayprop.IsSet )
			{
				string value
					= Style.GetOverlay ( _styleproperty.Value , State ) ;
				if ( _overlayname != value )
				{
					_overlayname = value ;
					SetOverlay ( value ) ;
					requestlayout = true ;
				}
			}

			// Style padding is always refreshed and is added to the explicit padding by
			// `GetOuterPadding`, never replaced by it.
			Padding padding = Style.GetPadding ( _styleproperty.Value , State ) ;
			if ( _padding_from_style != padding )
			{
				_padding_from_style = padding ;
				paddingchanged = true ;
			}
			Padding innerpadding
				= Style.GetInnerPadding ( _styleproperty.Value , State ) ;
			if ( _innerpadding_from_style != innerpadding )
			{
				_innerpadding_from_style = innerpadding ;
				innerpaddingchanged = true ;
			}

			// now trigger events

			if ( paddingchanged )
			{
				OnPaddingChanged ( ) ;
			}
			if ( innerpaddingchanged )
			{
				OnInnerPaddingChanged ( ) ;
			}
			if ( requestlayout )
			{
				RequestLayout ( ) ;
			}
		}

		#endregion

		#region state

		/// <summary>
		/// Set by `AddState` and `RemoveState` and consumed by `_Update`, which then calls
		/// `OnStateChanged`.
		/// </summary>
		private bool _statedirty = false ;

		public void GetRealLocation ( out float x , out float y )
		{
			// The w component of 1 lets translations apply. The layout location is passed through
			// the `Self` node's transform and every ancestor's, giving the position in root space
			// including rotations; with no transforms, it equals `Location`.
			GlVector v = new GlVector ( Location.X , Location.Y , 0f , 1f ) ;
			if ( Nodes.Self != null )
			{
				for ( RenNode node = Nodes.Self ; node != null ; node = node.Parent )
				{
					v = node.Transform * v ;
				}
			}
			x = v.m1 ;
			y = v.m2 ;
		}

		public void AddState ( int s )
		{
			// Returns early when the state already holds `s`. Style is forced dirty only if some
			// style can apply (inline, stylerefs or a default for the type); then `Dirty`
			// schedules the update.
			if ( State.ContainsPlus ( s ) ) return ;
			State.Set ( s , true ) ;
			_statedirty = true ;
			if ( InlineStyle != null
				|| _styleproperty.IsSet
				|| DefaultStyle.GetDefaultStyle ( _loadcontext , _widgettype ) != null )
			{
				_styleproperty.ForceDirty ( this ) ;
			}
			Dirty ( ) ;
		}

		public void RemoveState ( int s )
		{
			// Mirror of `AddState`: returns early if `s` is absent, then unsets it and schedules
			// restyling the same way.
			if ( ! State.ContainsPlus ( s ) ) return ;
			State.Unset ( s , true ) ;
			_statedirty = true ;
			if ( InlineStyle != null
				|| _styleproperty.IsSet
				|| DefaultStyle.GetDefaultStyle ( _loadcontext , _widgettype ) != null )
			{
				_styleproperty.ForceDirty ( this ) ;
			}
			Dirty ( ) ;
		}

		public virtual void OnInnerPaddingChanged ( )
		{
			// The base only requests layout; overrides can also recompute the content area.
			RequestLayout ( ) ;
		}

		public virtual void OnPaddingChanged ( )
		{
			RequestLayout ( ) ;
		}

		#endregion

		#region Dirty/Update/IfDirtyDoClean

		public void Dirty ( )
		{
			// Sets the bit once. Hidden widgets are not queued but keep the bit, and
			// `update_really_visible` queues them when shown.
			if ( ( _flags & Flags.Dirty ) != 0 ) return ;
			_flags |= Flags.Dirty ;
			if ( ReallyVisible )
			{
				_engine.AddDirtyWidget ( this ) ;
			}
		}

		public bool IfDirtyDoClean ( )
		{
			// Returns true and clears the bit only for a dirty, really visible widget; a hidden
			// dirty widget keeps it.
			if ( ReallyVisible && ( _flags & Flags.Dirty ) != 0 )
			{
				_flags &= ~ Flags.Dirty ;
				return true ;
			}
			return false ;
		}

		#endregion

		#region key handling

		public void method_register_key_handler ( string key , Func<KeyEvent,bool> cb )
		{
			// Registering the same key again replaces the previous callback. The key "" registers
			// a catch-all tried after the exact key.
			if ( _keyhandlers == null )
			{
				_keyhandlers = new Dictionary<Widget,Dictionary<string,Func<KeyEvent,bool>>> ( ) ;
			}
			Dictionary<string,Func<KeyEvent,bool>> subscriptions ;
			if ( ! _keyhandlers.TryGetValue ( this , out subscriptions ) )
			{
				_keyhandlers [ this ] = subscriptions = new Dictionary<string,Func<KeyEvent,bool>> ( ) ;
			}
			subscriptions [ key ] = cb ;
		}
		public void method_deregister_key_handler ( string key )
		{
			// Removing the last key drops this widget's map entry.
			if ( _keyhandlers == null ) return ;
			Dictionary<string,Func<KeyEvent,bool>> subscriptions ;
			if ( _keyhandlers.TryGetValue ( this , out subscriptions ) )
			{
				subscriptions.Remove ( key ) ;
				if ( subscriptions.Count == 0 )
				{
					_keyhandlers.Remove ( this ) ;
				}
			}
		}
		private bool _run_actual_key_handlers ( KeyEvent ev )
		{
			// An invisible or insensitive widget handles no keys. Per entry, the exact key is
			// tried before the "" catch-all, and a callback returning true consumes the event.
			if ( ! ReallyVisible )
			{
				return false ;
			}
			if ( ! Sensitive )
			{
				return false ;
			}
			if ( _keyhandlers == null ) return false ;
			foreach ( KeyValuePair<Widget,Dictionary<string,Func<KeyEvent,bool>>> pair in _keyhandlers )
			{
				if ( pair.Key.ReallyVisible && pair.Key.Sensitive )
				{
					Func<KeyEvent,bool> cb ;
					if ( pair.Value.TryGetValue ( ev.Key , out cb ) )
					{
						if ( cb ( ev ) )
						{
							return true ;
						}
					}
					if ( pair.Value.TryGetValue ( "" , out cb ) )
					{
						if ( cb ( ev ) )
						{
							return true ;
						}
					}
				}
			}
			return false ;
		}
		private bool _propogate_key_handlers ( KeyEvent ev )
		{
			// Depth-first: this widget's handlers run before its children's, in `_children` order;
			// internal children are not visited and the first true stops the search.
			bool ret = _run_actual_key_handlers ( ev ) ;
			if ( ret ) return ret ;
			{
				int i = 0 ;
				while ( i < _children.Count )
				{
					ret = _children.Items[ i++ ]._propogate_key_handlers ( ev ) ;
					if ( ret ) return ret ;
				}
			}
			return false ;
		}
		public bool method_run_key_handlers ( KeyEvent ev )
		{
			// Climbs to the root first, so calling this on any widget searches the whole tree; for
			// root A with children B and C, the order is A, then B's subtree, then C's.
			Widget at = this ;
			while ( at.Parent != null )
			{
				at = at.Parent ;
			}
			return at._propogate_key_handlers ( ev ) ;
		}

		#endregion

		public ZendazoMap property_methods
		{
			get
			{
				// An empty map, created once and shared by later reads.
				if ( _methods_map == null )
				{
					_methods_map
						= new ZendazoMap ( new string[0] , new Value[0] ) ;
				}
				return _methods_map ;
			}
		}

		#region Widget event handling api

		#region base class base implementation

		#region ToString

		public override string ToString ( )
		{
			// Uses the decorated `Name`, so logs and debuggers show the type, id and path.
			return Name ;
		}

		#endregion

		#region uieventargs

		public string property_name
		{
			get { return Name ; }
		}

		public scriptsize property_size
		{
			get
			{
				// Created once, so scripts always get the same view object.
				if ( _scriptsize == null )
				{
					_scriptsize = new scriptsize ( this ) ;
				}
				return _scriptsize ;
			}
		}
		public scriptrootlocation property_root_location
		{
			get
			{
				// Creating it turns on change notifications from the `Location` setter.
				if (  _scriptrootlocation == null )
				{
					_scriptrootlocation = new scriptrootlocation ( this ) ;
				}
				return _scriptrootlocation ;
			}
		}

		#endregion

		/// <summary>
		/// The preview hooks are empty in the base and give subclasses a chance to see events
		/// before the regular handlers.
		/// </summary>
		public virtual void PreviewMouseEnter ( MouseEnterEvent ev )
		{
		}
		public virtual void PreviewMouseLeave ( MouseLeaveEvent ev )
		{
		}
		public virtual void PreviewMouseWheel ( MouseWheelEvent ev )
		{
		}
		public virtual void PreviewTouchStart ( TouchStartEvent ev )
		{
		}
		public virtual void PreviewTouchMove ( TouchMoveEvent ev )
		{
		}
		public virtual void PreviewTouchDone ( TouchDoneEvent ev )
		{
		}
		public virtual void PreviewTouchCancel ( )
		{
		}
		public virtual void PreviewTouchRightClick ( TouchRightClickEvent ev )
		{
		}
		public virtual void PreviewTouchDoubleClick ( TouchDoubleClickEvent ev )
		{
		}
		public virtual void MouseWheel ( MouseWheelEvent ev )
		{
		}
		public virtual void MouseEnter ( )
		{
			// Runs the enter action only when sensitive; hover flags and state are not changed
			// here.
			if ( Sensitive )
			{
				if ( EnterAction != null )
				{
					IRunnableScope scope = EnterAction.CreateScope ( ) ;
					scope.Set ( "args" , new uieventargs ( null , this ) ) ;
					scope.Run ( ) ;
				}
			}
		}
		public virtual void MouseLeave ( )
		{
			if ( Sensitive )
			{
				if ( LeaveAction != null )
				{
					IRunnableScope scope = LeaveAction.CreateScope ( ) ;
					scope.Set ( "args" , new uieventargs ( null , this ) ) ;
					scope.Run ( ) ;
				}
			}
		}
		public virtual void TouchStart ( TouchStartEvent ev , Action cancelchildren )
		{
			// Insensitive widgets ignore the touch completely, so `TouchDone` later does nothing.
			// Otherwise the press states are set and coordinates are made relative to the real
			// location: a widget at (100,50) touched at (130,70) reports (30,20).
			if ( Sensitive )
			{
				Pressed = true ;
				InitiallyPressed = true ;

				float x , y ;
				GetRealLocation ( out x , out y ) ;

				if ( ClickDownAction != null )
				{
					IRunnableScope scope = ClickDownAction.CreateScope ( ) ;
					scope.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
					scope.Run ( ) ;
				}

				// The one-shot 1 s timer uses coordinates captured at touch start. It fires only
				// if the widget is still visible, runs the longpress action (or the rightclick
				// action as a fallback), then cancels this touch and the children's touches.
				_longpresstimer = _engine.Timers.AddOnce (
					1000 , ( longpress_id ) =>
					{
						_longpresstimer = 0 ;
						if ( ReallyVisible )
						{
							LongPressed = true ;
							if ( LongPressAction != null )
							{
								IRunnableScope scope = LongPressAction.CreateScope ( ) ;
								scope.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
								scope.Run ( ) ;
								// `TouchCancel` clears the press states and runs clickup, so the
								// later `TouchDone` sees no `InitiallyPressed` and no click
								// follows a long press.
								TouchCancel ( ) ;
								cancelchildren ( ) ;
							}
							else if ( RightClickAction != null )
							{
								IRunnableScope scope = RightClickAction.CreateScope ( ) ;
								scope.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
								scope.Run ( ) ;
								TouchCancel ( ) ;
								cancelchildren ( ) ;
							}
						}
					}
					) ;

			}
		}
		public virtual void TouchMove ( TouchMoveEvent ev , Action cancelchildren )
		{
			if ( Sensitive )
			{
				// Acts only for touches that began here. Unless `CanMoveOut` is set, `Pressed`
				// follows whether this widget is among the current hits, so sliding off disarms
				// the click and sliding back re-arms it.
				if ( InitiallyPressed )
				{
					if ( !CanMoveOut )
					{
						bool inner = ev.Hits.GetHit ( this ) != null ;

							if ( Pressed && !inner )
							{
								Pressed = false ;
							}
							else if ( !Pressed & inner )
							{
								Pressed = true ;
							}
					}

					// The drag action gets a freshly computed real location on every move, so it
					// stays correct if the widget moves.
					if ( ClickDragAction != null )
					{

						float x , y ;
						GetRealLocation ( out x , out y ) ;

						IRunnableScope scope = ClickDragAction.CreateScope ( ) ;
						scope.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
						scope.Run ( ) ;
					}

				}
			}
		}
		public virtual void TouchCancel ( )
		{
			// Stops the long-press timer. If the touch was armed, clickup runs with plain args and
			// no coordinates; no click action runs on cancel.
			if ( _longpresstimer != 0 )
			{
				_engine.Timers.Remove ( _longpresstimer ) ;
				_longpresstimer = 0 ;
			}

			LongPressed = false ;
			if ( InitiallyPressed && Pressed )
			{
				InitiallyPressed = false ;
				Pressed = false ;
				if ( ClickUpAction != null )
				{
					IRunnableScope scope = ClickUpAction.CreateScope ( ) ;
					scope.Set ( "args" , new uieventargs ( null , this ) ) ;
					scope.Run ( ) ;
				}
			}
			else
			{
				Pressed = false ;
				InitiallyPressed = false ;
			}
		}
		public virtual void TouchDone ( TouchDoneEvent ev )
		{
			// Acts only for touches that began here, and sensitivity is not re-checked.
			if ( InitiallyPressed )
			{
				InitiallyPressed = false ;
				LongPressed = false ;
				if ( _longpresstimer != 0 )
				{
					_engine.Timers.Remove ( _longpresstimer ) ;
					_longpresstimer = 0 ;
				}

				// Clickup runs first; click follows only if the widget is still really visible,
				// since the clickup action may hide it. A click marks the event blocked for other
				// handlers.
				if ( Pressed )
				{
					Pressed = false ;

					if ( ClickUpAction != null )
					{
						IRunnableScope scope = ClickUpAction.CreateScope ( ) ;
						OnClickArgs ( scope , ev ) ;
						scope.Run ( ) ;
					}

					if ( ClickAction != null
						&& ReallyVisible )
					{
						ev.Block = true ;
						IRunnableScope scope = ClickAction.CreateScope ( ) ;
						OnClickArgs ( scope , ev ) ;
						scope.Run ( ) ;
					}

				}
			}
		}
		public virtual void TouchRightClick ( TouchRightClickEvent ev )
		{
			if ( Sensitive )
			{
				// The event is blocked only when an action actually ran.
				if ( RightClickAction != null )
				{
					float x , y ;
					GetRealLocation ( out x , out y ) ;
					IRunnableScope scope = RightClickAction.CreateScope ( ) ;
					scope.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
					scope.Run ( ) ;
					ev.Block = true ;
				}
			}
		}
		public virtual void TouchDoubleClick ( TouchDoubleClickEvent ev )
		{
			if ( Sensitive )
			{
				// Same pattern as the right click: relative coordinates, and the event is blocked
				// only if the action ran.
				if ( DoubleClickAction != null )
				{
					float x , y ;
					GetRealLocation ( out x , out y ) ;
					IRunnableScope scope = DoubleClickAction.CreateScope ( ) ;
					scope.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
					scope.Run ( ) ;
					ev.Block = true ;
				}
			}
		}

		#region EventArgs virtual

		protected virtual void OnClickArgs ( IScope s , TouchDoneEvent ev )
		{
			// Virtual so subclasses can supply their own click args; the base reports coordinates
			// relative to the real location.
			float x , y ;
			GetRealLocation ( out x , out y ) ;
			s.Set ( "args" , new clickeventargs ( ev , this , ev.Shifted , ev.X - x , ev.Y - y ) ) ;
		}

		#endregion

		public virtual void OnHover ( MouseEnterEvent ev )
		{
			// Hover moves run the clickmove action with `hovereventargs` relative to the real
			// location.
			if ( ClickMoveAction != null )
			{
				float x , y ;
				GetRealLocation ( out x , out y ) ;
				IRunnableScope scope = ClickMoveAction.CreateScope ( ) ;
				scope.Set ( "args" , new hovereventargs ( this , ev.X - x , ev.Y - y ) ) ;
				scope.Run ( ) ;
			}
		}

		public virtual bool NeedsHover ( Hit hit )
		{
			// Only the click, clickmove, clickdown and doubleclick actions ask for hover tracking;
			// enter and leave alone do not.
			if ( !Sensitive ) return false ;
			if ( ClickAction != null ) return true ;
			if ( ClickMoveAction != null ) return true ;
			if ( ClickDownAction != null ) return true ;
			if ( DoubleClickAction != null ) return true ;
			return false ;
		}

		public virtual CursorType? GetCursorState ( HitList hits )
		{
			// Insensitive widgets force the default cursor. Click or doubleclick actions give a
			// clickable cursor; otherwise the result is null.
			if ( !Sensitive ) return CursorType.Default ;
			if ( ClickAction != null ) return CursorType.Clickable ;
			if ( DoubleClickAction != null ) return CursorType.Clickable ;
			return null ;
		}

		#region widget's properties/fields

		#region event handler properties

		/// <summary>
		/// Event actions set from markup attributes; their presence alone turns on hit testing
		/// through `NeedsHitTest`.
		/// </summary>
		[ZendazoProperty("enter")]
		public IAction EnterAction { get; set ; }

		[ZendazoProperty("leave")]
		public IAction LeaveAction { get; set ; }

		[ZendazoProperty("longpress")]
		public IAction LongPressAction { get ; set ; }

		[ZendazoProperty("clickdown")]
		public IAction ClickDownAction {  get ; set ; }

		[ZendazoProperty("clickdrag")]
		public IAction ClickDragAction { get; set; }

		[ZendazoProperty("clickmove")]
		public IAction ClickMoveAction { get; set; }

		[ZendazoProperty("clickup")]
		public IAction ClickUpAction { get; set; }

		[ZendazoProperty("click")]
		public IAction ClickAction { get; set; }

		[ZendazoProperty("rightclick")]
		public IAction RightClickAction { get; set; }

		[ZendazoProperty("doubleclick")]
		public IAction DoubleClickAction { get; set; }

		#endregion

		#endregion

		public virtual bool NeedsRelayoutOnScroll
		{
			// The base lays out only when its own rectangle or a requested layout changes, not on
			// scrolling.
			get { return false ; }
		}

		protected virtual bool NeedsHitTest
		{
			get
			{
				// Read by `_PreUpdate` on each update. Any event action, a tooltip, or a style
				// that asks for it allocates the hit-test quad and adds a thickness layer.
				if ( EnterAction != null
					|| LeaveAction != null
					|| LongPressAction != null
					|| ClickDownAction != null
					|| ClickDragAction != null
					|| ClickMoveAction != null
					|| ClickUpAction != null
					|| ClickAction != null
					|| RightClickAction != null
					|| DoubleClickAction != null
					|| HasToolTip
					) return true ;

				if ( _styleproperty.Value.NeedsHitTest )
					return true ;
				return false ;
			}
		}

		/// <summary>
		/// Called from `_Update` after a state change and before the style is re-evaluated.
		/// </summary>
		protected virtual void OnStateChanged ( )
		{
		}

		#endregion

		#endregion

		#region Widget RenderHelper API

		public IEnumerable<Widget> DebugInternalChildren
		{
			get
			{
				{
					// Lazy iterators that re-read `Count` on each step, so changes made to the
					// list during enumeration are seen.
					int i = 0 ;
					while ( i < _internal_children.Count )
					{
						yield return _internal_children.Items[i++] ;
					}
				}
			}
		}
		public IEnumerable<Widget> DebugChildren
		{
			get
			{
				{
					int i = 0 ;
					while ( i < _children.Count )
					{
						yield return _children.Items[i++] ;
					}
				}
			}
		}

		public IEnumerable<Widget> AllChildren
		{
			get
			{
				{
					// Regular children first, then internal children.
					int i = 0 ;
					while ( i < _children.Count )
					{
						yield return _children.Items[i++] ;
					}
				}
				{
					int i = 0 ;
					while ( i < _internal_children.Count )
					{
						yield return _internal_children.Items[i++] ;
					}
				}
			}
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Also checked by `_PreUpdate` and `_PostUpdate`, which do nothing after disposal.
		/// </summary>
		private bool _disposed = false ;
		public void Dispose ( )
		{
			// Idempotent: the flag is set before any work, so re-entry returns at once. The
			// widget's own resources are released before those of its children and then its
			// internal children.
			if ( _disposed )
			{
				return ;
			}
			_disposed = true ;
			_Dispose ( ) ;
			{
				int i = 0 ;
				while ( i < _children.Count )
				{
					_children.Items[i ++].Dispose ( ) ;
				}
			}
			{
				int i = 0 ;
				while ( i < _internal_children.Count )
				{
					_internal_children.Items[i ++].Dispose ( ) ;
				}
			}
		}

		protected virtual void _Dispose ( )
		{
			// Releases all seventeen deferred property objects this class creates.
			_tooltipwidgetprop.Dispose ( ) ;
			_tooltipprop.Dispose ( ) ;
			_visibilityprop.Dispose ( ) ;
			_sensitivityprop.Dispose ( ) ;
			_checkedprop.Dispose ( ) ;
			_selectedprop.Dispose ( ) ;
			_selected2prop.Dispose ( ) ;
			_markedprop.Dispose ( ) ;
			_paddingproperty.Dispose ( ) ;
			_innerpaddingproperty.Dispose ( ) ;
			_styleproperty.Dispose ( ) ;
			_minsizeprop.Dispose ( ) ;
			_maxsizeprop.Dispose ( ) ;
			_angleprop.Dispose ( ) ;
			_backgroundprop.Dispose ( ) ;
			_innerbackgroundprop.Dispose ( ) ;
			_overlayprop.Dispose ( ) ;
		}

		#endregion

		// for gdb
		public string _debug_background ;
		/// <summary>
		/// Strings last passed to `SetBackground`, `SetInnerBackground` and `SetOverlay`; nothing
		/// in this class reads them.
		/// </summary>
		public string _debug_innerbackground ;
		public string _debug_overlay ;
		/// <summary>
		/// Backing field for `property_methods`, filled on first read.
		/// </summary>
		private ZendazoMap _methods_map ;
	}
}
