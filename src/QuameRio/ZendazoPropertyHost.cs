/*
 * Holds property values that are either a literal or a live equation, and tells the owning host
 * when they need recomputing. Each typed struct keeps the literal or last equation result in
 * _static, plus a byte pending flag for Set changes, an is-set flag and a cache flag. An assigned
 * equation is wrapped in an EquationDirtyHelperBase subclass, which subscribes to the equation's
 * change callback and marks itself and its host dirty. IfDirtyDoClean consumes the pending state
 * from the byte flag or the helper, re-evaluates the equation, and returns true only when the
 * stored value may have changed.
 */
using Zendazo;
using System.Drawing;

namespace QuameRio
{
	/// <summary>
	/// Owns one equation subscription for one host. The constructor connects evc and starts dirty,
	/// so the first clean after creation always evaluates. Uninitialize or Dispose must run before
	/// the helper is dropped, otherwise the equation stays connected to evc.
	/// </summary>
	internal class EquationDirtyHelperBase<T> : System.IDisposable where T : IZendazoPropertyHost
	{
		protected readonly T _host;
		private readonly IEquation _eq;
		private bool _isdirty;
		public EquationDirtyHelperBase(T host, IEquation eq)
		{
			_host = host;
			_eq = eq;
			_eq.Connect(evc);
			_isdirty = true;
		}
		public void Dispose()
		{
         if (_eq != null)
            Uninitialize();
		}
		public bool IsDirty { get { return _isdirty; } }
		public IEquation Equation { get { return _eq; } }
		/// <summary>
		/// Returns true once per dirty period and clears the flag, so two calls after one change
		/// give true, then false.
		/// </summary>
		internal bool IfDirtyDoClean()
		{
			if (_isdirty)
			{
				_isdirty = false;
				return true;
			}
			return false;
		}
		public void Uninitialize()
		{
			_eq.Disconnect(evc);
		}
		/// <summary>
		/// The equation's change callback. It sets the flag before OnDirty, so the helper already
		/// reads as dirty while the host handles Dirty.
		/// </summary>
		private void evc(IEquation eq)
		{
			_isdirty = true;
			OnDirty();
		}
		protected virtual void OnDirty()
		{
         _host.Dirty();
		}
		/// <summary>
		/// Marks the helper dirty without notifying the host; the property structs' ForceDirty
		/// methods call host.Dirty themselves.
		/// </summary>
		public void ForceDirty()
		{
			_isdirty = true;
		}
      /// <summary>
      /// Bridges a property's byte flag and its optional helper. With a helper, the helper's flag
      /// decides the result and the byte flag is cleared anyway. Without one, the byte flag alone
      /// decides and is cleared. For example, a literal Set leaves isdirty at 1, so the next two
      /// calls return true, then false.
      /// </summary>
      public static bool IfDirtyDoClean<U>(EquationDirtyHelperBase<U> eq, ref byte isdirty) where U : IZendazoPropertyHost
      {
         if (eq != null)
         {
            bool retval = eq.IfDirtyDoClean();
            isdirty = 0;
            return retval;
         }
         else if (isdirty != 0)
         {
            isdirty = 0;
            return true;
         }
         return false;
      }
	}
	/// <summary>
	/// On each equation change this also queues the widget on its engine's dirty-widget list, as
	/// VisibilityZendazoProperty.Set does for literal changes.
	/// </summary>
	internal class VisibilityEquationDirtyHelper : EquationDirtyHelperBase<Widget>
	{
		public VisibilityEquationDirtyHelper(Widget host, IEquation eq) : base(host, eq)
		{
		}
		protected override void OnDirty()
		{
			base.OnDirty();
         _host.LoadContext.Engine.AddDirtyWidget(_host);
		}
	}

   internal class EquationDirtyHelper : EquationDirtyHelperBase<IZendazoPropertyHost>
   {
      public EquationDirtyHelper(IZendazoPropertyHost host, IEquation eq) : base(host, eq)
      {
      }
   }

