/*
 * Registers the "label" object type as a LabelBase subclass that adds nothing else.
 */
using Base;
using Zendazo.Runtime;

namespace QuameRio {

[ZendazoObject("label")]
public class LabelWidget : LabelBase {
    [ZendazoConstructor]
    public LabelWidget(Engine engine, LoadContext loadcontext) : base(engine, loadcontext, "label") {
    }
}
} /* QuameRio */
