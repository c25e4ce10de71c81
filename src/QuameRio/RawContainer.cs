namespace QuameRio
{
	// A widget that measures and lays out its own children (no generic child slot).
	public abstract class RawContainer
		: Widget
	{
		/// <summary>
		/// Adds no state; the arguments go straight to Widget.
		/// </summary>
		protected RawContainer ( Engine engine , LoadContext loadcontext , string widgettype )
			: base ( engine , loadcontext , widgettype )
		{
		}
	}
}
