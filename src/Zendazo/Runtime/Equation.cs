/*
 * Caches the result of a reactive expression and keeps it current. GetValue runs the code through
 * an Interpreter given this equation, gathering every read recorded through NotifyDependency. It
 * then diffs that list against the previous one, subscribing to new sources and unsubscribing from
 * dropped ones. Sources call Dirty, directly or through the ev_ handlers, which clears the cache
 * and passes the change on to dependent equations and value-changed handlers. When the last
 * dependent and handler go away, _MaybeDisconnect releases every subscription.
 */
using System.Collections.Generic;
using Base;

namespace Zendazo.Runtime {
	public class Equation : SelfObjectValue, IEquation {
		
		private readonly ZendazoContext _cx;
		private readonly Scope _parentscope;
		private readonly int _codeptr;
		private readonly int _scopeptr;
		private Scope _scope;
		private BrooxCode _code;
		/// <summary>
		/// Starts true so the first GetValue evaluates.
		/// </summary>
		private bool _dirty = true;
		/// <summary>
		/// Set when a NoDepsVariable dependency was recorded. Such reads do not notify this
		/// equation, so every GetValue re-evaluates while it is set.
		/// </summary>
		private bool _nodeps;
		private Value _cache;
		private Dependency[] _dependencies;
		private int _dependencycount;
		private CheapSet<ValueChangedDelegate> _handlers;
		private CheapSet<Equation> _dependents;

		/// <summary>
		/// Raised in the constructor and lowered in the finalizer, so it counts instances not yet
		/// finalized.
		/// </summary>
		public static int LiveEquationCount;
		
		public Equation(ZendazoContext cx, Scope parentscope, int scopeptr, int codeptr) {
			_cx = cx;
			_parentscope = parentscope;
			_codeptr = codeptr;
			_scopeptr = scopeptr;
			System.Threading.Interlocked.Increment(ref LiveEquationCount);
		}

		~Equation() {
			System.Threading.Interlocked.Decrement(ref LiveEquationCount);
		}

		/// <summary>
		/// A zero scope pointer shares the parent scope. Otherwise a child scope is built on first
		/// access and reused, so locals persist across evaluations.
		/// </summary>
		public Scope Scope {
			get { 
				if (_scopeptr == 0) {
					return _parentscope;
				}
				else {
					if (_scope == null) {
						_scope = new Scope(_cx, _parentscope, _cx.Loader.GetScope(_scopeptr));
					}
					return _scope;
				}
			}
		}

		public BrooxCode Code {
			get { 
				if (_code == null) {
					_code = _cx.Loader.GetCode(_codeptr);
				}
				return _code;
			}
		}

		public void Dirty() {
			// An already-dirty equation has already notified its dependents, so repeated or cyclic
			// notifications stop here.
			if (!_dirty) {
				_dirty = true;
				_cache = null;

				foreach (var eq in _dependents) {
					eq.Dirty();
				}
				
				foreach (var handler in _handlers) {
					handler(this);
				}
			}
		}

		public void ev_equation_changed(IEquation _) {
			Dirty();
		}

		public void ev_var_changed(Scope scope) {
			Dirty();
		}

		public void Subscribe(Equation other) {
			_dependents.Add(other);
		}

		public void Unsubscribe(Equation other) {
			if (!_dependents.Remove(other)) {
				throw new ZendazoRuntimeException("unmatched unsubscribe");
			}
			_MaybeDisconnect();
		}
		
			

		public bool Connect(ValueChangedDelegate handler) {
			_handlers.Add(handler);
			return true;
		}

		public void Disconnect(ValueChangedDelegate handler) {
			_handlers.Remove(handler);
			_MaybeDisconnect();
			
		}

		private void _MaybeDisconnect() {
			// Runs only when nothing listens. Resetting the cache and dirty flag with a null
			// dependency list makes the next GetValue treat every read as new and subscribe again
			// from scratch.
			if (_dependents.IsEmpty && _handlers.IsEmpty) {
				_cache = null;
				_dirty = true;
				_handlers.Clear();
				_dependents.Clear();
				if (_dependencies != null) {
					for (var i = 0; i < _dependencycount; i++) {
						_Unsubscribe(_dependencies[i]);
					}
					_dependencies = null;
					_dependencycount = 0;
				}
			}
		}


		public void NotifyDependency(Dependency dep) {
			// Capacity starts at 4 and doubles when full: 4, 8, 16.
			if (_dependencies == null) { _dependencies = new Dependency[4]; }
			if (_dependencycount == _dependencies.Length) {
				var origdeps = _dependencies;
				_dependencies = new Dependency[_dependencies.Length*2]; 
				origdeps.CopyTo(_dependencies, 0);
			}
			_dependencies[_dependencycount++] = dep;
		}

