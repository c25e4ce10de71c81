using Zendazo.Runtime;

namespace QuameRio
{
	// <string name="..." value="..."/>: a named text of the program, found with LoadContext.GetStr (registered as ("string", name)).
	[ZendazoObject("string", Toplevel = true)]
	public class Str
	{
		readonly LoadContext _loadcontext;
		string _name;

		[ZendazoConstructor]
		public Str(LoadContext loadcontext)
		{
			_loadcontext = loadcontext;
		}

		[ZendazoProperty("name", IsNameProperty = true, RegistryName = "string")]
		public string Name
		{
			get { return _name; }
			set
			{
				// The old name is unregistered first, so after a rename only the new name finds
				// this string.
				_loadcontext.SetStr(_name, null);
				_name = value;
				_loadcontext.SetStr(_name, this);
			}
		}

		[ZendazoProperty("value")]
		public string Value { get; set; }

		public override string ToString()
		{
			return Value;
		}
	}
}
