/*
 * Holds a property of reference type T, fixed or from an equation, and compares values with Equals
 * so that equal values do not dirty the host. Set switches mode. IfDirtyDoClean re-evaluates a
 * bound equation and reports whether its value differs.
 */
using System;
using Zendazo;
using QuameRio;

namespace QuameRio
{
public struct ValueObjectZendazoProperty<T> : IDisposable
	where T : class
{
	T _static;
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;

	public ValueObjectZendazoProperty (T defval)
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
	public T Value {
		get {
			if (_eq == null || _iscached == 1)
				return _static;

			_iscached = 1;
			_static = (T)_eq.Equation.GetObjectValue ();

			return _static;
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

		// There is no conversion guard here, so a result that is not a T throws
		// InvalidCastException to the caller.
		T newval = (T)_eq.Equation.GetObjectValue ();

		// Only an already cached value is compared. If both are null, or Equals returns true, no
		// change is reported.
		if (_iscached != 0) {
			if (_static == null && newval == null)
				return false;
			
			if (_static != null && _static.Equals (newval))
				return false;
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
		
		bool bDirty = false;

		if (o is IEquation) {
			bDirty = true;
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else if (o != null && o is T) {
			T value = (T)o;
			// A null _static makes the expression false, so any non-null value counts as a change.
			if (!(_static?.Equals (value) ?? false)) {
				bDirty = true;
				_static = (T)o;
			}
		} else if (o == null) {
			if (_static != null) {
				bDirty = true;
				_static = null;
			}
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		if (bDirty) {
			_isdirty = _isset = (byte)1;
			_iscached = 0;

			host.Dirty ();
		}
	}
}
}
