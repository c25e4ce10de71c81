/*
 * Tests QuameRio widgets on the shared program's GUI thread. Each test makes its own toplevel
 * window from the Program text through Running.NewWindow, which sets _cx and _lc to that window's
 * script context and LoadContext; the helpers Get, Label and NewList read them, so a test calls
 * NewWindow first. Widgets are built in C#, laid out and drawn with Running.Frame, and checked by
 * their bounds and by pixels read back from the X window; input arrives as WinForms mouse events
 * invoked on the native form. The two adapters let the script read ctx.data of list rows and grid
 * cells, and Dispose hides every window the test registered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using QuameRio;
using Xunit;
using Zendazo;
using Zendazo.Runtime;
using Zendazo.Tools;
using RectangleF = System.Drawing.RectangleF;

// The bindings of the tests' own script programs (as ui/TypeAdapters.cs binds the shipped one's): a row's or
// a cell's ctx.data.
public static class TypeAdapter_QuameRio_ListRowItemCtx
{
	/// <summary>
	/// Returns the row context's data as a dynamic script value, which the Program's ctx_data,
	/// text_eq and activate_item read by dereferencing "data" on ctx.
	/// </summary>
	public static Value property_get_data(Binding binding, object obj) { return binding.MakeDynamic(((ListRowItemCtx)obj).property_data); }
}

public static class TypeAdapter_QuameRio_GridCellItemCtx
{
	/// <summary>
	/// The same for a grid cell's context, read by make_cell's background equation.
	/// </summary>
	public static Value property_get_data(Binding binding, object obj) { return binding.MakeDynamic(((GridCellItemCtx)obj).property_data); }
}

// Widget trees built through the widgets' own constructors and properties in the running program's engine (tests/Running.cs),
// scripts (data, equations, actions, templates) from BrooxWriter program texts; checked in the laid-out geometry and the
// frame drawn into the X window. Mouse input goes through the window's WinForms events, as a user's does.
[Collection("gui")]
public class WidgetsTests : IDisposable
{
	// "name": an equation of the global name; "colors": a list of two colours; "rows", "cells": list row and grid cell
	// templates, a label whose background is the colour ctx.data (a click on a row toggles ctx.data in the global
	// "selection"); "menu_ui": a menu's ui, a list of _menuctx.items whose rows show an item's text and activate it when
	// clicked; "pick": an action that stores its args in the global "picked".
	const string Program = @"
type widget ""QuameRio.Widget, RalveVan""
type label ""QuameRio.LabelWidget, RalveVan""
type engine ""QuameRio.Engine, RalveVan""
type loadcontext ""QuameRio.LoadContext, RalveVan""
type iscope ""Zendazo.IScope, RalveVan""
type object ""System.Object""
type string ""System.String""
type iaction ""Zendazo.IAction, RalveVan""
type row ""QuameRio.ListRowTemplateInstance, RalveVan""
type rowctx ""QuameRio.ListRowItemCtx, RalveVan""
type cell ""QuameRio.GridCellTemplateInstance, RalveVan""
type selection ""QuameRio.Selection, RalveVan""
method new_label label .ctor engine loadcontext
method new_row row .ctor iscope
method new_cell cell .ctor iscope
method set_background widget set_Background object
method set_click widget set_ClickAction iaction
method add_to_row row AddChild widget
method add_to_cell cell AddChild widget
method selection_clicked rowctx method_selection_clicked selection string
type menuui ""QuameRio.MenuUiTemplate, RalveVan""
type menu ""QuameRio.Menu, RalveVan""
type menuitem ""QuameRio.MenuItemBase, RalveVan""
type listwidget ""QuameRio.ListWidget, RalveVan""
type rowtemplate ""Zendazo.Template`1[[QuameRio.ListRowTemplateInstance, RalveVan]], RalveVan""
method new_menuui menuui .ctor iscope
method add_to_menuui menuui AddChild widget
method new_list listwidget .ctor engine loadcontext iscope
method set_rows listwidget AddRowTemplate rowtemplate
method set_rowheight listwidget set__rowheighteq object
method set_data listwidget set__datasourceeq object
method set_text label set___textprop object
method set_font label set___fontprop object
method menu_items menu get_property_items
method item_text menuitem get_property_text
method activate menuitem method_activate
scope global
  picked
  name init_name
end
code init_name
  LIT_STRING ""I"" r0
  RETURN r0
end
code name_eq
  LOAD 0 global.name r0
  RETURN r0
end
code name
  LIT_EQUATION - name_eq r0
  RETURN r0
end
scope item
  ctx
end
scope clickscope
  args
end
scope menuscope
  _menuctx
end
code items_eq
  LOAD_DYNAMIC ""_menuctx"" r0
  BEGIN_ARGS 0
  CALL_STATIC r0 menu_items r1
  RETURN r1
end
code text_eq
  LOAD_DYNAMIC ""ctx"" r0
  DEREF_MEMBER r0 ""data"" r1
  BEGIN_ARGS 0
  CALL_STATIC r1 item_text r2
  RETURN r2
end
code activate_item
  LOAD_DYNAMIC ""ctx"" r0
  DEREF_MEMBER r0 ""data"" r1
  BEGIN_ARGS 0
  CALL_STATIC r1 activate r2
  RETURN_UNDEFINED
end
code make_menu_row
  NEWOBJ_STATIC new_row r0
  NEWOBJ_STATIC new_label r1
  LIT_STRING ""test"" r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_font r3
  LIT_EQUATION - text_eq r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_text r3
  LIT_ACTION clickscope activate_item r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_click r3
  BEGIN_ARGS 1
  PUSH_ARG r1
  CALL_STATIC r0 add_to_row r3
  RETURN r0
end
code make_menu_ui
  NEWOBJ_STATIC new_menuui r0
  NEWOBJ_STATIC new_list r1
  LIT_TEMPLATE row item make_menu_row r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_rows r3
  LIT_INT 30 r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_rowheight r3
  LIT_EQUATION - items_eq r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_data r3
  BEGIN_ARGS 1
  PUSH_ARG r1
  CALL_STATIC r0 add_to_menuui r3
  RETURN r0
end
code menu_ui
  LIT_TEMPLATE menuui menuscope make_menu_ui r0
  RETURN r0
end
code ctx_data
  LOAD_DYNAMIC ""ctx"" r0
  DEREF_MEMBER r0 ""data"" r1
  RETURN r1
end
code select_row
  LOAD_DYNAMIC ""ctx"" r0
  LOAD_DYNAMIC ""selection"" r1
  LIT_UNDEFINED r2
  BEGIN_ARGS 2
  PUSH_ARG r1
  PUSH_ARG r2
  CALL_STATIC r0 selection_clicked r3
  RETURN_UNDEFINED
end
code make_row
  NEWOBJ_STATIC new_row r0
  NEWOBJ_STATIC new_label r1
  LIT_EQUATION - ctx_data r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_background r3
  LIT_ACTION clickscope select_row r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_click r3
  BEGIN_ARGS 1
  PUSH_ARG r1
  CALL_STATIC r0 add_to_row r3
  RETURN r0
end
code make_cell
  NEWOBJ_STATIC new_cell r0
  NEWOBJ_STATIC new_label r1
  LIT_EQUATION - ctx_data r2
  BEGIN_ARGS 1
  PUSH_ARG r2
  CALL_STATIC r1 set_background r3
  BEGIN_ARGS 1
  PUSH_ARG r1
  CALL_STATIC r0 add_to_cell r3
  RETURN r0
end
code rows
  LIT_TEMPLATE row item make_row r0
  RETURN r0
end
code cells
  LIT_TEMPLATE cell item make_cell r0
  RETURN r0
end
code colors
  BEGIN_ARGS 2
  LIT_STRING ""#00ff00"" r0
  PUSH_ARG r0
  LIT_STRING ""#0000ff"" r0
  PUSH_ARG r0
  LIT_LIST r1
  RETURN r1
end
code picked
  LOAD_DYNAMIC ""args"" r0
  STORE_DYNAMIC ""picked"" r0
  RETURN_UNDEFINED
end
code pick
  LIT_ACTION clickscope picked r0
  RETURN r0
end
entry """" global global
entry """" rows rows
entry """" cells cells
entry """" colors colors
entry """" pick pick
entry """" name name
entry """" menu_ui menu_ui
";

	readonly Running _app;
	/// <summary>
	/// Set by NewWindow and belonging to the most recent window; Get, Label and NewList use them.
	/// </summary>
	ZendazoContext _cx;
	LoadContext _lc;
	/// <summary>
	/// Windows, popups, tooltips and menus the test shows, hidden again in Dispose.
	/// </summary>
	readonly List<WindowWidget> _windows = new List<WindowWidget>();

	public WidgetsTests(Running app)
	{
		_app = app;
	}

	/// <summary>
	/// xUnit calls Dispose on the test thread after each test, so the cleanup goes through OnGui;
	/// any active text input, a shown tooltip and every registered window are taken away before the
	/// next test draws.
	/// </summary>
	public void Dispose()
	{
		_app.OnGui(() => {
			InputWidget.DeactivateAll();
			Widget.HideToolTip();
			foreach (var w in _windows)
				w.Visible = false;
		});
	}

	// On the GUI thread: the program's window (Running.NewWindow), bound by this assembly's adapters.
	WindowWidget NewWindow()
	{
		// Passes this assembly as the bindings, so the two adapters above are the ones that serve
		// the Program's row and cell contexts.
		var win = _app.NewWindow(Program, typeof(WidgetsTests).Assembly, out _cx, out _lc);
		_windows.Add(win);
		return win;
	}

	/// <summary>
	/// Reads an entry of the program by key; the assertion fails if the key is absent, and the cast
	/// throws if the entry has another type.
	/// </summary>
	T Get<T>(string key)
	{
		object o;
		Assert.True(_cx.TryGetObject("", key, out o));
		return (T)o;
	}

	/// <summary>
	/// A label in font "test" with white text, so text pixels read 0xffffff; text may be a plain
	/// value or an equation, and a background is set only when one is given.
	/// </summary>
	LabelWidget Label(object text, string background = null)
	{
		var label = new LabelWidget(_app.Engine, _lc);
		label.__fontprop = "test";
		label.__textcolorprop = "#ffffff";
		label.__textprop = text;
		if (background != null)
			label.Background = background;
		return label;
	}

	/// <summary>
	/// The widget's rectangle in window coordinates, for comparing laid-out geometry.
	/// </summary>
	static RectangleF Bounds(Widget w)
	{
		float x, y;
		w.GetRealLocation(out x, out y);
		return new RectangleF(x, y, w.Size.Width, w.Size.Height);
	}

	// On the GUI thread: a WinForms mouse event (OnMouseMove, OnMouseWheel, ...) at p of the native window.
	void Mouse(string handler, PointF p, int delta = 0)
	{
		// Takes the WinForms form from OpenGlWindow's private field and invokes the protected
		// handler by name; the button is None, so moves and wheel turns carry no press, and delta
		// is the wheel amount, -120 for one notch down.
		var form = typeof(OpenGlWindow).GetField("_win", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_app.Root.Window);
		var args = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, (int)p.X, (int)p.Y, delta);
		typeof(System.Windows.Forms.Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { args });
	}

	[Fact]
	public void A_label_draws_the_text_its_equation_gives_and_grows_when_the_equation_changes()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			// The text is the equation entry name, which reads global.name, "I" at first.
			var label = Label(Get<IEquation>("name"));
			win.AddChild(label, null, "topleft", new NullSize(LayoutSize.Auto, LayoutSize.Auto));
			// the right end of the white pixels on the label's middle line
			Func<int> right = () => Enumerable.Range(0, (int)label.Size.Width).LastOrDefault(x => _app.Pixel(x, label.Size.Height / 2) == 0xffffff);
			_app.Frame();
			var narrow = label.Size.Width;
			int end = right();
			// right() yields 0 when no pixel on the line is white, so end > 0 means some text was
			// drawn.
			Assert.True(end > 0, "no text drawn");

			// Setting the global re-evaluates the equation: eight I's must widen the label to over
			// three times its first width, and move the last white pixel past the old end by more
			// than that width.
			_cx.GlobalScope.Set("name", "IIIIIIII");
			_app.Frame();
			Assert.True(label.Size.Width > narrow * 3, "label width " + label.Size.Width + " after " + narrow);
			Assert.True(right() > end + narrow, "text not redrawn");
		});
	}

	[Fact]
	public void Box_stack_and_wrap_panels_place_their_children_by_size_spacing_fill_gravity_and_margin()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var box = new BoxPanel(_app.Engine, _lc, _cx.GlobalScope);
			box.__spacingprop = 10.0;
			var b = new[] { Label("a"), Label("b"), Label("c") };
			box.AddChild(b[0], null, null, null, new NullSize(40, 20));
			box.AddChild(b[1], null, null, null, new NullSize(LayoutSize.Fill, 20));
			box.AddChild(b[2], null, null, null, new NullSize(40, 20));
			// Padding takes top, right, bottom, left, as the bounds below show: this box sits at x
			// 10, y 10.
			win.AddChild(box, new Padding(10, 0, 0, 10), "topleft", new NullSize(250, 20));

			var stack = new StackPanel(_app.Engine, _lc);
			var s = new[] { Label("a"), Label("b"), Label("c") };
			stack.AddChild(s[0], new Padding(5, 0, 0, 5), "topleft", new NullSize(20, 20));
			stack.AddChild(s[1], new Padding(0, 5, 5, 0), "bottomright", new NullSize(20, 20));
			stack.AddChild(s[2], null, "middlecenter", new NullSize(20, 20));
			win.AddChild(stack, new Padding(50, 0, 0, 10), "topleft", new NullSize(200, 100));

			var wrap = new WrapPanel(_app.Engine, _lc, _cx.GlobalScope);
			wrap.__spacingprop = 10.0;
			wrap.__vspacingprop = 5.0;
			var w = new[] { Label("a"), Label("b"), Label("c") };
			foreach (var c in w)
				wrap.AddChild(c, null, new NullSize(40, 20));
			win.AddChild(wrap, new Padding(200, 0, 0, 10), "topleft", new NullSize(100, LayoutSize.Auto));
			_app.Frame();

			// The box is 250 wide with spacing 10: the fixed children take 40 + 40 and the two
			// gaps 20, so the Fill child gets 150, and x runs 10, 10+40+10 = 60, 60+150+10 = 220.
			Assert.Equal(new[] { new RectangleF(10, 10, 40, 20), new RectangleF(60, 10, 150, 20), new RectangleF(220, 10, 40, 20) }, b.Select(Bounds));
			// The stack spans (10, 50) to (210, 150): topleft inset 5 gives (15, 55), bottomright
			// inset 5 gives 210-5-20 = 185 and 150-5-20 = 125, and middlecenter puts 20x20 around
			// (110, 100) at (100, 90).
			Assert.Equal(new[] { new RectangleF(15, 55, 20, 20), new RectangleF(185, 125, 20, 20), new RectangleF(100, 90, 20, 20) }, s.Select(Bounds));
			// The wrap is 100 wide: 40 + 10 + 40 = 90 fits two children, the third would end at
			// 140, so it starts a new line at y 200 + 20 + 5 = 225.
			Assert.Equal(new[] { new RectangleF(10, 200, 40, 20), new RectangleF(60, 200, 40, 20), new RectangleF(10, 225, 40, 20) }, w.Select(Bounds));
		});
	}

	[Fact]
	public void A_scroll_panel_scrolls_its_child_by_the_mouse_wheel()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var content = new BoxPanel(_app.Engine, _lc, _cx.GlobalScope);
			content.__orientationprop = "vertical";
			// Two 150px strips, green over blue, in a 100x100 scroll panel at (10, 10); at first
			// only green shows, and (50, 80) lies in it.
			content.AddChild(Label("", "#00ff00"), null, null, null, new NullSize(LayoutSize.Fill, 150));
			content.AddChild(Label("", "#0000ff"), null, null, null, new NullSize(LayoutSize.Fill, 150));
			var scroll = new ScrollPanel(_app.Engine, _lc);
			scroll.SetChild(content, false);
			win.AddChild(scroll, new Padding(10, 0, 0, 10), "topleft", new NullSize(100, 100));
			_app.Frame();
			var p = new PointF(50, 80);
			Assert.Equal(0x00ff00, _app.Pixel(p.X, p.Y));

			// One notch down moves the content until blue covers both sample points; one notch up
			// returns to green.
			Mouse("OnMouseWheel", p, -120);
			_app.Frame();
			Assert.Equal(0x0000ff, _app.Pixel(p.X, p.Y));
			Assert.Equal(0x0000ff, _app.Pixel(p.X, 105));
			Mouse("OnMouseWheel", p, 120);
			_app.Frame();
			Assert.Equal(0x00ff00, _app.Pixel(p.X, p.Y));

			// a scroll bar given a bar and no handle draws its bar
			var bar = new ScrollBarWidget(_app.Engine, _lc);
			bar.__barprop = "#808080";
			// A 10x100 bar at (120, 10): x 125, y 50 lies inside it.
			win.AddChild(bar, new Padding(10, 0, 0, 120), "topleft", new NullSize(10, 100));
			_app.Frame();
			Assert.Equal(0x808080, _app.Pixel(125, 50));
		});
	}

	// On the GUI thread: a list of 30px rows at (10, 10), 100 x 100, over data
	ListWidget NewList(WindowWidget win, object data)
	{
		var list = new ListWidget(_app.Engine, _lc, _cx.GlobalScope);
		// The program's rows entry: each row is a label coloured by ctx.data whose click toggles
		// that data in the global selection; row height and data source take a plain number and
		// list here.
		list.AddRowTemplate(Get<Template<ListRowTemplateInstance>>("rows"));
		list._rowheighteq = 30.0;
		list._datasourceeq = data;
		win.AddChild(list, new Padding(10, 0, 0, 10), "topleft", new NullSize(100, 100));
		return list;
	}

	[Fact]
	public void A_list_and_a_grid_show_an_item_per_row_and_cell_and_follow_their_data_source_as_it_changes()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var colors = Get<ZendazoList>("colors");
			var list = NewList(win, colors);
			var grid = new GridWidget(_app.Engine, _lc, _cx.GlobalScope);
			grid.AddCellTemplate(Get<Template<GridCellTemplateInstance>>("cells"));
			grid.__requested_wrap_count = 2;
			grid._datasourceeq = colors;
			win.AddChild(grid, new Padding(150, 0, 0, 10), "topleft", new NullSize(200, 100));
			// list rows at y 10, 40, 70; grid cells 48 x 48, 4 apart, filling columns of two
			Func<int[]> shown = () => new[] { _app.Pixel(50, 25), _app.Pixel(50, 55), _app.Pixel(50, 85), _app.Pixel(34, 174), _app.Pixel(34, 226), _app.Pixel(86, 174) };
			_app.Frame();
			Assert.Equal(new[] { 0x00ff00, 0x0000ff, 0xff0000, 0x00ff00, 0x0000ff, 0xff0000 }, shown());

			// A third colour fills the third row and the second column's top cell.
			colors.method_add(Value.Make("#ffff00"));
			_app.Frame();
			Assert.Equal(new[] { 0x00ff00, 0x0000ff, 0xffff00, 0x00ff00, 0x0000ff, 0xffff00 }, shown());

			// Removing the first colour shifts every shown item back by one and empties the third
			// slot again.
			colors.method_remove_at(0);
			_app.Frame();
			Assert.Equal(new[] { 0x0000ff, 0xffff00, 0xff0000, 0x0000ff, 0xffff00, 0xff0000 }, shown());

			// without data the list has nothing to scroll
			list._datasourceeq = null;
			_app.Frame();
			Assert.Equal(0, list.ScrollableTotalItemCount);
		});
	}

	/// <summary>
	/// What the pick action last stored in the global picked; null until it runs, since each
	/// window's program starts without it.
	/// </summary>
	object Picked { get { return _cx.GlobalScope.Get("picked").GetDynamicValue(); } }

	[Fact]
	public void A_click_on_a_list_row_toggles_its_item_in_the_selection()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var colors = Get<ZendazoList>("colors");
			var selection = new Selection(_lc);
			// The rows' click action looks up selection by name in the global scope, so the
			// Selection is stored there.
			_cx.GlobalScope.Set("selection", selection);
			NewList(win, colors);
			_app.Frame();
			var items = (IDataSource)colors;

			// Row two (y 40 to 70) holds items[1]; clicking it selects that item alone, clicking
			// row one adds items[0], and clicking row two again removes items[1], so a click
			// toggles rather than replaces.
			_app.Click(new PointF(20, 55));
			Assert.Equal(new[] { items[1] }, selection.Cast<object>());
			_app.Click(new PointF(80, 25));
			Assert.Equal(2, selection.property_count);
			_app.Click(new PointF(20, 55));
			Assert.Equal(new[] { items[0] }, selection.Cast<object>());
		});
	}

	[Fact]
	public void A_list_with_more_rows_than_fit_and_no_scroll_handle_takes_hover_the_wheel_and_clicks_on_scrolled_rows()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var colors = Get<ZendazoList>("colors");
			// Six more colours make eight rows, more than the three that fit in 100px.
			foreach (var c in new[] { "#ffff00", "#00ffff", "#ff00ff", "#ffffff", "#000000", "#808080" })
				colors.method_add(Value.Make(c));
			var selection = new Selection(_lc);
			_cx.GlobalScope.Set("selection", selection);
			NewList(win, colors);
			_app.Frame();
			var p = new PointF(50, 25);
			Mouse("OnMouseMove", p);
			_app.Frame();
			// Hovering the first row leaves its colour green.
			Assert.Equal(0x00ff00, _app.Pixel(p.X, p.Y));

			// one notch: three rows of 30px further down
			Mouse("OnMouseWheel", p, -120);
			_app.Frame();
			Assert.Equal(new[] { 0x00ffff, 0xff00ff, 0xffffff }, new[] { _app.Pixel(p.X, 25), _app.Pixel(p.X, 55), _app.Pixel(p.X, 85) });
			// After scrolling, y 25 shows items[3], and the click selects that item, so clicks are
			// mapped through the scroll offset.
			_app.Click(p);
			Assert.Equal(new[] { ((IDataSource)colors)[3] }, selection.Cast<object>());
		});
	}

	[Fact]
	public void A_popup_shows_near_its_widget_and_a_click_outside_closes_it_without_reaching_the_widget_under_it()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var anchor = Label("", "#00ff00");
			anchor.ClickAction = Get<IAction>("pick");
			// The anchor is 60x20 at (200, 200); its click action would store args in picked.
			win.AddChild(anchor, new Padding(200, 0, 0, 200), "topleft", new NullSize(60, 20));
			var popup = new PopupWidget(_app.Engine, _lc);
			_windows.Add(popup);
			popup.Background = "#0000ff";
			popup.AddChild(Label("menu"), null, null, new NullSize(40, 30));
			_app.Frame();

			popup.method_show_near_(anchor, "bottomcenter", false);
			_app.Frame();
			// Bottomcenter puts the 40x30 popup under the anchor and centred on it: x = 200 + (60
			// - 40) / 2 = 210, y = 200 + 20 = 220.
			Assert.Equal(new RectangleF(210, 220, 40, 30), Bounds(popup));
			Assert.Equal(0x0000ff, _app.Pixel(212, 245));

			// (230, 210) lies on the anchor; the click only closes the popup, pick does not run,
			// and the next frame shows the window's red where the popup was.
			_app.Click(new PointF(230, 210));
			Assert.False(popup.Visible);
			Assert.Null(Picked);
			_app.Frame();
			Assert.Equal(0xff0000, _app.Pixel(212, 245));
		});
	}

	[Fact]
	public void A_tooltip_shows_above_the_hovered_widget_after_a_pause_and_hides_when_the_mouse_leaves_it()
	{
		// Assigned inside the first GUI call so the test thread can poll tip.Visible and the
		// second call can check them.
		ToolTipWidget tip = null;
		LabelWidget target = null;
		_app.OnGui(() => {
			var win = NewWindow();
			tip = new ToolTipWidget(_app.Engine, _lc);
			_windows.Add(tip);
			tip.Background = "#0000ff";
			tip.DataAction = Get<IAction>("pick");
			tip.AddChild(Label("tip"), null, null, new NullSize(50, 20));
			target = Label("hover", "#00ff00");
			target.__tooltipprop = "hello";
			target.__tooltipwidgetprop = tip;
			win.AddChild(target, new Padding(200, 0, 0, 100), "topleft", new NullSize(100, 30));
			_app.Frame();
			// (150, 215) lies inside the target at (100, 200), 100x30; the tip does not show at
			// once.
			Mouse("OnMouseMove", new PointF(150, 215));
			Assert.False(tip.Visible);
		});
		// Polled from the test thread, outside OnGui, so the GUI thread keeps running while the
		// pause passes.
		Running.WaitFor(() => tip.Visible);
		_app.OnGui(() => {
			_app.Frame();
			// Showing the tip ran its DataAction with event args naming the hovered widget and its
			// tooltip text.
			var args = (Widget.tooltipeventargs)Picked;
			Assert.Same(target, args.property_self);
			Assert.Equal("hello", args.property_data);
			// The 50x20 tip is centred above the target: x = 100 + (100 - 50) / 2 = 125, y = 200 -
			// 20 = 180.
			Assert.Equal(new RectangleF(125, 180, 50, 20), Bounds(tip));
			Assert.Equal(0x0000ff, _app.Pixel(127, 182));

			// Leaving the target hides the tip at once, without a frame.
			Mouse("OnMouseMove", new PointF(20, 20));
			Assert.False(tip.Visible);
		});
	}

	[Fact]
	public void A_text_input_takes_typed_text_and_commits_it_to_its_action_and_display_on_a_click_elsewhere()
	{
		_app.OnGui(() => {
			var win = NewWindow();
			var input = new TextInputWidget(_app.Engine, _lc);
			input.__font = "test";
			input.Background = "#ffffff";
			input.Action = Get<IAction>("pick");
			win.AddChild(input, new Padding(100, 0, 0, 10), "topleft", new NullSize(100, 30));
			_app.Frame();
			// Counts black pixels across the input's middle row (the input spans x 10 to 110, y
			// 100 to 130); the empty input on white has none.
			Func<int> black = () => Enumerable.Range(10, 100).Count(x => _app.Pixel(x, 115) == 0);
			Assert.Equal(0, black());

			// A click on the input puts a WinForms TextBox on the form for editing; setting its
			// Text types into it, and that alone does not run the action.
			_app.Click(new PointF(60, 115));
			_app.Frame();
			var form = (System.Windows.Forms.Control)typeof(OpenGlWindow).GetField("_win", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_app.Root.Window);
			form.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = "typed";
			Assert.Null(Picked);

			// A click elsewhere commits: the action gets the text with submitted true, the TextBox
			// leaves the form, and the input keeps the text as its value.
			_app.Click(new PointF(20, 250));
			var args = (InputWidget.actionhandlerargs)Picked;
			Assert.Equal("typed", args.property_text);
			Assert.True(args.property_submitted);
			Assert.Empty(form.Controls.OfType<System.Windows.Forms.TextBox>());
			Assert.Equal("typed", input.property_value);
			_app.Frame();
			// After a frame the committed text is drawn in black on the white field.
			Assert.True(black() > 5, "committed text not drawn");
		});
	}

	[Fact]
	public void A_menu_shows_a_row_with_the_text_of_each_item_and_a_click_on_one_runs_its_action()
	{
		_app.OnGui(() => {
			NewWindow();
			var menu = new Menu(_app.Engine, _lc, _cx.GlobalScope);
			_windows.Add(menu);
			menu.Background = "#0000ff";
			// A 120x60 menu at (150, 10); with the ui's 30px rows, its two items take y 10 to 40
			// and 40 to 70.
			menu.__sizeprop = new SizeF(120, 60);
			menu.__locprop = new PointF(150, 10);
			var items = new[] { new MenuItem(_lc), new MenuItem(_lc) };
			items[0].__textprop = "Open";
			items[1].__textprop = "Close";
			foreach (var item in items) {
				item.Action = Get<IAction>("pick");
				menu.AddChildMenuItem(item);
			}
			// The menu's ui comes from the program's menu_ui: a list over the menu's items, each
			// row a label in font "test" that shows the item's text and activates the item when
			// clicked.
			menu.AddUITemplate(Get<Template<MenuUiTemplate>>("menu_ui"));
			menu.Visible = true;
			_app.Frame();

			// black text on the blue rows at y 10 and 40
			foreach (var y in new[] { 25, 55 })
				Assert.Contains(Enumerable.Range(150, 120), x => _app.Pixel(x, y) == 0);
			// (200, 55) lies in the second row, so the click activates the Close item, whose pick
			// action stores that MenuItem itself in picked.
			_app.Click(new PointF(200, 55));
			Assert.Same(items[1], Picked);
		});
	}
}
