/*
 * Loads its scope descriptor and code once, at construction. Each Instantiate call runs the code
 * in a new child scope, or in the parent scope when the descriptor is null, and returns the result
 * as a host object through GetDynamicValue.
 */
namespace Zendazo.Runtime {
	public class Template {
		
		private readonly ZendazoContext _cx;
		private readonly Scope _parentscope;
		private readonly BrooxScope _scope;
		private readonly BrooxCode _code;

		public Template(ZendazoContext cx, Scope parentscope, int scopeptr, int codeptr) {
			_cx = cx;
			_scope = _cx.Loader.GetScope(scopeptr);
			_parentscope = parentscope;
			_code = _cx.Loader.GetCode(codeptr);
		}

		public object Instantiate() {
			var interp = new Interpreter(_cx);
			var newscope = _scope != null ? new Scope(_cx, _parentscope, _scope) : _parentscope;
			var result = interp.Run(newscope, _code, ArgList.Empty, "template");
			return result.GetDynamicValue();
		}
	}
}