	/// <summary>
	/// Host with no owner: Dirty does nothing and Name is the object's ToString. Engine and
	/// LoadContext throw InvalidOperationException, so any code that reads them from this host
	/// fails.
	/// </summary>
	public class NullZendazoPropertyHost : IZendazoPropertyHost
	{
		public static readonly IZendazoPropertyHost Instance = new NullZendazoPropertyHost();
		private NullZendazoPropertyHost() { }
		public void Dirty()
		{
		}
      public string Name { get { return ToString(); } }

      public Engine Engine { get { throw new System.InvalidOperationException(); } }

      public LoadContext LoadContext { get { throw new System.InvalidOperationException(); } }
   }

	/// <summary>
	/// Visibility value for a Widget. Unlike the other structs here, its changes also queue the
	/// widget on the engine's dirty-widget list. As a mutable struct it must be changed through the
	/// field holding it, because a copy carries its own flags and helper.
	/// </summary>
	public struct VisibilityZendazoProperty : System.IDisposable
	{
		private bool _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private VisibilityEquationDirtyHelper _eq;

		public VisibilityZendazoProperty(bool defaultvalue)
		{
			_eq = null;
			_static = defaultvalue;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		/// <summary>
		/// Returns the literal or the cached equation result. After an equation change the cached
		/// value remains until IfDirtyDoClean re-reads it or a new Set clears the cache.
		/// </summary>
		public bool Value
		{
			get
			{
				if (_eq == null||_iscached ==1)
					return _static;
            _iscached = 1;
				return _static = _eq.Equation.GetBooleanValue();
			}
		}
		/// <summary>
		/// Drops the cache when a Set is pending so the equation is read again, then asks the
		/// helper or byte flag whether anything is dirty. A literal reports true. An equation is
		/// re-evaluated and reports true only if nothing was cached or the value differs; for
		/// example, cached true and new true returns false.
		/// </summary>
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean<Widget>(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			bool v = _eq.Equation.GetBooleanValue();
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		/// <summary>
		/// Any previous equation is disconnected first. Null counts as false. A bool raises dirty
		/// only if it differs from _static, which may hold the last cached equation result. An
		/// equation always raises dirty and is read lazily later.
		/// </summary>
		public void Set(Widget host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			bool dirty = false;
			o = o ?? false;
			if (o is bool)
			{
				bool v = (bool)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new VisibilityEquationDirtyHelper(host, (IEquation)o);
         }
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			// Sets both the pending flag and IsSet, drops the cache, then notifies the host and
			// the engine.
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
				host.LoadContext.Engine.AddDirtyWidget(host);
			}
		}
	}
   /// <summary>
   /// Follows the same pattern as the visibility struct for any IZendazoPropertyHost, but notifies
   /// only the host. ClearCache makes the next Value read re-evaluate the equation.
   /// </summary>
   public struct BoolZendazoProperty : System.IDisposable
   {
      private bool _static;
      private byte _isdirty;
      private byte _isset;
      private byte _iscached;
      private EquationDirtyHelper _eq;

