using Welrano.Net.ThreadPoolTaskFramework;
using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Network
{
	/// <summary>
	/// Runs one accept per execution and requeues itself so a single task keeps the listener
	/// draining without blocking a pool thread in a loop.
	/// </summary>
	internal class NetworkAcceptTask : GenericTask
	{
		#region Constructors
		public NetworkAcceptTask (object id, object obj) : base (id, obj) {}
		#endregion

		#region Overriden Methods
		/// <summary>
		/// Forces to process the accept task, the 
		/// user object of this task has been folded as an
		/// object of NetworkService type, which accepts the 
		/// newly arriving client.
		/// </summary>
		/// <param name="tp">The thread pool that initiates this thread.</param>
		public override void Execute (ThreadPool tp)
		{
			NetworkService ns = this.UserObject as NetworkService;

			// A false result ends the cycle; nothing dispatches this task again.
			if (ns.AcceptClient ()) // Keep accepting.
			{
				tp.Dispatch (this);
			}
		}
		#endregion
	}
}
