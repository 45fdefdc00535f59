/*
 * Parses the raw bytes that a data channel queues as received packets into HTTP-style messages,
 * then dispatches them. GetMessages runs a byte-by-byte state machine over the start line, then
 * the header lines, then a body sized by Content-Length; its state lives in fields, so one message
 * can span several packets and several calls. HandleMessage routes each finished message by its
 * first token: requests go to a service instance or a client callback, responses go to a waiting
 * thread through ResponseEvent and ResponseMessage, and anything else is counted and released.
 * Service results return through OnResponse, which frames them as an HTTP 200 reply, and failures
 * take the same path through SendFault. Close releases the service instance, the pending messages
 * and the registered controlled object.
 */
#region Using

using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using Welrano.Net.Control;
using Welrano.Net.LoggingFramework;
using Welrano.Net.ServiceFramework;


#endregion

namespace Welrano.Net.Network.Protocols
{
    /// <summary>
    /// Parse state for one channel lives in the fields below, so Channel must be set before
    /// GetMessages is first called.
    /// </summary>
    public class HttpProtocol : IProtocol, IMethodResultHandler
    {
        #region Ctor
		/// <summary>
		/// Registers the controlled object that holds this parser's message counters; Close removes
		/// it again by type and ID. The field initializer has already built _co when this body
		/// runs.
		/// </summary>
		public HttpProtocol()
		{
			if(LoggerSink.IsTraceEnabled)
			{
				LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace);
			}

			ControlCenter.Instance.AddControlledObject(_co);
		}

		#endregion
	
		#region Public Methods
		/// <summary>
		/// Scans the channel's received packets, starting just past the last one already consumed,
		/// and returns every message that those packets complete. The returned list is the same
		/// instance on every call and is cleared at the start, so callers must take what they need
		/// before calling again. Packets that belong to completed messages are removed from the
		/// channel's list. A packet that still holds bytes of the next message is trimmed in place
		/// and kept.
		/// </summary>
		public List<Message> GetMessages()
		{
			try
			{
				// Runs on the first call only; each later message is started by
				// InitMessageProcessingState after the previous one completes.
				if(_msg == null)
				{
					if(LoggerSink.IsTraceEnabled)
					{
						LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Initializing _msg object for checking new message");
					}
					
					_msg					= new Message(_channel);
					_msg.State				= MessageState.RequestResponseLine;
					_msg.TokenDataMap		= new Dictionary<MessageState, List<StringBuilder>>();
					_msg.TokenDataMap.Add(_msg.State, new List<StringBuilder>());														
				}
				
				_msgList.Clear();

				// Read once, so packets appended during the scan are left for the next call; the
				// removal arithmetic below also uses this snapshot.
				int count = _channel.ReceivedDataReadPacketList.Count;

				if(LoggerSink.IsSystemDebugEnabled)
				{
					LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "NDRP Packet count [{0}]", count);
				}

				NetworkDataReadPacket ndrpExtra	= null;
				
				bool msgFound					= false;
				// Index of the packet in which the latest message ended; stays -1 while no message
				// ends in this call.
				int ndrpInUseIdx				= -1;

				bool moveAlongNDRP				= false;
				bool removeCurrentNDRP			= false;
				bool breakForByteAdjustment		= false;

				// Packets up to _lastVerifiedPacketIndex were already folded into the parse state
				// on an earlier call, so they are not read twice.
				int startIndex					= _lastVerifiedPacketIndex >= 0 ? (_lastVerifiedPacketIndex + 1) : 0;


				if(LoggerSink.IsSystemDebugEnabled)
				{
					LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "_lastVerifiedPacketIndex [{0}], startIndex [{1}]", _lastVerifiedPacketIndex, startIndex);
				}
				
