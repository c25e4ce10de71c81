namespace QuameRio
{
	// A data source told which item sits in the middle of a grid's view.
	public interface ICenterPosition
	{
		int CenterPosition { set; }
	}

	/// <summary>
	/// Takes no arguments; handlers read the new count from the source themselves.
	/// </summary>
	public delegate void ScrollableItemCountChangedHandler();
}
