using System.Threading;

namespace QuameRio
{
	// Runs posted callbacks at once, on the posting thread (synchronous texture loads).
	internal sealed class DummySynchronizationContext : SynchronizationContext
	{
		/// <summary>
		/// Runs d inline, so a Post made from inside d recurses before returning.
		/// </summary>
		public override void Post(SendOrPostCallback d, object state)
		{
			d(state);
		}
	}
}
