using System;
using Zendazo;
using QuameRio;

namespace QuameRio
{
/// <summary>
/// Zendazo properties are provided two interfaces: one where we allow equations to
/// be set against a property and one where we do not.
/// 
/// This class is the one for NO equations
/// 
/// 
/// </summary>
public struct NoEquationZendazoProperty<T> : IDisposable
{
	T _static;
	byte _isdirty, _isset;
	
	public NoEquationZendazoProperty (T defval)
	{
		_static = defval;
		_isdirty = (byte)0;
		_isset = (byte)0;
	}
	public void Dispose ()
	{}
	
	/// <summary>
	/// value of the property
	/// Do not worry about caching cause its not needed
	/// </summary>
	/// <value>The value.</value>
	public T Value {
		get { return _static; }
	}

	/// <summary>
	/// is it set
	/// </summary>
	/// <value><c>true</c> if this IsSet; otherwise, <c>false</c>.</value>
	public bool IsSet {
		get { return _isset != 0; }
	}

	/// <summary>
	/// Returns true once per change and clears the flag.
	/// </summary>
	public bool IfDirtyDoClean ()
	{
		if (_isdirty != (byte)0) {
			_isdirty = (byte)0;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Set the val! o!
	/// </summary>
	/// <param name="host">Host.</param>
	/// <param name="o">O.</param>
	public void Set (IZendazoPropertyHost host, object o)
	{
		bool bNeedDirty = false;

		// Null is never a T here, so it falls to the null branch and throws.
		if (o is T) {
			T value = (T)o;
			// Compared with Equals; setting an equal value leaves the property neither dirty nor
			// set.
			if (_static == null ? value != null : !_static.Equals (value)) {
				bNeedDirty = true;
				_static = value;
			}
		} else if (o == null) {
			throw new Exception ("object passed is null");
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		if (bNeedDirty) {
			_isdirty = _isset = (byte)1;
			host.Dirty ();
		}
	}
}
}
