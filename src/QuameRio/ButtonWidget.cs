/*
 * Registers the "button" object type as a LabelBase subclass with no behaviour of its own beyond
 * that type name.
 */
using Base;
using Zendazo.Runtime;

namespace QuameRio {

[ZendazoObject("button")]
public class ButtonWidget : LabelBase {
    [ZendazoConstructor]
    public ButtonWidget(Engine engine, LoadContext loadcontext) : base(engine, loadcontext, "button") {
    }
}
} /* QuameRio */
