/*
 * Holds a LayoutSize that is either the default parse or the parse of an equation's tuple result,
 * with _nv1 and _nv2 passed to every ParseLayoutSize call. Set treats null as a NullSize and
 * dirties the host only on a changed size or a new equation binding.
 */
using System;

using Zendazo;
using Zendazo.Runtime;

namespace QuameRio
{
public struct LayoutSizeZendazoProperty : IDisposable
{
	int _nv1, _nv2;
	LayoutSize _static;
	byte _isdirty, _isset, _iscached;
	EquationDirtyHelper _eq;

	public LayoutSizeZendazoProperty (int nv1, int nv2)
	{
		_eq = null;
		_nv1 = nv1;
		_nv2 = nv2;
		// The cast selects the tuple overload, giving the same default that Value produces when an
		// equation returns null.
		_static = LayoutSize.ParseLayoutSize ((ZendazoTuple)null, _nv1, _nv2); 
		_isdirty = _isset = (byte)0;
		_iscached = (byte)0;
	}
	public void Dispose ()
	{
		if (_eq != null)
			_eq.Dispose ();
	}
	
	public bool IsSet { get { return _isset != 0; } }
	public LayoutSize Value {
		get {
			if (_eq == null || _iscached == 1)
				return _static;
			
			_iscached = 1;
			return _static = LayoutSize.ParseLayoutSize ((ZendazoTuple)_eq.Equation.GetObjectValue (), _nv1, _nv2);
		}
	}

	public bool IfDirtyDoClean ()
	{
		if (_isdirty != 0)
			_iscached = 0;
		
		if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean<IZendazoPropertyHost> (_eq, ref _isdirty))
			return false;
		
		if (_eq == null)
			return true;
		
		LayoutSize l = LayoutSize.ParseLayoutSize (
			(ZendazoTuple)_eq.Equation.GetObjectValue (), _nv1, _nv2);
		
		if (_iscached != 0 && _static == l)
			return false;
		
		_iscached = 1;
		_static = l;
		
		return true;
	}
	
	public void Set (IZendazoPropertyHost host, object o)
	{
		if (_eq != null) {
			_eq.Uninitialize ();
			_eq = null;
		}

		object l = o;
		if (o == null)
			l = new NullSize ();

		o = l;
		bool bNeedDirty = false;
		// Only NullSize and IEquation are accepted. A ZendazoTuple passed directly throws, so
		// tuples must arrive through an equation.
		if (o is NullSize) {
			LayoutSize ls = LayoutSize.ParseLayoutSize ((NullSize)o, _nv1, _nv2);
			if (_static != ls) {
				bNeedDirty = true;
				_static = ls;
			}
		} else if (o is IEquation) {
			bNeedDirty = true;
			_eq = new EquationDirtyHelper (host, (IEquation)o);
		} else
			throw new Exception ("object passed is invalid: " + o.GetType ().ToString ());
		
		if (bNeedDirty) {
			_isdirty = _isset = (byte)1;
			_iscached = 0;
			host.Dirty ();
		}
	}
}
}
