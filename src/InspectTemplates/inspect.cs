/*
 * Builds the HTML for a browser page that shows the live widget tree. inspect_root.Render returns
 * a fixed shell page with styles, a top bar and a script. The script requests the tree markup from
 * the server, places it in the tree element, and shows or hides indented sections by their element
 * id. inspect_broowidgets.Render produces markup whose ids match the ones that script toggles. It
 * writes the render area size, then walks each window through PrintWidget, which recurses through
 * WidgetNodes and WidgetChildren. Every helper appends to the output builder that Render creates,
 * so Render must run before any of them.
 */
using Base;
using QuameRio;
using System;
using System.Linq;
using System.Text;

namespace InspectTemplates {
/// <summary>
/// Render returns the same static text on every call; the widget tree only arrives later, through
/// the page script's request.
/// </summary>
public class inspect_root
{
public String HttpRoot;
public JDictionary HttpData;
public Engine Engine;
StringBuilder output;
/// <summary>
/// SecurityElement.Escape turns &lt;, &gt;, &amp;, quotes and apostrophes into XML entities, so
/// eputs text displays literally, while puts appends live markup.
/// </summary>
public String escape(String s) { return System.Security.SecurityElement.Escape(s); }
public void eputs(String s) { output.Append(System.Security.SecurityElement.Escape(s)); }
public void puts(String s) { output.Append(s); }
public String Render()
{
// Each call starts a fresh builder, so output from an earlier call is discarded.
output = new StringBuilder();
output.Append("");
output.Append("\n\n");
output.Append("\n\n");
// The script keeps every .indent div collapsed except those directly under #tree. Refresh View
// records each indent id's display state, reloads the tree, then reapplies those states. That only
// works because the tree markup gives every indent div a stable id derived from the widget Id.
output.Append("\n\n<style>\nbody {\n    font-family: \"Helvetica Neue\", \"Helvetica\", \"Arial\", \"sans-serif\";\n    margin: 0;\n    height: 100%;\n    width: 100%;\n    position: absolute;\n    overflow-x: hidden;\n    overflow-y: hidden;\n}\n\n#topbar {\n    position: absolute;\n    height: 30px;\n    width: 100%;\n    background: black;\n    color: white;\n    font-size: 0.9em;\n    line-height: 30px;\n    padding-left: 20px;\n}\n#containerouter {\n    position: absolute;\n    top: 30px;\n    bottom: 0px;\n    width: 100%;\n    overflow-y: scroll;\n    overflow-x: scroll;\n}\n\n#container {\n    position: relative;\n    overflow-y: hidden;\n    overflow-x: hidden;\n    margin: 10px;\n    padding-bottom: 1200px;\n}\n\n.attr {\n    color: #a44;\n}\n.attrval {\n    color: #44a;\n}\n.tag {\n    color: #a4a;\n}\n.expandrow {\n    display: inline-block;\n    cursor: pointer;\n}\n.expandrow:hover {\n    background: #e0e0e0;\n}\n.indent {\n    padding-left: 20px;\n    clear: all;\n}\n.hidden {\n    opacity: 0.3;\n}\n\n.topbarlink {\n    padding-left: 10px;\n    padding-right: 10px;\n    display: inline-block;\n    color: #aaf;\n    cursor: pointer;\n}\n.topbarlink:hover {\n    display: inline-block;\n    text-decoration: underline;\n    color: #88f;\n}\n</style>\n<body>\n\n<div id='topbar'>\nZendazo Inspection Tool\n&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;\n<div class='topbarlink' onclick='expandall()'>Expand all</div>\n<div class='topbarlink' onclick='collapseall()'>Collapse all</div>\n<div class='topbarlink' onclick='savetree(); refresh(function() { restoretree() })'>Refresh View</div>\n</div>\n\n<div id='containerouter'>\n<div id='container'>\n\n<div id='tree'>\n</div>\n\n<script>\nfunction toggle(arr) {\n    for (id in arr) {\n        var elem = document.querySelector(arr[id]);\n        if (elem.style.display == \"none\")\n            elem.style.display = \"block\";\n        else\n            elem.style.display = \"none\";\n    }\n}\n\nfunction expandall() {\n    var list = document.querySelectorAll(\".indent\");\n    for (var i=0; i < list.length; i++) list[i].style.display = \"block\";\n}\n\nfunction collapseall() {\n    var list = document.querySelectorAll(\".indent\");\n    for (var i=0; i < list.length; i++) list[i].style.display = \"none\";\n    list = document.querySelectorAll(\"#tree > .indent\");\n    for (var i=0; i < list.length; i++) list[i].style.display = \"block\";\n}\n\nfunction refresh(cb) {\n    var xmlhttp = new XMLHttpRequest();\n\n    xmlhttp.onreadystatechange = function() {\n        if (xmlhttp.readyState == XMLHttpRequest.DONE && xmlhttp.status == 200) {\n            document.getElementById(\"tree\").innerHTML = xmlhttp.responseText;\n            cb && cb();\n        }\n    }\n    xmlhttp.open(\"GET\", \"/zendazo/api/broowidgets\", true);\n    xmlhttp.send();\n}\n\nvar treestate = {}\nfunction savetree() {\n    var list = document.querySelectorAll(\".indent\");\n    for (var i=0; i < list.length; i++)\n        treestate[list[i].id] = list[i].style.display == \"block\";\n\n}\nfunction restoretree() {\n    collapseall()\n    for (x in treestate) {\n        if (treestate[x])\n            document.querySelector(\"#\" + x).style.display = \"block\";\n        else\n            document.querySelector(\"#\" + x).style.display = \"none\";\n    }\n}\n\nrefresh(function() { collapseall(); });\n\n</script>\n</body>\n");
return output.ToString();
}

}

/// <summary>
/// Writes the widget tree as escaped XML-like text inside HTML spans, so the browser shows tags
/// such as &lt;nodes&gt; literally. The text is coloured by the tag, attr and attrval classes of
/// the shell page.
/// </summary>
public class inspect_broowidgets
{
public String HttpRoot;
public JDictionary HttpData;
public Engine Engine;
StringBuilder output;
public void PrintNode(RenNode n)
{
eputs(n.ToString());
puts("<br>");
}

public void WidgetNodes(Widget w)
{
// Because && binds tighter than ||, the section appears when the widget owns a non-null Self, or
// whenever Children is non-null; an unowned Self alone produces nothing.
if (w.Nodes.SelfIsOurs && w.Nodes.Self != null || w.Nodes.Children != null)
{
// This row's toggle target wnodes-{Id} must match the id of the div written below, or clicking
// stops collapsing the section.
puts(string.Format("<div class='expandrow' onclick=\"toggle(['#wnodes-{0}']);\">", w.Id));
// keepopen leaves the '>' off so the optional attribute can follow; tagstartclose then ends the
// tag, giving <nodes self_is_ours="true"> or plain <nodes>.
tagstart("nodes", true);
if (w.Nodes.SelfIsOurs)
{
attr("self_is_ours", "true");
}
tagstartclose();
puts("</div>");
puts(string.Format("<div class='indent' id='wnodes-{0}'>", w.Id));
if (w.Nodes.SelfIsOurs && w.Nodes.Self != null)
{
tagstart("self", false);
eputs(w.Nodes.Self.ToString());
tagend("self");
}
if (w.Nodes.Children != null)
{
tagstart("children", false);
eputs(w.Nodes.Children.ToString());
tagend("children");
}
puts("</div>");
// The closing tag comes after the indent div, so it stays visible when the section is collapsed.
tagend("nodes");
}
}

public void WidgetChildren(Widget w)
{
// Counting first means a widget without internal children gets no header row or empty div.
int internalchildrencount = w.DebugInternalChildren.Count();
if (internalchildrencount != 0)
{
puts(string.Format("<div class='expandrow' onclick=\"toggle(['#winternalchildren-{0}']);\">", w.Id));
tagstart("internalchildren", true);
attr("count", internalchildrencount);
tagstartclose();
puts("</div>");
puts(string.Format("<div class='indent' id='winternalchildren-{0}'>", w.Id));
foreach (var child in w.DebugInternalChildren)
{
// Each child gets its own title row and wprops div, so the nesting depth on the page follows the
// widget hierarchy.
PrintWidget(child);
}
puts("</div>");
tagend("internalchildren");
}
// Regular children follow the internal ones, under their own toggle id wchildren-{Id}.
int childrencount = w.DebugChildren.Count();
if (childrencount != 0)
{
puts(string.Format("<div class='expandrow' onclick=\"toggle(['#wchildren-{0}']);\">", w.Id));
tagstart("children", true);
attr("count", childrencount);
tagstartclose();
puts("</div>");
puts(string.Format("<div class='indent' id='wchildren-{0}'>", w.Id));
foreach (var child in w.DebugChildren)
{
PrintWidget(child);
}
puts("</div>");
tagend("children");
}
}

/// <summary>
/// Writes a self-closing marker such as &lt;selected/&gt; on its own line; PrintWidget uses it for
/// each boolean flag that is set.
/// </summary>
public void tagempty(String t)
{
puts("<span class='tag'>");
eputs(string.Format("<{0}/>", t));
puts("</span>");
puts("<br>");
}

/// <summary>
/// With keepopen false the tag is complete, for example &lt;text&gt;, ready for escaped content and
/// a matching tagend.
/// </summary>
public void tagstart(String t, bool keepopen=false)
{
puts("<span class='tag'>");
eputs(string.Format("<{0}", t));
if (!(keepopen)) { eputs(">"); }
puts("</span>");
}

public void tagstartclose()
{
puts("<span class='tag'>");
eputs(">");
puts("</span>");
}

/// <summary>
/// The trailing &lt;br&gt; makes every closing tag end a visual line.
/// </summary>
public void tagend(String t)
{
puts("<span class='tag'>");
eputs(string.Format("</{0}>", t));
puts("</span>");
puts("<br>");
}

/// <summary>
/// The name and value go through eputs, while the colouring spans go through puts. val is formatted
/// with string.Format, so a null value prints as empty quotes. bold wraps only the value in
/// &lt;b&gt;.
/// </summary>
public void attr(String name, Object val, bool bold=false)
{
puts("<span class='attr'>");
eputs(string.Format(" {0}=\"", name));
puts("</span>");
if (bold) { puts("<b>"); }
puts("<span class='attrval'>");
eputs(string.Format("{0}", val));
puts("</span>");
if (bold) { puts("</b>"); }
puts("<span class='attr'>");
eputs("\"");
puts("</span>");
}

public void PrintWidget(Widget w)
{
// A widget that is not ReallyVisible gets the hidden class, which the page dims to 0.3 opacity;
// clicking the row toggles wprops-{Id}.
puts(string.Format("<div class='expandrow widgettitle {0}' onclick=\"toggle(['#wprops-{1}']);\">", ((w.ReallyVisible ? "" : "hidden")), w.Id));
tagstart(w.property_class, true);
// id is written directly rather than through attr, so it takes the tag colour instead of the
// attribute colours.
eputs(string.Format(" id=\"{0}\"", w.Id));
if (w.RawName != null && w.RawName.Length != 0) {
attr("name", w.RawName, true);
}
int internalchildrencount = w.DebugInternalChildren.Count();
int childrencount = w.DebugChildren.Count();
// children sums both kinds, so 2 internal and 3 regular children give children="5"; a total of
// zero omits the attribute.
if (internalchildrencount + childrencount != 0)
{
attr("children", internalchildrencount + childrencount);
}
// Sizes print as WxH and the location as X,Y; measuredsize and rootlocation are shown in bold.
attr("measuredsize", string.Format("{0}x{1}", w.MeasuredWidth, w.MeasuredHeight), true);
attr("size", string.Format("{0}x{1}", w.Size.Width, w.Size.Height));
attr("rootlocation", string.Format("{0},{1}", w.Location.X, w.Location.Y), true);
tagstartclose();
puts("</div>");
puts(string.Format("<div class='indent {0}' id='wprops-{1}'>", ((w.ReallyVisible ? "" : "hidden")), w.Id));
// Each flag that is set adds one empty tag, always in this fixed order.
if (w.Selected)
tagempty("selected");
if (w.Selected2)
tagempty("selected2");
if (w.Marked)
tagempty("marked");
if (w.Checked)
tagempty("checked");
if (w.Pressed)
tagempty("pressed");
if (w.BlockKeys)
tagempty("blockkeys");
if (w.CanMoveOut)
tagempty("canmoveout");
if (w.Debug)
tagempty("debug");
// The casts are tested in order, so only the first matching type contributes a text or image
// element.
var btn = w as ButtonWidget;
var label = w as LabelWidget;
var img = w as ImageWidget;
if (btn != null) {
tagstart("text", false);
eputs(btn.property_text);
tagend("text");
}
else if (label != null) {
tagstart("text", false);
eputs(label.property_text);
tagend("text");
}
else if (img != null) {
tagstart("image", false);
eputs(img._debug_image);
tagend("image");
}
if (w._debug_background != null)
{
tagstart("background", false);
eputs(w._debug_background);
tagend("background");
}
// Inside the collapsible div, node details come before child widgets.
WidgetNodes(w);
WidgetChildren(w);
puts("</div>");
// The closing tag sits outside the wprops div, so it needs its own hidden span to be dimmed.
if (!w.ReallyVisible)
puts("<span class='hidden'>");
tagend(w.property_class);
if (!w.ReallyVisible)
puts("</span>");
}
public String escape(String s) { return System.Security.SecurityElement.Escape(s); }
public void eputs(String s) { output.Append(System.Security.SecurityElement.Escape(s)); }
public void puts(String s) { output.Append(s); }
public String Render()
{
output = new StringBuilder();
output.Append("");
output.Append("\n\n");
output.Append("\n\n");
output.Append("\n\n");
tagstart("uisize", false);
// uisize reports the window's render area as WxH before any widget is listed.
eputs(string.Format("{0}x{1}", Engine.Window.RenderAreaSize.Width, Engine.Window.RenderAreaSize.Height));
tagend("uisize");
// Each top-level window starts a new paragraph and is expanded recursively through PrintWidget.
foreach (var win in Engine.GetWindows())
{
puts("<p>");
PrintWidget(win);
}
output.Append("\n");
return output.ToString();
}

}

}
