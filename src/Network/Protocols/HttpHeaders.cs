using System.Text;

namespace Welrano.Net.Network.Protocols
{
    /// <summary>
    /// The header tokens that the HTTP parsers compare against.
    /// </summary>
    public class HttpHeaders
    {
        public static readonly byte[] GetMethod = Encoding.ASCII.GetBytes("POST");
        public static readonly byte[] IPCMethod = Encoding.ASCII.GetBytes("IPC");
        public static readonly byte[] Protocol = Encoding.ASCII.GetBytes("HTTP/1.1");
        public static readonly byte[] ContentLength = Encoding.ASCII.GetBytes("Content-Length");
    }

    public class HeaderComparer
    {
        /// <summary>
        /// True when both hold the same bytes, ASCII letters compared without case.
        /// </summary>
        public static bool CompareHeaders(byte[] header, byte[] token)
        {
            if (header == null || token == null || header.Length != token.Length)
            {
                return false;
            }

            for (int i = 0; i < header.Length; i++)
            {
                if (ToLower(header[i]) != ToLower(token[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static byte ToLower(byte b)
        {
            return (b >= (byte)'A' && b <= (byte)'Z') ? (byte)(b + 32) : b;
        }
    }

    /// <summary>
    /// A token of a header line and where it starts.
    /// </summary>
    public class TokenInfo
    {
        public byte[] Token;
        public int StartIndex;
    }

    /// <summary>
    /// Makes the protocol object of the "HTTP" protocol.
    /// </summary>
    public class HttpProtocolFactory : IProtocolFactory
    {
        public IProtocol GetProtocolObject()
        {
            return new HttpProtocol();
        }
    }

    /// <summary>
    /// Makes the protocol object of the "IPCHTTP" protocol.
    /// </summary>
    public class IPCHttpProtocolFactory : IProtocolFactory
    {
        public IProtocol GetProtocolObject()
        {
            return new IPCHttpProtocol();
        }
    }
}
