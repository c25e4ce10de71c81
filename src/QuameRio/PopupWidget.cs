/*
 * Extends the window widget with four optional tail drawables, one per edge, and shows the one on
 * the edge chosen by the window's placement while hiding the rest. Each tail's drawable name comes
 * from an explicitly set property, applied in _Update. While that property is unset, the name
 * comes instead from the style for the current state, in OnStylePropertyChanged. Both paths keep
 * the last applied name in a cache field, and rebuild the draw node and request a new layout only
 * when the name changes. OnLayout then reads the _nipplepos and _nippledir values that DoLayout in
 * the base class leaves behind.
 */
using System;
using System.Drawing;

using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
        [ZendazoObject("popup", Toplevel=true)]
	public class PopupWidget : WindowWidget
	{
	        /// <summary>
	        /// Each edge keeps three fields: the draw node currently built, the drawable name it
	        /// was built from, and the property holding an explicitly set name. The explicit and
	        /// style paths share the name field, so whichever ran last decides the tail.
	        /// </summary>
	        DrawNode          _menutailtop;
	        string            _menutailtopname;
	        StringZendazoProperty _menutailtopprop;

	        DrawNode          _menutailbottom;
	        string            _menutailbottomname;
	        StringZendazoProperty _menutailbottomprop;

	        DrawNode          _menutailleft;
	        string            _menutailleftname;
	        StringZendazoProperty _menutailleftprop;

	        DrawNode          _menutailright;
	        string            _menutailrightname;
	        StringZendazoProperty _menutailrightprop;

		/// <summary>
		/// Write-only entry points for markup; the value is only stored here and takes effect on
		/// the next _Update.
		/// </summary>
		[ZendazoProperty("menutailtop", Type=typeof(string))]
		public object __menutailtop { set {
		        _menutailtopprop.Set(this, value);
		} }

		[ZendazoProperty("menutailbottom", Type=typeof(string))]
		public object __menutailbottom { set {
		        _menutailbottomprop.Set(this, value);
		} }

		[ZendazoProperty("menutailleft", Type=typeof(string))]
		public object __menutailleft { set {
		        _menutailleftprop.Set(this, value);
		} }

		[ZendazoProperty("menutailright", Type=typeof(string))]
		public object __menutailright { set {
		        _menutailrightprop.Set(this, value);
		} }

	        /// <summary>
	        /// The four tail properties belong to this widget, so they are disposed along with the
	        /// base resources.
	        /// </summary>
	        protected override void _Dispose()
	        {
	                base._Dispose();
	                _menutailtopprop.Dispose();
	                _menutailbottomprop.Dispose();
	                _menutailleftprop.Dispose();
	                _menutailrightprop.Dispose();
                }

	        /// <summary>
	        /// Markup builds popups through this constructor; the overload below lets a subclass
	        /// supply its own widget type name.
	        /// </summary>
	        [ZendazoConstructor]
	        public PopupWidget(Engine engine, LoadContext loadcontext)
	                : this(engine, loadcontext, "popup")
	        {
	        }

	        public PopupWidget(Engine engine, LoadContext loadcontext, string name)
	                : base(engine, loadcontext, name)
	        {
	        }

	        /// <summary>
	        /// Applies explicitly set tail names. Each block acts only when IfDirtyDoClean reports
	        /// a pending change. Even then it skips the rebuild when the name equals the cached
	        /// one, so setting the same name twice costs no layout.
	        /// </summary>
	        protected override void _Update()
	        {
	                base._Update();

	                if(_menutailtopprop.IfDirtyDoClean()) {
	                        var t = _menutailtopprop.Value;
	                        if(t != _menutailtopname) {
	                                _menutailtopname = t;
	                                // CreateHelper receives the previous node together with the
	                                // freshly parsed drawable and the current state, and its
	                                // result replaces the stored node. The new tail may have
	                                // another size, hence the layout request.
	                                _menutailtop = DrawNode.CreateHelper(this,
	                                                                     Drawable.Parse(_loadcontext, t), State,
	                                                                     _menutailtop, Nodes.Self);
	                                RequestLayout();
	                        }
                        }

	                if(_menutailbottomprop.IfDirtyDoClean()) {
	                        var t = _menutailbottomprop.Value;
	                        if(t != _menutailbottomname) {
	                                _menutailbottomname = t;
	                                _menutailbottom = DrawNode.CreateHelper(this,
	                                                                        Drawable.Parse(_loadcontext, t), State,
	                                                                        _menutailbottom, Nodes.Self);
	                                RequestLayout();
	                        }
                        }

	                if(_menutailleftprop.IfDirtyDoClean()) {
	                        var t = _menutailleftprop.Value;
	                        if(t != _menutailleftname) {
	                                _menutailleftname = t;
	                                _menutailleft = DrawNode.CreateHelper(this,
	                                                                      Drawable.Parse(_loadcontext, t), State,
	                                                                      _menutailleft, Nodes.Self);
	                                RequestLayout();
	                        }
                        }

	                if(_menutailrightprop.IfDirtyDoClean()) {
	                        var t = _menutailrightprop.Value;
	                        if(t != _menutailrightname) {
	                                _menutailrightname = t;
	                                _menutailright = DrawNode.CreateHelper(this,
	                                                                       Drawable.Parse(_loadcontext, t), State,
	                                                                       _menutailright, Nodes.Self);
	                                RequestLayout();
	                        }
                        }
                }

	        /// <summary>
	        /// Re-reads tail names from the style for the current state, but only for edges whose
	        /// explicit property is unset, so a value given in markup always wins over the style.
	        /// Comparing with the cached name means a style change that leaves a tail's name
	        /// untouched does not force a layout.
	        /// </summary>
	        protected override void OnStylePropertyChanged()
	        {
	                base.OnStylePropertyChanged();

	                if(!_menutailtopprop.IsSet) {
	                        var t = Style.GetMenuTailTop(_styleproperty.Value, State);
	                        if(_menutailtopname != t) {
	                                _menutailtopname = t;
	                                _menutailtop = DrawNode.CreateHelper(this,
	                                                                     Drawable.Parse(_loadcontext, t), State,
	                                                                     _menutailtop, Nodes.Self);
	                                RequestLayout();
	                        }
                        }

	                if(!_menutailbottomprop.IsSet) {
	                        var t = Style.GetMenuTailBottom(_styleproperty.Value, State);
	                        if(_menutailbottomname != t) {
	                                _menutailbottomname = t;
	                                _menutailbottom = DrawNode.CreateHelper(this,
	                                                                        Drawable.Parse(_loadcontext, t), State,
	                                                                        _menutailbottom, Nodes.Self);
	                                RequestLayout();
	                        }
                        }

	                if(!_menutailleftprop.IsSet) {
	                        var t = Style.GetMenuTailLeft(_styleproperty.Value, State);
	                        if(_menutailleftname != t) {
	                                _menutailleftname = t;
	                                _menutailleft = DrawNode.CreateHelper(this,
	                                                                      Drawable.Parse(_loadcontext, t), State,
	                                                                      _menutailleft, Nodes.Self);
	                                RequestLayout();
	                        }
                        }

	                if(!_menutailrightprop.IsSet) {
	                        var t = Style.GetMenuTailRight(_styleproperty.Value, State);
	                        if(_menutailrightname != t) {
	                                _menutailrightname = t;
	                                _menutailright = DrawNode.CreateHelper(this,
	                                                                       Drawable.Parse(_loadcontext, t), State,
	                                                                       _menutailright, Nodes.Self);
	                                RequestLayout();
	                        }
                        }
                }

	        /// <summary>
	        /// Places at most one tail after the base layout has positioned the window. If
	        /// _nipplepos is null, the method returns before touching any tail. DoLayout sets it
	        /// only when the window was placed next to a widget with one of the side-aware
	        /// gravities.
	        /// </summary>
	        protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
	        {
	                base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

	                if(!_nipplepos.HasValue)
	                        return;

	                // The three tails not chosen for the direction are collected here and hidden
	                // at the end, so switching direction between layouts does not leave an old
	                // tail on screen.
	                DrawNode active_menutail = null;
	                DrawNode suppress1 = null;
	                DrawNode suppress2 = null;
	                DrawNode suppress3 = null;

	                // Top: the tail sits above the window, centred horizontally on _nipplepos,
	                // with its bottom edge at _rootlocation.Y. For a 20x10 tail and _nipplepos
	                // 150, it is shown at x 140, y _rootlocation.Y - 10.
	                if(_nippledir == NippleDirection.Top) {
	                        active_menutail = _menutailtop;
	                        suppress1 = _menutailbottom;
	                        suppress2 = _menutailleft;
	                        suppress3 = _menutailright;

	                        if(active_menutail != null) {
	                                var ps = _menutailtop.Drawable.IntrinsicSize;
	                                active_menutail.Show(Nodes.Self,
	                                                           _nipplepos.Value - ps.Width / 2,
	                                                           _rootlocation.Y - ps.Height,
	                                                           ps.Width, ps.Height, BaseThickness);

	                        }
                        }

	                // Bottom: the same horizontal centring, but starting at the window's lower
	                // edge, which is _rootlocation.Y plus the window height.
	                if(_nippledir == NippleDirection.Bottom) {
	                        active_menutail = _menutailbottom;
	                        suppress1 = _menutailtop;
	                        suppress2 = _menutailleft;
	                        suppress3 = _menutailright;

	                        if(active_menutail != null) {
	                                var ps = _menutailbottom.Drawable.IntrinsicSize;
	                                active_menutail.Show(Nodes.Self,
	                                                           _nipplepos.Value - ps.Width / 2,
	                                                           _rootlocation.Y + this.Size.Height,
	                                                           ps.Width, ps.Height, BaseThickness);

	                        }
                        }

	                // Left and Right centre the tail vertically on _nipplepos. Left puts the
	                // tail's right edge at _rootlocation.X; Right starts it just past the window's
	                // width.
	                if(_nippledir == NippleDirection.Left) {
	                        active_menutail = _menutailleft;
	                        suppress1 = _menutailbottom;
	                        suppress2 = _menutailtop;
	                        suppress3 = _menutailright;

	                        if(active_menutail != null) {
	                                var ps = _menutailleft.Drawable.IntrinsicSize;
	                                active_menutail.Show(Nodes.Self,
	                                                           _rootlocation.X - ps.Width,
	                                                           _nipplepos.Value - ps.Height / 2,
	                                                           ps.Width, ps.Height, BaseThickness);

	                        }
                        }

	                if(_nippledir == NippleDirection.Right) {
	                        active_menutail = _menutailright;
	                        suppress1 = _menutailbottom;
	                        suppress2 = _menutailleft;
	                        suppress3 = _menutailtop;

	                        if(active_menutail != null) {
	                                var ps = _menutailright.Drawable.IntrinsicSize;
	                                active_menutail.Show(Nodes.Self,
	                                                           _rootlocation.X + this.Size.Width,
	                                                           _nipplepos.Value - ps.Height / 2,
	                                                           ps.Width, ps.Height, BaseThickness);

	                        }
                        }

	                // A null active tail is simply not shown; the other edges are still hidden.
	                if(suppress1 != null) {
	                        suppress1.Hide();
                        }
	                if(suppress2 != null) {
	                        suppress2.Hide();
                        }
	                if(suppress3 != null) {
	                        suppress3.Hide();
                        }
                }
        }
}
