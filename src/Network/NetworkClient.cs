/*
 * Client end of one TCP connection. Connect opens an IPv4 socket, makes it non-blocking and wraps
 * it in a DataChannel that starts reading. ReadData and WriteData poll the socket given as
 * commObject, do one Receive or Send, and map the socket result to a
 * CommunicationChannelErrorCode; while the connected flag is false they report Error. Status
 * handlers are kept per sub-object under the instance lock, and Close tells them of Closed before
 * the socket shuts down. Response callbacks sit in a synchronized list that NotifyHandleMessage
 * walks in order.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;

using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Network
{
    public class NetworkClient : ICommunicationChannel
    {
        /// <summary>
        /// Maps a sub-object (the socket, or this when none is given) to a Hashtable from handler
        /// name to ICommunicationStatus; it is only touched while holding the Monitor on this.
        /// </summary>
        private Hashtable _commStatusHandler = new Hashtable();

        /// <summary>
        /// Response callbacks in the order they were added; the synchronized wrapper lets Add,
        /// Remove, Clear and ToArray run from different threads.
        /// </summary>
        private ArrayList _responseMsgHandleCallback = ArrayList.Synchronized(new ArrayList());

        private object _endPoint;
        private int _timeoutSec = -1;
        /// <summary>
        /// Set by Connect and cleared by Disconnect and Close; ReadData and WriteData check it
        /// before and after polling.
        /// </summary>
        private bool _connected;
        private string _protocol;
        private DataChannel _channel;
        private ThreadPool _dataRTP = NetworkProcessingPools.DataReadThreadPool;
        private ThreadPool _dataWTP = NetworkProcessingPools.DataWriteThreadPool;
        private ThreadPool _ioReadinessTP = NetworkProcessingPools.IOReadinessThreadPool;
        private ThreadPool _msgProcTP = NetworkProcessingPools.MessageProcessingThreadPool;

        /// <summary>
        /// Passes -1, so the timeout becomes the 1800-second default.
        /// </summary>
        public NetworkClient(string protocol)
            : this(protocol, -1)
        {

        }

        public NetworkClient(string protocol, int timeoutSec)
        {
            _protocol = protocol;
            // Any negative value, such as the -1 from the one-argument constructor, becomes 1800;
            // zero and positive values are kept as given.
            _timeoutSec = timeoutSec < 0 ? 1800 : timeoutSec;//default 30min.

            if (LoggerSink.IsInfoEnabled)
                LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Info,
                    "[Protocol: {0} | Timeout (sec): {1}]", _protocol, _timeoutSec);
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
            // No check here, so a negative value set later is stored as is and skips the 1800
            // default.
            set
            {
                _timeoutSec = value;
            }
        }

        /// <summary>
        /// The socket is created for IPv4, so endPoint is expected to be an IPv4 IPEndPoint.
        /// Connect blocks until the connection is made or fails.
        /// </summary>
        public void Connect(object endPoint)
        {
            IPEndPoint ipep = endPoint as IPEndPoint;

            // Create a TCP/IP  socket.
            Socket mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Connect to the remote endpoint; a socket that fails to connect is closed.
            try
            {
                mySocket.Connect(ipep);
            }
            catch (SocketException)
            {
                mySocket.Close();
                throw;
            }

            // From here on, Receive and Send return WouldBlock instead of waiting, which ReadData
            // and WriteData map to CommunicationChannelErrorCode.WouldBlock.
            mySocket.Blocking = false;

            // Set only after a successful connect, so a failed Connect leaves the client
            // disconnected and the old end point in place.
            _endPoint = endPoint;
            _connected = true;

            _channel = new DataChannel(this, mySocket, mySocket.LocalEndPoint.ToString(), _protocol);
            _channel.StartRead();
        }

        public void Disconnect()
        {
            // Cleared first, so a ReadData or WriteData already waiting in Poll reports Error when
            // it checks the flag again.
            _connected = false;
            // After Close the channel is gone, and there is nothing left to disconnect.
            DataChannel channel = _channel;
            if (channel != null)
                channel.Disconnect();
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

        #region ICommunicationChannel Members

        /// <summary>
        /// A client accepts no connections, so there is no connection pool.
        /// </summary>
        public ThreadPool ConnectionThreadPool
        {
            get
            {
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
                return Role.Client;
            }
        }

        /// <summary>
        /// Returns the Poll result, not whether data arrived; callers learn that from bytesRead and
        /// errorCode. Receive is tried even when Poll reports nothing to read. For example, with no
        /// data waiting, Receive gives 0 bytes and WouldBlock, so errorCode is WouldBlock. When the
        /// peer has closed, it gives 0 bytes and Success, so errorCode is Error. The flags argument
        /// is not used.
        /// </summary>
        public bool ReadData(object commObject, byte[] buffer, int startIndex, int bytesToRead, int waitMicroSec, int flags, ref int bytesRead, ref CommunicationChannelErrorCode errorCode)
        {
            bytesRead = 0;
            Socket sk = commObject as Socket;
            SocketError se = SocketError.Success;
            bool readable = false;
            try
            {
                if (_connected)
                {
                    readable = sk.Poll(waitMicroSec, SelectMode.SelectRead);
                    // Checked again because Close or Disconnect may have run on another thread
                    // during the Poll wait.
                    if (_connected)
                        bytesRead = sk.Receive(buffer, startIndex, bytesToRead, SocketFlags.None, out se);
                    else
                        errorCode = CommunicationChannelErrorCode.Error;

                    // This check keeps the Error set just above, because bytesRead stays 0 and
                    // se stays Success. A socket error of the Receive itself is reported as such.
                    if (bytesRead == 0 && se == SocketError.Success)
                        errorCode = CommunicationChannelErrorCode.Error;
                    else if (se == SocketError.WouldBlock)
                        errorCode = CommunicationChannelErrorCode.WouldBlock;
                    else if (se != SocketError.Success)
                        errorCode = CommunicationChannelErrorCode.Error;
                    else
                        errorCode = CommunicationChannelErrorCode.Success;
                }
                else
                    errorCode = CommunicationChannelErrorCode.Error;
            }
            catch (SocketException se1)
            {
                // Poll can also throw; a WouldBlock code there is reported as WouldBlock, and any
                // other code as Error.
                if (se1.SocketErrorCode == SocketError.WouldBlock)
                    errorCode = CommunicationChannelErrorCode.WouldBlock;
                else
                    errorCode = CommunicationChannelErrorCode.Error;
            }

            return readable;
        }

        /// <summary>
        /// Mirrors ReadData: the return value is the Poll result, and Send runs even when Poll
        /// reports the socket as not writable.
        /// </summary>
        public bool WriteData(object commObject, byte[] buffer, int startIndex, int bytesToWrite, int waitMicroSec, int flags, ref int bytesWritten, ref CommunicationChannelErrorCode errorCode)
        {
            bytesWritten = 0;
            Socket sk = commObject as Socket;
            SocketError se = SocketError.Success;
            bool writeable = false;
            try
            {
                if (_connected)
                {
                    writeable = sk.Poll(waitMicroSec, SelectMode.SelectWrite);

                    if (_connected)
                        bytesWritten = sk.Send(buffer, startIndex, bytesToWrite, SocketFlags.None, out se);
                    else
                        errorCode = CommunicationChannelErrorCode.Error;

                    // Zero bytes sent with Success counts as Error, so a call with bytesToWrite 0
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
                else
                    errorCode = CommunicationChannelErrorCode.Error;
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
        /// Socket.Connected reflects the state as of the socket's last operation, not a fresh check
        /// of the peer.
        /// </summary>
        public bool Active(object commObject)
        {
            bool result = true;

            Socket sk = commObject as Socket;
            result = sk.Connected;

            return result;
        }

        /// <summary>
        /// Order matters: the flag is cleared, then handlers for this socket get Closed while it is
        /// still open, then their table is dropped, then all response callbacks are cleared, and
        /// only then is the socket shut down and closed.
        /// </summary>
        public void Close(object commObject)
        {
            _connected = false;
            Socket sk = commObject as Socket;

            NotifyStatusChange(this, CommunicationChannelEvent.Closed, commObject);
            ClearStatusHandlers(commObject);

            _responseMsgHandleCallback.Clear();

            // Must stay before sk.Close(), because LocalEndPoint cannot be read from a closed
            // socket.
            Console.WriteLine("Closing Client Side Socket Connection: {0}", sk.LocalEndPoint.ToString());

            // The socket is closed even when the peer has already reset it and Shutdown throws.
            try
            {
                sk.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                sk.Close();
            }

            sk = null;
            // After Close, Channel returns null, and a further Disconnect call does nothing.
            _channel = null;
        }

        public object EndPoint
        {
            get
            {
                return _endPoint;
            }
        }

        /// <summary>
        /// Serialize gives a SocketAddress, so the text is its ToString form rather than the usual
        /// address:port. It needs a prior successful Connect, because ip is null before that.
        /// </summary>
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

        #region ICommunicationChannel Members

        /// <summary>
        /// A null subObject files the handler under this. A second handler with the same name for
        /// the same sub-object replaces the first. Any exception is swallowed, so the caller gets
        /// no failure signal.
        /// </summary>
        public void AddStatusHandler(string name, ICommunicationStatus commStatusHandler, Object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject] as Hashtable;

                if (subObjectStatusHandlerTable == null)
                {
                    subObjectStatusHandlerTable = new Hashtable();
                    _commStatusHandler[subObject] = subObjectStatusHandlerTable;
                }

                subObjectStatusHandlerTable[name] = commStatusHandler;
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
        /// The sub-object's table stays even after its last handler is removed; only
        /// ClearStatusHandlers drops the table.
        /// </summary>
        public void RemoveStatusHandler(string name, Object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject] as Hashtable;

                if (subObjectStatusHandlerTable != null)
                {
                    subObjectStatusHandlerTable[name] = null;
                    subObjectStatusHandlerTable.Remove(name);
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
        /// Handlers run while the instance lock is held. An exception from any handler is swallowed
        /// and ends the loop, so later handlers are not called.
        /// </summary>
        private void NotifyStatusChange(ICommunicationChannel src, CommunicationChannelEvent commEvent, Object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject] as Hashtable;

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
        /// Drops every handler of the sub-object together with its table, so a later Close on the
        /// same socket notifies no one.
        /// </summary>
        private void ClearStatusHandlers(Object subObject)
        {
            try
            {
                Monitor.Enter(this);

                if (subObject == null)
                    subObject = this;

                Hashtable subObjectStatusHandlerTable = _commStatusHandler[subObject] as Hashtable;

                if (subObjectStatusHandlerTable != null)
                {
                    subObjectStatusHandlerTable.Clear();
                    _commStatusHandler[subObject] = null;
                    _commStatusHandler.Remove(subObject);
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
        /// Only Response callbacks are kept; callbacks for any other format type are ignored
        /// without error.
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

        /// <summary>
        /// Callbacks run in the order they were added, and the first one that returns false stops
        /// the chain. For example, with callbacks A, B and C, if B returns false then C is not
        /// called. msgFmtType is passed to each callback unchanged.
        /// </summary>
        public void NotifyHandleMessage(Message msg, MessageFormatType msgFmtType)
        {
            // A copy, so callbacks added or removed meanwhile do not move the loop.
            object[] callbacks = _responseMsgHandleCallback.ToArray();

            for (int i = 0; i < callbacks.Length; i++)
            {
                ICommunicationChannelCallback commChannelReq = callbacks[i] as ICommunicationChannelCallback;


                if (!commChannelReq.HandleMessage(msg, msgFmtType))
                    return;
            }
        }

        #endregion
    }
}
