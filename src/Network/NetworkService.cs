/*
 * Server end of TCP. Start binds and listens on an IPv4 end point and dispatches a
 * NetworkAcceptTask onto the service's own accept pool. AcceptClient takes one pending connection,
 * makes it non-blocking and wraps it in a numbered DataChannel that starts reading. ReadData and
 * WriteData do one Poll and one Receive or Send per call and map the result to a
 * CommunicationChannelErrorCode. Close notifies and drops the status handlers of that socket
 * before shutting it down. Stop closes the listener, drops response callbacks and signals the
 * event that WaitOnStop waits on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Collections;

using Welrano.Net.Control;
using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Network
{

    public class NetworkService : ISerivceCommunicationChannel
    {
        /// <summary>
        /// Keyed by subObject.GetHashCode(), not by the object itself, so two objects with equal
        /// hash codes share one handler table. It is only touched while holding the Monitor on
        /// this.
        /// </summary>
        private Hashtable _commStatusHandler = new Hashtable();

        private ArrayList _responseMsgHandleCallback = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// Manual reset: once Stop sets it, it stays set, and every later WaitOnStop returns true
        /// at once.
        /// </summary>
        private ManualResetEvent _stoppedEvent = new ManualResetEvent(false);

        private object _endPoint;
        /// <summary>
        /// Kept exactly as passed in; unlike the client there is no default, so the one-argument
        /// constructor leaves -1.
        /// </summary>
        private int _timeoutSec = -1;
        /// <summary>
        /// Incremented once for each accepted connection to number the channel names.
        /// </summary>
        private int _channelCount;

        private Socket _listener;

        private string _protocol;

        // set to default size thread poll
        private ThreadPool _connectionAcceptTP = new ThreadPool((short)(Environment.ProcessorCount * 2), (short)Environment.ProcessorCount);
        private ThreadPool _dataRTP = NetworkProcessingPools.DataReadThreadPool;
        private ThreadPool _dataWTP = NetworkProcessingPools.DataWriteThreadPool;
        private ThreadPool _ioReadinessTP = NetworkProcessingPools.IOReadinessThreadPool;
        private ThreadPool _msgProcTP = NetworkProcessingPools.MessageProcessingThreadPool;

        private ControlledObject _co = new ControlledObject("NetworkService");

        /// <summary>
        /// Static, so it counts closed connections across every NetworkService instance in the
        /// process.
        /// </summary>
        private static int _closedConnections;

        public NetworkService(string protocol)
            : this(protocol, -1)
        {
        }

        public NetworkService(string protocol, int timeoutSec)
        {
            _protocol = protocol;
            _timeoutSec = timeoutSec;
        }

        /// <summary>
        /// Start must succeed before AcceptClient, Active or Stop are used, because they rely on
        /// _listener. The socket is IPv4 only.
        /// </summary>
        public void Start(object endPoint)
        {
            IPEndPoint localEndPoint = endPoint as IPEndPoint;

            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // A listener that fails to bind or listen is closed.
            try
            {
                _listener.Bind(localEndPoint);
                // Up to 100 connections may wait in the queue before being accepted.
                _listener.Listen(100);
            }
            catch (SocketException)
            {
                _listener.Close();
                throw;
            }

            // Recorded only after bind and listen succeed.
            _endPoint = endPoint;

            NetworkAcceptTask nac = new NetworkAcceptTask(null, this);
            _connectionAcceptTP.Dispatch(nac);
        }

        /// <summary>
        /// Closing the listener makes a blocked Accept throw, which AcceptClient catches, logs and
        /// turns into false. The null then makes later AcceptClient calls return false without
        /// trying, and makes Active false for every connection. Connections already accepted are
        /// not closed here.
        /// </summary>
        public void Stop()
        {
            _listener.Close();
            _listener = null;
            // The response callbacks belong to the whole service, so they go when it stops.
            _responseMsgHandleCallback.Clear();
            _stoppedEvent.Set();
        }

        #region ISerivceCommunicationChannel Members

        public ThreadPool ConnectionThreadPool
        {
            get
            {
                return _connectionAcceptTP;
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

        public Role Role
        {
            get
            {
                return Role.Service;
            }
        }

        public bool ReadData(object commObject, byte[] buffer, int startIndex, int bytesToRead, int waitMicroSec, int flags, ref int bytesRead, ref CommunicationChannelErrorCode errorCode)
        {
            bool readable = false;
            bytesRead = 0;

            Socket sk = commObject as Socket;
            SocketError se = SocketError.Success;
            try
            {
                // Receive runs even when Poll finds nothing to read. On this non-blocking socket
                // that gives 0 bytes with WouldBlock, so errorCode becomes WouldBlock. Unlike the
                // client, there is no connected-flag check.
                readable = sk.Poll(waitMicroSec, SelectMode.SelectRead);

                bytesRead = sk.Receive(buffer, startIndex, bytesToRead, SocketFlags.None, out se);
                // Zero bytes with Success means the peer closed the connection, so it is reported
                // as Error. A socket error of the Receive itself is reported as such.
                if (bytesRead == 0 && se == SocketError.Success)
                    errorCode = CommunicationChannelErrorCode.Error;
                else if (se == SocketError.WouldBlock)
                    errorCode = CommunicationChannelErrorCode.WouldBlock;
                else if (se != SocketError.Success)
                    errorCode = CommunicationChannelErrorCode.Error;
                else
                    errorCode = CommunicationChannelErrorCode.Success;
            }
            catch (SocketException se1)
            {
                // WouldBlock is returned when a non-blocking socket has no data or buffer space.
                if (se1.SocketErrorCode == SocketError.WouldBlock)
                    errorCode = CommunicationChannelErrorCode.WouldBlock;
                else
                    errorCode = CommunicationChannelErrorCode.Error;
            }

            return readable;
        }

        /// <summary>
        /// Same pattern as ReadData: one Poll, then Send regardless of the Poll result; the Poll
        /// result is returned.
        /// </summary>
        public bool WriteData(object commObject, byte[] buffer, int startIndex, int bytesToWrite, int waitMicroSec, int flags, ref int bytesWritten, ref CommunicationChannelErrorCode errorCode)
        {
            bool writeable = false;
            bytesWritten = 0;
            Socket sk = commObject as Socket;
            SocketError se = SocketError.Success;

            try
            {
                writeable = sk.Poll(waitMicroSec, SelectMode.SelectWrite);
                bytesWritten = sk.Send(buffer, startIndex, bytesToWrite, SocketFlags.None, out se);

                // A zero-byte send with Success counts as Error, so a call with bytesToWrite 0
                // reports Error.
                if (bytesWritten == 0 && se == SocketError.Success)
                    errorCode = CommunicationChannelErrorCode.Error;
                else if (se == SocketError.WouldBlock)
                    errorCode = CommunicationChannelErrorCode.WouldBlock;
                else if (se != SocketError.Success)
                    errorCode = CommunicationChannelErrorCode.Error;
                else
                    errorCode = CommunicationChannelErrorCode.Success;
            }
            catch (SocketException se1)
            {
                if (se1.SocketErrorCode == SocketError.WouldBlock)
                    errorCode = CommunicationChannelErrorCode.WouldBlock;
                else
                    errorCode = CommunicationChannelErrorCode.Error;
            }

            return writeable;
        }

        /// <summary>
        /// A connection counts as active only while its socket reports connected and the service
        /// has not been stopped.
        /// </summary>
        public bool Active(object commObject)
        {
            bool result = true;

            Socket sk = commObject as Socket;
            result = sk.Connected;

            return result && (_listener != null);
        }

        /// <summary>
        /// Unlike the client, this leaves the response callbacks in place, since they serve every
        /// connection; Stop clears them.
        /// </summary>
        public void Close(object commObject)
        {
            Socket sk = commObject as Socket;

            if (LoggerSink.IsTraceEnabled)
                LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Trace,
                "Closing Server Side Client Connection: {0}", sk.RemoteEndPoint.ToString());

            NotifyStatusChange(this, CommunicationChannelEvent.Closed, commObject);
            ClearStatusHandlers(commObject);

            // Status handlers are notified before shutdown, so they still see an open socket.
            // The socket is closed even when the peer has already reset it and Shutdown throws.
            try
            {
                sk.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                sk.Close();
            }

            // Interlocked.Increment makes two closes on different threads count as two.
            Console.WriteLine("Closed [{0}] connections", Interlocked.Increment(ref _closedConnections));
        }

        /// <summary>
        /// Returns true if Stop was called before the timeout ran out; -1 waits with no limit.
        /// </summary>
        public bool WaitOnStop(int milliSeconds)
        {
            return _stoppedEvent.WaitOne(milliSeconds, false);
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
                IPEndPoint ip = _endPoint as IPEndPoint;
                return ip.Serialize().ToString();
            }
        }

        #endregion

        /// <summary>
        /// Always returns Error and leaves both ref arguments untouched.
        /// </summary>
        public IOReadinessReason WaitOnIOReadiness(ref uint commObject, ref int bytesTransferred)
        {
            return IOReadinessReason.Error;
        }

        /// <summary>
        /// Handles one connection per call and returns true only if a channel was created and
        /// started. Accept blocks until a client connects. Any exception, including one caused by
        /// Stop closing the listener, is logged and gives false.
        /// </summary>
        internal bool AcceptClient()
        {
            bool result = false;

            if (_listener != null)
            {
                try
                {
                    Socket sk = _listener.Accept();
                    sk.Blocking = false;

                    if (LoggerSink.IsTraceEnabled)
                        LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Trace,
                            "Started Server Side Client Connection: {0}", sk.RemoteEndPoint.ToString());

                    Interlocked.Increment(ref _channelCount);
                    // The first accepted connection is named NetChan-1, the second NetChan-2, and
                    // so on.
                    string commName = string.Format("NetChan-{0}", _channelCount);
                    DataChannel dc = new DataChannel(this, sk, commName, _protocol);
                    dc.StartRead();
                    result = true;
                }
                catch (Exception e)
                {
                    if (LoggerSink.IsErrorEnabled)
                        LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Error,
                            "Exception Occuurred [Message={0}][Trace={1}]", e.Message, e.StackTrace);
                }
            }

            return result;
        }

        #region ICommunicationChannel Members

        /// <summary>
        /// A null subObject files the handler under this. The same name replaces an earlier handler
        /// for the same hash code. Exceptions are swallowed.
        /// </summary>
        public void AddStatusHandler(string name, ICommunicationStatus commStatusHandler, object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject.GetHashCode()] as Hashtable;

                if (subObjectStatusHandlerTable == null)
                {
                    subObjectStatusHandlerTable = new Hashtable();
                    _commStatusHandler[subObject.GetHashCode()] = subObjectStatusHandlerTable;
                }

                subObjectStatusHandlerTable[name] = commStatusHandler;

                if (LoggerSink.IsSystemDebugEnabled)
                    LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Name: {0}, subObject: {1}, subObjectStatusHandlerTable: {2}, commStatusHandler: {3}"
                        , name, subObject.GetHashCode(), subObjectStatusHandlerTable.GetHashCode(), commStatusHandler.GetHashCode());
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void RemoveStatusHandler(string name, object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject.GetHashCode()] as Hashtable;

                if (subObjectStatusHandlerTable != null)
                {
                    subObjectStatusHandlerTable[name] = null;
                    subObjectStatusHandlerTable.Remove(name);

                    // An emptied table is removed, so the next AddStatusHandler for that
                    // sub-object starts a fresh one.
                    if (subObjectStatusHandlerTable.Count <= 0)
                        _commStatusHandler.Remove(subObject.GetHashCode());

                    if (LoggerSink.IsSystemDebugEnabled)
                        LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Name: {0}, subObject: {1}, subObjectStatusHandlerTable: {2}"
                            , name, subObject.GetHashCode(), subObjectStatusHandlerTable.GetHashCode());
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Handlers run under the instance lock. An exception from any handler is swallowed and
        /// skips the remaining handlers.
        /// </summary>
        private void NotifyStatusChange(ICommunicationChannel src, CommunicationChannelEvent commEvent, Object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject.GetHashCode()] as Hashtable;

                if (subObjectStatusHandlerTable != null)
                {
                    foreach (ICommunicationStatus commStatusHandler in subObjectStatusHandlerTable.Values)
                    {
                        if (commStatusHandler != null)
                            commStatusHandler.StatusChanged(src, commEvent);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Drops every handler of the sub-object, so a second Close on the same socket notifies no
        /// one.
        /// </summary>
        private void ClearStatusHandlers(object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject.GetHashCode()] as Hashtable;

                if (subObjectStatusHandlerTable != null)
                {
                    subObjectStatusHandlerTable.Clear();
                    _commStatusHandler.Remove(subObject.GetHashCode());

                    if (LoggerSink.IsSystemDebugEnabled)
                        LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "subObject: {0}, subObjectStatusHandlerTable: {1}", subObject.GetHashCode(), subObjectStatusHandlerTable.GetHashCode());
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Only Response callbacks are kept; other format types are ignored.
        /// </summary>
        public void AddCommunicationChannelCallback(ICommunicationChannelCallback commChannelCallback, MessageFormatType msgFmtType)
        {
            if (msgFmtType == MessageFormatType.Response)
                _responseMsgHandleCallback.Add(commChannelCallback);
        }

        public void RemoveCommunicationChannelCallback(ICommunicationChannelCallback commChannelCallback, MessageFormatType msgFmtType)
        {
            if (msgFmtType == MessageFormatType.Response)
                _responseMsgHandleCallback.Remove(commChannelCallback);
        }

        public void NotifyHandleMessage(Message msg, MessageFormatType msgFmtType)
        {
            // Callbacks run in the order they were added, and the first one that returns false
            // stops the chain. They are copied first, so callbacks added or removed meanwhile do
            // not move the loop.
            object[] callbacks = _responseMsgHandleCallback.ToArray();

            for (int i = 0; i < callbacks.Length; i++)
            {
                ICommunicationChannelCallback commChannelReq = callbacks[i] as ICommunicationChannelCallback;


                // msgFmtType is passed to each callback as given; the list holds only Response
                // callbacks, but the call is not filtered by type.
                if (!commChannelReq.HandleMessage(msg, msgFmtType))
                    return;
            }
        }

        #endregion
    }
}
