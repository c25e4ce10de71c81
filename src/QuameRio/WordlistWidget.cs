/*
 * Builds one line of formatted text from a data source, such as prefix, then the items joined by
 * the separator, then suffix. Each item's text comes from evaluating the format property while
 * that item is bound to "ctx" in the widget's scope. Property setters and data changes set
 * _textdirty. _Update rebuilds the text when that flag is set and only then calls base._Update.
 * Item text sits inside a region named _WIDX_ followed by the 1-based item index, unless
 * itemsensitivity is false for that item. A click on such a region publishes the matching item as
 * args data, while clicks elsewhere leave the event unblocked.
 */
using Base;

using System;
using System.Text;
using Zendazo.Runtime;
using Zendazo;

namespace QuameRio {
#pragma warning disable 67, 1591
#pragma warning disable CS1591

[ZendazoObject("wordlist", ScopeNoDepsVariables=new[] { "ctx" })]
public class WordlistWidget : LabelBase {

    private IScope _eqscope;
    // Inserted only between items whose text is not empty; the default is a comma followed by two
    // spaces.
    private String _separator = ",  ";
    private StringZendazoProperty _prefixprop;
    private StringZendazoProperty _suffixprop;
    private StringZendazoProperty _format;
    private BoolZendazoProperty _sensitive;
    private bool _textdirty;

    [ZendazoProperty("prefix", Type=typeof(string))]
    public object __prefixprop { set { _prefixprop.Set(this, value); } }

    [ZendazoProperty("suffix", Type=typeof(string))]
    public object __suffixprop { set { _suffixprop.Set(this, value); } }

    [ZendazoProperty("separator", Type=typeof(string))]
    public string separator {
        set {
            _separator = value; // not SetDirty.
            // The separator has no dirty tracking of its own, so the text flag is raised here and
            // Dirty schedules an update.
            _textdirty = true;
            Dirty();
            RequestLayout();
        }
    }

    [ZendazoProperty("format", Type=typeof(string), Required=true)]
    public object _formateq { set { _format.Set(this, value); } }

    [ZendazoProperty("itemsensitivity", Type=typeof(bool))]
    public object _sensitiveeq { set { _sensitive.Set(this, value); } }

    [ZendazoProperty("data", Required=true)]
    public object _datasourceeq { set { _dataprop.Set(this, value); } }

    private IDataSource _data;
    private DataSourceZendazoProperty _dataprop;

    [ZendazoConstructor]
    public WordlistWidget(Engine engine, IScope scope, LoadContext loadcontext) : base(engine, loadcontext, "wordlist") {
        __formattedprop = true;
        _forceregions = true;
        // Kept so that _LayoutText can bind each item to "ctx" before evaluating the format and
        // sensitivity.
        _eqscope = scope;
    }

    protected override void _Dispose() {
        base._Dispose();
        if (_data != null) _data.Changed -= evc_datachanged;
        _data = null;
        _prefixprop.Dispose();
        _suffixprop.Dispose();
        _dataprop.Dispose();
        _sensitive.Dispose();
        _format.Dispose();
    }

    private void evc_datachanged(IDataSource d) {
        _textdirty = true;
        Dirty();
    }

    protected override void _Update() {
        // Each property's dirty flag is cleaned here even when it only feeds the shared _textdirty
        // flag.
        var prefixdirty = _prefixprop.IfDirtyDoClean();
        if (prefixdirty) _textdirty = true;
        var suffixdirty = _suffixprop.IfDirtyDoClean();
        if (suffixdirty) _textdirty = true;
        if (_dataprop.IfDirtyDoClean()) {
            if (_data != null) _data.Changed -= evc_datachanged;
            // A value that is not an IDataSource becomes null, and the text then becomes an empty
            // string.
            _data = _dataprop.Value is IDataSource src ? src : null;
            if (_data != null)
                _data.Changed += evc_datachanged;
            _textdirty = true;
        }
        _format.ClearCache();
        if (_format.IfDirtyDoClean()) {
            _textdirty = true;
        }
        if (_textdirty) {
            _textdirty = false;
            // The text is rebuilt before base._Update runs at the end of this method.
            _LayoutText();
            RequestLayout();
        }
        base._Update();
    }
    protected override bool NeedsHitTest => true;

    private void _LayoutText() {
        if (_data == null) {
            property_text = "";
            return;
        }
        var sb = new StringBuilder();
        if (_prefixprop.Value != null)
            sb.Append(_prefixprop.Value);
        bool willprependsep = false;
        for (int i = 0; i < _data.Count; ++i) {
            // The caches are cleared after binding, so the format and sensitivity values are
            // evaluated again for this item.
            _eqscope.Set("ctx", _data[i]);
            _format.ClearCache();
            _sensitive.ClearCache();
            var itemtext = TextUtils.TrimText(_format.Value);
            // An unset itemsensitivity counts as sensitive, so items are clickable by default.
            var sensitive = _sensitive.IsSet ? _sensitive.Value : true;
            // Items that trim to empty are skipped without a separator or region, but the region
            // index keeps the item's data position. For example, items "a", "", "b" give "a,  b"
            // with regions _WIDX_1 and _WIDX_3.
            if (itemtext != "") {
                if (willprependsep) {
                    sb.Append(_separator);
                } else {
                    willprependsep = true;
                }
                if (sensitive)
                    sb.AppendFormat("[r:_WIDX_{0}]", i + 1);
                sb.Append(TextUtils.TrimText(_format.Value));
                if (sensitive)
                    sb.Append("[/]");
            }
        }
        if (_suffixprop.Value != null)
            sb.Append(_suffixprop.Value);
        property_text = sb.ToString();
    }

    // Click arguments that also carry the clicked item and its region; property_region is null
    // when no region was given.
    public class wordlistclickeventargs : clickeventargs {
        private object _data;
        private FontRegion _region;
        public wordlistclickeventargs(UIEvent ev, Widget self, bool shifted, float x, float y,
                                      object data, FontRegion region) : base(ev, self, shifted, x, y) {
            _data = data;
            _region = region;
        }
        public object property_data => _data;
        public string property_region => _region?.Name;
    }

    protected override void OnClickArgs(IScope s, TouchDoneEvent ev) {
        // The base arguments are set first and are replaced below when an item region was hit.
        base.OnClickArgs(s, ev);
        var region = FindRegion(ev.Hits?.GetHit(this));
        GetRealLocation(out float left, out float top);
        if (region != null && region.Name.StartsWith("_WIDX_")) {
            // Substring(6) strips "_WIDX_", so "_WIDX_3" maps to index 2.
            var index = Convert.ToInt32(region.Name.Substring(6)) - 1;
            // The data may have shrunk since the text was built, so a stale index yields arguments
            // with null data.
            if (index >= _data.Count || index < 0) {
                s.Set("args", new wordlistclickeventargs(ev, this, ev.Shifted, ev.X - left, ev.Y - top, null, region));
                return;
            }
            s.Set("args", new wordlistclickeventargs(ev, this, ev.Shifted, ev.X - left, ev.Y - top,
                                                    _data[index], region));
        } else {
            // Clicks outside item regions leave the event unblocked.
            ev.Block = false;
        }
    }
}
}
