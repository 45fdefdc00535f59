namespace Welrano.Net.Network
{ 
	using Welrano.Net.ThreadPoolTaskFramework;
	/// <summary>
	/// A class which implements Task interface for Write - When this task is
	/// scheduled for work, the thread pool thread will perform asynchronous write 
	/// operation on the Data Channel object.
	/// </summary>
	internal class NetworkWriteTask : GenericTask
	{
		/// <summary>
		/// A constructor for NetworkWriteTask
		/// </summary>
		/// <param name="id">Id of the Task. This has to be unique, within the ThreadPool where
		/// the Task will be executed. Ids are object type, so users has the freedom of passing
		/// both lightweight as well as heavy objects as id. </param>
		/// <param name="obj">User Object. This object will be made available as
		/// a reference in the Execute call.</param>
		public NetworkWriteTask (object id, object obj) : base (id, obj)
		{
		}

		/// <summary>
		/// The method where the actual thread work is done and the thread
		/// is commited to the Task pipe.
		/// </summary>
		/// <param name="tp">The thread pool in which this Task is executing this task.</param>
		public override void Execute(ThreadPool tp)
		{
            // The user object must be a DataChannel, because the cast gives null for any other
            // type.
            DataChannel dataChannel = UserObject as DataChannel;

            // When WriteInternal returns false, this same task goes back to the pool and the write
            // is retried on a later pooled thread. When it returns true, the task is not queued
            // again.
            if (!dataChannel.WriteInternal())
            {
                tp.Dispatch(this);
            }
        }
    }
}
