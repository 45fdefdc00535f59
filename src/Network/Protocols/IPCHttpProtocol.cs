/*
 * Dispatches a parsed HTTP-style message that arrives on a data channel, deciding its kind from
 * the first token of the request or status line. On the service side, a request is routed through
 * the path segments of its URI to a service container and an instance, and the service runs it
 * with this protocol object passed along; a failure there goes back to the sender as a fault. On
 * the client side, requests and every response are handed to the communication channel's
 * registered callbacks. One-way messages are invoked on the client side and discarded on the
 * service side. The fields _svcContainerName, _svcName and _sid record the container, service and
 * instance of the latest dispatch.
 */
namespace Welrano.Net.Network.Protocols
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using Welrano.Net.ServiceFramework;
    using System.Reflection;
    using Welrano.Net.LoggingFramework;

    /// <summary>
    /// Protocol implementation that supports marshalling service invocations between an offline
    /// client and a service that is running in a separate process. The client process should
    /// provide asynchronous service invocations through a runtime generated service proxy interface.
    /// Plug this protocol into a DataChannel associated to a CommunicationChannel to negotiate
    /// service invocations between a client and a service that is running in a separate process.
    /// </summary>
    public class IPCHttpProtocol : HttpProtocol
    {
        /// <summary>
        /// The main method that acts on messages for processing.
        /// </summary>
        /// <param name="msg">A Message object to be processes.</param>
        public override void HandleMessage(Message msg)
        {
            // Tokens of the message's first line as split by the parser; index 0 decides the
            // message kind, and for a request index 1 holds the URI path.
            List<StringBuilder> requestResponseLine = msg.TokenDataMap[MessageState.RequestResponseLine];

            // A first token equal to HttpHeaders.GetMethod marks a request, one equal to
            // HttpHeaders.Protocol marks a response, and anything else is treated as one-way.
            if (HeaderComparer.CompareHeaders(HttpHeaders.GetMethod, Encoding.ASCII.GetBytes(requestResponseLine[0].ToString())))
            {
                msg.MessageFormat = MessageFormatType.Request;
            }
            else if (HeaderComparer.CompareHeaders(HttpHeaders.Protocol, Encoding.ASCII.GetBytes(requestResponseLine[0].ToString())))
            {
                msg.MessageFormat = MessageFormatType.Response;
            }
            else
            {
                msg.MessageFormat = MessageFormatType.OneWay;
            }

            switch (msg.MessageFormat)
            {
                case MessageFormatType.Request:

                    // Only the process in the Service role runs requests; in the other role a
                    // request is a call coming from the service and goes to the channel's
                    // listeners instead.
                    if (_channel._commChannel.Role == Role.Service)
                    {
                        try
                        {
                            if (LoggerSink.IsTraceEnabled)
                            {
                                LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                    LogMessageSeverity.Trace,
                                    "Processing Message Request [DataChannel={0}][MessageHash={1}][MessageSize={2}]",
                                    _channel.Name,
                                    msg.GetHashCode(),
                                    msg.BodyLength);
                            }

                            // The URI path is split on '/', so "/Orders/Billing/IBilling/42" gives
                            // "", "Orders", "Billing", "IBilling" and "42"; index 1 names the
                            // container, 2 and 3 are passed as service and interface names, and 4
                            // is the instance id.
                            string[] inTokens = requestResponseLine[1].ToString().Split('/');

                            string sid = GetSID(msg);

                            IServiceContainer svcContainer = ServiceContainerFactory.Instance.GetServiceContainer(inTokens[1], "Welrano.Net.ServiceContainer.InProcess");
                            _svcContainerName = svcContainer.Name;

                            // When GetSID finds no SID in the message, the instance id comes from
                            // the fifth path segment and the container is told to use it; a path
                            // with fewer segments then throws, and the sender is answered with a
                            // fault.
                            bool bUseSID = (sid == null);

                            if (bUseSID)
                            {
                                sid = inTokens[4];
                            }

                            IServiceInstance svc = svcContainer.GetService(inTokens[2], inTokens[3], sid, bUseSID);
                            _svcName = svc.ServiceName;
                            _sid = svc.InstanceID;

                            svc.InvokeMethod(
                                sid,
                                msg,
                                ServiceMethodInvocationType.RequestResponse,
                                this,
                                svc.InstanceID
                                );

                            // The message is uninitialised as soon as InvokeMethod returns and the
                            // local reference is cleared, so nothing after this point may use msg.
                            msg.UnInitialize();
                            msg = null;

                            if (LoggerSink.IsTraceEnabled)
                            {
                                LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                    LogMessageSeverity.Trace,
                                    "Processing Service Method [InstanceID ={0}]",
                                    svc.InstanceID);
                            }
                        }
                        catch (Exception e)
                        {
                            if (LoggerSink.IsErrorEnabled)
                            {
                                LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                    LogMessageSeverity.Error,
                                    "Exception occurred [Message={0}][Trace={1}]",
                                    e.Message,
                                    e.StackTrace);
                            }

                            // Errors in routing or invocation are not rethrown; the sender
                            // receives a fault built from the exception instead.
                            this.SendFault(e);
                        }
                    }
                    else
                    {
                        // Notify the callback function.
                        try
                        {
                            if (LoggerSink.IsTraceEnabled)
                            {
                                LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                    LogMessageSeverity.Trace,
                                    "Processing Callback Message Request [DataChannel={0}][MessageHash={1}][MessageSize={2}]",
                                    _channel.Name,
                                    msg.GetHashCode(),
                                    msg.BodyLength);
                            }

                            // On the client side the request is passed to the callbacks that the
                            // communication channel holds for requests, such as an
                            // OutProcessServiceContainer registered during Initialize.
                            _channel._commChannel.NotifyHandleMessage(msg, MessageFormatType.Request);
                        }
                        catch (Exception e)
                        {
                            // Callback failures are only logged; unlike the service path, no fault
                            // is sent back.
                            if (LoggerSink.IsErrorEnabled)
                            {
                                LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                    LogMessageSeverity.Error,
                                    "Exception occurred [Message={0}][Trace={1}]",
                                    e.Message,
                                    e.StackTrace);
                            }
                        }
                    }

                    break;

                case MessageFormatType.Response:

                    // Notify the callback function.
                    try
                    {
                        if (LoggerSink.IsTraceEnabled)
                        {
                            LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                LogMessageSeverity.Trace,
                                "Processing Message Response [DataChannel={0}][MessageHash={1}][MessageSize={2}]",
                                _channel.Name,
                                msg.GetHashCode(),
                                msg.BodyLength);
                        }

                        // Responses go to the channel callbacks whatever this side's role is.
                        _channel._commChannel.NotifyHandleMessage(msg, MessageFormatType.Response);
                    }
                    catch (Exception e)
                    {
                        if (LoggerSink.IsErrorEnabled)
                        {
                            LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                LogMessageSeverity.Error,
                                "Exception occurred [Message={0}][Trace={1}]",
                                e.Message,
                                e.StackTrace);
                        }
                    }

                    break;

                case MessageFormatType.OneWay:

                    if (LoggerSink.IsTraceEnabled)
                    {
                        LoggerSink.Log(MethodBase.GetCurrentMethod(),
                            LogMessageSeverity.Trace,
                            "Processing OneWay Message Request [DataChannel={0}][MessageHash={1}][MessageSize={2}]",
                            _channel.Name,
                            msg.GetHashCode(),
                            msg.BodyLength);
                    }

                    // Only the client side invokes one-way messages; on the service side the
                    // message is uninitialised and dropped.
                    if (_channel._commChannel.Role == Role.Client)
                    {
                        string[] inTokens = requestResponseLine[1].ToString().Split('/');

                        // Console output, not LoggerSink, records the incoming URI and, below, the
                        // resolved service name and instance id.
                        Console.WriteLine("Received oneway service request. URI: {0}", requestResponseLine[1].ToString());

                        // Unlike the request path, the container is looked up by name alone, the
                        // service is asked for with no instance id and useSID false, and no
                        // protocol object is passed; this branch has no try block, so its
                        // exceptions reach the caller.
                        IServiceContainer svcContainer = ServiceContainerFactory.Instance.GetServiceContainer(inTokens[1]);
                        _svcContainerName = svcContainer.Name;

                        IServiceInstance svc = svcContainer.GetService(inTokens[2], inTokens[3], null, false);
                        _svcName = svc.ServiceName;
                        _sid = svc.InstanceID;

                        Console.WriteLine("SvcName: {0}, SID: {1}", _svcName, _sid);

                        svc.InvokeMethod(
                            null,
                            msg,
                            ServiceMethodInvocationType.OneWay,
                            null,
                            svc.InstanceID
                            );

                        msg.UnInitialize();
                        msg = null;
                    }
                    else
                    {
                        msg.UnInitialize();
                    }

                    break;
            }
        }
    }
}
