using System.Collections.Concurrent;
using System.Threading;

namespace QuameRio
{
	internal sealed class ISendPostSynchronizationContext : SynchronizationContext
	{
		ISendPost _st;

		public ISendPostSynchronizationContext(ISendPost st)
		{
			_st = st;
		}

		/// <summary>
		/// The copy shares the same _st as this context.
		/// </summary>
		public override SynchronizationContext CreateCopy()
		{
			return new ISendPostSynchronizationContext(_st);
		}

		/// <summary>
		/// Post always goes through _st, even on the ST thread, so posted callbacks never run
		/// inline.
		/// </summary>
		public override void Post(SendOrPostCallback d, object state)
		{
			_st.Post(d, state);
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			// The test below compares by reference, so a context made by CreateCopy counts as
			// different and its calls go through _st.Send.
			var cur = SynchronizationContext.Current;

			// we are on ST thread
			//--------------------
			// When this context is already the current one, the callback
			// runs inline instead of being handed to the ST implementation.
			if (cur == this)
			{
				d (state);
			}
			else
			{
				_st.Send(d, state);
			}
		}
	}
}
