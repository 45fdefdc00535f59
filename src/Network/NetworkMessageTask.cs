namespace Welrano.Net.Network
{ 
	using Welrano.Net.ThreadPoolTaskFramework;
	/// <summary>
	/// A class which implements Task interface. 
	/// When Execute() method is called by the thread pool thread, the thread
	/// will call HandleMessage() on the object passed in the constructor.
	/// </summary>
	internal class NetworkMessageTask : GenericTask
	{
		/// <summary>
		/// The inbound message that Execute hands to the protocol handler. It is null after
		/// UnInitialize.
		/// </summary>
		private Message _msg;
	
		/// <summary>
		/// A constructor for MessageTask
		/// </summary>
		/// <param name="id">Id of the Task. This has to be unique, within the ThreadPool where
		/// the Task will be executed. Ids are object type, so users has the freedom of passing
		/// both lightweight as well as heavy objects as id. </param>
		/// <param name="obj">Message Handler (IProtocol derived class instance).</param>
		/// <param name="msg">In bound Message to be handled. </param>
		public NetworkMessageTask (object id, object obj, Message msg) : base (id, obj)
		{
			_msg = msg;
		}
		
		/// <summary>
		/// Clears all the references in this object.
		/// </summary>
		public void UnInitialize()
		{
			// Drops the message reference so the task no longer keeps it alive. A message must be
			// set again through the Message property before the task runs again.
			_msg = null;
		}

		/// <summary>
		/// The method where the actual thread work is done and the thread
		/// is commited to the Task pipe.
		/// </summary>
		/// <param name="tp">The thread pool in which this Task is executing this task.</param>
		public override void Execute(ThreadPool tp)
		{
            // The user object must be an IProtocol. The handler gets whatever message the task
            // holds at run time, including one replaced through the Message property.
            IProtocol iprot = UserObject as IProtocol;
            iprot.HandleMessage(_msg);
        }

        /// <summary>
        /// Gets/Sets the Message field.
        /// </summary>
        public Message Message
        {
            get
            {
                return _msg;
            }

            set
            {
                _msg = value;
            }
        }
    }
}
