/*
 * Holds a gravity name as a fixed string or an equation result, accepting only the nine position
 * names and "center". Value evaluates lazily. IfDirtyDoClean re-evaluates, verifies, and reports a
 * change only if the string differs from the cached one. Set dirties the host only when something
 * actually changes.
 */
using System;
using Zendazo;
using QuameRio;

using Fontagoo;

namespace QuameRio
{
public struct GravityZendazoProperty : IDisposable
{
	string _static;
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;
	
	public GravityZendazoProperty (string defaultvalue)
	{
		_eq = null;
		_static = defaultvalue;
		_isdirty = (byte)0;
		_isset = (byte)0;
		_iscached = (byte)0;
	}
	public void Dispose ()
	{
		if (_eq != null)
			_eq.Dispose ();
	}

	public bool IsSet {
		get { return _isset != 0; }
	}
	public string Value {
		get {
			if (_eq == null || _iscached == (byte)1)
				return _static;
			
			_iscached = 1;
			return Verify (_static = _eq.Equation.GetStringValue ());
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
		
		// Verify throws on an unknown name, so an equation yielding "fill" fails here before
		// _static is touched.
		string s = Verify (_eq.Equation.GetStringValue ());
		
		if (_iscached != (byte)0 && _static == s)
			return false;
		
		_iscached = 1;
		_static = s;
		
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
			// A null _static makes the comparison null rather than true, so any string is treated
			// as new.
			if (_static?.Equals (s) != true) {
				bNeedDirty = true;
				_static = (string)o;
			}
		} else if (o is IEquation) {
			bNeedDirty = true;
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else if (o == null) {
			if (_static != null) {
				bNeedDirty = true;
				_static = null;
			}
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		if (bNeedDirty) {
			_isdirty = _isset = (byte)1;
			_iscached = 0;
			
			host.Dirty ();
		}
	}

	static readonly string[] __valid = new [] {
		"topleft", "topcenter", "topright",
		"middleleft", "middlecenter", "middleright",
		"bottomleft", "bottomcenter", "bottomright",
		"center"
	};
	/// <summary>
	/// Matching is case-sensitive. The first loop compares references so interned literals skip
	/// character comparison; the second loop compares by value. Null is returned as accepted.
	/// </summary>
	static string Verify (string str)
	{
		if (str == null)
			return null;

		int c = __valid.Length;

		// try ref equals
		for (int i = 0; i < c; i++)
			if ((object)str == (object)__valid [i])
				return str;

		// try Equals()
		for (int i = 0; i < c; i++)
			if (str == __valid [i])
				return str;

		throw new Exception ("invalid value for gravity: " + str);
	}
}
}
