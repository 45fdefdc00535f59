using System;
using System.Threading;
using System.Runtime.InteropServices;

using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Network
{
	/// <summary>
	/// IPCClient. An IClientCommunicationChannel implementation over 
	/// IPC.
	/// </summary>
	public class IPCClient : IClientCommunicationChannel
	{
		/// <summary>
		/// The IPC endpoint created.
		/// </summary>
		private object _endPoint;

		/// <summary>
		/// Whether the comm channel is connected.
		/// </summary>
		private bool _connected;

		/// <summary>
		/// Name of Network (IPC) protocol.
		/// </summary>
		private string _protocol;

		/// <summary>
		/// Timeout for comm operation.
		/// </summary>
		private int _timeoutSec = -1;

        /// <summary>
		/// Hashtable of registered ICommunicationStatus keyed by arbitrary name.
		/// </summary>
		private System.Collections.Hashtable _commStatusHandler = new System.Collections.Hashtable();

		/// <summary>
		/// IPC client.
		/// </summary>
		private uint _client;

		// Shared thread pools.

		/// <summary>
		/// All data read processing is done by this pool.
		/// </summary>
		private ThreadPool _dataRTP = NetworkProcessingPools.DataReadThreadPool;

		/// <summary>
		/// All data write processing is done by this pool.
		/// </summary>
		private ThreadPool _dataWTP = NetworkProcessingPools.DataWriteThreadPool;

		/// <summary>
		/// All IO Readiness process is done by this pool.
		/// </summary>
		private ThreadPool _ioReadinessTP = NetworkProcessingPools.IOReadinessThreadPool;

		/// <summary>
		/// All message processing done by this pool.
		/// </summary>
		private ThreadPool _msgProcTP = NetworkProcessingPools.MessageProcessingThreadPool;

		/// <summary>
		/// The data channel. Primarily for ICommunicationChannel API.
		/// </summary>
		private DataChannel _channel;

		/// <summary>
		/// List of ICommunicationChannelCallback for response messages.
		/// </summary>
		private System.Collections.ArrayList _responseMsgHandleCallback = 
			System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());

		/// <summary>
		/// CreateIPC. Create IPC mechanism.
		/// </summary>
		/// <param name="name">
		/// Name of IPC.
		/// </param>
		/// <param name="size">
		/// Overall size (in bytes).
		/// </param>
		/// <param name="creator">
		/// Whether to open new/existing shared memory object.
		/// </param>
		/// <param name="initTimeoutMS">
		/// How long to timeout on initialization.
		/// </param>
		/// <param name="error">
		/// Out param indicating error.
		/// </param>
		/// <returns>
		/// Shared memory handle.
		/// </returns>
		[DllImport("IPCLibrary.dll")]
		public static extern uint CreateIPC(string name, 
			int size, bool creator, int initTimeoutMS, ref bool error);

		/// <summary>
		/// DeleteIPC. Delete IPC resource.
		/// </summary>
		/// <param name="shmObject">
		/// Shared memory handle.
		/// </param>
		[DllImport("IPCLibrary.dll")]
		public static extern void DeleteIPC(uint shmObject);

		/// <summary>
		/// WriteToIPC. Writing to IPC.
		/// </summary>
		/// <param name="shmObject">
		/// Shared memory handle.
		/// </param>
		/// <param name="buffer">
		/// Buffer to read data from.
		/// </param>
		/// <param name="startIndex">
		/// Index in buffer to start reading from.
		/// </param>
		/// <param name="bytesToWrite">
		/// Max bytes to write.
		/// </param>
		/// <param name="bytesWritten">
		/// Bytes actually written.
		/// </param>
		/// <param name="closed">
		/// Remote side has closed connection.
		/// </param>
		/// <param name="timeoutMS">
		/// In microseconds.
		///    -1 -> to block till available
		///     0 -> to return immediately
		///     x -> till x microseconds
		/// </param>
		/// <returns>
		/// Whether there was timeout (true) or not (false). 
		/// </returns>
		[DllImport("IPCLibrary.dll")]
		public static extern bool WriteToIPC(uint shmObject, byte[] buffer, int startIndex, 
			int bytesToWrite, ref int bytesWritten, ref bool closed, int timeoutMS);
		
		/// <summary>
		/// ReadIPCData. Read IPC data.
		/// </summary>
		/// <param name="shmObject">
		/// Shared memory handle.
		/// </param>
		/// <param name="buffer">
		/// Buffer to place the data in.
		/// </param>
		/// <param name="sizeRead">
		/// Bytes actually read.
		/// </param>
		/// <param name="closed">
		/// Remote side has closed connection.
		/// </param>
		/// <param name="timeoutMS">
		/// In microseconds.
		///    -1 -> to block till available
		///     0 -> to return immediately
		///     x -> till x microseconds
		/// </param>
		/// <returns>
		/// Whether there was timeout (true) or not (false). 
		/// </returns>
		[DllImport("IPCLibrary.dll")]
		public static extern bool ReadIPCData(uint shmObject, byte[] buffer, 
			ref int sizeRead, ref bool closed, int timeoutMS);
		
		/// <summary>
		/// WaitForIOReadiness. Wait for any operation to IPCLibrary.
		/// </summary>
		/// <param name="shmObject">
		/// Sharedmemory handle.
		/// </param>
		/// <param name="operation">
		/// IO operation.
		/// </param>
		/// <param name="bytesTransferred">
		/// For sync. operation number of bytes transferred.
		/// </param>
		[DllImport("IPCLibrary.dll")]
		public static extern void WaitForIOReadiness(ref uint shmObject, ref byte operation, ref int bytesTransferred);

		/// <summary>
		/// Constructor. 
		/// </summary>
		/// <param name="protocol">
		/// Protocol name. 
		/// </param>
		public IPCClient(String protocol) : this(protocol, -1) {}
		
		/// <summary>
		/// Constructor. 
		/// </summary>
		/// <param name="protocol">
		/// Protocol name. 
		/// </param>
		/// <param name="timeoutSec">
		/// Timeout in secs. to clean-up by Server if pollEvent doesn't fire 
		/// from client within timeout.<br/>
		/// -1: no use; 0: can't timeout.
		/// </param>
		public IPCClient(String protocol, int timeoutSec)
		{
			_protocol = protocol;
			// Any negative value, including the -1 passed by the one-argument constructor, becomes
			// 1800 seconds (30 minutes). Zero is kept as given.
			_timeoutSec = timeoutSec<0? 1800:timeoutSec;

			#region Logging
			if (LoggerSink.IsInfoEnabled)
                LoggerSink.Log(System.Reflection.MethodBase.GetCurrentMethod(),
					LogMessageSeverity.Info, 
					"[Protocol: {0} | Timeout (sec): {1}]", 
					this._protocol, this._timeoutSec);
			#endregion
		}

		/// <summary>
		/// Gets the protocol of the comm. channel.
		/// </summary>
		public string Protocol
		{
			get{return _protocol;}
		}

		/// <summary>
		/// Gets/sets the timeout to be set for message/communication operation.
		/// </summary>
		public int TimeoutSeconds
		{
			get{return _timeoutSec;}
			// Unlike the constructor, the setter stores negative values as they are.
			set {_timeoutSec=value;}
		}
		
		/// <summary>
		/// Connect. Connect to specified server.
		/// </summary>
		/// <param name="name">
		/// IPC name.
		/// </param>
		public void Connect(object name)
		{
			bool error = false; 
			 // creator is false, so an existing shared memory object named by the endpoint is
			 // opened rather than created. The size is 10240 bytes and initialization waits up to
			 // 10000 ms.
			 _client = CreateIPC(name.ToString(), 10240, false, 
				10000, ref error);
			if(error)
				throw new Exception(string.Format("Failed to connect to IPC: {0}", name));
			_endPoint = name;
			// The channel is built from _client, so CreateIPC must run first.
			_channel = new DataChannel(this, _client, name.ToString(), _protocol);
			
			// Start data reception.
			_channel.StartRead();
			
			// Waiting for readiness runs on the I/O readiness pool, off the caller's thread.
			NetworkWaitTask task = new NetworkWaitTask(null, this);
			_ioReadinessTP.Dispatch(task);
			
			// _connected is set only after the channel and the wait task are started, so Connected
			// stays false until setup has finished.
			_connected = true;
		}
		
		/// <summary>
		/// Disconnect. Disconnect from the server.
		/// </summary>
		public void Disconnect()
		{
			// _channel is assigned only in Connect, so calling this before Connect throws
			// NullReferenceException.
			_channel.Disconnect();
		}
		
		/// <summary>
		/// IsConnected. Whether the communication channel is connected (using the protocol).
		/// </summary>
		public bool Connected
		{
			get{return _connected;}
		}

		/// <summary>
		/// Channel (read-only).
		/// </summary>
		public DataChannel Channel
		{
			get{return _channel;}
		}

		/// <summary>
		/// Connection ThreadPool (read-only).
		/// </summary>
		public ThreadPool ConnectionThreadPool
		{
			// A client has no connection pool, so this is always null.
			get{return null;}
		}

		/// <summary>
		/// DataReadThreadPool (read-only).
		/// </summary>
		public ThreadPool DataReadThreadPool
		{
			get{return _dataRTP;}
		}

		/// <summary>
		/// DataWriteThreadPool (read-only).
		/// </summary>
		public ThreadPool DataWriteThreadPool
		{
			get{return _dataWTP;}
		}
		
		/// <summary>
		/// IOReadinessThreadPool (read-only).
		/// </summary>
		public ThreadPool IOReadinessThreadPool
		{
			get{return _ioReadinessTP;}
		}
		
		/// <summary>
		/// MessageProcessingThreadPool (read-only).
		/// </summary>
		public ThreadPool MessageProcessingThreadPool
		{
			get{return _msgProcTP;}
		}

		/// <summary>
		/// Role (read-only). The Role of the the communication channel.
		/// </summary>
		public Role Role
		{
			get{return Role.Client;}
		}
		
		/// <summary>
		/// ReadData. Read data from the IPC in a 
		/// synchronous fashion.
		/// </summary>
		/// <param name="commObject">
		/// The communication object.
		/// </param>
		/// <param name="buffer">
		/// Buffer where data is to be placed.
		/// </param>
		/// <param name="startIndex">
		/// Where in the buffer to start placing the data.
		/// </param>
		/// <param name="bytesToRead">
		/// How many bytes to read.
		/// </param>
		/// <param name="waitMicroSec">
		/// If execution should wait (or block) for the operation.
		/// 0-> don't block; -1 -> block; &gt;0-> wait # of micro secs.
		/// </param>
		/// <param name="flags">
		/// Flags for operation.
		/// </param>
		/// <param name="bytesRead">
		/// Bytes read (if successful operation).
		/// </param>
		/// <param name="errorCode">
		/// Error code of the operation.
		/// </param>
		/// <returns>
		/// true -> if timed out. <br></br>
		/// false -> success, or error.
		/// </returns>
		public bool ReadData(object commObject, byte[] buffer,
			int startIndex, int bytesToRead, int waitMicroSec, 
			int flags, ref int bytesRead, ref CommunicationChannelErrorCode errorCode)
		{
			bool retCode = false;
			bool closed = false;
			// bytesRead is zeroed first so it reads 0 if the native call throws.
			bytesRead = 0;
			
			try
			{
				retCode = ReadIPCData(_client, buffer,
					ref bytesRead, ref closed, waitMicroSec);
				// Outcomes map like this: a timeout (true) gives WouldBlock; no timeout with
				// closed set gives Error; no timeout and still open gives Success. Only a timeout
				// makes this method return true. An exception returns false with Error.
				if(!retCode)
				{
					if(!closed)
						errorCode = CommunicationChannelErrorCode.Success;
					else
						errorCode = CommunicationChannelErrorCode.Error;
				}
				else
				{
					errorCode = CommunicationChannelErrorCode.WouldBlock;
				}
			}
			catch(Exception)
			{
				errorCode = CommunicationChannelErrorCode.Error;
			}
			
			return retCode;			
		}

		/// <summary>
		/// WriteData. Write data to the IPC in a 
		/// synchronous fashion.
		/// </summary>
		/// <param name="commObject">
		/// The communication object.
		/// </param>
		/// <param name="buffer">
		/// Buffer containing data to be written.
		/// </param>
		/// <param name="startIndex">
		/// Start index in buffer to write data from.
		/// </param>
		/// <param name="bytesToWrite">
		/// Max bytes to write.
		/// </param>
		/// <param name="waitMicroSec">
		/// If execution should wait (or block) for the operation.
		/// 0-> don't block; -1 -> block; &gt;0-> wait # of micro secs.
		/// </param>
		/// <param name="flags">
		/// Flags for specifying how to write (like out-of-band data).
		/// </param>
		/// <param name="bytesWritten">
		/// Bytes actually written.
		/// </param>
		/// <param name="errorCode">
		/// Error code of the operation.
		/// </param>
		/// <returns>
		/// true -> timed out.<br></br>
		/// false -> success or error.
		/// </returns>
		public bool WriteData(object commObject, byte[] buffer, 
			int startIndex, int bytesToWrite, int waitMicroSec, int flags,
			ref int bytesWritten, ref CommunicationChannelErrorCode errorCode)
		{
			bool retCode = false;
			bool closed = false;
			// bytesWritten is zeroed first so it reads 0 if the native call throws.
			bytesWritten = 0;
			
			try
			{
				retCode = WriteToIPC(_client, buffer, startIndex, bytesToWrite,
					ref bytesWritten, ref closed, waitMicroSec);
				// Same mapping as ReadData: timeout gives WouldBlock and returns true; a closed
				// peer gives Error; otherwise Success. An exception gives Error and returns false.
				if(!retCode)
				{
					if(!closed)
						errorCode = CommunicationChannelErrorCode.Success;
					else
						errorCode = CommunicationChannelErrorCode.Error;
				}
				else
				{
					errorCode = CommunicationChannelErrorCode.WouldBlock;
				}
			}
			catch(Exception)
			{
				errorCode = CommunicationChannelErrorCode.Error;
			}
			
			return retCode;			
		}

		/// <summary>
		/// Wait on IO Readiness of any operation on the commObject.
		/// </summary>
		/// <param name="commObject">
		/// The communication object (in this case, IPC).
		/// </param>
		/// <param name="bytesTransferred">
		/// How many bytes were transferred.
		/// </param>
		/// <returns>
		/// Indicates readiness reason.
		/// </returns>
		public IOReadinessReason WaitOnIOReadiness(ref uint commObject, ref int bytesTransferred)
		{
			byte operation = 0;
			
			// Block till there's a read/write event.
			WaitForIOReadiness(ref commObject, ref operation, ref bytesTransferred);

			// The native operation byte is cast straight to IOReadinessReason, so the enum values
			// must match what the library reports.
			return (IOReadinessReason) operation;
		}

		/// <summary>
		/// Active. Whether there's activity over the comm. channel.
		/// </summary>
		/// <param name="commObject">
		/// The communication object.
		/// </param>
		/// <returns>
		/// Whether there's activity.
		/// </returns>
		public bool Active(object commObject)
		{
			bool retCode = true;
			
			// If we've already called close, the channel is no longer active.
			if(_client == 0)
			{
				retCode = false;
			}

			return retCode;
		}

		/// <summary>
		/// Close. Close the communication channel.
		/// </summary>
		/// <param name="commObject">
		/// The communication object.
		/// </param>
		public void Close(object commObject)
		{
			// The native handle is released before _client is zeroed. Zeroing it before the
			// listeners are notified means Active already reports false to any handler that checks
			// it.
			DeleteIPC(_client);
			_client = 0;
			_connected = false;
				
			// Notify all ICommunicationStatus of closure.
			NotifyStatusChange(this, CommunicationChannelEvent.Closed, commObject);
			// commObject is the key the handlers were registered under. A null commObject clears
			// the ones registered on the client itself, matching the null rule in
			// AddStatusHandler.
			ClearStatusHandlers(commObject);

			// Clear callback list.
			_responseMsgHandleCallback.Clear();
		}

		/// <summary>
		/// The IPC name.
		/// </summary>
		public object EndPoint
		{
			get{return _endPoint;}
		}

		/// <summary>
		/// The IPC name.
		/// </summary>
		public string EndPointString
		{
			// _endPoint is assigned only in Connect, so this throws NullReferenceException before
			// then.
			get{return _endPoint.ToString();}
		}

		/// <summary>
		/// AddStatusHandler. Add named ICommunicationStatus for event listening.
		/// </summary>
		/// <param name="name">
		/// The name for the ICommunicationStatus.
		/// </param>
		/// <param name="commStatusHandler">
		/// The implementation of ICommunicationStatus.
		/// </param>
		/// <param name="subObject">
		/// Sub object of interest (such as DataChannel or NetChannel in case of sockets).
		/// </param>
		public void AddStatusHandler(string name, ICommunicationStatus commStatusHandler, object subObject)
		{		
			try
			{
				// Every status-handler method locks on the instance, so the outer table and the
				// per-subObject tables are always read and changed under one lock.
				Monitor.Enter(this);

				// sometimes, we want to add status handler on the commChannel itself.
				if(subObject == null)
					subObject = this;

				System.Collections.Hashtable statusHandlers = 
					_commStatusHandler[subObject] as System.Collections.Hashtable;
				if(statusHandlers==null) 
				{
					statusHandlers = new System.Collections.Hashtable();
					_commStatusHandler[subObject] = statusHandlers;
				}
				
				// A name that is already present for this subObject has its handler replaced
				// rather than added again.
				statusHandlers[name] = commStatusHandler;
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// RemoveStatusHandler. Remove named ICommunicationStatus.
		/// </summary>
		/// <param name="name">
		/// ICommunicationStatus name.
		/// </param>
		/// <param name="subObject">
		/// Sub object of interest (such as DataChannel or NetChannel in case of sockets).
		/// </param>
		public void RemoveStatusHandler(string name, object subObject)
		{
			try
			{
				Monitor.Enter(this);

				if(subObject == null)
					subObject = this;

				System.Collections.Hashtable statusHandlers = 
					_commStatusHandler[subObject] as System.Collections.Hashtable;
				if(statusHandlers != null)
				{
					statusHandlers[name] = null;
					// Removing a name that is not present has no effect.
					statusHandlers.Remove(name);
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		
		/// <summary>
		/// NotifyStatusChange. Notify all handlers of change of status.
		/// </summary>
		/// <param name="src">
		/// Where the event was generated.
		/// </param>
		/// <param name="commEvent">
		/// Indicate the communication event that occured.
		/// </param>
		/// <param name="subObject">
		/// Sub object of interest (such as DataChannel or NetChannel in case of sockets).
		/// </param>
		private void NotifyStatusChange(ICommunicationChannel src, CommunicationChannelEvent commEvent, object subObject)
		{
			try
			{
				Monitor.Enter(this);

				if(subObject == null)
					subObject = this;

				System.Collections.Hashtable statusHandlers = 
					_commStatusHandler[subObject] as System.Collections.Hashtable;
				if(statusHandlers != null)
				{
					// Handlers run while the instance lock is held. If a handler adds or removes a
					// status handler for the same subObject, the table changes during this loop
					// and the enumerator throws. That exception, like any a handler throws, is
					// swallowed, so the handlers after it are not called.
					foreach(ICommunicationStatus commStatusHandler in statusHandlers.Values)
					{
						if(commStatusHandler != null)
							commStatusHandler.StatusChanged(src, commEvent);
					}
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		
		/// <summary>
		/// ClearStatusHandlers. Clear the ICommunicationStatus associated to a subObject.
		/// </summary>
		/// <param name="subObject">
		/// Sub object of interest (such as DataChannel or NetChannel in case of sockets).
		/// </param>
		private void ClearStatusHandlers(object subObject)
		{
			try
			{
				Monitor.Enter(this);
				
				if(subObject == null)
					subObject = this;

				System.Collections.Hashtable statusHandlers = 
					_commStatusHandler[subObject] as System.Collections.Hashtable;
				if(statusHandlers != null)
				{
					statusHandlers.Clear();
					_commStatusHandler[subObject] = null;
					// Dropping the subObject entry means a later AddStatusHandler for it starts a
					// fresh table.
					_commStatusHandler.Remove(subObject);
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		
		/// <summary>
		/// AddCommunicationChannelCallback. Add ICommunicationChannelCallback to notify
		/// that a message has been read and callee for processing.
		/// </summary>
		/// <param name="commChannelCallback">
		/// ICommunicationChannelCallback implementor.
		/// </param>
		/// <param name="msgFmtType">
		/// Message format type for which callback to be registered.
		/// </param>
		public void AddCommunicationChannelCallback(ICommunicationChannelCallback commChannelCallback, MessageFormatType msgFmtType)
		{
			if(msgFmtType == MessageFormatType.Response)
			{
				// Only Response callbacks are kept, and other format types are ignored. Adding the
				// same callback twice registers it twice.
				_responseMsgHandleCallback.Add(commChannelCallback);
			}			
		}
		
		/// <summary>
		/// RemoveCommunicationChannelCallback. Remove ICommunicationChannelCallback.
		/// </summary>
		/// <param name="commChannelCallback">
		/// ICommunicationChannelCallback implementor.
		/// </param>
		/// <param name="msgFmtType">
		/// Message format type for which callback to be registered.
		/// </param>
		public void RemoveCommunicationChannelCallback(ICommunicationChannelCallback commChannelCallback, MessageFormatType msgFmtType)
		{
			if(msgFmtType == MessageFormatType.Response)
			{
				// Only the first matching registration is removed.
				_responseMsgHandleCallback.Remove(commChannelCallback);
			}
		}

		/// <summary>
		/// NotifyHandleMessage. Pass a message to the registered callbacks in order,
		/// stopping at the first one that doesn't handle it.
		/// </summary>
		/// <param name="msg">
		/// The message read.
		/// </param>
		/// <param name="msgFmtType">
		/// Message format type of the message.
		/// </param>
		public void NotifyHandleMessage( Message msg, MessageFormatType msgFmtType)
		{
			// The callbacks are copied first, so callbacks added or removed while the loop runs
			// do not move it.
			object[] callbacks = _responseMsgHandleCallback.ToArray();
			for(int i=0; i < callbacks.Length; i++)
			{
				ICommunicationChannelCallback callback = callbacks[i] as ICommunicationChannelCallback;
				// A callback that returns false stops delivery, so later callbacks never see the
				// message. A null registered callback throws here.
				if(!callback.HandleMessage(msg, msgFmtType))
					break;
			}
		}
	}
}