				for(int i = startIndex; i < count; i++)
				{
					if(LoggerSink.IsSystemDebugEnabled)
					{
						LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Processing NDRP Packet [{0}]", i);
					}
				
					NetworkDataReadPacket ndrp	= _channel.ReceivedDataReadPacketList[i];

					byte[] buffer				= ndrp.DataPacketBuffer;

					int length					= ndrp.ByteLength;

					for(int j = 0; j < length; j++)
					{
						// Body bytes are only counted, not tokenized; the packet itself is later
						// attached to the message.
						if(_msg.State == MessageState.BodyLine)
						{
							// Fires on the body's last byte without counting it. With BodyLength
							// 12, _bytesRead is 11 when j points at the twelfth byte, and 11 >=
							// 11. With BodyLength 0 the test is 0 >= -1, which is true on the
							// first byte seen, and that byte belongs to the next message.
							if(_bytesRead >= (_msg.BodyLength - 1))
							{
								if(LoggerSink.IsSystemDebugEnabled)
								{
									LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "[DataChannelName: {0}] Found Message. _bytesRead [{1}], _msg.BodyLength [{2}]", _channel.Name, _bytesRead, _msg.BodyLength);
								}
								
								msgFound = true;
								
								// A packet that ends with the body's last byte belongs to the message whole
								moveAlongNDRP = (_msg.BodyLength > 0);

								// The packet holds more than this body: bytes 0..j go into a new
								// packet for this message, and the rest moves to the front of the
								// current packet. Example: length 20 and j 7 give an 8-byte extra
								// packet and leave 12 bytes in ndrp.
								if((_msg.BodyLength > 0) && (j >= 0) && ((j + 1) < length))
								{
									if(LoggerSink.IsSystemDebugEnabled)
									{
										LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "[DataChannelName: {0}] Adjusting NDRP [{1}]. Current Byte Index [{2}], Current Byte [{3}], NDRP Length [{4}]", _channel.Name, i, j,  (char)buffer[j], length);
									}
									
									// The channel supplies the packet object, and its buffer is
									// replaced by one sized exactly to the message's share.
									ndrpExtra					= _channel.GetNetworkDataReadPacket();
									
									ndrpExtra.DataPacketBuffer	= new byte[j + 1];
									
									ndrpExtra.ByteLength		= j + 1;

									for(int k = 0; k <= j; k++)
									{
										ndrpExtra.DataPacketBuffer[k]	= buffer[k];
									}

									int m						= j + 1;
									int n						= 0;

									// Shifts the remaining bytes left in place; the buffer keeps
									// its size and only ByteLength shrinks.
									while(m < length)
									{
										buffer[n]				= buffer[m];
										
										m++;
										n++;
									}
									
									ndrp.ByteLength				= length - (j + 1);
								}
								else if(_msg.BodyLength == 0)
								{
									// No body: the packet holds the next message from j on, so it is kept and read again
									ndrpExtra					= new NetworkDataReadPacket(0, _channel);
								}

								break;
							}

							// Counts one body byte; moveAlongNDRP records that this packet carries
							// body data and must be added to the message.
							_bytesRead++;

							moveAlongNDRP = true;

							_prevByte = buffer[j];

							continue;
						}

						// Ends the current token at the state's delimiter or at CR and stores it
						// under the current state. Only the first delimiter after text ends a
						// token; a delimiter that directly follows another falls through and is
						// kept as text of the next token.
						if(((buffer[j] == this.GetTokenChar()) || (buffer[j] == (byte)CharCodes.CR)) && (_tokenSeen == false))
						{
							_tokenSeen			= true;
							
							this.AddTokenInfo(_sbTokenInfo);						

							_sbTokenInfo		= new StringBuilder();

							_prevByte			= buffer[j];

							continue;
						}
					
						// LF ends a line only when CR came just before it, even across a packet
						// boundary. ProcessTokens then decides from the gathered tokens whether to
						// change state, and the per-line token count restarts at zero.
						if(buffer[j] == (byte)CharCodes.LF)
						{
							if(_prevByte == (byte)CharCodes.CR)
							{
								this.ProcessTokens();
								_processedTokenCount = 0;

								// True only when the blank line that ends the headers was just
								// read.
								if(_msg.State == MessageState.BodyLine)
								{
									// Bytes after the blank line are moved to the buffer's front
									// and the packet is shortened. The packet is then read again
									// from index 0 in body state, so none of the head's bytes
									// reach the message's packets.
									if((j + 1) < length)
									{
										int p			= j + 1;

										int q			= 0;

										while(p < length)
										{
											buffer[q]	= buffer[p];
											
											p++;
											q++;
										}
										
										ndrp.ByteLength	= length - (j + 1);

										breakForByteAdjustment = true;

										break;
									}

									if(_msg.BodyLength > 0)
									{
										// It will come here if the first packet already
										// contains Content-Length field but this msg. body length
										// > _msg.BodyLength. So need to add the rest of the body
										// as next NDRP.
										
										break;
									}

									// The head ends exactly at the packet's end and there is no
									// body, so the message is complete and owns no data packets.
									msgFound = true;
								
									break;
								}
							}

							_prevByte			= buffer[j];

							continue;
						}
						
						// Any ordinary byte reopens token splitting and is kept as text; the cast
						// keeps each byte as one char.
						_tokenSeen			= false;

						_sbTokenInfo.Append((char)buffer[j]);						

