/*
 * The service side of a shared-memory channel, driven through native IPCLibrary.dll calls. The
 * constructor registers a ControlledObject with ControlCenter and records its protocol and
 * timeout, so ControlCenter.Start must come first. Start creates the shared memory, starts a
 * DataChannel reading from it and dispatches a NetworkWaitTask on the IO-readiness pool. ReadData
 * and WriteData wrap the native calls and turn their results into CommunicationChannelErrorCode
 * values, while Close (and Stop) delete the handle, tell and then drop the status handlers, clear
 * the response callbacks and set the event WaitOnStop waits on. Status handlers are kept per
 * sub-object, with null meaning the service itself, under a Monitor on this.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Welrano.Net.LoggingFramework;


namespace Welrano.Net.Network
{
	/// <summary>
	/// Service-side IPC Object
	/// </summary>
	public class IPCService : ISerivceCommunicationChannel
	{
		#region Members
		
		/// <summary>
		/// Holds the object passed to Start; it stays null until then, and EndPointString calls
		/// ToString on it.
		/// </summary>
		private object         _endPoint;
		private bool           _connected;
		private int            _timeoutSec = -1;
		
		/// <summary>
		/// Key: the sub-object, or this for null; value: a Hashtable of handler name to
		/// ICommunicationStatus.
		/// </summary>
		private Hashtable      _commStatusHandler = new Hashtable();
		
		/// <summary>
		/// A synchronized wrapper, so each Add, Remove and ToArray is atomic on its own across
		/// threads.
		/// </summary>
		private ArrayList      _responseMsgHandleCallback = ArrayList.Synchronized(new ArrayList());

		private string         _protocol;

		/// <summary>
		/// The native handle from CreateIPC; Close sets it to 0, which Active reports as inactive.
		/// </summary>
		private uint           _client; 
		private DataChannel    _channel;
		
		
		/// <summary>
		/// Created unsignaled; Close sets it and Start resets it.
		/// </summary>
		private ManualResetEvent _stoppedEvent = 
			new ManualResetEvent(false);
		
		/// <summary>
		/// Thread pool used to service data read requests
		/// </summary>
		private ThreadPool _dataRTP = 
			NetworkProcessingPools.DataReadThreadPool;
		/// <summary>
		/// Thread pool used to service data write requests
		/// </summary>
		private ThreadPool _dataWTP = 
			NetworkProcessingPools.DataWriteThreadPool;
		/// <summary>
		/// Thread pool used to service IO readiness checks
		/// </summary>
		private ThreadPool _ioReadinessTP = 
			NetworkProcessingPools.IOReadinessThreadPool;
		/// <summary>
		/// Thread pool used for processing messages
		/// </summary>
		private ThreadPool _msgProcTP = 
			NetworkProcessingPools.MessageProcessingThreadPool;
		
		/// <summary>
		/// Each service gets its own object of type "IPCService" with a fresh Guid id.
		/// </summary>
		private Welrano.Net.Control.ControlledObject _co =
			new Welrano.Net.Control.ControlledObject("IPCService");
		
		#endregion
		
		
		#region IPC API

		/// <summary>
		/// Strings are marshalled as ANSI, and bool parameters use the default 4-byte Win32 BOOL
		/// marshalling.
		/// </summary>
		[DllImport ("IPCLibrary.dll", CharSet=CharSet.Ansi)]
		public static extern uint CreateIPC(string name, int size, bool creator, int initTimeoutMS, ref bool error);
		[DllImport ("IPCLibrary.dll", CharSet=CharSet.Ansi)]
		public static extern void DeleteIPC(uint shmObject);


		[DllImport ("IPCLibrary.dll", CharSet=CharSet.Ansi)]
		public static extern bool WriteToIPC(uint shmObject, byte[] buffer, int startIndex, int bytesToWrite, ref int bytesWritten, ref bool closed, int timeoutMS);
		[DllImport ("IPCLibrary.dll", CharSet=CharSet.Ansi)]
		public static extern bool ReadIPCData(uint shmObject, byte[] buffer, ref int sizeRead, ref bool closed, int timeoutMS);

		[DllImport ("IPCLibrary.dll", CharSet=CharSet.Ansi)]
		public static extern void WaitForIOReadiness(ref uint shmObject, ref byte operation, ref int bytesTransferred);
		
		#endregion

		#region Constructors
		
		public IPCService(string protocol) : this(protocol, -1)
		{}

		public IPCService(string protocol, int timeoutSec)
		{
			_protocol = protocol;

			// A negative value selects the 30*60 = 1800 second default, while 0 is kept as given.
			_timeoutSec = (timeoutSec < 0 ? 30*60 : timeoutSec);

			// LOG
			if (LoggingFramework.LoggerSink.IsInfoEnabled)
			{
				LoggingFramework.LoggerSink.Log(System.Reflection.MethodBase.GetCurrentMethod(),
					LoggingFramework.LogMessageSeverity.Info,
					"[Protocol: {0} | Timeout (sec): {1}]",
					_protocol,
					_timeoutSec);
			}
			
			// ControlCenter - Add
			Welrano.Net.Control.ControlCenter.Instance.AddControlledObject(_co);
			// Comes after AddControlledObject because SetControlledObjectProperty does nothing for
			// an object that is not registered.
			Welrano.Net.Control.ControlCenter.Instance.SetControlledObjectProperty(_co.Type, _co.ID, "protocol", protocol);
			// Stores the raw argument, so the one-argument constructor records -1 here while
			// _timeoutSec holds 1800.
			Welrano.Net.Control.ControlCenter.Instance.SetControlledObjectProperty(_co.Type, _co.ID, "timeout", timeoutSec);
		}
		
		#endregion
		
		
		#region IPC impl.

		public string Protocol
		{
			get 
			{
				return _protocol;
			}
		}
		
		public int TimeoutSeconds
		{
			get 
			{
				return _timeoutSec;
			}
			set 
			{
				_timeoutSec = value;
			}
		}

		public void Start(object name)
		{
			bool error = false;
			// This creates the shared memory as its creator, with a 10*1024 = 10240 byte size and
			// a 10000 ms initial timeout.
			_client    = CreateIPC(name.ToString(), 10*1024, true, 10000, ref error);
			// Success is judged by the error flag, not by the returned handle.
			if (error)
			{
				throw new Exception(string.Format("Failed to create IPC: {0}", name));
			}
			// Reset first, so WaitOnStop blocks again until the next Close.
			_stoppedEvent.Reset();
			
			// Keeps the original object, while the native call and DataChannel get its ToString.
			_endPoint = name;
			
			_channel = 
				new DataChannel(this, _client, name.ToString(), _protocol);

			_channel.StartRead();

			NetworkWaitTask wtask = new NetworkWaitTask(null, this);
			_ioReadinessTP.Dispatch(wtask);
			
			// Set only after the channel and the readiness task are in place.
			_connected = true;
		}

		public void Stop()
		{
			// Close ignores its argument for the handle and always releases _client. Null stands
			// for the service itself, the key of handlers added with a null sub-object.
			Close(null);
		}
		
		public bool Connected
		{
			get 
			{
				return _connected;
			}
		}

		public DataChannel Channel
		{
			get 
			{
				return _channel;
			}
		}
		
		public ThreadPool ConnectionThreadPool 
		{
			get 
			{
				// The service side has no connection pool and always returns null.
				return null;
			}
		}
		
		public ThreadPool DataReadThreadPool 
		{
			get 
			{
				return _dataRTP;
			}
		}
		
		public ThreadPool DataWriteThreadPool 
		{
			get 
			{
				return _dataWTP;
			}
		}
		
		public ThreadPool IOReadinessThreadPool 
		{
			get 
			{
				return _ioReadinessTP;
			}
		}

		public ThreadPool MessageProcessingThreadPool 
		{
			get 
			{
				return _msgProcTP;
			}
		}
		
		public Role Role
		{
			get 
			{
				return Role.Service;
			}
		}
		 
		/// <summary>
		/// The native call decides the outcome: a blocked call reports WouldBlock, then a closed
		/// connection reports Error, and otherwise the result is Success.
		/// </summary>
		public bool ReadData(object commObject, byte[] buffer, 
			int startIndex, int bytesToRead, int waitMicroSec, int flags, 
			ref int bytesRead, ref CommunicationChannelErrorCode errorCode)
		{
			bytesRead = 0;

			bool blocked   = false;
			bool connEnded = false;
			
			try
			{
				blocked = ReadIPCData(_client, buffer, ref bytesRead, ref connEnded, waitMicroSec);
				if (blocked)
				{
					errorCode = CommunicationChannelErrorCode.WouldBlock;
				}
				else if (connEnded)
				{
					errorCode = CommunicationChannelErrorCode.Error;
				}
				else
				{
					errorCode = CommunicationChannelErrorCode.Success;
				}
				
			}
			catch(Exception)
			{
				// Any exception from the native call, such as the DLL failing to load, maps to
				// Error, and the method returns false.
				errorCode = CommunicationChannelErrorCode.Error;
			}
			// Returns the blocked flag rather than success, so callers must check errorCode.
			return blocked;
		}

		public bool WriteData(object commObject, byte[] buffer, 
			int startIndex, int bytesToWrite, int waitMicroSec, int flags, 
			ref int bytesWritten, ref CommunicationChannelErrorCode errorCode)
		{
			bytesWritten = 0;
			
			bool blocked   = false;
			bool connEnded = false;

			try
			{
				blocked = WriteToIPC(_client, buffer, startIndex, bytesToWrite, ref bytesWritten, ref connEnded, waitMicroSec); 
				if (blocked)
				{
					errorCode = CommunicationChannelErrorCode.WouldBlock;
				}
				else if (connEnded)
				{
					errorCode = CommunicationChannelErrorCode.Error;
				}
				else
				{
					errorCode = CommunicationChannelErrorCode.Success;
				}
				
			}
			catch(Exception)
			{
				errorCode = CommunicationChannelErrorCode.Error;
			}
			
			
			return blocked;
		}

		public bool Active(object commObject)
		{
			bool status = true;
			// The only check is whether the handle is nonzero.
			if (_client == 0)
			{
				status = false;
			}
			return status;
		}
		
		public void Close(object commObject)
		{
			
			// release resources
			
			DeleteIPC(_client);
			_client    = 0;
			_connected = false;
			
			// Notify Closed to handlers

			NotifyStatusChange(this, CommunicationChannelEvent.Closed, commObject);

			// clear all status cb
			ClearStatusHandlers(commObject);
			
			_responseMsgHandleCallback.Clear();

			// Set last, so WaitOnStop callers wake only after all cleanup is done.
			_stoppedEvent.Set();
		}
		
		public bool WaitOnStop(int milliSeconds)
		{
			bool stopEventProcessed = false;

			
			// The event is manual-reset, and Start resets it, so a wait after a Close returns
			// true at once until the service starts again.
			stopEventProcessed = _stoppedEvent.WaitOne(milliSeconds, false);

			return stopEventProcessed;
		}

		public object EndPoint
		{
			get 
			{
				return _endPoint;
			}
		}

		public string EndPointString
		{
			get 
			{
				// Throws NullReferenceException before Start, because _endPoint is still null.
				return _endPoint.ToString();
			}
		}
		
		public IOReadinessReason WaitOnIOReadiness(ref uint commObject, ref int bytesTransferred)
		{
			byte reason = 0;	
			// The native call can rewrite commObject through ref; the reason byte is cast as is,
			// so a byte no member names yields an unnamed IOReadinessReason value.
			WaitForIOReadiness(ref commObject, ref reason, ref bytesTransferred);

			return (IOReadinessReason) reason;
		}
			

		/// <summary>
		/// Uses the same Monitor on this as the remove, notify and clear methods; a second handler
		/// with the same name under the same sub-object replaces the first.
		/// </summary>
		public void AddStatusHandler(string name, 
			ICommunicationStatus commStatusHandler, object subObject)
		{
			try
			{
				System.Threading.Monitor.Enter(this);
				if (subObject == null)
				{
					subObject = this;
				}
				
				Hashtable statusList = 
					_commStatusHandler[subObject] as Hashtable;
				if (statusList == null)
				{
					statusList = new Hashtable();
					_commStatusHandler[subObject] = statusList;
				}

				statusList[name] = commStatusHandler;
			}
			catch(Exception)
			{
				// Rethrown unchanged; the finally still releases the lock.
				throw;
			}
			finally
			{
				System.Threading.Monitor.Exit(this);
			}
		}

		public void RemoveStatusHandler(string name, object subObject)
		{
			try
			{
				System.Threading.Monitor.Enter(this);
				if (subObject == null)
				{
					subObject = this;
				}
				Hashtable statusList = 
					_commStatusHandler[subObject] as Hashtable;
				if (statusList != null)
				{
					statusList[name] = null;
					// Removing a name that is not present is a no-op.
					statusList.Remove(name);
				}
			}
			catch(Exception)
			{
				//NOP
			}
			finally
			{
				System.Threading.Monitor.Exit(this);
			}
		}

		/// <summary>
		/// The handlers run while the lock is held, so Add or Remove on another thread waits for
		/// them; an exception from any handler is swallowed and skips the handlers after it.
		/// </summary>
		private void NotifyStatusChange(
			ICommunicationChannel src, 
			CommunicationChannelEvent commEvent,
			object subObject)
		{
			try
			{
				System.Threading.Monitor.Enter(this);
				if (subObject == null)
				{
					subObject = this;
				}
				Hashtable statusList = 
					_commStatusHandler[subObject] as Hashtable;
				if (statusList != null)
				{
					foreach(ICommunicationStatus handler in statusList.Values)
					{
						if (handler != null)
						{
							handler.StatusChanged(src, commEvent);
						}
					}
				}
			}
			catch(Exception)
			{
				//NOP
			}
			finally
			{
				System.Threading.Monitor.Exit(this);
			}
		}
		
		/// <summary>
		/// Drops the sub-object's whole table, so a later AddStatusHandler starts a new one.
		/// </summary>
		private void ClearStatusHandlers(object subObject)
		{
			try
			{
				System.Threading.Monitor.Enter(this);
				if (subObject == null)
				{
					subObject = this;
				}
				
				Hashtable statusList = 
					_commStatusHandler[subObject] as Hashtable;
				if (statusList != null)
				{
					statusList.Clear();
					_commStatusHandler[subObject] = null;
					_commStatusHandler.Remove(subObject);
				}
			}
			catch(Exception)
			{
				//NOP
			}
			finally
			{
				System.Threading.Monitor.Exit(this);
			}
		}

		public void AddCommunicationChannelCallback(
			Net.Network.ICommunicationChannelCallback commChannelCallback, 
			MessageFormatType msgFmtType)
		{
			// Only Response callbacks are kept; other formats are ignored without error.
			if (msgFmtType == MessageFormatType.Response)
			{
				_responseMsgHandleCallback.Add(commChannelCallback);
			}
		}
		
		public void RemoveCommunicationChannelCallback(
			Net.Network.ICommunicationChannelCallback commChannelCallback, 
			MessageFormatType msgFmtType)
		{
			if (msgFmtType == MessageFormatType.Response)
			{
				_responseMsgHandleCallback.Remove(commChannelCallback);
			}
		}

		/// <summary>
		/// Callbacks run in registration order, and a callback returning false stops the chain. They
		/// are copied first, so callbacks added or removed meanwhile do not move the loop.
		/// </summary>
		public void NotifyHandleMessage(Message msg, MessageFormatType msgFmtType)
		{
			object[] callbacks = _responseMsgHandleCallback.ToArray();
			for (int i = 0; i < callbacks.Length; i++)
			{
				ICommunicationChannelCallback cb = 
					callbacks[i] as ICommunicationChannelCallback;
				if (!cb.HandleMessage(msg, msgFmtType))
				{
					break;
				}
			}
		}

		#endregion
		
		#region Static Members
		
		/// <summary>
		/// This class never assigns it; the public setter is the only writer.
		/// </summary>
		static private IPCService _currentService;
		static public IPCService CurrentService
		{
			get
			{
				return _currentService;
			}
			set
			{
				_currentService = value;
			}
		}
		
		#endregion
	}
}
