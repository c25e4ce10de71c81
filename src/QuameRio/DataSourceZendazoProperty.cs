/*
 * Holds an IDataSource property that is either a fixed value or bound to an equation. Set picks
 * the mode and marks the host dirty. IfDirtyDoClean re-evaluates a bound equation and reports
 * whether the value changed, and Value evaluates lazily between those passes. _static serves as
 * both the stored value and the cache of the last equation result.
 */
using System;
using System.Collections;
using Zendazo;
using QuameRio;

namespace QuameRio
{
public struct DataSourceZendazoProperty : IDisposable
{
	IDataSource _static;
	/// <summary>
	/// Byte flags used as booleans. _isdirty is raised by Set and ForceDirty, _isset stays raised
	/// after the first Set, and _iscached means _static holds the current equation result.
	/// </summary>
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;
	
	public DataSourceZendazoProperty (IDataSource defval)
	{
		_eq = null;
		_static = defval;
		_isdirty = (byte)0;
		_isset = (byte)0;
		_iscached = (byte)0;
	}
	public DataSourceZendazoProperty (IEnumerable defval)
	{
		_eq = null;
		_static = Convert (defval);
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
	public IDataSource Value {
		get {
			if (_eq == null || _iscached == 1)
				return _static;

			_iscached = 1;
			try {
				return _static = Convert (_eq.Equation.GetObjectValue ());
			} catch {
				throw new Exception (string.Format (
					"Failed to convert the value of this equation ({0}) to IDataSource",
					_eq.Equation.GetObjectValue().GetType())
				);
			}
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

		IDataSource ds;
		try {
			ds = Convert (_eq.Equation.GetObjectValue ());
		} catch (Exception exc) {
			throw new Exception (string.Format (
				"Failed to convert the value of this equation ({0}) to IDataSource",
				_eq.Equation.GetObjectValue().GetType()), exc
			);
		}
		
		// Only a reference match counts as unchanged. An equation yielding a plain enumerable is
		// copied into a new list each time, so it always reports a change.
		if (_iscached != (byte)0 && _static == ds)
			return false;
		
		_iscached = 1;
		_static = ds;
		
		return true;
	}

	public void Set (IZendazoPropertyHost host, object o)
	{
		if (_eq != null) {
			_eq.Uninitialize ();
			_eq = null;
		}

		// IEquation is tested first, so an equation object that is also enumerable is bound rather
		// than copied.
		if (o is IEquation) {
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else if (o is IDataSource) {
			_static = Convert (o);
		} else if (o is IEnumerable) {
			_static = Convert (o);
		} else if (o == null) {
			_static = null;
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		_isdirty = _isset = (byte)1;
		_iscached = 0;

		host.Dirty ();
	}

	/// <summary>
	/// Null stays null and an IDataSource passes through as the same instance. Any other enumerable
	/// is copied, so a string "abc" becomes a list of three chars.
	/// </summary>
	static IDataSource Convert (object o)
	{
		if (o == null)
			return null;
		if (o is IDataSource)
			return (IDataSource)o;
		if (o is IEnumerable) {
			ListDataSource<object> l = new ListDataSource<object> ();
			
			// freeze our data source while we are converting
			// to improve performance
			l.Freeze ();
			foreach (object t in ((IEnumerable)o))
				l.Add (t);
			l.Thaw ();
			
			return l;
		}
		throw new Exception (string.Format ("Failed to convert type {0} to IDataSource", o.GetType ()));
	}
	internal void ForceDirty (IZendazoPropertyHost host)
	{
		if (_eq != null)
			_eq.ForceDirty ();
		_isdirty = 1;
		host?.Dirty ();
	}
}
}