						_prevByte			= buffer[j];
					}

					// Marks each packet read without completing a message as consumed; a later
					// call starts after it, while _msg keeps the partial state.
					if(!msgFound) 
					{
						_lastVerifiedPacketIndex = i;

						if(LoggerSink.IsSystemDebugEnabled)
						{
							LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Setting _lastVerifiedPacketIndex value to [{0}].", _lastVerifiedPacketIndex);
						}
					}

					// Re-reads the same packet, which now holds only the bytes after the head.
					if(breakForByteAdjustment)
					{
						breakForByteAdjustment = false;

						i--;

						continue;
					}

					if(msgFound)
					{
						msgFound				= false;
						
						// Packets up to this index are released once the scan ends.
						ndrpInUseIdx			= i;
						
						// The message ended inside this packet. Either its final bytes were split
						// off into ndrpExtra, or, with no body, it owns no bytes of this packet.
						// The packet is then read again from the start for the next message, and
						// removeCurrentNDRP keeps it out of the removal below.
						if(ndrpExtra != null)
						{
							removeCurrentNDRP = true;

							i--;

							_msg.AddDataPacket(ndrpExtra);
							
							ndrpExtra			= null;

							moveAlongNDRP		= false;
						}
						else
						{
							// The packet ends with the message's last body byte, so the whole
							// packet belongs to the message.
							if(moveAlongNDRP)
							{
								_msg.AddDataPacket(ndrp);

								moveAlongNDRP = false;
							}

							removeCurrentNDRP = false;
						}

						_msgList.Add(_msg);

						// Starts a fresh message with fresh counters for the bytes that follow;
						// _sbTokenInfo is emptied here because that method does not reset it.
						this.InitMessageProcessingState();

						_sbTokenInfo.Length	= 0;

						continue;
					}
					else if(_msg.State == MessageState.BodyLine)
					{
						if(moveAlongNDRP)
						{
							_msg.AddDataPacket(ndrp);
						}

						continue;
					}					
				}
				
				if(ndrpInUseIdx >= 0)
				{
					// A packet that still holds leftovers of the next message stays in the list.
					// If a message ends in packet 2 with leftovers, RemoveRange(0, 2) runs and the
					// trimmed packet becomes index 0.
					ndrpInUseIdx = removeCurrentNDRP ? (ndrpInUseIdx - 1) : ndrpInUseIdx;

					if(ndrpInUseIdx >= 0)
					{

						_channel.ReceivedDataReadPacketList.RemoveRange(0, (ndrpInUseIdx + 1));

						if(_channel.ReceivedDataReadPacketList.Count <= 0)
						{
							_channel.ReceivedDataReadPacketList.Clear();

							if(LoggerSink.IsSystemDebugEnabled)
							{
								LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "[DataChannel Name: {0}] Cleared RDRP list. List Count [{1}].", _channel.Name, _channel.ReceivedDataReadPacketList.Count);
							}
						}

						// Re-bases the consumed index onto the shortened list, because packets
						// scanned after the last message are already in the parse state. Example:
						// count 5 with the message ending in packet 2 leaves 2 packets and sets
						// index 1; ending in packet 4 sets -1.
						_lastVerifiedPacketIndex = (count - (ndrpInUseIdx + 1)) - 1;

						if(LoggerSink.IsSystemDebugEnabled)
						{
							LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "[DataChannel Name: {0}] Removed [{1}] NDRP packets. Setting _lastVerifiedPacketIndex value to [{2}].", _channel.Name, (ndrpInUseIdx + 1), _lastVerifiedPacketIndex);
						}
					}
				}

				return _msgList;
			}
			catch(Exception ex)
			{
				if(LoggerSink.IsErrorEnabled)
				{
					LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Error, ex.Message);
				}

				// The exception is logged and rethrown, and the parse fields are left as they were
				// when it occurred.
				throw;
			}
		}

		/// <summary>
		/// Classifies msg by its first start-line token and handles it on the calling thread; the
		/// start-line token list must hold at least one entry.
		/// </summary>
		public virtual void HandleMessage(Message msg)
		{
			List<StringBuilder> sbHeadersFirstLine	= msg.TokenDataMap[MessageState.RequestResponseLine];

			// A first token equal to the GET method marks a request, and one equal to the protocol
			// token marks a response. Any other first token is handled as one-way.
			if(HeaderComparer.CompareHeaders(HttpHeaders.GetMethod, ASCIIEncoding.ASCII.GetBytes(sbHeadersFirstLine[0].ToString())))
			{
				msg.MessageFormat = MessageFormatType.Request;
			}
			else if(HeaderComparer.CompareHeaders(HttpHeaders.Protocol, ASCIIEncoding.ASCII.GetBytes(sbHeadersFirstLine[0].ToString())))
			{
				msg.MessageFormat = MessageFormatType.Response;
			}
			else
			{
				msg.MessageFormat = MessageFormatType.OneWay;
			}
			
			switch(msg.MessageFormat)
			{
				case MessageFormatType.Request:
				{
					// On the service side the request path selects the container and the service;
					// on the client side the request is a callback into a local proxy.
					if(_channel._commChannel.Role == Role.Service)
					{
						try
						{
							if(LoggerSink.IsTraceEnabled)
							{
								LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Processing Message Request [DataChannel={0}][MessageHash={1}][MessageSize={2}]", _channel.Name, msg.GetHashCode(), msg.BodyLength);
							}

							long count				= 0;

							// The counters are properties on the controlled object; an absent
							// property counts from 0.
							object countVar			= _co.GetProperty("RequestMessages");
							
							if(countVar != null)
							{
								count				= Convert.ToInt64(countVar);
							}

							count++;

							_co.SetProperty("RequestMessages", count, true);

							// The path is split on '/', so "/Calc/Math/Add" gives ["", "Calc",
							// "Math", "Add"]. Index 1 names the container, and 2 and 3 go to
							// GetService. A path with fewer segments throws here and is answered
							// by SendFault.
							string[] inTokens		= sbHeadersFirstLine[1].ToString().Split('/');

							// The SID is read from the SOAP header in the body and is null when
							// there is none.
							string sid				= GetSID(msg);

							IServiceContainer serviceContainer	= ServiceContainerFactory.Instance.GetServiceContainer(inTokens[1]);

							// These values are kept so Close can shut the instance and SendFault
							// can put its ID in the fault header.
							_svcContainerName		= serviceContainer.Name;
							
							IServiceInstance svc	= serviceContainer.GetService(inTokens[2], inTokens[3], sid, false);

							_svcName				= svc.ServiceName;

							_sid					= svc.InstanceID;

							// This object is passed as the result handler, so the result returns
							// through OnResponse; msg is released once the call returns.
							svc.InvokeMethod(sid, msg, ServiceMethodInvocationType.RequestResponse, this, _sid);

							msg.UnInitialize();

							msg = null;

							if(LoggerSink.IsTraceEnabled)
							{
								LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Processing Service Method [InstanceID ={0}]", svc.InstanceID);
							}
						}
						catch(Exception ex)
						{
							if(LoggerSink.IsErrorEnabled)
							{
								LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Error, "Exception occurred [Message={0}][Trace={1}]", ex.Message, ex.StackTrace);
							}

							// Any failure in lookup or invocation goes back to the peer as a SOAP
							// fault and is not propagated.
							this.SendFault(ex);
						}
					}
					else
					{
						try
						{
							if(LoggerSink.IsTraceEnabled)
							{
								LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Processing Callback Message Request [DataChannel={0}][MessageHash={1}][MessageSize={2}]", _channel.Name, msg.GetHashCode(), msg.BodyLength);
							}

							// On the client side, callback failures are only logged.
							MessageStream ms		= new MessageStream(msg);
							
							string sid				= GetSID(msg);

							ClientCallbackProxyManager.Instance.InvokeCallbackInterfaceMethod(sid, ms);

							ms.Close();
							
							ms						= null;
						}
						catch(Exception ex)
						{
							if(LoggerSink.IsErrorEnabled)
							{
								LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Error, "Exception occurred [Message={0}][Trace={1}]", ex.Message, ex.StackTrace);
							}
						}
					}

					break;
				}

				case MessageFormatType.Response:
				{
					try
					{
						if(LoggerSink.IsTraceEnabled)
						{
							LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Processing Message Response [DataChannel={0}][MessageHash={1}][MessageSize={2}]", _channel.Name, msg.GetHashCode(), msg.BodyLength);
						}

						long count				= 0;

						object countVar			= _co.GetProperty("ResponseMessages");
						
						if(countVar != null)
						{
							count				= Convert.ToInt64(countVar);
						}

						count++;

						_co.SetProperty("ResponseMessages", count, true);


						// Stored before the event is set, so a thread woken by ResponseEvent finds
						// the message in ResponseMessage. The event is manual-reset and stays
						// signalled until something resets it.
						_responseMessage = msg;
					
						_responseEvent.Set();
					}
					catch(Exception ex)
					{
						if(LoggerSink.IsErrorEnabled)
						{
							LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Error, "Exception occurred [Message={0}][Trace={1}]", ex.Message, ex.StackTrace);
						}
					}
					
					break;
				}
				
				case MessageFormatType.OneWay:
				{
					if(LoggerSink.IsTraceEnabled)
					{
						LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Processing OneWay Message Request [DataChannel={0}][MessageHash={1}][MessageSize={2}]", _channel.Name, msg.GetHashCode(), msg.BodyLength);
					}

					long count					= 0;

					object countVar				= _co.GetProperty("OneWayMessages");
					
					if(countVar != null)
					{
						count					= Convert.ToInt64(countVar);
					}

					count++;

					_co.SetProperty("OneWayMessages", count, true);

					// One-way messages are counted and released with no further handling.
					msg.UnInitialize();
					
					break;
				}

				default:
				{
					break;
				}
			}
		}
		
		/// <summary>
		/// Event that is set when a response message has been received
		/// </summary>
		public ManualResetEvent ResponseEvent
		{
			get
			{
				return _responseEvent;
			}
		}
		
		/// <summary>
		/// Returns the last response handled; each later response replaces it, and Close clears it.
		/// </summary>
		public Message ResponseMessage
		{
			get
			{
				return _responseMessage;
			}
		}
		
		/// <summary>
		/// Every parse and send step reads this channel, so it must be set before GetMessages,
		/// OnResponse or OnRequest runs.
		/// </summary>
		public DataChannel Channel
		{
			get
			{
				return _channel;
			}
			set
			{
				_channel = value;
			}
		}

		#region IProtocol Members
		/// <summary>
		/// Gets or sets name of the protocol parser object
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		#endregion

		#region IAsyncObject Members

		/// <summary>
		/// Shuts the service instance opened by the last service request, then releases the
		/// parser's state. The response event is set before it is closed so that any waiting thread
		/// wakes; afterwards ResponseEvent returns null.
		/// </summary>
		public void Close()
		{
			if(LoggerSink.IsTraceEnabled)
			{
				LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace);
			}

			if(_svcContainerName != null)
			{
				Console.WriteLine("Closing SVC {0} SID {1}", _svcName, _sid);
				
				ServiceContainerFactory.Instance.GetServiceContainer(_svcContainerName).CloseService(_svcName, _sid);
			}

			_name				= null;
		
			_channel			= null;
			
			// Messages from the last GetMessages result are uninitialized here, so callers must be
			// finished with them before Close.
			this.ClearInternalMsgList();
			
			_responseEvent.Set();
			_responseEvent.Close();
			_responseEvent		= null;

			_responseMessage	= null;

			if(_msg != null)
			{
				_msg.UnInitialize();
			}

			ControlCenter.Instance.DeleteControlledObject(_co.Type, _co.ID);
			
			_co					= null;
		}
		#endregion
		#endregion
		
		#region Private Methods
		/// <summary>
		/// Returns the delimiter for the current state. A space splits the start line; a header
		/// line splits at the first ':' and then at CR, so "Host: a:80" yields "Host" and " a:80",
		/// with the leading space kept. Any other state gets a space.
		/// </summary>
		private char GetTokenChar()
		{
			char tokenChar = ' ';

			switch(_msg.State)
			{
				case MessageState.RequestResponseLine:
				{
					tokenChar = ' ';
				
					break;
				}

				case MessageState.HeaderLine:
				{
					// Only the first ':' of a header line ends the header's name
					tokenChar = (_processedTokenCount == 0) ? ':' : '\r';

					break;
				}
			}

			return tokenChar;
		}
		
		/// <summary>
		/// Reads msg's body as XML without resolving external resources and with namespace handling
		/// off, so element names keep prefixes such as soap:Header. It returns the text of the
		/// first sid element (any case) that follows a header start tag. It returns null if a
		/// header end tag or any body element comes first, or if the document ends.
		/// </summary>
		public static string GetSID(Message msg)
		{
			string sid = null;
			MessageStream stream = null;
			XmlTextReader reader = null;
			try
			{
				stream = new MessageStream(msg);
				reader = new XmlTextReader(stream);
				reader.XmlResolver = null;
				reader.Namespaces = false;

				bool bFound = false;
				bool bFoundHeaderTag = false;

				while(!bFound)
				{
					bool bRead = reader.Read();
					if (!bRead) break;

					// this check is made so as to make sure that this is a header field and not a body field of the message
					// if the body has a header field, it will be classified as such
					string sLocalName = reader.Name;
					if ((sLocalName != null) && ((sLocalName.ToLower().IndexOf(":header") >= 0) || sLocalName.ToLower().Equals("header")))
					{
						if (reader.NodeType != XmlNodeType.EndElement)
						{
							bFoundHeaderTag = true;
							continue;
						}
					}

					if ((sLocalName != null) && (string.Compare(sLocalName, "sid", true) == 0))
					{
						if (!bFoundHeaderTag)
						{
							// A sid element seen before any header start tag is skipped.
							continue;
						}

						reader.Read();
						if (reader.NodeType != XmlNodeType.Text)
						{
							// If the node after sid is not text, the search goes on with the
							// following nodes.
							continue;
						}
					
						sid = reader.Value;

						if (sid == null || sid.Length <= 0)
						{
							// A sid element inside the header with empty text fails the whole
							// lookup.
							throw new Exception("Received invalid SID");
						}

						bFound = true;
						break;
					}
					else if ((sLocalName != null) && (((sLocalName.ToLower().IndexOf(":header") >= 0) || sLocalName.ToLower().Equals("header")) && reader.NodeType == XmlNodeType.EndElement) || (sLocalName != null) && ((sLocalName.ToLower().IndexOf(":body") >= 0) || sLocalName.ToLower().Equals("body")))
					{
						break;
					}
				}
			}
			catch(Exception)
			{
				throw;
			}
			finally
			{
				// Both readers are closed on every exit, including when an exception is thrown.
				if (reader != null) reader.Close();
				if (stream != null) stream.Close();
			}

			return sid;
		}
		
		private bool HasToken(byte[] token, List<TokenInfo> tokenList)
		{
			return true;
		}
		
		/// <summary>
		/// Runs at each CRLF and decides, from the tokens gathered so far, whether the message
		/// moves to its next state.
		/// </summary>
		private void ProcessTokens()
		{
			switch(_msg.State)
			{
				case MessageState.RequestResponseLine:
				{
					List<StringBuilder> sbFirstLineTokens	= _msg.TokenDataMap[MessageState.RequestResponseLine];
					
					bool move				= false;
					
					if(HeaderComparer.CompareHeaders(HttpHeaders.GetMethod, ASCIIEncoding.ASCII.GetBytes(sbFirstLineTokens[0].ToString())) || HeaderComparer.CompareHeaders(HttpHeaders.IPCMethod, ASCIIEncoding.ASCII.GetBytes(sbFirstLineTokens[0].ToString())))
					{
						// A request start line advances only when it has exactly three tokens;
						// otherwise the message stays in this state and the next line's tokens
						// join the same list.
						if(_processedTokenCount == 3)
						{
							move			= true;
						}
					}
					
					// A response start line advances whatever its token count, so "HTTP/1.1 404
					// Not Found" with four tokens still moves on.
					if(HeaderComparer.CompareHeaders(HttpHeaders.Protocol, ASCIIEncoding.ASCII.GetBytes(sbFirstLineTokens[0].ToString())))
					{
						move				= true;
					}
					
					if(move)
					{
						if(LoggerSink.IsSystemDebugEnabled)
						{
							LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Changing Message State [CurrentState={0}][NewState={1}]", _msg.State.ToString(), MessageState.HeaderLine.ToString());
						}
					
						_msg.State			= MessageState.HeaderLine;
						
						_msg.TokenDataMap.Add(_msg.State, new List<StringBuilder>());					
					}
					
					break;
				}
				
				case MessageState.HeaderLine:
				{
					// A CRLF with no token ended on its line is the blank line that closes the
					// headers.
					if(_processedTokenCount == 0)
					{
						List<StringBuilder> headerTokens				= _msg.TokenDataMap[MessageState.HeaderLine];
						
						byte headerTokencount							= (byte)headerTokens.Count;
						
						int contentLength								= 0;
						
						// Header tokens alternate name and value. The value after a Content-Length
						// name is trimmed and parsed, so "Content-Length" followed by " 12" gives
						// 12. With no such header the body length is 0, and a non-numeric value
						// throws out of GetMessages.
						for(int i = 0; i < headerTokencount; i++)
						{
							if(((i+1) < headerTokencount) && (HeaderComparer.CompareHeaders(HttpHeaders.ContentLength, ASCIIEncoding.ASCII.GetBytes(headerTokens[i].ToString()))))
							{					
								contentLength							= Convert.ToInt32(headerTokens[i+1].ToString().Trim());
								
								break;
							}
						}

						_msg.BodyLength 								= contentLength;

						// Set the msg state to indicate that the msg already found it's 
						// start line & headers, so the next tokens can only be part of 
						// msg. body.
						
						if(LoggerSink.IsSystemDebugEnabled)
						{
							LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Changing Message State [CurrentState={0}][NewState={1}]", _msg.State.ToString(), MessageState.BodyLine.ToString());
						}
						
						_msg.State										= MessageState.BodyLine;
					}
			
					break;
				}
			}
		}
		
		/// <summary>
		/// Stores a finished token under the current state and counts it; that count drives
		/// GetTokenChar and the start-line check.
		/// </summary>
		private void AddTokenInfo(StringBuilder sbTokenInfo)
		{
			if(LoggerSink.IsSystemDebugEnabled)
			{
				LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.SystemDebug, "Adding token to token data map [DataChannelName={0}][MsgState={1}][TokeInfo={2}]", _channel.Name, _msg.State.ToString(), sbTokenInfo.ToString());
			}

			_msg.TokenDataMap[_msg.State].Add(sbTokenInfo);			
			
			_processedTokenCount++;
		}
		
		/// <summary>
		/// Starts a new message and resets the per-message cursor. _prevByte gets a value other
		/// than CR so a leading LF is not taken as a line end, and the consumed index is -1 until
		/// GetMessages re-bases it.
		/// </summary>
		private void InitMessageProcessingState()
		{
			if(LoggerSink.IsTraceEnabled)
			{
				LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Initializing _msg object for checking new message");
			}
			
			_msg											= new Message(_channel);
			
			_msg.State										= MessageState.RequestResponseLine;
			
			_msg.TokenDataMap								= new Dictionary<MessageState, List<StringBuilder>>();
			
			_msg.TokenDataMap.Add(_msg.State, new List<StringBuilder>());														
			
			_lastVerifiedPacketIndex						= -1;
			
			_processedTokenCount							= 0;
			
			_bytesRead										= 0;

			_prevByte										= 0x30;
		}
		
		/// <summary>
		/// Releases every message from the last GetMessages result and empties the list.
		/// </summary>
		private void ClearInternalMsgList()
		{
			if(_msgList != null)
			{
				for(int i = 0; i < _msgList.Count; i++)
				{
					Message msg		= _msgList[i];
				
					msg.UnInitialize();
				}

				_msgList.Clear();
			}
			
		}

		/// <summary>
		/// Answers a request that failed with ex by a SOAP fault, carrying the SIDHeader of the
		/// service instance that ran.
		/// </summary>
		protected void SendFault(Exception ex)
		{
			StringBuilder sb		= new StringBuilder(255);
			
			sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">");
			
			// The SID header is left out only while no service instance has been resolved on this
			// parser.
			if(_sid != null && _sid.Length > 0)
			{							
				sb.Append("<soap:Header><SIDHeader xmlns=\"http://tempuri.org/\"><sid>");
				sb.Append(_sid);
				sb.Append("</sid></SIDHeader></soap:Header>");
			}

		   
			sb.Append("<soap:Body>");
			
			sb.Append(ServiceException.GetServiceException(ex, "Server", "soap").GetFaultXml());

			sb.Append("</soap:Body></soap:Envelope>");


			// The stream starts at position 0, which OnResponse needs because it reads Length
			// bytes from the current position.
			MemoryStream xmlStream		= new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
			
			sb.Length					= 0;
	
			// The fault goes out through the normal reply path, so it is sent with status 200.
			this.OnResponse(xmlStream, _sid);
		}
		#endregion

		#region IMethodResultHandler Members

		/// <summary>
		/// Frames responseXml as an HTTP/1.1 200 reply whose Content-Length is the stream's length,
		/// then sends header and body as one buffer. The stream must support Length and be
		/// positioned at its start. Failures are logged and not rethrown, and the stream is closed
		/// in every case.
		/// </summary>
		public void OnResponse(System.IO.Stream responseXml, object callerObject)
		{ 
			try
			{
				System.Text.StringBuilder response = new StringBuilder();
				response.Append("HTTP/1.1");
				response.Append(' ');
				response.Append("200");
				response.Append(' ');
				response.Append("OK");
				response.Append('\r');
				response.Append('\n');
				response.Append("Content-Length:");
				response.Append(responseXml.Length);
				response.Append('\r');
				response.Append('\n');
				response.Append("Content-Type:text/xml; charset=utf-8");
				response.Append('\r');
				response.Append('\n');
				response.Append('\r');
				response.Append('\n');

				// The header text is all ASCII, so its UTF-8 bytes match its characters one for
				// one.
				byte[] headerBuff = Encoding.UTF8.GetBytes(response.ToString());
				byte[] completeBuff = new byte[headerBuff.Length + responseXml.Length];
				for (int i = 0; i < headerBuff.Length; i++) completeBuff[i] = headerBuff[i];
				responseXml.Read(completeBuff, headerBuff.Length, (int)responseXml.Length);

				_channel.SendMessage(completeBuff, MessageType.OneWay);

				if(LoggerSink.IsTraceEnabled)
				{
					LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Trace, "Completed Processing Service Method [InstanceID ={0}]", callerObject.ToString());
				}

				responseXml.Close();
			}
			catch (Exception ex)
			{
				if(LoggerSink.IsErrorEnabled)
				{
					LoggerSink.Log(MethodInfo.GetCurrentMethod(), LogMessageSeverity.Error, ex.Message);
				}
			}
			finally
			{
			responseXml.Close();}
		}

		#endregion

        #region Implemented Members

        /// <summary>
        /// Rebuilds the message's head from its tokens and sends it, followed by the body, as one
        /// buffer. Start-line tokens are rejoined with single spaces. Header tokens are taken in
        /// name and value pairs rejoined with ':', so each value keeps the leading space it was
        /// parsed with. An odd number of header tokens throws when the last pair is read.
        /// </summary>
        public void OnRequest(Message msg)
        {
            System.IO.Stream bodyStream = new MessageStream(msg);
            // The parser keeps each byte as one char, so each char goes back as its one byte.
            Encoding latin1 = Encoding.GetEncoding(28591);

            System.IO.MemoryStream headersStream = new System.IO.MemoryStream(msg.BodyLength + 100);
            List<StringBuilder> startLineToks = msg.TokenDataMap[MessageState.RequestResponseLine];
            for (int i = 0; i < startLineToks.Count; i++) {
                string tok = startLineToks[i].ToString();
                headersStream.Write(latin1.GetBytes(tok), 0, tok.Length);
                if ((i + 1) < startLineToks.Count) {
                    headersStream.WriteByte((byte)' ');
                }
            }
            headersStream.WriteByte((byte)CharCodes.CR);
            headersStream.WriteByte((byte)CharCodes.LF);

            List<StringBuilder> headerLineToks = msg.TokenDataMap[MessageState.HeaderLine];
            for (int i = 0; i < headerLineToks.Count; i += 2) {
                string tok = headerLineToks[i].ToString();
                headersStream.Write(latin1.GetBytes(tok), 0, tok.Length);
                headersStream.WriteByte((byte)':');
                tok = headerLineToks[i + 1].ToString();
                headersStream.Write(latin1.GetBytes(tok), 0, tok.Length);
                headersStream.WriteByte((byte)CharCodes.CR);
                headersStream.WriteByte((byte)CharCodes.LF);
            }
            headersStream.WriteByte((byte)CharCodes.CR);
            headersStream.WriteByte((byte)CharCodes.LF);

            // The body stream yields body bytes only, because GetMessages cuts the head out of the
            // packets before attaching them to the message.
            byte[] completeBuffer = new byte[headersStream.Length + bodyStream.Length];
            headersStream.Seek(0, SeekOrigin.Begin);
            headersStream.Read(completeBuffer, 0, (int)headersStream.Length);
            bodyStream.Read(completeBuffer, (int)headersStream.Length, (int)bodyStream.Length);
            headersStream.Close();
            bodyStream.Close();

            _channel.SendMessage(completeBuffer, MessageType.OneWay);
        }
        #endregion

        /// <summary>
        /// Delegates to the server callback proxy manager and supplies this parser's channel along
        /// with the caller's SID, instance ID and interface type.
        /// </summary>
        public object GetCallbackProxyObject(string containingSID,
            string callbackInstanceID, Type callbackServiceInterfaceType)
        {
            return ServerCallbackProxyManager.Instance.GetCallbackProxyObjectFromSID(containingSID,
                callbackInstanceID, callbackServiceInterfaceType, this._channel);
        }

		#region Data Members
		
		protected string						_name;
		
		protected DataChannel					_channel;
		
		/// <summary>
		/// HandleMessage sets this on each response; Close sets it, closes it and nulls it.
		/// </summary>
		protected ManualResetEvent				_responseEvent						= new ManualResetEvent(false);
		
		protected Message						_responseMessage;
		
		/// <summary>
		/// Index of the last packet whose bytes are already in the parse state; -1 means scanning
		/// starts at packet 0.
		/// </summary>
		protected volatile int					_lastVerifiedPacketIndex			= -1;
		
		/// <summary>
		/// Tokens ended on the current line; it is reset at each CRLF.
		/// </summary>
		protected volatile int					_processedTokenCount;

		/// <summary>
		/// Body bytes counted so far, compared against BodyLength - 1.
		/// </summary>
		protected volatile int					_bytesRead;

		/// <summary>
		/// The previous byte, kept in a field so that CRLF is recognised even when CR and LF arrive
		/// in different packets.
		/// </summary>
		protected volatile byte					_prevByte							= 0x30;

		/// <summary>
		/// Text of the token being built.
		/// </summary>
		protected StringBuilder					_sbTokenInfo						= new StringBuilder();

		/// <summary>
		/// True right after a delimiter ended a token, so the next delimiter does not end an empty
		/// one.
		/// </summary>
		protected bool							_tokenSeen;

        /// <summary>
        /// Holds the RequestMessages, ResponseMessages and OneWayMessages counters.
        /// </summary>
        protected ControlledObject              _co                                 = new ControlledObject("HTTPProtocolObject");
        /// <summary>
        /// The message being parsed; it carries the parse state, the token map and the body length.
        /// </summary>
        protected Message                       _msg;
        /// <summary>
        /// The result list of GetMessages, reused on every call.
        /// </summary>
        protected List<Message>                 _msgList                            = new List<Message>();
        /// <summary>
        /// Set by the last resolved service request and read by Close and SendFault.
        /// </summary>
        protected string                        _svcContainerName;
        protected string                        _svcName;
        protected string                        _sid;
        
		#endregion
	}
}
