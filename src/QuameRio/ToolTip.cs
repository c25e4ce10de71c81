/*
 * Defines the singleton top-level tooltip layout. It requires a data_action and can follow an
 * associated widget, hiding the tooltip through Widget.HideToolTip once that widget stops being
 * really visible.
 */
using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
        [ZendazoObject("tooltiplayout", Toplevel=true, InstantiationBehavior=InstantiationBehavior.Singleton)]
	public class ToolTipWidget : WindowWidget
	{
	        [ZendazoConstructor]
	        public ToolTipWidget(Engine engine, LoadContext loadcontext)
	                : base(engine, loadcontext, "tooltiplayout")
	        {
	        }

	        [ZendazoProperty("data_action", Required=true)]
	        public IAction DataAction { get; set; }

	        Widget _associated = null;
	        /// <summary>
	        /// The old widget's handler is removed before the new one is attached, so at most one
	        /// subscription exists; assigning null just detaches.
	        /// </summary>
	        public Widget AssociatedWidget { set {
                        if(_associated != null)
                                _associated.VisibilityChanged -= ev_vis;
	                _associated = value;
	                if(_associated != null)
	                        _associated.VisibilityChanged += ev_vis;
                }}

                void ev_vis()
                {
                        if(!_associated.ReallyVisible)
                                Widget.HideToolTip();
                }
        }
}
