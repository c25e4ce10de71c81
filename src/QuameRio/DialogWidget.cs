/*
 * Declares the top-level dialog element: a window widget that differs only in the widget type name
 * it passes to the base.
 */
using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
        [ZendazoObject("dialog", Toplevel=true)]
	public class DialogWidget : WindowWidget
	{
	        [ZendazoConstructor]
	        public DialogWidget(Engine engine, LoadContext loadcontext)
	                : base(engine, loadcontext, "dialog")
	        {
	        }
        }
}
