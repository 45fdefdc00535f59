/*
 * Holds one read from a data channel: a byte buffer allocated at the given size, the number of
 * bytes actually stored in it, and the channel it belongs to.
 */
namespace Welrano.Net.Network {
    public class NetworkDataReadPacket {
        /// <summary>
        /// Starts at 0 and is set by whoever fills the buffer; it can be smaller than the buffer
        /// length.
        /// </summary>
        private int _byteLength;
        private byte[] _dataPacketBuffer;
        private DataChannel _channel;
                
        public NetworkDataReadPacket(int packetSize, DataChannel channel) {
            _channel = channel;
            _dataPacketBuffer = new byte[packetSize];
        }
        
        public int ByteLength {
            get {
                return _byteLength;
            }
            set {
                _byteLength = value;
            }
        }

        public byte[] DataPacketBuffer {
            get {
                return _dataPacketBuffer;
            }
            set {
                _dataPacketBuffer = value;
            }
        }
        
        public DataChannel Channel {
            get {
                return _channel;
            }
            set {
                _channel = value;
            }
        }
    }
}
