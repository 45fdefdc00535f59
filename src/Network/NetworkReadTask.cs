using Welrano.Net.ThreadPoolTaskFramework;
using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Network
{
	/// <summary>
	/// Each execution performs one read pass, then either requeues itself or stops and logs
	/// completion.
	/// </summary>
	internal class NetworkReadTask : GenericTask
	{
		#region Constructors
		public NetworkReadTask (object id, object obj) : base (id, obj) {}
		#endregion

		#region Overriden Methods
		/// <summary>
		/// Forces to process the read task, the 
		/// user object of this task has been folded as an
		/// object of DataChannel type, which indicates the 
		/// channel that initiates this task.
		/// </summary>
		/// <param name="tp">The thread pool that initiates this thread.</param>
		public override void Execute (ThreadPool tp)
		{
			DataChannel channel = this.UserObject as DataChannel;

			// A false result means reading has ended, so the task is dropped instead of
			// dispatched.
			if (channel.ReadInternal ()) // Keep reading
			{
				tp.Dispatch (this);
			}
			else
			{
				// The check avoids building the argument array when trace logging is off.
				if (LoggerSink.IsTraceEnabled)
				{
					LoggerSink.Log (System.Reflection.MethodBase.GetCurrentMethod (), LoggingFramework.LogMessageSeverity.Trace, "Read completed on Data Channel [Name={0}]", new object[] { channel.Name });
				}
			}
		}
		#endregion
	}
}
