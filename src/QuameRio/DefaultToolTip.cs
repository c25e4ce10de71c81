/*
 * Registers a singleton top-level tooltip layout and publishes the instance built through the
 * static Default property, so other code can reach it without a lookup.
 */
using System;

using Zendazo;
using Cola;
using Zendazo.Runtime;

namespace QuameRio
{
        [ZendazoObject("defaulttooltiplayout", Toplevel=true, InstantiationBehavior=InstantiationBehavior.Singleton)]
	public class DefaultToolTipWidget : ToolTipWidget
	{
	        public static ToolTipWidget Default { get; private set; }

                [ZendazoConstructor]
                public DefaultToolTipWidget(Engine engine, LoadContext loadcontext)
                        : base(engine, loadcontext)
                {
                // Construction fails if Default is already set, so a second definition never
                // replaces the first.
                if(Default != null)
                        throw new Exception("You can only define <defaulttooltiplayout> once.");
                Default = this;
                }
	}
}
