using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using Welrano.Net.LoggingFramework;
using Welrano.Net.Network.Protocols;

namespace Welrano.Net.Network
{
    /// <summary>
    /// One connection of a communication channel: reads packets from its comm object (a socket,
    /// or an IPC handle), has its protocol object cut them into messages, hands each message to
    /// the protocol's message sinks or to a NetworkMessageTask, and writes queued messages in
    /// order.
    /// </summary>
    public class DataChannel
    {
        #region Constants
        /// <summary>
        /// A read packet holds at least what one IPC read delivers.
        /// </summary>
        private const int c_readPacketSize = 10240;

        /// <summary>
        /// A socket read pass waits this long, so one read pool serves every connection.
        /// </summary>
        private const int c_readWaitMicroSec = 10000;
        private const int c_writeWaitMicroSec = 100000;
        #endregion

        #region Members
        internal ICommunicationChannel _commChannel;

        private object _commObject;
        private string _name;
        private IProtocol _protocolObject;
        private List<IProtocolMessageSink> _sinks = new List<IProtocolMessageSink>();
        private List<NetworkDataReadPacket> _receivedDataReadPacketList = new List<NetworkDataReadPacket>();
        private Queue<byte[]> _writeQueue = new Queue<byte[]>();
        private int _writeOffset;
        private bool _writeScheduled;
        private bool _closed;
        private object _readLock = new object();
        private object _writeLock = new object();

        private static Dictionary<string, IProtocolFactory> _protocolFactories = new Dictionary<string, IProtocolFactory>(StringComparer.OrdinalIgnoreCase);
        private static Hashtable _commObjectTable = Hashtable.Synchronized(new Hashtable());
        #endregion

        #region Constructors
        static DataChannel()
        {
            _protocolFactories["HTTP"] = new HttpProtocolFactory();
            _protocolFactories["IPCHTTP"] = new IPCHttpProtocolFactory();
        }

        public DataChannel(ICommunicationChannel commChannel, object commObject, string name, string protocol)
        {
            _commChannel = commChannel;
            _commObject = commObject;
            _name = name;

            _protocolObject = _protocolFactories[protocol].GetProtocolObject();
            _protocolObject.Channel = this;
            _protocolObject.Name = name;

            IProtocolMessageSinkFactory[] sinkFactories = null;

            try
            {
                sinkFactories = ProtocolMessageSinkFactory.GetProtocolMessageSinkFactories(protocol);
            }
            catch (KeyNotFoundException)
            {
                // No sinks are configured for this protocol.
            }

            if (sinkFactories != null)
            {
                foreach (IProtocolMessageSinkFactory sinkFactory in sinkFactories)
                {
                    _sinks.AddRange(sinkFactory.GetProtocolMessageSinks(_protocolObject));
                }
            }

            if (commObject is uint)
            {
                _commObjectTable[commObject] = this;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts reading: a NetworkReadTask on the channel's read pool.
        /// </summary>
        public void StartRead()
        {
            _commChannel.DataReadThreadPool.Dispatch(new NetworkReadTask(null, this));
        }

        /// <summary>
        /// Queues the bytes and has a NetworkWriteTask write them after those queued before.
        /// </summary>
        public void SendMessage(byte[] buffer, MessageType msgType)
        {
            lock (_writeLock)
            {
                if (_closed)
                {
                    return;
                }

                _writeQueue.Enqueue(buffer);

                if (_writeScheduled)
                {
                    return;
                }

                _writeScheduled = true;
            }

            _commChannel.DataWriteThreadPool.Dispatch(new NetworkWriteTask(null, this));
        }

        public void Disconnect()
        {
            Close(true);
        }

        /// <summary>
        /// Closes the comm object and the protocol object, once. A graceful close first writes
        /// what is still queued.
        /// </summary>
        public void Close(bool graceful)
        {
            if (graceful)
            {
                WriteInternal();
            }

            lock (_writeLock)
            {
                if (_closed)
                {
                    return;
                }

                _closed = true;
                _writeQueue.Clear();
            }

            if (LoggerSink.IsTraceEnabled)
            {
                LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Trace, "Closing Data Channel [Name={0}]", _name);
            }

            if (_commObject is uint)
            {
                _commObjectTable.Remove(_commObject);
            }

            try
            {
                _commChannel.Close(_commObject);
            }
            catch (Exception e)
            {
                if (LoggerSink.IsErrorEnabled)
                {
                    LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.Error, "Exception occurred [Message={0}][Trace={1}]", e.Message, e.StackTrace);
                }
            }

            foreach (IProtocolMessageSink sink in _sinks)
            {
                sink.Close();
            }

            lock (_readLock)
            {
                _protocolObject.Close();
            }
        }

