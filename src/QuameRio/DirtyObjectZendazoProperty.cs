/*
 * Holds a property of reference type T that is either fixed or bound to an equation whose result
 * is cast to T. Set switches mode and dirties the host. IfDirtyDoClean and Value evaluate the
 * equation and cache the result in _static.
 */
using System;
using Zendazo;
using QuameRio;

namespace QuameRio
{
public struct DirtyObjectZendazoProperty<T> : IDisposable
	where T : class
{
	T _static;
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;

	public DirtyObjectZendazoProperty (T defval)
	{
		_eq = null;
		_static = defval;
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
	public void ClearCache ()
	{
		_iscached = 0;
	}
	public T Value {
		get {
			if (_eq == null || _iscached == 1)
				return _static;

			_iscached = 1;
			try {
				return _static = (T)_eq.Equation.GetObjectValue ();
			} catch {
				throw new Exception (string.Format (
					"Failed to convert the value of this equation ({0}) to type {1}",
					_eq.Equation.GetObjectValue().GetType(), typeof(T))
				);
			}
		}
	}

	public bool IfDirtyDoClean ()
	{
		if (_isdirty != (byte)0)
			_iscached = (byte)0;
		
		// An evaluated equation is never compared with the cached value, so every dirty pass with
		// an equation bound reports a change.
		if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean<IZendazoPropertyHost> (_eq, ref _isdirty))
			return false;
		
		if (_eq == null)
			return true;

		T newval;
		try {
			// A result that is not a T throws here and is rethrown with the result's type and T in
			// the message, keeping the cast failure as the inner exception.
			newval = (T)_eq.Equation.GetObjectValue ();
		} catch (Exception exc) {
			throw new Exception (string.Format (
				"Failed to convert the value of this equation ({0}) to type {1}",
				_eq.Equation.GetObjectValue().GetType(), typeof(T)), exc
			);
		}
		
		_iscached = 1;
		_static = newval;
		
		return true;
	}

	public void Set (IZendazoPropertyHost host, object o)
	{
		if (_eq != null) {
			_eq.Uninitialize ();
			_eq = null;
		}

		if (o is IEquation) {
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else if (o is T) {
			_static = (T)o;
		} else if (o == null) {
			_static = null;
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		_isdirty = _isset = (byte)1;
		_iscached = 0;
		
		host.Dirty ();
	}
}
}
