/*
 * Wraps a compiled code block so it can be run later, such as in response to an event. CreateScope
 * loads the code and pairs it with a scope. The caller may seed variables through the Set
 * overloads, which forward to that scope, and then calls Run, which interprets the code with an
 * empty argument list.
 */
using System;

namespace Zendazo.Runtime {
	public class Action : SelfObjectValue, IAction {
		
		private readonly ZendazoContext _cx;
		private readonly Scope _parentscope;
		private readonly int _codeptr;
		private readonly int _scopeptr;

		public Action(ZendazoContext cx, Scope parentscope, int scopeptr, int codeptr) {
			_cx = cx;
			_parentscope = parentscope;
			_codeptr = codeptr;
			_scopeptr = scopeptr;
		}
		
		public IRunnableScope CreateScope() {
			// A zero scope pointer means the action runs directly in the parent scope, so Set
			// calls land there. Otherwise each CreateScope call builds a fresh child scope from
			// the loader's descriptor, so separate runs do not share local slots.
			return new ActionScope(_cx, _scopeptr == 0 ? _parentscope : new Scope(_cx, _parentscope, _cx.Loader.GetScope(_scopeptr)), _cx.Loader.GetCode(_codeptr));
		}

		private class ActionScope : IRunnableScope, IScope {
			private readonly ZendazoContext _cx;
			private readonly Scope _scope;
			private readonly BrooxCode _code;

			public ActionScope(ZendazoContext cx, Scope scope, BrooxCode code) {
				_cx = cx;
				_code = code;
				_scope = scope;
			}

			public void Run() {
				var interp = new Interpreter(_cx);
				interp.Run(_scope, _code, ArgList.Empty, "action");
			}

			public void Set(string s, object value) {
				_scope.Set(s, value);
			}

			public void Set(string s, bool value) {
				_scope.Set(s, value);
			}

			public void Set(string s, int value) {
				_scope.Set(s, value);
			}

			public void Set(string s, double value) {
				_scope.Set(s, value);
			}

			public void Set(string s, string value) {
				_scope.Set(s, value);
			}

			public void Set(string s, Func<object> value) {
				_scope.Set(s, value);
			}
		}
	}
}
