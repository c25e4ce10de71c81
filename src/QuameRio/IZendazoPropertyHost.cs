namespace QuameRio
{
	// The object a *ZendazoProperty struct belongs to: told when a bound equation changes.
	public interface IZendazoPropertyHost
	{
		/// <summary>
		/// Marks the host for recomputation; its next update then polls each property's
		/// IfDirtyDoClean.
		/// </summary>
		void Dirty();
		string Name { get; }
		Engine Engine { get; }
		LoadContext LoadContext { get; }
	}
}
