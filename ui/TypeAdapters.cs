// The member bindings of RalveVan's UI program (main.txt): for each type it reaches into, a TypeAdapter_<type>
// class (named as Zendazo.Runtime.Binding.GetTypeAdapterName names it) with exactly the members the program reads
// and assigns. A property set goes to the C# member marked [ZendazoProperty("<name>")], or to property_<name>.
using System.Reflection;
using Eldelin.Client;
using QuameRio;
using Zendazo;
using Zendazo.Runtime;

public static class TypeAdapter_Eldelin_Client_RootDesktop
{
    public static Value property_get_branding(Binding binding, object obj)
    {
        return binding.MakeDynamic(((RootDesktop)obj).Branding);
    }

    /// <summary>
    /// Gives the script's add_font call its candidates, looked up by reflection as method_add_font
    /// on RootDesktop.
    /// </summary>
    public static MethodBase[] method_add_font()
    {
        return new MethodBase[] { typeof(RootDesktop).GetMethod("method_add_font") };
    }
}

public static class TypeAdapter_QuameRio_Widget
{
    /// <summary>
    /// Each setter casts obj straight to its target type, so a receiver of any other type throws
    /// InvalidCastException.
    /// </summary>
    public static void property_set_click(Binding binding, object obj, Value value)
    {
        ((Widget)obj).ClickAction = (IAction)binding.CoerceValue(value, typeof(IAction));
    }

    /// <summary>
    /// The (bool) cast unboxes the coerced result, so a null or non-bool value throws rather than
    /// becoming false.
    /// </summary>
    public static void property_set_visible(Binding binding, object obj, Value value)
    {
        ((Widget)obj).property_visible = (bool)binding.CoerceValue(value, typeof(bool));
    }
}

public static class TypeAdapter_QuameRio_BoxPanel
{
    public static void property_set_spacing(Binding binding, object obj, Value value)
    {
        ((BoxPanel)obj).__spacingprop = binding.CoerceValue(value, typeof(double));
    }
}

public static class TypeAdapter_QuameRio_LabelBase
{
    public static void property_set_text(Binding binding, object obj, Value value)
    {
        ((LabelBase)obj).__textprop = binding.CoerceValue(value, typeof(object));
    }

    public static void property_set_font(Binding binding, object obj, Value value)
    {
        ((LabelBase)obj).__fontprop = binding.CoerceValue(value, typeof(object));
    }

    /// <summary>
    /// The script's color property lands in __textcolorprop, whose name differs from the
    /// property's.
    /// </summary>
    public static void property_set_color(Binding binding, object obj, Value value)
    {
        ((LabelBase)obj).__textcolorprop = binding.CoerceValue(value, typeof(object));
    }
}
