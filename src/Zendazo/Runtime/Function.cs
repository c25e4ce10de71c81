/*
 * Binds a compiled function to the scope it was defined in and invokes it. Call creates a fresh
 * scope for the body, binds each parameter, and runs the body with the original argument list.
 * When an equation is passed, it goes to the Interpreter.
 */
namespace Zendazo.Runtime {
	public class Function : SelfObjectValue {
		public readonly ZendazoContext _cx;
		public readonly Scope Scope;
		public readonly BrooxFunction Func;

		public Function(ZendazoContext cx, Scope scope, BrooxFunction func) {
			_cx = cx;
			Scope = scope;
			Func = func;
		}
		
		public Value Call(ArgList args) {
			return Call(args, null);
		}
		
		public Value Call(ArgList args, Equation eq) {
			var funcscope = new Scope(_cx, Scope, Func.Scope);
			
			var code = Func.Code;
			var @params = Func.Params;
			var interp = new Interpreter(_cx, eq);
			
			for (var i = 0; i < @params.Length; i++) {
				var p = @params[i];
				// A parameter takes the argument at its own position only if that argument is
				// unnamed. Otherwise it searches by name, then evaluates the default in the
				// defining scope, and throws if neither applies. For example, f(1, b: 2) with
				// parameters (a, b, c=0) binds a to 1, finds b by name and takes c from its
				// default.
				if (i < args.Length && args.Names[i] == null) {
					funcscope.Set(p.Name, args.Values[i]);
				}
				else {
					bool found = false;
					for (var j = 0; j < args.Length; j++) {
						if (args.Names[j] == p.Name) {
							found = true;
							funcscope.Set(p.Name, args.Values[j]);
							break;
						}
					}
					if (!found) {
						if (p.Code != null) {
							var val = interp.Run(Scope, p.Code, ArgList.Empty, "default val for param " + p.Name + " in function " + Func.Name);
							funcscope.Set(p.Name, val);
						}
						else {
							throw new ArgumentNotFoundException(Func.Name, p.Name);
						}
					}
				}
			}
			return interp.Run(funcscope, code, args, "function " + Func.Name);
		}
	}
}