      public BoolZendazoProperty(bool defaultvalue)
      {
         _eq = null;
         _static = defaultvalue;
         _isdirty = 0;
         _isset = 0;
         _iscached = 0;
      }
      public void Dispose()
      {
         if (_eq != null)
            _eq.Dispose();
      }
      public bool IsSet { get { return _isset != 0; } }
      public bool Value
      {
         get
         {
            if (_eq == null || _iscached == 1)
               return _static;
            _iscached = 1;
            return _static = _eq.Equation.GetBooleanValue();
         }
      }
      public void ClearCache() { _iscached = 0; }
      public bool IfDirtyDoClean()
      {
         if (_isdirty != 0)
            _iscached = 0;
         if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
            return false;

         if (_eq == null)
            return true;

         bool v = _eq.Equation.GetBooleanValue();
         if (_iscached != 0 && _static == v)
            return false;

         _iscached = 1;
         _static = v;
         return true;
      }
      public void Set(IZendazoPropertyHost host, object o)
      {
         if (_eq != null)
         {
            _eq.Uninitialize();
            _eq = null;
         }

         o = o ?? false;
         bool dirty = false;
         if (o is bool)
         {
            bool v = (bool)o;
            if (_static != v)
            {
               dirty = true;
               _static = v;
            }
         }
         else if (o is IEquation)
         {
            dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
         else
            throw new System.Exception("object passed is invalid: " + o.GetType());
         if (dirty)
         {
            _isdirty = _isset = 1;
				_iscached = 0;
            host.Dirty();
         }
      }
      /// <summary>
      /// Makes the next IfDirtyDoClean re-evaluate and return true. Passing a null host skips the
      /// notification.
      /// </summary>
      internal void ForceDirty(IZendazoPropertyHost host)
		{
			if (_eq != null)
				_eq.ForceDirty();
         _isdirty = 1;
			if(host != null)
				host.Dirty();
		}
   }
	/// <summary>
	/// Number value; accepts a double, an int or an equation, and null is stored as 0.
	/// </summary>
	public struct DoubleZendazoProperty : System.IDisposable
	{
		private double _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public DoubleZendazoProperty(double defaultvalue)
		{
			_eq = null;
			_static = defaultvalue;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public double Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				return _static = _eq.Equation.GetNumberValue();
			}
		}
		public void ClearCache() { _iscached = 0; }
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			double v = _eq.Equation.GetNumberValue();
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			o = o ?? 0d;
			bool dirty = false;
			if (o is double)
			{
				double v = (double)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is int) // 1px is a likely value
			{
				// The int widens exactly to a double before comparing it with the stored value.
				double v = (int)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}
		internal void ForceDirty(IZendazoPropertyHost host)
		{
			if (_eq != null)
				_eq.ForceDirty();
         _isdirty = 1;
			if(host != null)
				host.Dirty();
		}
	}
	/// <summary>
	/// Integer value. Equation results and double inputs are truncated toward zero by the cast, so
	/// 2.9 and -2.9 store 2 and -2.
	/// </summary>
	public struct IntZendazoProperty : System.IDisposable
	{
		private int _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public IntZendazoProperty(int defaultvalue)
		{
			_eq = null;
			_static = defaultvalue;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public int Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				return _static = (int)_eq.Equation.GetNumberValue();
			}
		}
      /// <summary>
      /// True while an equation, not a literal, backs the value.
      /// </summary>
      public bool IsEquation => _eq != null;
		public void ClearCache() { _iscached = 0; }
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			// Truncated the same way as in Value, so equation results of 3.2 and then 3.7 compare
			// equal here and report no change.
			int v = (int)_eq.Equation.GetNumberValue();
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			o = o ?? 0;
			bool dirty = false;
			if (o is int)
			{
				int v = (int)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is double)
			{
				int v = (int)(double)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}
		internal void ForceDirty(IZendazoPropertyHost host)
		{
			if (_eq != null)
				_eq.ForceDirty();
         _isdirty = 1;
			if(host != null)
				host.Dirty();
		}
	}
	/// <summary>
	/// Point value whose equation yields a script tuple that NullPoint.ParsePoint converts. It has
	/// neither ForceDirty nor ClearCache.
	/// </summary>
	public struct PointFZendazoProperty : System.IDisposable
	{
		private PointF _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public PointFZendazoProperty(PointF defval)
		{
			_eq = null;
			_static = defval;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public PointF Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				// The equation's object value is cast to ZendazoTuple, so an equation returning a
				// non-null value of another type throws InvalidCastException here.
				return _static = NullPoint.ParsePoint((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			}
		}
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			var v = NullPoint.ParsePoint((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			// Null becomes the zero point.
			o = o ?? new PointF();
			bool dirty = false;
			if (o is PointF)
			{
				PointF v = (PointF)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}

      /// <summary>
      /// Clears only IsSet; the stored value, the pending flag and any equation stay as they are.
      /// </summary>
      public void Unset()
      {
         _isset = 0;
      }
	}
	/// <summary>
	/// Size value. Equation tuples are converted by NullSize.ParseSize, and null input stores an
	/// empty SizeF.
	/// </summary>
	public struct SizeFZendazoProperty : System.IDisposable
	{
		private SizeF _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public SizeFZendazoProperty(SizeF defval)
		{
			_eq = null;
			_static = defval;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public SizeF Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				return _static = NullSize.ParseSize((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			}
		}
		public bool IsEquation => _eq != null;
		public void ClearCache() { _iscached = 0; }
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			var v = NullSize.ParseSize((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			o = o ?? new SizeF();
			bool dirty = false;
			if (o is SizeF)
			{
				SizeF v = (SizeF)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}
		internal void ForceDirty(IZendazoPropertyHost host)
		{
			if (_eq != null)
				_eq.ForceDirty();
         _isdirty = 1;
			if(host != null)
				host.Dirty();
		}
	}
	/// <summary>
	/// String value in which null is a legal stored value, not replaced by a default.
	/// </summary>
	public struct StringZendazoProperty : System.IDisposable
	{
		private string _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public StringZendazoProperty(string defaultvalue)
		{
			_eq = null;
			_static = defaultvalue;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public void ClearCache() { _iscached = 0; }
		public string Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				return _static = _eq.Equation.GetStringValue();
			}
		}
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			string v = _eq.Equation.GetStringValue();
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			bool dirty = false;
			if (o is string)
			{
				string v = (string)o;
				// When _static is null the null-conditional gives null, not true, so any string
				// replaces it. Otherwise string.Equals compares the contents ordinally.
				if (_static?.Equals(v) != true)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
			else if (o == null)
			{
				// Null raises dirty only when a non-null string was stored.
				if (_static != null)
				{
					dirty = true;
					_static = null;
				}
			}
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
            _isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}
	}
	/// <summary>
	/// Padding value; equations yield a tuple passed to the Padding constructor, and null input
	/// stores a default Padding.
	/// </summary>
	public struct PaddingZendazoProperty : System.IDisposable
	{
		private Padding _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public PaddingZendazoProperty(Padding defval)
		{
			_eq = null;
			_static = defval;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public Padding Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				return _static = new Padding((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			}
		}
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			var v = new Padding((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			o = o ?? new Padding();
			bool dirty = false;
			if (o is Padding)
			{
				Padding v = (Padding)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host, (IEquation)o);
         }
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}
	}
	/// <summary>
	/// Nullable-size value. Null input maps to the NullSize.Null sentinel rather than a
	/// default-constructed value, and equation tuples go through NullSize.ParseNullSize.
	/// </summary>
	public struct NullSizeZendazoProperty : System.IDisposable
	{
		private NullSize _static;
		private byte _isdirty;
		private byte _isset;
		private byte _iscached;
		private EquationDirtyHelper _eq;

		public NullSizeZendazoProperty(NullSize defval)
		{
			_eq = null;
			_static = defval;
			_isdirty = 0;
			_isset = 0;
			_iscached = 0;
		}
		public void Dispose()
		{
			if (_eq != null)
				_eq.Dispose();
		}
		public bool IsSet { get { return _isset != 0; } }
		public NullSize Value
		{
			get
			{
				if (_eq == null||_iscached==1)
					return _static;
            _iscached = 1;
				return _static = NullSize.ParseNullSize((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			}
		}
		public bool IfDirtyDoClean()
		{
         if (_isdirty != 0)
            _iscached = 0;
			if (!EquationDirtyHelperBase<IZendazoPropertyHost>.IfDirtyDoClean(_eq, ref _isdirty))
				return false;

			if (_eq == null)
				return true;

			var v = NullSize.ParseNullSize((Zendazo.Runtime.ZendazoTuple)(object)_eq.Equation.GetObjectValue());
			if (_iscached != 0 && _static == v)
				return false;

         _iscached = 1;
			_static = v;
			return true;
		}
		public void Set(IZendazoPropertyHost host, object o)
		{
			if (_eq != null)
			{
				_eq.Uninitialize();
				_eq = null;
			}
			
			bool dirty = false;
			if (o is NullSize)
			{
				NullSize v = (NullSize)o;
				if (_static != v)
				{
					dirty = true;
					_static = v;
				}
			}
			else if (o is IEquation)
			{
				dirty = true;
            _eq = new EquationDirtyHelper(host,(IEquation)o);
         }
			else if (o == null)
			{
				// Comparing with the sentinel means that clearing a value that is already null
				// raises no dirty.
				if (_static != NullSize.Null)
				{
					dirty = true;
					_static = NullSize.Null;
				}
			}
			else
				throw new System.Exception("object passed is invalid: " + o.GetType());
			if (dirty)
			{
				_isdirty = _isset = 1;
				_iscached = 0;
				host.Dirty();
			}
		}
	}
}