		private void _Subscribe(Dependency dep) {
			switch (dep.Type) {
				case DependencyType.Variable:
					((Scope) dep.Target).Subscribe(0, dep.SlotIndex, this);
					break;
				case DependencyType.Equation:
					((Equation) dep.Target).Subscribe(this);
					break;
				case DependencyType.Object:
					_cx.NotificationDispatcher.Subscribe(dep.Target, this);
					break;
				case DependencyType.DynamicVariable:
					((Scope) dep.Target).Subscribe(dep.VariableName, this);
					break;
			}
		}

		private void _Unsubscribe(Dependency dep) {
			switch (dep.Type) {
				case DependencyType.Variable:
					((Scope) dep.Target).Unsubscribe(0, dep.SlotIndex, this);
					break;
				case DependencyType.Equation:
					((Equation) dep.Target).Unsubscribe(this);
					break;
				case DependencyType.Object:
					_cx.NotificationDispatcher.Unsubscribe(dep.Target, this);
					break;
				case DependencyType.DynamicVariable:
					((Scope) dep.Target).Unsubscribe(dep.VariableName, this);
					break;
			}
		}
		
		public Value GetValue() {
			if (_dirty || _nodeps) {
				_nodeps = false;

				var interp = new Interpreter(_cx, this);
				// The previous list is set aside so the run records a fresh one. On an exception
				// it is restored, so the stored list still matches the live subscriptions.
				var origdeps = _dependencies;
				var origdepcount = _dependencycount;
				_dependencies = null;
				_dependencycount = 0;
				try {
					_cache = interp.Run(Scope, Code, ArgList.Empty, "equation");
				}
				catch {
					_dependencies = origdeps;
					_dependencycount = origdepcount;
					throw;
				}

				// The product decides the strategy. For example, 20 new and 30 old entries give
				// 600, which uses the nested loops, while 40 by 40 gives 1600, which uses
				// dictionaries. The long cast keeps the product from overflowing.
				if ((long)_dependencycount * origdepcount < 1000L) {
					// likely small number of dependencies, just naive search
					for (var i = 0; i < _dependencycount; i++) {
						bool match = false;
						var newdep = _dependencies[i];
						if (newdep.Type == DependencyType.NoDepsVariable) {
							_nodeps = true;
						}
						for (var j = 0; j < origdepcount; j++) {
							var origdep = origdeps[j];
							if (newdep.Equals(origdep)) {
								// Blanking the matched old entry lets each duplicate match only
								// once. The entries left unmatched are unsubscribed in the loop
								// below.
								origdeps[j] = default(Dependency);
								match = true;
								break;
							}
						}
						if (!match) {
							_Subscribe(newdep);
						}
					}
					for (var i = 0; i < origdepcount; i++) {
						var origdep = origdeps[i];
						if (origdep.Type != DependencyType.None) {
							_Unsubscribe(origdep);
						}
					}
				}
				else {
					// Counts multiplicity because each recorded read holds its own subscription.
					// For example, a source read three times now and once before gets two more
					// subscriptions.
					var origset = new Dictionary<Dependency, int>();
					var newset = new Dictionary<Dependency, int>();
					for (var i = 0; i < origdepcount; i++) {
						var origdep = origdeps[i];
						int existing;
						origset.TryGetValue(origdep, out existing);
						origset[origdep] = existing + 1;
					}
					for (var i = 0; i < _dependencycount; i++) {
						var dep = _dependencies[i];
						if (dep.Type == DependencyType.NoDepsVariable) {
							_nodeps = true;
						}
						int existing;
						newset.TryGetValue(dep, out existing);
						newset[dep] = existing + 1;
					}
					foreach (var kvp in newset) {
						var dep = kvp.Key;
						var newcount = kvp.Value;
						int origcount;
						origset.TryGetValue(dep, out origcount);
						if (newcount > origcount) {
							for (var i = 0; i < newcount - origcount; i++) {
								_Subscribe(dep);
							}
						}
						else if (newcount < origcount) {
							for (var i = 0; i < origcount - newcount; i++) {
								_Unsubscribe(dep);
							}
						}
					}
					foreach (var kvp in origset) {
						var dep = kvp.Key;
						var origcount = kvp.Value;
						if (!newset.ContainsKey(dep)) {
							for (var i = 0; i < origcount; i++) {
								_Unsubscribe(dep);
							}
						}
					}
				}
				// Cleared only after a successful run and a full resubscription.
				_dirty = false;
			}

			return _cache;
		}

		public void Dispose() {
		}

		public string GetStringValue() {
			return GetValue().GetString();
		}

		public double GetNumberValue() {
			return GetValue().GetNumber();
		}

		public bool GetBooleanValue() {
			return GetValue().GetBoolean();
		}

		public object GetObjectValue() {
			return GetValue().GetDynamicValue();
		}
	}
}
