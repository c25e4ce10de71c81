/*
 * Holds an Icon property, set directly or from an equation whose string result is turned into an
 * Icon through the stored host's LoadContext. The host given at construction serves those lookups,
 * while the host passed to Set receives the equation binding and the Dirty call.
 */
using System;
using Zendazo;
using Fontagoo;

using QuameRio;

namespace QuameRio
{
public struct IconZendazoProperty : IDisposable
{
	Icon _static;
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;
	/// <summary>
	/// Kept because Value and IfDirtyDoClean resolve icon names but take no host argument.
	/// </summary>
	IZendazoPropertyHost _host;
	
	public IconZendazoProperty (IZendazoPropertyHost w)
	{
		_host = w;
		_eq = null;
		_static = null;
		_isdirty = (byte)0;
		_isset = (byte)0;
		_iscached = 0;
	}
	public IconZendazoProperty (IZendazoPropertyHost w, Icon defval)
	{
		_host = w;
		_eq = null;
		_static = defval;
		_isdirty = (byte)0;
		_isset = (byte)0;
		_iscached = 0;
	}
	public void Dispose ()
	{
		if (_eq != null)
			_eq.Dispose ();
	}

	public bool IsSet {
		get { return _isset != 0; }
	}
	public Icon Value {
		get {
			if (_eq == null || _iscached == (byte)1)
				return _static;
			
			_iscached = 1;
			return _static = 
			_host.LoadContext.GetIcon (_eq.Equation.GetStringValue ());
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
		
		Icon i = _host.LoadContext.GetIcon (_eq.Equation.GetStringValue ());
		
		// An unchanged result is detected only when == holds between the newly looked-up Icon and
		// the cached one.
		if (_iscached != (byte)0 && _static == i)
			return false;
		
		_iscached = 1;
		_static = i;
		
		return true;
	}
	public void Set (IZendazoPropertyHost host, object o)
	{
		if (_eq != null) {
			_eq.Uninitialize ();
			_eq = null;
		}

		if (o is Icon) {
			_static = (Icon)o;
		} else if (o is IEquation) {
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else if (o == null) {
			_static = null;
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		// Every call dirties the host, even when the same Icon is set again.
		_isdirty = _isset = (byte)1;
		_iscached = 0;

		host.Dirty ();
	}
}
}
