using System.Threading;

namespace QuameRio
{
	// Something that runs callbacks on its own thread (DeviceTarget: the GUI thread).
	public interface ISendPost
	{
		/// <summary>
		/// Same shape as SynchronizationContext.Post and Send; state is handed to d as its
		/// argument.
		/// </summary>
		void Post(SendOrPostCallback d, object state);
		void Send(SendOrPostCallback d, object state);
	}
}
