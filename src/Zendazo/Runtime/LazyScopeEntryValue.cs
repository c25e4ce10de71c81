/*
 * A Value that defers a host callback. The first time any getter or equality operation needs the
 * content, the callback runs and the binding's MakeDynamic wraps its result. That wrapped value is
 * cached, and every member forwards to it.
 */
using System;

namespace Zendazo.Runtime {
	public class LazyScopeEntryValue : Value {
		private readonly ZendazoContext _cx;
		private readonly Func<object> _func;
		private Value _inner;

		public LazyScopeEntryValue(ZendazoContext cx, Func<object> func) {
			_cx = cx;
			_func = func;
		}

		private Value _Inner {
			get {
				// The callback runs once per instance unless it throws. A thrown exception leaves
				// _inner null, so the next access calls it again.
				if (_inner == null) {
					_inner = _cx.Binding.MakeDynamic(_func());
				}
				return _inner;
			}
		}

		public override double GetNumber() {
			return _Inner.GetNumber();
		}

		public override bool GetBoolean() {
			return _Inner.GetBoolean();
		}

		public override string GetString() {
			return _Inner.GetString();
		}

		public override object GetObject() {
			return _Inner.GetObject();
		}

		public override object GetDynamicValue() {
			return _Inner.GetDynamicValue();
		}

		internal override bool Op_eq_str(string b) {
			return _Inner.Op_eq_str(b);
		}

		internal override bool Op_eq_double(double b) {
			return _Inner.Op_eq_double(b);
		}

		internal override bool Op_eq_bool(bool b) {
			return _Inner.Op_eq_bool(b);
		}

		internal override bool Op_eq_object(object o) {
			return _Inner.Op_eq_object(o);
		}

		internal override bool Op_eq_Value(Value r) {
			return _Inner.Op_eq_Value(r);
		}
	}
}
