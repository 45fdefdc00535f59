namespace Welrano.Net.Network
{ 
	using System;
	using System.Reflection;
	using Welrano.Net.ThreadPoolTaskFramework;

	/// <summary>
	/// A class which implements Task interface. This implements the wait loop in
	/// the implementation. The thread sitting in the wait loop, will call
	/// WaitOnIOReadiness in the Communication channel
	/// </summary>
	internal class NetworkWaitTask : GenericTask
	{
		/// <summary>
		/// A constructor for NetworkWaitTask
		/// </summary>
		/// <param name="id">Id of the Task. This has to be unique, within the ThreadPool where
		/// the Task will be executed. Ids are object type, so users has the freedom of passing
		/// both lightweight as well as heavy objects as id. </param>
		/// <param name="obj">User Object. This object will be made available as
		/// a reference in the Execute call.</param>
		public NetworkWaitTask (object id, object obj) : base (id, obj)
		{
		}

        /// <summary>
        /// The method where the actual thread work is done and the thread
        /// is committed to the Task pipe.
        /// </summary>
        /// <param name="tp">The thread pool in which this Task is executing this task.</param>
        public override void Execute(ThreadPool tp)
        {
            // The user object is the channel whose readiness this task waits on. commObject and
            // data start at zero and are filled in by the wait call.
            ICommunicationChannel commChannel = UserObject as ICommunicationChannel;
            uint commObject = 0;
            int data = 0;
            IOReadinessReason ioReason;

            // Enter the wait state.
            // At this point the thread is blocked for the IO operations to be triggered by the 
            //comm channel on the comm object and or the time out
            ioReason = commChannel.WaitOnIOReadiness(ref commObject, ref data);

            // At this point the thread has waked up. The thread will now
            // check the reasons why it waked up and take the appropriate action

            // Get the channel object from the comm Object
            DataChannel dataChannel = DataChannel.DataChannelFromComObject(commObject);

            // A null result means the comm object could not be mapped back to a channel. The
            // readiness reason is then ignored, the failure is only logged, and the task still
            // dispatches itself below.
            if (dataChannel != null)
            {
                switch (ioReason)
                {
				// An error closes the channel and queues no read or write task for it.
				case IOReadinessReason.Error:

                    dataChannel.Close (false); 
                    break;

                case IOReadinessReason.Read:

                    // The data value from the wait goes to the channel before the read task is
                    // queued, so the read runs on state that already includes it.
                    dataChannel.ProcessPendingRead(data);
                    
					// Dispatch a task for the thread pool to take care of read()
					// The Task also holds a reference to the data channel. So once we dispatch the task
					// We can hand over the channel reference without worrying gabage collection.

                    NetworkReadTask readTask = new NetworkReadTask (null, dataChannel);
                    // Reads go to the channel's read pool and writes to its separate write pool,
                    // so the two kinds of work are served by different threads.
                    commChannel.DataReadThreadPool.Dispatch (readTask);
                    break;

                case IOReadinessReason.Write:

					// A write task is queued only when ProcessPendingWrite returns true. On false,
					// nothing more is done for this wake-up.
					if (!dataChannel.ProcessPendingWrite(data))
					{
						break;
					}
					NetworkWriteTask writeTask = new NetworkWriteTask (null, dataChannel);
					commChannel.DataWriteThreadPool.Dispatch (writeTask);
					break;


                // Any other reason does nothing for the channel, but the wait task still
                // dispatches itself again below.
                default:
                    break;
                }
            }
            else
            {
                // Exceptional case where the comm object is not reachable.
                // Log the exceptional condition

                if (Welrano.Net.LoggingFramework.LoggerSink.IsErrorEnabled)
                {
                    Welrano.Net.LoggingFramework.LoggerSink.Log(MethodInfo.GetCurrentMethod(),
                        LoggingFramework.LogMessageSeverity.Error,
                        "Failed to get Data Channel from CommObject [CommObject={0}]",
                        Convert.ToString(commObject));
                }
            }

			// Every execution of the task should end by committing the ownership of the thread
			// back into the Task pipe - so that another pooled thread can pick this up and do work
			// for us.

            tp.Dispatch(this);
        }
        /// <summary>
        /// The method where work can be done after the work is complete. This
        /// is a no op.
        /// </summary>
        public override void Done()
        {
        }
	}
}
