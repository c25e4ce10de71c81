/*
 * Bridges script values and host .NET objects by resolving member access, subscripts, calls and
 * change subscriptions through adapter types that are looked up by name in a separate binding
 * assembly. For each host type, ExposedType gathers the adapters of the type, its base classes and
 * its interfaces, then lazily binds and caches their static methods as delegates. A call picks an
 * overload from a MethodGroup by its argument names. CallMethod then turns each script Value into
 * the parameter type with CoerceValue, and every result returns through MakeDynamic. The
 * CreateHelpers and DelegateAdapters types in the same assembly build arrays, nullables,
 * collection views and delegates, looked up by the target type's full name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Zendazo.Runtime
{
	public class Binding
	{
		/// <summary>
		/// Context that receives change notifications from the Handler methods and supplies
		/// injected dependencies.
		/// </summary>
		public readonly ZendazoContext _cx;
		/// <summary>
		/// Assembly searched for TypeAdapter_* types and for the CreateHelpers and DelegateAdapters
		/// helper types.
		/// </summary>
		public readonly Assembly _bindingassembly;
		/// <summary>
		/// Cache of ExposedType per runtime type, filled on first use by _GetExposedType and never
		/// cleared.
		/// </summary>
		private readonly Dictionary<Type, ExposedType> _typeadapters = new Dictionary<Type, ExposedType>();
		/// <summary>
		/// Cache of CreateHelpers delegates per target type, so each helper method is bound once.
		/// </summary>
		private readonly Dictionary<Type, Func<Binding, object, object>> _create_delegates = new Dictionary<Type, Func<Binding, object, object>>();
		/// <summary>
		/// Both helper types are null when the binding assembly defines no type with that name,
		/// because Assembly.GetType returns null for a missing type.
		/// </summary>
		private readonly Type _type_createhelpers;
		private readonly Type _type_delegateadapters;

		/// <summary>
		/// Maps a type's ToString form to an adapter type name by replacing the characters that
		/// cannot appear in an identifier. For example,
		/// System.Collections.Generic.List`1[System.Int32] becomes
		/// TypeAdapter_System_Collections_Generic_List_bt_1l_System_Int32_l, and a nested
		/// Outer+Inner becomes Outer_p_Inner.
		/// </summary>
		public static string GetTypeAdapterName(Type typ)
		{
			StringBuilder str = new StringBuilder("TypeAdapter_");
			var typstr = typ.ToString();
			for (int i = 0; i < typstr.Length; i++)
			{
				var ch = typstr[i];
				switch (ch)
				{
					case '.':
						str.Append('_');
						break;
					case '+':
						str.Append("_p_");
						break;
					case '`':
						str.Append("_bt_");
						break;
					case '[':
						str.Append("l_");
						break;
					case ']':
						str.Append("_l");
						break;
					case ',':
						str.Append("_c_");
						break;
					default:
						str.Append(ch);
						break;
				}
			}
			return str.ToString();
		}

		/// <summary>
		/// Handler1 to Handler3 accept zero, one or two extra arguments. Each one ignores those
		/// arguments and notifies the context that r changed.
		/// </summary>
		public void Handler1(Object r)
		{
			_cx.NotifyChanged(r);
		}

		public void Handler2(Object r, Object p1)
		{
			_cx.NotifyChanged(r);
		}

		public void Handler3(Object r, Object p1, Object p2)
		{
			_cx.NotifyChanged(r);
		}

		/// <summary>
		/// Only stores the references and resolves the two helper types. Adapters themselves are
		/// found lazily, per type, on first access.
		/// </summary>
		public Binding(ZendazoContext cx, Assembly bindingassembly)
		{
			_cx = cx;
			_bindingassembly = bindingassembly;
			_type_createhelpers = _bindingassembly.GetType("CreateHelpers");
			_type_delegateadapters = _bindingassembly.GetType("DelegateAdapters");
		}

		/// <summary>
		/// Returns the cached ExposedType or builds and caches a new one, so the result is never
		/// null.
		/// </summary>
		private ExposedType _GetExposedType(Type t)
		{
			ExposedType val;
			if (this._typeadapters.TryGetValue(t, out val))
				return val;

			return this._typeadapters[t] = new ExposedType(_bindingassembly, t);
		}

		/// <summary>
		/// Describes one parameter as the script sees it. Name is null for a plain positional
		/// parameter, and IsOptional is set only by the constructor that takes a default value.
		/// </summary>
		public class MethodParameterInfo
		{
			public readonly string Name;
			public readonly bool IsOptional;
			public readonly object DefaultValue;
			public readonly Type Type;

			public MethodParameterInfo(string name, Type type)
			{
				this.Type = type;
				this.Name = name;
			}

			public MethodParameterInfo(string name, Type type, object defaultvalue)
			{
				this.Type = type;
				this.Name = name;
				this.DefaultValue = defaultvalue;
				this.IsOptional = true;
			}
		}

		/// <summary>
		/// One overload inside a MethodGroup: its script-visible parameters, arity and whether the
		/// last parameter is a params array.
		/// </summary>
		public class MethodGroupMember
		{
			/// <summary>
			/// Static adapter methods take the receiver object as their first parameter, so that
			/// parameter is dropped here. A static method must therefore declare at least one
			/// parameter.
			/// </summary>
			private static ParameterInfo[] _GetParameters(MethodInfo mi)
			{
				if (mi.IsStatic)
				{
					var pis = mi.GetParameters();
					var ret = new ParameterInfo[pis.Length - 1];
					Array.ConstrainedCopy(pis, 1, ret, 0, ret.Length);
					return ret;
				}
				else
				{
					return mi.GetParameters();
				}
			}

			public readonly MethodInfo MethodInfo;
			public readonly List<MethodParameterInfo> Parameters = new List<MethodParameterInfo>();
			public readonly List<MethodParameterInfo> PositionalParameters = new List<MethodParameterInfo>();
			public readonly List<MethodParameterInfo> OptionalParameters = new List<MethodParameterInfo>();
			public readonly int Arity;
			public readonly bool IsVarArgs;

			/// <summary>
			/// Splits parameters into positional and optional ones. A NamedAttribute with a default
			/// value makes a parameter optional and named. A NamedAttribute without a default makes
			/// it positional but callable only by that name.
			/// </summary>
			public MethodGroupMember(MethodInfo mi)
			{
				var pis = _GetParameters(mi);
				var arity = pis.Length;
				var isvarargs = pis.Length > 0 && pis[pis.Length -1].GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0;
				this.MethodInfo = mi;
				this.Arity = arity;
				this.IsVarArgs = isvarargs;
				foreach (var pi in pis)
				{
					var attrs = pi.GetCustomAttributes(typeof(NamedAttribute), false);
					if (attrs.Length > 0)
					{
						var named = (NamedAttribute)attrs[0];
						if (named.HasDefaultValue)
						{
							// Optional named parameters cannot be combined with a params array,
							// because AreArgsOk and CallMethod treat the two as separate cases.
							if (isvarargs)
								throw new InvalidTypeBindingException(mi.DeclaringType, "method '" + mi.Name + "' has optional args and varargs");
							var par0 = new MethodParameterInfo(named.Name, pi.ParameterType, named.DefaultValue);
							this.Parameters.Add(par0);
							this.OptionalParameters.Add(par0);
						}
						else
						{
							// Every positional parameter must come before the first optional one,
							// which lets AreArgsOk match positional names by index.
							if (this.OptionalParameters.Count > 0)
								throw new InvalidTypeBindingException(mi.DeclaringType, "method '" + mi.Name + "' has optional args before positional args");
							var par0 = new MethodParameterInfo(named.Name, pi.ParameterType);
							this.Parameters.Add(par0);
							this.PositionalParameters.Add(par0);
						}
					}
					else
					{
						if (this.OptionalParameters.Count > 0)
							throw new InvalidTypeBindingException(mi.DeclaringType, "method '" + mi.Name + "' has optional args before positional args");
						var par0 = new MethodParameterInfo(null, pi.ParameterType);
						this.Parameters.Add(par0);
						this.PositionalParameters.Add(par0);
					}
				}
			}

			/// <summary>
			/// Decides whether a call's argument names (null for a positional argument) fit this
			/// overload. Each positional slot must carry exactly the parameter's Name, which is
			/// null for unnamed parameters. For example, with f(a, [Named "k" default] b), the
			/// names [null] and [null, "k"] fit, but ["k"] does not.
			/// </summary>
			public bool AreArgsOk(string[] argnames)
			{
				if (this.OptionalParameters.Count > 0)
				{
					if (argnames.Length < this.PositionalParameters.Count)
						return false;
					for (int i = 0; i < this.PositionalParameters.Count; i++)
						if (this.Parameters[i].Name != argnames[i])
							return false;
					// Arguments after the positional ones must each name some optional parameter,
					// in any order.
					for (int i = this.PositionalParameters.Count; i < argnames.Length; i++)
					{
						if (argnames[i] == null)
							return false;
						bool ok = false;
						foreach (var op in this.OptionalParameters)
						{
							if (op.Name == argnames[i])
							{
								ok = true;
								break;
							}
						}
						if (!ok)
							return false;
					}
					return true;
				}
				else
				{
					// For f(x, params rest), PositionalParameters.Count is 2. Only the first name
					// is checked against x, and every later argument must be unnamed, so [null]
					// and [null, null, null] both fit.
					if (this.IsVarArgs)
					{
						if (argnames.Length < this.PositionalParameters.Count - 1)
							return false;
						for (int i = 0; i < this.PositionalParameters.Count - 1; i++)
							if (this.Parameters[i].Name != argnames[i])
								return false;
						for (int i = this.PositionalParameters.Count - 1; i < argnames.Length; i++)
							if (argnames[i] != null)
								return false;
						return true;
					}
					else
					{
						// Without optional parameters or params, the count must match exactly and
						// each name must equal the parameter's name, or be null where the
						// parameter is unnamed.
						if (this.Arity != argnames.Length)
							return false;
						for (int i = 0; i < this.Arity; i++)
							if (this.Parameters[i].Name != argnames[i])
								return false;
						return true;
					}
				}
			}
		}

		/// <summary>
		/// All overloads exposed under one script name, gathered from every adapter of a type and
		/// its bases and interfaces.
		/// </summary>
		public class MethodGroup
		{
			private readonly List<MethodGroupMember> _members = new List<MethodGroupMember>();

			/// <summary>
			/// The adapter method read is method_&lt;name&gt;, or constmethod_&lt;name&gt; in the
			/// const case. adapters[0] is used only as the type reported in ambiguity errors.
			/// </summary>
			public MethodGroup(Type[] adapters, string name, bool isconst)
			{
				if (adapters.Length > 0)
				{
#pragma warning disable PC001 // API not supported on all platforms
                    if (isconst)
						AddMethods(adapters[0], adapters, "constmethod_" + name);
					else
						AddMethods(adapters[0], adapters, "method_" + name);
#pragma warning restore PC001 // API not supported on all platforms
                }
            }

			public bool IsEmpty
			{
				get
				{
					return this._members.Count == 0;
				}
			}

			/// <summary>
			/// Each adapter may define a static method returning MethodBase[]. It is invoked
			/// through MethodDelegate, and every returned method joins the group.
			/// </summary>
			private void AddMethods(Type type, Type[] adapters, string realname)
			{
				foreach (var t in adapters)
				{
					MethodInfo realmethod;
#pragma warning disable PC001 // API not supported on all platforms
                    if (null != (realmethod = t.GetMethod(realname)))
					{
						var del = (MethodDelegate)Delegate.CreateDelegate(typeof(MethodDelegate), realmethod);
						foreach (MethodInfo mi in del())
							AddMethod(type, mi);
					}
#pragma warning restore PC001 // API not supported on all platforms
                }
            }

			/// <summary>
			/// Rejects an overload that AreArgsOk could not tell apart from one already present,
			/// across all adapters. For example, with an existing non-params member of arity 2, a
			/// new arity-2 member fails check (1). An existing f(x, params r) of arity 2 conflicts
			/// with a new arity-3 member through check (2).
			/// </summary>
			private void AddMethod(Type type, MethodInfo mi)
			{
				var pis = mi.GetParameters();
				var arity = mi.IsStatic ? pis.Length - 1 : pis.Length;
				var isvarargs = pis.Length > 0 && pis[pis.Length - 1].GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0;
				foreach (var member in _members)
				{
					if (member.Arity == arity)
					{
						throw new InvalidTypeBindingException(type, "reference to methods " + member.MethodInfo.Name + " and " + mi.Name + " is ambiguous (1)");
					}
					if (member.IsVarArgs && member.Arity <= arity)
					{
						throw new InvalidTypeBindingException(type, "reference to methods " + member.MethodInfo.Name + " and " + mi.Name + " is ambiguous (2)");
					}
					if (isvarargs && arity <= member.Arity)
					{
						throw new InvalidTypeBindingException(type, "reference to methods " + member.MethodInfo.Name + " and " + mi.Name + " is ambiguous (3)");
					}
					if (isvarargs && member.IsVarArgs)
					{
						throw new InvalidTypeBindingException(type, "reference to methods " + member.MethodInfo.Name + " and " + mi.Name + " is ambiguous (4)");
					}
				}
				this._members.Add(new MethodGroupMember(mi));
			}

			/// <summary>
			/// Returns the first member, in the order added, whose AreArgsOk accepts the names, or
			/// null when none fits.
			/// </summary>
			public MethodGroupMember GetMethod(string[] argnames)
			{
				foreach (var mgm in this._members)
				{
					if (mgm.AreArgsOk(argnames))
						return mgm;
				}
				return null;
			}
		}

		/// <summary>
		/// MethodDelegate reads a method list. The other delegates match the static adapter members
		/// that take the Binding and the host object first.
		/// </summary>
		public delegate System.Reflection.MethodBase[] MethodDelegate();
		public delegate void EquationSubscriptionDelegate(Binding binding, object obj);
		public delegate Value FallbackPropertyGetDelegate(Binding binding, object obj, string name);
		public delegate void FallbackPropertySetDelegate(Binding binding, object obj, string name, Value value);
		public delegate Value PropertyGetDelegate(Binding binding, object obj);
		public delegate void PropertySetDelegate(Binding binding, object obj, Value value);
		public delegate Value SubscriptGetDelegate(Binding binding, object obj, Value sub);
		public delegate void SubscriptSetDelegate(Binding binding, object obj, Value sub, Value value);

		/// <summary>
		/// The adapters for one host type, with per-name caches of bound delegates. The adapter
		/// order decides which definition wins: the type itself first, then each base class up to
		/// Object, then the interfaces.
		/// </summary>
		private class ExposedType
		{
			private readonly Type[] _adapters;
			private readonly Dictionary<string, PropertyGetDelegate> _propertygets = new Dictionary<string, PropertyGetDelegate>();
			private readonly Dictionary<string, PropertySetDelegate> _propertysets = new Dictionary<string, PropertySetDelegate>();
			private bool _fallback_propget_valid = false;
			private FallbackPropertyGetDelegate _fallback_propget;
			private bool _fallback_propset_valid = false;
			private FallbackPropertySetDelegate _fallback_propset;
			private bool _subscriptget_valid = false;
			private SubscriptGetDelegate _subscriptget;
			private bool _subscriptset_valid = false;
			private SubscriptSetDelegate _subscriptset;
			private readonly Dictionary<string, MethodGroup> _constmethods = new Dictionary<string, MethodGroup>();
			private readonly Dictionary<string, MethodGroup> _methods = new Dictionary<string, MethodGroup>();
			private EquationSubscriptionDelegate[] _subscribedelegates;
			private EquationSubscriptionDelegate[] _unsubscribedelegates;

			public ExposedType(Assembly bindingassembly, Type typ)
			{
				var adapters = new List<Type>(8);
				// Not every type has an adapter. Types without one are skipped, so the array holds
				// only the adapters that exist and may be empty.
				for (var t = typ; t != null; t = t.BaseType)
				{
					var name = Binding.GetTypeAdapterName(t);
					var adapter = bindingassembly.GetType(name);
					if (adapter != null)
						adapters.Add(adapter);
				}
				foreach (var iface in typ.GetInterfaces())
				{
					var name = Binding.GetTypeAdapterName(iface);
					var adapter = bindingassembly.GetType(name);
					if (adapter != null)
						adapters.Add(adapter);
				}
				this._adapters = adapters.ToArray();
			}

			/// <summary>
			/// The first adapter with property_get_&lt;s&gt; wins, so a derived type's adapter
			/// hides its base's.
			/// </summary>
			public PropertyGetDelegate GetPropertyGet(string s)
			{
				PropertyGetDelegate res;
				if (this._propertygets.TryGetValue(s, out res))
					return res;
				foreach (var t in this._adapters)
				{
					MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                    if (null != (mi = t.GetMethod("property_get_" + s)))
						return this._propertygets[s] = (PropertyGetDelegate)Delegate.CreateDelegate(typeof(PropertyGetDelegate), mi);
#pragma warning restore PC001 // API not supported on all platforms
                }
                // A miss is cached as null too, so a repeated lookup of an unknown name does not
                // scan the adapters again.
                return this._propertygets[s] = null;
			}

			public PropertySetDelegate GetPropertySet(string s)
			{
				PropertySetDelegate res;
				if (this._propertysets.TryGetValue(s, out res))
					return res;
				foreach (var t in this._adapters)
				{
					MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                    if (null != (mi = t.GetMethod("property_set_" + s)))
						return this._propertysets[s] = (PropertySetDelegate)Delegate.CreateDelegate(typeof(PropertySetDelegate), mi);
#pragma warning restore PC001 // API not supported on all platforms
                }
                return this._propertysets[s] = null;
			}

			/// <summary>
			/// A separate valid flag is needed because null is a legal cached result, meaning that
			/// no adapter defines property_get.
			/// </summary>
			public FallbackPropertyGetDelegate GetFallbackPropertyGet()
			{
				if (!this._fallback_propget_valid)
				{
					this._fallback_propget_valid = true;
					foreach (var t in this._adapters)
					{
						MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                        if (null != (mi = t.GetMethod("property_get")))
						{
							this._fallback_propget = (FallbackPropertyGetDelegate)Delegate.CreateDelegate(typeof(FallbackPropertyGetDelegate), mi);
							return this._fallback_propget;
						}
#pragma warning restore PC001 // API not supported on all platforms
                    }
                    this._fallback_propget = null;
				}
				return this._fallback_propget;
			}

			/// <summary>
			/// Same caching scheme as GetFallbackPropertyGet, for a property_set method that takes
			/// the property name.
			/// </summary>
			public FallbackPropertySetDelegate GetFallbackPropertySet()
			{
				if (!this._fallback_propset_valid)
				{
					this._fallback_propset_valid = true;
					foreach (var t in this._adapters)
					{
						MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                        if (null != (mi = t.GetMethod("property_set")))
						{
							this._fallback_propset = (FallbackPropertySetDelegate)Delegate.CreateDelegate(typeof(FallbackPropertySetDelegate), mi);
							return this._fallback_propset;
						}
#pragma warning restore PC001 // API not supported on all platforms
                    }
					this._fallback_propset = null;
                }
				return this._fallback_propset;
			}

			/// <summary>
			/// Binds the first subscript_get found, and remembers a miss through the valid flag.
			/// </summary>
			public SubscriptGetDelegate GetSubscriptGet()
			{
				if (!this._subscriptget_valid)
				{
					this._subscriptget_valid = true;
					foreach (var t in this._adapters)
					{
						MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                        if (null != (mi = t.GetMethod("subscript_get")))
						{
							this._subscriptget = (SubscriptGetDelegate)Delegate.CreateDelegate(typeof(SubscriptGetDelegate), mi);
							return this._subscriptget;
						}
#pragma warning restore PC001 // API not supported on all platforms
                    }
                    this._subscriptget = null;
				}
				return this._subscriptget;
			}

			/// <summary>
			/// Binds the first subscript_set found, and remembers a miss through the valid flag.
			/// </summary>
			public SubscriptSetDelegate GetSubscriptSet()
			{
				if (!this._subscriptset_valid)
				{
					this._subscriptset_valid = true;
					foreach (var t in this._adapters)
					{
						MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                        if (null != (mi = t.GetMethod("subscript_set")))
						{
							this._subscriptset = (SubscriptSetDelegate)Delegate.CreateDelegate(typeof(SubscriptSetDelegate), mi);
							return this._subscriptset;
						}
#pragma warning restore PC001 // API not supported on all platforms
                    }
                    this._subscriptset = null;
				}
				return this._subscriptset;
			}

			/// <summary>
			/// An empty group is cached as null, so callers can fall through to the next kind of
			/// member lookup.
			/// </summary>
			public MethodGroup GetMethodGroup(string name)
			{
				MethodGroup mp;
				if (this._methods.TryGetValue(name, out mp))
					return mp;
				mp = new MethodGroup(this._adapters, name, false);
				if (mp.IsEmpty)
					mp = null;
				return this._methods[name] = mp;
			}

			/// <summary>
			/// Same caching scheme as GetMethodGroup, but for the const methods, kept in a separate
			/// dictionary.
			/// </summary>
			public MethodGroup GetConstMethodGroup(string name)
			{
				MethodGroup mp;
				if (this._constmethods.TryGetValue(name, out mp))
					return mp;
				mp = new MethodGroup(this._adapters, name, true);
				if (mp.IsEmpty)
					mp = null;
				return this._constmethods[name] = mp;
			}

			private static readonly EquationSubscriptionDelegate[] EmptyEquationSubscribeDelegates = new EquationSubscriptionDelegate[0];

			/// <summary>
			/// Unlike properties, subscribe delegates are collected from every adapter, so each
			/// level of the hierarchy can hook the object. The shared empty array marks "already
			/// computed" without holding null.
			/// </summary>
			public EquationSubscriptionDelegate[] GetSubscribeDelegates()
			{
				if (_subscribedelegates == null)
				{
					var ret = new List<EquationSubscriptionDelegate>();
					foreach (var t in this._adapters)
					{
						MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                        if (null != (mi = t.GetMethod("subscribe")))
						{
							ret.Add((EquationSubscriptionDelegate)Delegate.CreateDelegate(typeof(EquationSubscriptionDelegate), mi));
						}
#pragma warning restore PC001 // API not supported on all platforms
                    }
                    if (ret.Count > 0)
						this._subscribedelegates = ret.ToArray();
					else
						this._subscribedelegates = EmptyEquationSubscribeDelegates;
				}
				return _subscribedelegates;
			}

			/// <summary>
			/// Mirrors GetSubscribeDelegates for the unsubscribe members.
			/// </summary>
			public EquationSubscriptionDelegate[] GetUnsubscribeDelegates()
			{
				if (_unsubscribedelegates == null)
				{
					var ret = new List<EquationSubscriptionDelegate>();
					foreach (var t in this._adapters)
					{
						MethodInfo mi;
#pragma warning disable PC001 // API not supported on all platforms
                        if (null != (mi = t.GetMethod("unsubscribe")))
						{
							ret.Add((EquationSubscriptionDelegate)Delegate.CreateDelegate(typeof(EquationSubscriptionDelegate), mi));
						}
#pragma warning restore PC001 // API not supported on all platforms
                    }
                    if (ret.Count > 0)
						this._unsubscribedelegates = ret.ToArray();
					else
						this._unsubscribedelegates = EmptyEquationSubscribeDelegates;
				}
				return _unsubscribedelegates;
			}
		}

		/// <summary>
		/// Script-callable value that pairs one host object with the method group found for a
		/// member name. GetMember creates it.
		/// </summary>
		public class BoundFunction : SelfObjectValue
		{
			private Binding _binding;
			private object _obj;
			private MethodGroup _group;
			private string _name;
			private bool _isconst;
			
			public BoundFunction(Binding binding, object obj, string name, bool isconst, MethodGroup group)
			{
				this._binding = binding;
				this._obj = obj;
				this._name = name;
				this._isconst = isconst;
				this._group = group;
			}

			public override string ToString()
			{
				return string.Format("BoundFunction[{0}]", this._name);
			}

			/// <summary>
			/// Chooses the overload by argument names only. Values are coerced later, inside
			/// CallMethod.
			/// </summary>
			public Value Call(ArgList args)
			{
				var mm = this._group.GetMethod(args.Names);
				if (mm != null)
				{
					return this._binding.CallMethod(this._obj, this._obj.GetType(), mm, args);
				}
				throw new MethodNotFoundException(this._obj.GetType(), this._name, this._isconst);
			}
		}

		/// <summary>
		/// Fills constructor arguments by parameter name. A parameter named scope or cx receives
		/// those objects. Other names are taken from cx.GetDependency, and a null result falls back
		/// to the declared default, otherwise the call throws. meth must be a ConstructorInfo.
		/// </summary>
		public Value InvokeConstructorStatic(MethodBase meth, IScope scope, ZendazoContext cx)
		{
			var args = meth.GetParameters();
			object[] argobjs = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				var parami = args[i];
				if (parami.Name == "scope")
				{
					argobjs[i] = scope;
					continue;
				}
				if (parami.Name == "cx")
				{
					argobjs[i] = cx;
					continue;
				}
				var val = cx.GetDependency(parami.Name);
				if (val != null)
				{
					argobjs[i] = val;
					continue;
				}
				if (parami.IsOptional)
				{
					argobjs[i] = parami.DefaultValue;
					continue;
				}
				throw new ZendazoRuntimeException(string.Format("Can't inject dependency '{0}' into [ZendazoConstructor] of {1}", parami.Name, meth.DeclaringType));
			}
			return MakeDynamic(((ConstructorInfo)meth).Invoke(argobjs));
		}

		/// <summary>
		/// Coerces each value to the matching declared parameter type by index, then wraps the
		/// result through MakeDynamic.
		/// </summary>
		public Value InvokeMethodStatic(Value value, MethodBase meth, ArgList arglist)
		{
			object obj = value.GetObject();
			var args = meth.GetParameters();
			object[] argobjs = new object[arglist.Length];
			for (int i = 0; i < args.Length; i++)
			{
				argobjs[i] = CoerceValue(arglist.Values[i], args[i].ParameterType);
			}
			return MakeDynamic(meth.Invoke(obj, argobjs));
		}

		/// <summary>
		/// Runs every adapter's subscribe member for the object's type. A null object is ignored.
		/// </summary>
		public void Subscribe(object o)
		{
			if (o == null)
				return;
			var typ = o.GetType();
			var exposed = this._GetExposedType(typ);
			if (exposed != null)
			{
				foreach (var del in exposed.GetSubscribeDelegates())
					del(this, o);
			}
		}

		/// <summary>
		/// The object must be a ZendazoList, otherwise the call throws.
		/// </summary>
		public void AddToZendazoList(object o, Value val)
		{
			var blist = o as ZendazoList;
			if (blist == null)
				throw new InvalidOperationException("broolist not a broolist--impossible!");
			blist.constmethod_add_for_listcomp(val);
		}

		/// <summary>
		/// Counterpart of Subscribe, running the unsubscribe members in the same adapter order.
		/// </summary>
		public void Unsubscribe(object o)
		{
			if (o == null)
				return;
			var typ = o.GetType();
			var exposed = this._GetExposedType(typ);
			if (exposed != null)
			{
				foreach (var del in exposed.GetUnsubscribeDelegates())
					del(this, o);
			}
		}

		/// <summary>
		/// Resolution order is: named property getter, then const method group in a const context,
		/// then the ordinary method group, then the fallback getter. A property therefore hides a
		/// method with the same name.
		/// </summary>
		public Value GetMember(Value value, string name, bool isconstcontext)
		{
			var obj = value.GetObject();
			var typ = obj.GetType();
			var exposed = this._GetExposedType(typ);
			if (exposed != null)
			{
				var getter = exposed.GetPropertyGet(name);
				if (getter != null)
					return getter(this, obj);
				// In a const context, the ordinary methods are used when no const group exists.
				var meth = (isconstcontext ? exposed.GetConstMethodGroup(name) : null) ?? exposed.GetMethodGroup(name);
				if (meth != null)
					return MakeDynamic(new BoundFunction(this, obj, name, isconstcontext, meth));
				var fallback = exposed.GetFallbackPropertyGet();
				if (fallback != null)
					return fallback(this, obj, name);
			}
			throw new PropertyGetterNotFoundException(typ, name);
		}

		/// <summary>
		/// Tries the named setter, then the fallback setter. Both return UndefinedValue, and when
		/// neither exists the call throws.
		/// </summary>
		public Value SetMember(Value value, string name, Value rhs)
		{
			var obj = value.GetObject();
			var typ = obj.GetType();
			var exposed = this._GetExposedType(typ);
			if (exposed != null)
			{
				var setter = exposed.GetPropertySet(name);
				if (setter != null)
				{
					setter(this, obj, rhs);
					return Value.UndefinedValue;
				}
				var fallback = exposed.GetFallbackPropertySet();
				if (fallback != null)
				{
					fallback(this, obj, name, rhs);
					return Value.UndefinedValue;
				}
			}
			throw new PropertySetterNotFoundException(typ, name);
		}

		/// <summary>
		/// Needs a subscript_get on some adapter, otherwise throws
		/// SubscriptGetterNotFoundException.
		/// </summary>
		public Value GetSubscript(Value value, Value sub)
		{
			var obj = value.GetObject();
			var typ = obj.GetType();
			var exposed = this._GetExposedType(typ);
			if (exposed != null)
			{
				var getter = exposed.GetSubscriptGet();
				if (getter != null)
					return getter(this, obj, sub);
			}
			throw new SubscriptGetterNotFoundException(typ);
		}

		/// <summary>
		/// Needs a subscript_set on some adapter, otherwise throws. On success it returns
		/// UndefinedValue.
		/// </summary>
		public Value SetSubscript(Value value, Value sub, Value rhs)
		{
			var obj = value.GetObject();
			var typ = obj.GetType();
			var exposed = this._GetExposedType(typ);
			if (exposed != null)
			{
				var setter = exposed.GetSubscriptSet();
				if (setter != null)
				{
					setter(this, obj, sub, rhs);
					return Value.UndefinedValue;
				}
			}
			throw new SubscriptSetterNotFoundException(typ);
		}

		/// <summary>
		/// Dispatches on what the value wraps: bound host method, script Function (which also
		/// receives the equation), or .NET delegate.
		/// </summary>
		public Value Call(Value value, ArgList args, Equation eq = null)
		{
			var obj = value.GetObject();
			if (obj is BoundFunction)
				return ((BoundFunction)obj).Call(args);
			if (obj is Function)
				return ((Function)obj).Call(args, eq);
			if (obj is Delegate)
				return this.InvokeDelegate((Delegate)obj, args);
			// Inside an equation, calling an undefined value yields undefined instead of an error.
			if (eq != null && value == Value.UndefinedValue)
				return Value.UndefinedValue;
			Base.Log.WriteDebug("NOT CALLABLE " + value.GetType() + ": " + value.GetString());
			throw new NotCallableException();
		}

		/// <summary>
		/// Treats the delegate's Invoke method as a one-member group, so its parameters follow the
		/// same positional and named rules as adapter methods.
		/// </summary>
		private Value InvokeDelegate(Delegate obj, ArgList args)
		{
			Type type = obj.GetType();
			MethodInfo method = type.GetMethod("Invoke");
			if (method != null)
				return this.CallMethod((object)obj, type, new MethodGroupMember(method), args);
			throw new MethodNotFoundException(type, "<invoke>", false);
		}

		/// <summary>
		/// Converts a script value to a CLR parameter type. Numbers are cast from GetNumber, so 2.7
		/// becomes the int 2. Primitive types not listed here, such as uint, reach
		/// ConversionFailedException.
		/// </summary>
		public object CoerceValue(Value val, Type typ)
		{
			if (typ.IsPrimitive)
			{
				if (typ == typeof(int))
				{
					return (int)(val.GetNumber());
				}
				if (typ == typeof(bool))
				{
					return val.GetBoolean();
				}
				if (typ == typeof(double))
				{
					return val.GetNumber();
				}
				if (typ == typeof(float))
				{
					return (float)(val.GetNumber());
				}
				if (typ == typeof(long))
				{
					return (long)(val.GetNumber());
				}
				if (typ == typeof(ulong))
				{
					return (ulong)(val.GetNumber());
				}
				if (typ == typeof(short))
				{
					return (short)(val.GetNumber());
				}
				if (typ == typeof(ushort))
				{
					return (ushort)(val.GetNumber());
				}
				if (typ == typeof(char))
				{
					return (char)(int)(val.GetNumber());
				}
				if (typ == typeof(byte))
				{
					return (byte)(int)(val.GetNumber());
				}
				if (typ == typeof(sbyte))
				{
					return (sbyte)(int)(val.GetNumber());
				}
			}
			else if (typ.IsValueType)
			{
				// For these three nullables, an undefined value maps to null. Any other value is
				// converted like the plain type.
				if (typ == typeof(int?))
				{
					return val.IsUndefined ? (int?)null : (int?)(int)val.GetNumber();
				}
				if (typ == typeof(double?))
				{
					return val.IsUndefined ? (double?)null : (double?)val.GetNumber();
				}
				if (typ == typeof(bool?))
				{
					return val.IsUndefined ? (bool?)null : (bool?)val.GetBoolean();
				}
				// Enums are parsed from the value's string, ignoring case. MakeDynamic turns enums
				// into their names, so the two directions match.
				if (typ.IsEnum)
				{
					return Enum.Parse(typ, val.GetString(), true);
				}
				// Other Nullable<T> types are built by a CreateHelpers method, with the inner
				// value coerced first.
				if (typ.IsGenericType && typ.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					// Can't box null values, so do manually at toplevel.
					if (val.IsUndefined)
						return this._CreateValue(typ, null);
					var typa = typ.GetGenericArguments()[0];
					return this._CreateValue(typ, CoerceValue(val, typa));
				}
				// Any other struct must already be held as a compatible boxed dynamic value.
				var newobj = val.GetDynamicValue();
				if (newobj == null)
					throw new ConversionFailedException(val, typ);
				if (typ.IsAssignableFrom(newobj.GetType()))
					return newobj;
			}
			else
			{
				// Value parameters get the script value unchanged, and object parameters get the
				// raw dynamic value, which may be null.
				if (typeof(Value).IsAssignableFrom(typ))
					return val;
				var dynval = val.GetDynamicValue();
				if (typ == typeof(object))
					return dynval;
				if (dynval == null)
					return null;
				// Any value other than null may become a string through GetString.
				if (typ == typeof(string))
					return val.GetString();
				if (typ.IsAssignableFrom(dynval.GetType()))
					return dynval;
				// Each element is coerced to the array's element type, and the resulting object[]
				// is turned into a typed array by CreateHelpers.
				if (typ.IsArray && dynval is System.Collections.IEnumerable)
				{
					var typa = typ.GetElementType();
					var res = new List<object>();
					foreach (var item in (System.Collections.IEnumerable)dynval)
					{
						res.Add(this.CoerceAny(item, typa));
					}
					return this._CreateValue(typ, res.ToArray());
				}
				// A ZendazoList can serve an IEnumerable<T> or IList<T> parameter through a
				// CreateHelpers view.
				if (dynval is ZendazoList && typ.IsGenericType)
				{
					if (typ.GetGenericTypeDefinition() == typeof(IEnumerable<>))
					{
						return this._CreateValue(typ, dynval);
					}
					if (typ.GetGenericTypeDefinition() == typeof(IList<>))
					{
						return this._CreateValue(typ, dynval);
					}
				}
				// Another value becomes a ZendazoList through a CreateHelpers IList<Value> over
				// its dynamic value.
				if (typ == typeof(ZendazoList))
				{
					if (dynval is ZendazoList)
						return dynval;
					else
						return new ZendazoList((IList<Value>)this._CreateValue(typeof(IList<Value>), dynval));
				}
				if (dynval is ZendazoMap && typ.IsGenericType)
				{
					if (typ.GetGenericTypeDefinition() == typeof(IDictionary<,>))
					{
						return this._CreateValue(typ, dynval);
					}
				}
				// Delegate parameters accept script functions, through CoerceFunctionValue.
				if (typeof(Delegate).IsAssignableFrom(typ))
				{
					return this.CoerceFunctionValue(val, typ);
				}
			}
			throw new ConversionFailedException(val, typ);
		}

		/// <summary>
		/// Raw CLR objects, such as elements of an enumerable, are first wrapped with MakeDynamic,
		/// so one conversion path handles both kinds of input.
		/// </summary>
		public object CoerceAny(object o, Type typ)
		{
			if (o is Value)
			{
				return this.CoerceValue((Value)o, typ);
			}
			else
			{
				return this.CoerceValue(MakeDynamic(o), typ);
			}
		}

		/// <summary>
		/// Binds the static method of CreateHelpers named by typ.ToString(), for example
		/// System.Nullable`1[System.Int32], and caches it per type. It throws when no such method
		/// exists.
		/// </summary>
		private object _CreateValue(Type typ, object val)
		{
			Func<Binding, object, object> handler;
			if (this._create_delegates.TryGetValue(typ, out handler))
			{
				return handler(this, val);
			}

			var meth = this._type_createhelpers.GetMethod(typ.ToString());
			if (meth == null)
				throw new ZendazoRuntimeException("failed to get create method for " + typ);
			handler = (Func<Binding, object, object>)Delegate.CreateDelegate(typeof(Func<Binding, object, object>), meth);
			this._create_delegates[typ] = handler;
			return handler(this, val);
		}

		/// <summary>
		/// Only a script Function converts. The DelegateAdapters method named after the delegate
		/// type is bound with the Function as its first argument, which yields a delegate of typ.
		/// </summary>
		public object CoerceFunctionValue(Value val, Type typ)
		{
			var dynval = val.GetDynamicValue();
			if (dynval is Function)
			{
				var meth = this._type_delegateadapters.GetMethod(typ.ToString());
				if (meth == null)
					throw new MissingBindingException();
				return Delegate.CreateDelegate(typ, dynval, meth);
			}
			throw new ConversionFailedException(val, typ);
		}

		/// <summary>
		/// Returns the raw enumerator wrapped with Value.Make, not MakeDynamic, so the helpers
		/// below can cast it back.
		/// </summary>
		public Value EnumerableGetEnumerator(Value e)
		{
			var obj = e.GetObject() as System.Collections.IEnumerable;
			if (obj == null)
				throw new InvalidEnumeratorException(e.ToString());
			return Value.Make((object)obj.GetEnumerator());
		}

		/// <summary>
		/// The value must hold an IEnumerator, otherwise the cast throws InvalidCastException. The
		/// current element is converted with MakeDynamic.
		/// </summary>
		public Value EnumeratorGetCurrent(Value e)
		{
			return this.MakeDynamic(((System.Collections.IEnumerator)e.GetObject()).Current);
		}

		/// <summary>
		/// Advances the same enumerator. Callers read Current only after this returns true.
		/// </summary>
		public bool EnumeratorMoveNext(Value e)
		{
			return ((System.Collections.IEnumerator)e.GetObject()).MoveNext();
		}

		/// <summary>
		/// Builds the CLR argument array for one overload. A static adapter method gets one extra
		/// leading slot for the receiver. Each parameter before any params array takes the argument
		/// at its own index if that argument is unnamed, or otherwise the argument with its name,
		/// or otherwise its default.
		/// </summary>
		public Value CallMethod(object obj, Type typ, MethodGroupMember member, ArgList args)
		{
			var methodinfo = member.MethodInfo;
			var pinfos = member.Parameters;
			int extra = methodinfo.IsStatic ? 1 : 0;
			var argsIn = new object[extra + pinfos.Count];
			int in_limit = member.IsVarArgs ? (pinfos.Count - 1) : pinfos.Count;
			for (int index = 0; index < in_limit; index++)
			{
				var parami = pinfos[index];
				// A named argument at this index does not fill the slot by position. The name
				// search below then runs over all arguments.
				if (index < args.Length && args.Names[index] == null)
				{
					argsIn[extra + index] = this.CoerceValue(args.Values[index], parami.Type);
				}
				else
				{
					bool found = false;
					for (int i = 0; i < args.Length; i++)
					{
						if (args.Names[i] == parami.Name)
						{
							found = true;
							argsIn[extra + index] = this.CoerceValue(args.Values[i], parami.Type);
							break;
						}
					}
					if (!found)
					{
						if (parami.IsOptional)
						{
							argsIn[extra + index] = this.CoerceValue(MakeDynamic(parami.DefaultValue), parami.Type);
						}
						else
						{
							throw new ArgumentNotFoundException(methodinfo, parami.Name);
						}
					}
				}
			}
			// Every value from the params position onward is collected, whatever its name. For
			// f(x, params r) called with three values, r receives the last two, coerced to the
			// array type through CoerceAny.
			if (member.IsVarArgs)
			{
				var vargs = new List<Value>();
				for (int index = pinfos.Count - 1; index < args.Values.Length; index++)
				{
					vargs.Add(args.Values[index]);
				}
				argsIn[extra + pinfos.Count - 1] = this.CoerceAny(vargs, pinfos[pinfos.Count-1].Type);
			}
			Value rval;
			if (methodinfo.IsStatic)
			{
				// The receiver goes into the reserved first slot of a static adapter method.
				argsIn[0] = obj;
				rval = this.MakeDynamic(methodinfo.Invoke(null, argsIn));
			}
			else
			{
				rval = this.MakeDynamic(methodinfo.Invoke(obj, argsIn));
			}
			return rval;
		}

		/// <summary>
		/// Converts a CLR object to a script Value. null becomes UndefinedValue, and a Value is
		/// returned as is.
		/// </summary>
		public Value MakeDynamic(object value) {
			if (value == null)
				return Value.UndefinedValue;
			{
				var val = value as Value;
				if (val != null)
					return val;
			}
			{
				var type = value.GetType();
				if (type == typeof(string))
					return Value.Make((string)value);
				if (type == typeof(Undefined))
					return Value.UndefinedValue;
				if (type.IsPrimitive)
				{
					if (type == typeof(int))
						return Value.Make((int)value);
					if (type == typeof(bool))
						return Value.Make((bool)value);
					if (type == typeof(double))
						return Value.Make((double)value);
					if (type == typeof(float))
						return Value.Make((float)value);
					// uint is widened to long, so 4000000000 keeps its value instead of wrapping
					// to a negative int.
					if (type == typeof(uint))
						return Value.Make((long)(uint)value);
					if (type == typeof(ushort))
						return Value.Make((ushort)value);
					if (type == typeof(short))
						return Value.Make((short)value);
					if (type == typeof(char))
						return Value.Make((char)value);
					if (type == typeof(byte))
						return Value.Make((byte)value);
					if (type == typeof(sbyte))
						return Value.Make((sbyte)value);
					if (type == typeof(long))
						return Value.Make((long)value);
					if (type == typeof(ulong))
						return Value.Make((ulong)value);
				}
				else if (type.IsValueType)
				{
					if (type == typeof(int?))
					{
						var val = (int?)value;
						if (val.HasValue)
							return Value.Make((int)val.Value);
						return Value.UndefinedValue;
					}
					if (type == typeof(bool?))
					{
						var val = (bool?)value;
						if (val.HasValue)
							return Value.Make(val.Value);
						return Value.UndefinedValue;
					}
					if (type == typeof(double?))
					{
						var val = (double?)value;
						if (val.HasValue)
							return Value.Make(val.Value);
						return Value.UndefinedValue;
					}
					// Enums become their names as strings, for example Red, which CoerceValue
					// parses back.
					if (type.IsEnum)
					{
						return Value.Make(value.ToString());
					}
				}
				else
				{
					if (typeof(Value).IsAssignableFrom(type))
						return (Value)value;
					// Lists and dictionaries are wrapped together with the original object,
					// through wrappers that hold this Binding.
					if (value is System.Collections.IList)
						return new WrappedObjectValue(value, new IListWrapper(this, (System.Collections.IList)value));
					if (value is System.Collections.IDictionary)
						return new WrappedObjectValue(value, new IDictionaryWrapper(this, (System.Collections.IDictionary)value));
				}
			}
			// Any other object is stored as an opaque object value, and later member access on it
			// goes through the adapters.
			return Value.Make(value);
		}
	}
}
