/*
 * Registers each component in its LoadContext's ComponentCache under its name. Setting Name
 * removes the old key, then adds the new one and throws if that name is already taken. Setting the
 * same name again passes because the old entry is removed first.
 */
using System;
using Zendazo.Runtime;

namespace QuameRio
{
	// <component name="...">: a named piece of the program kept in LoadContext.ComponentCache (registered as ("component", name)).
	[ZendazoObject("component", Toplevel = true)]
	public class Component
	{
		readonly LoadContext _loadcontext;
		string _name;

		[ZendazoConstructor]
		public Component(LoadContext loadcontext)
		{
			_loadcontext = loadcontext;
		}

		[ZendazoProperty("name", IsNameProperty = true, RegistryName = "component")]
		public string Name
		{
			get { return _name; }
			set
			{
				if (_name != null)
					_loadcontext.ComponentCache.Remove(_name);
				_name = value;
				if (_name != null)
				{
					if (_loadcontext.ComponentCache.ContainsKey(_name))
						throw new Exception("can't have more than one component named: " + _name);
					_loadcontext.ComponentCache[_name] = this;
				}
			}
		}
	}
}