        public NetworkDataReadPacket GetNetworkDataReadPacket()
        {
            return new NetworkDataReadPacket(c_readPacketSize, this);
        }

        /// <summary>
        /// The channel of an IPC handle, or null.
        /// </summary>
        public static DataChannel DataChannelFromComObject(uint commObject)
        {
            return _commObjectTable[commObject] as DataChannel;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// One read pass; false once the channel or its peer has closed, and for an IPC handle
        /// after each pass, as its readiness reports start the next one.
        /// </summary>
        internal bool ReadInternal()
        {
            bool ipc = _commObject is uint;
            List<Message> messages = null;

            lock (_readLock)
            {
                if (_closed)
                {
                    return false;
                }

                NetworkDataReadPacket ndrp = GetNetworkDataReadPacket();
                int bytesRead = 0;
                CommunicationChannelErrorCode errorCode = CommunicationChannelErrorCode.Success;

                _commChannel.ReadData(_commObject, ndrp.DataPacketBuffer, 0, ndrp.DataPacketBuffer.Length, ipc ? 0 : c_readWaitMicroSec, 0, ref bytesRead, ref errorCode);

                if (bytesRead <= 0)
                {
                    if (errorCode == CommunicationChannelErrorCode.Error || !_commChannel.Active(_commObject))
                    {
                        Close(false);
                        return false;
                    }

                    return !ipc;
                }

                ndrp.ByteLength = bytesRead;
                _receivedDataReadPacketList.Add(ndrp);
                messages = new List<Message>(_protocolObject.GetMessages());
            }

            foreach (Message msg in messages)
            {
                bool taken = false;

                foreach (IProtocolMessageSink sink in _sinks)
                {
                    if (sink.HandleMessage(msg))
                    {
                        taken = true;
                        break;
                    }
                }

                if (!taken)
                {
                    _commChannel.MessageProcessingThreadPool.Dispatch(new NetworkMessageTask(null, _protocolObject, msg));
                }
            }

            return !ipc;
        }

        /// <summary>
        /// Writes the queued messages in order; false when the comm object would block, so the
        /// write task is dispatched again.
        /// </summary>
        internal bool WriteInternal()
        {
            bool failed = false;

            lock (_writeLock)
            {
                while (!_closed && _writeQueue.Count > 0)
                {
                    byte[] buffer = _writeQueue.Peek();
                    int bytesWritten = 0;
                    CommunicationChannelErrorCode errorCode = CommunicationChannelErrorCode.Success;

                    _commChannel.WriteData(_commObject, buffer, _writeOffset, buffer.Length - _writeOffset, c_writeWaitMicroSec, 0, ref bytesWritten, ref errorCode);

                    if (errorCode == CommunicationChannelErrorCode.Error)
                    {
                        failed = true;
                        break;
                    }

                    _writeOffset += bytesWritten;

                    if (_writeOffset >= buffer.Length)
                    {
                        _writeQueue.Dequeue();
                        _writeOffset = 0;
                    }
                    else if (bytesWritten <= 0)
                    {
                        return false;
                    }
                }

                _writeScheduled = false;
            }

            if (failed)
            {
                Close(false);
            }

            return true;
        }

        /// <summary>
        /// Takes an IPC readiness report of bytes waiting to be read.
        /// </summary>
        internal void ProcessPendingRead(int bytes)
        {
            if (LoggerSink.IsSystemDebugEnabled)
            {
                LoggerSink.Log(MethodBase.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Pending read [Name={0}][Bytes={1}]", _name, bytes);
            }
        }

        /// <summary>
        /// Takes an IPC readiness report for writing; true when messages wait to be written.
        /// </summary>
        internal bool ProcessPendingWrite(int bytes)
        {
            lock (_writeLock)
            {
                return _writeQueue.Count > 0;
            }
        }
        #endregion

        #region Properties
        public string Name
        {
            get
            {
                return _name;
            }
        }

        public IProtocol ProtocolObject
        {
            get
            {
                return _protocolObject;
            }
        }

        public List<NetworkDataReadPacket> ReceivedDataReadPacketList
        {
            get
            {
                return _receivedDataReadPacketList;
            }
        }
        #endregion
    }
}
