using System.Collections.Generic;
using System.Text;

using Welrano.Net.Network.Protocols;

namespace Welrano.Net.Network
{
    /// <summary>
    /// One parsed message of a DataChannel: the tokens of its start and header lines, and the
    /// read packets that hold its body, in order.
    /// </summary>
    public class Message
    {
        #region Private Members
        private DataChannel _channel;
        private MessageState _state;
        private Dictionary<MessageState, List<StringBuilder>> _tokenDataMap;
        private int _bodyLength;
        private MessageFormatType _messageFormat;
        private List<NetworkDataReadPacket> _dataPackets = new List<NetworkDataReadPacket>();
        #endregion

        #region Constructors
        public Message(DataChannel channel)
        {
            _channel = channel;
        }
        #endregion

        #region Public Methods
        public void AddDataPacket(NetworkDataReadPacket ndrp)
        {
            _dataPackets.Add(ndrp);
        }

        /// <summary>
        /// Releases the body packets and the tokens.
        /// </summary>
        public void UnInitialize()
        {
            _dataPackets.Clear();
            _tokenDataMap = null;
            _channel = null;
        }
        #endregion

        #region Properties
        internal MessageState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        internal Dictionary<MessageState, List<StringBuilder>> TokenDataMap
        {
            get
            {
                return _tokenDataMap;
            }
            set
            {
                _tokenDataMap = value;
            }
        }

        public int BodyLength
        {
            get
            {
                return _bodyLength;
            }
            set
            {
                _bodyLength = value;
            }
        }

        public MessageFormatType MessageFormat
        {
            get
            {
                return _messageFormat;
            }
            set
            {
                _messageFormat = value;
            }
        }

        public DataChannel Channel
        {
            get
            {
                return _channel;
            }
        }

        internal List<NetworkDataReadPacket> DataPackets
        {
            get
            {
                return _dataPackets;
            }
        }
        #endregion
    }
}
