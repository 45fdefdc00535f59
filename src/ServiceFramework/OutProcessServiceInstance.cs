/*
 * Relays method invocations over a DataChannel. InvokeMethod rebuilds the request as text: the
 * first-line tokens joined by spaces, then name:value header lines, then a blank line, followed by
 * the message body. It sends all of this as one one-way message. Replies come in through
 * HandleMessage, which passes them to the result handler saved by the latest InvokeMethod. Each
 * instance gets a numeric ID that is unique in the process. After Close, neither method can be
 * used.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Collections.Generic;

using Welrano.Net.Network;
using Welrano.Net.Network.Protocols;

namespace Welrano.Net.ServiceFramework
{
    public class OutProcessServiceInstance : IServiceInstance
    {
        private string _serviceName;
        private string _serviceInterfaceName;
        private DataChannel _dc;
        private IServiceContainer _serviceContainer;
        private IMethodResultHandler _mrh;
        private string _instanceID;
        /// <summary>
        /// Shared by all instances; Interlocked.Increment gives unique IDs across threads, starting
        /// with "1".
        /// </summary>
        private static long _instanceIdentifier;

        public OutProcessServiceInstance(DataChannel dc, string serviceInterfaceName, string serviceName, IServiceContainer serviceContainer)
        {
            _dc = dc;
            _serviceName = serviceName;
            _serviceInterfaceName = serviceInterfaceName;
            _serviceContainer = serviceContainer;
            _mrh = null;

            _instanceID = Interlocked.Increment(ref _instanceIdentifier).ToString();
        }

        #region IServiceInstance Members
        /// <summary>
        /// initData is ignored.
        /// </summary>
        public void Initialize(XmlNode initData)
        {

        }

        public string InstanceID
        {
            get
            {
                return _instanceID;
            }
        }

        public string ServiceName
        {
            get
            {
                return _serviceName;
            }
        }

        public string ServiceInterfaceName
        {
            get
            {
                return _serviceInterfaceName;
            }
        }

        public IServiceContainer ServiceContainer
        {
            get
            {
                return _serviceContainer;
            }
        }

        public void InvokeMethod(string msgSID, Message msg, ServiceMethodInvocationType invcType, IMethodResultHandler mrh, object callerObject)
        {
            // Overwritten on every call, so if calls overlap, replies go to the handler of the
            // most recent one.
            _mrh = mrh;

            // With no msgSID, the instance ID is added to the second first-line token; for
            // example, with token "/x" and ID 3 it becomes "/x/3".
            if (msgSID == null)
                msg.TokenDataMap[MessageState.RequestResponseLine][1].Append("/").Append(_instanceID);

            Stream body = new MessageStream(msg);

            MemoryStream head = new MemoryStream();

            List<StringBuilder> sbls = msg.TokenDataMap[MessageState.RequestResponseLine];
            int i;
            // Tokens are joined by single spaces with no trailing space, then the line ends with
            // CRLF.
            for (i = 0; i < sbls.Count; i++)
            {
                string sbl = sbls[i].ToString();
                head.Write(Encoding.UTF8.GetBytes(sbl), 0, Encoding.UTF8.GetByteCount(sbl));
                if (i < sbls.Count - 1)
                    head.WriteByte((byte)' ');
            }
            head.WriteByte((byte)'\r');
            head.WriteByte((byte)'\n');

            List<StringBuilder> headers = msg.TokenDataMap[MessageState.HeaderLine];
            // The header list alternates name and value, so it must have an even count; for
            // example ["Host", "x"] writes "Host:x" with no space after the colon.
            for (i = 0; i < headers.Count; i += 2)
            {
                string header = headers[i].ToString();
                head.Write(Encoding.UTF8.GetBytes(header), 0, Encoding.UTF8.GetByteCount(header));
                head.WriteByte((byte)':');
                header = headers[i + 1].ToString();
                head.Write(Encoding.UTF8.GetBytes(header), 0, Encoding.UTF8.GetByteCount(header));
                head.WriteByte((byte)'\r');
                head.WriteByte((byte)'\n');
            }
            // The empty line marks the end of the headers, so the body starts right after it.
            head.WriteByte((byte)'\r');
            head.WriteByte((byte)'\n');

            // Head bytes first, then body bytes, copied into a single buffer.
            byte[] buffer = new byte[head.Length + body.Length];
            head.Seek(0, SeekOrigin.Begin);
            head.Read(buffer, 0, (int)head.Length);
            body.Read(buffer, (int)head.Length, (int)body.Length);

            head.Close();
            body.Close();

            // One-way send; any reply arrives later through HandleMessage.
            _dc.SendMessage(buffer, MessageType.OneWay);
        }

        #endregion

        #region IMessageHandler Members
        /// <summary>
        /// Needs a prior InvokeMethod, because _mrh is null until then and again after Close.
        /// </summary>
        public void HandleMessage(Message msg, MessageFormatType msgFmtType)
        {
            if (msgFmtType == MessageFormatType.Response)
                _mrh.OnResponse(new MessageStream(msg), _instanceID);
            else
                _mrh.OnRequest(msg);
        }

        #endregion

        /// <summary>
        /// After this, InvokeMethod and HandleMessage have no channel or handler to use.
        /// </summary>
        public void Close()
        {
            _dc = null;
            _serviceContainer = null;
            _mrh = null;
        }
    }
}
