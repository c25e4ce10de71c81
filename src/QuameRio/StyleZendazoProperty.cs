/*
 * Turns a style name, fixed or from an equation, into a StyleLookup by calling Style.GetStyles
 * with the widget and widget type given at construction. _static holds the name and _cache holds
 * the lookup built from it. Set rebuilds the lookup at once for a string or null, while equation
 * results are looked up by Value or IfDirtyDoClean.
 */
using System;
using Zendazo;
using Zendazo.Runtime;
using QuameRio;
using Fontagoo;

namespace QuameRio
{
public struct StyleZendazoProperty : IDisposable
{
	string _static;
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;
	string _widgettype;
	StyleLookup _cache;
	Widget _w;

	public StyleZendazoProperty (Widget w, string widgettype, string defaultvalue)
	{
		_w = w;
		_eq = null;
		_static = defaultvalue;
		_widgettype = widgettype;
		// Starting dirty makes the first IfDirtyDoClean report a change even if Set is never
		// called.
		_isdirty = (byte)1;
		_isset = (byte)0;
		_iscached = (byte)0;
		_cache = null;
	}
	public void Dispose ()
	{
		if (_eq != null)
			_eq.Dispose ();
	}

	public bool IsSet {
		get { return _isset != 0; }
	}
	public void ClearCache ()
	{
		_iscached = 0;
	}
	public StyleLookup Value {
		get {
			// && binds tighter than ||. So either a fixed name with a lookup already built, or a
			// cached equation result, returns _cache without calling GetStyles.
			if (_eq == null && _cache != null || _iscached == 1)
				return _cache;
			
			_iscached = 1;
			if (_eq != null)
				_static = _eq.Equation.GetStringValue ();

			_cache = Style.GetStyles (_w, _widgettype, _static, null, true);
			
			return _cache;
		}
	}
	public bool IfDirtyDoClean ()
	{
		if (_isdirty != (byte)0)
			_iscached = (byte)0;
		
		if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean<IZendazoPropertyHost> (_eq, ref _isdirty))
			return false;
		
		if (_eq == null)
			return true;
		
		string s = _eq.Equation.GetStringValue ();
		
		// Names are compared, not lookups, so an unchanged name skips rebuilding _cache.
		if (_iscached != (byte)0 && _static == s)
			return false;
		
		_iscached = 1;
		_static = s;
		
		_cache = Style.GetStyles (_w, _widgettype, _static, null, true);

		return true;
	}
	public void Set (IZendazoPropertyHost host, object o)
	{
		if (_eq != null) {
			_eq.Uninitialize ();
			_eq = null;
		}

		bool bNeedDirty = false;

		if (o is string) {
			string s = (string)o;
			if (_static?.Equals (s) != true) {
				bNeedDirty = true;
				_static = (string)o;

				_cache = Style.GetStyles (_w, _widgettype, s, null, true);
			}
		} else if (o is IEquation) {
			bNeedDirty = true;
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else if (o == null) {
			if (_static != null) {
				bNeedDirty = true;
				_static = null;
				
				_cache = Style.GetStyles (_w, _widgettype, _static, null, true);
			}
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		if (bNeedDirty) {
			_isdirty = _isset = (byte)1;
			_iscached = 0;
			
			host.Dirty ();
		}
	}
	/// <summary>
	/// Marks the property dirty without changing its value; unlike Set, host may be null here.
	/// </summary>
	internal void ForceDirty (IZendazoPropertyHost host)
	{
		if (_eq != null)
			_eq.ForceDirty ();
		_isdirty = 1;
		host?.Dirty ();
	}
}
}
