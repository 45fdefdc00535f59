/*
 * Generates typed proxies for service interfaces and sends their calls. Once per interface,
 * GetProxyType emits a sealed class deriving from ServiceProxy. Each of its methods packs the
 * arguments into an object array, calls the protected Invoke with the method's index, copies
 * by-ref results back and converts the return value. Invoke wraps the call as an HTTP request with
 * a SOAP envelope and sends it on the proxy's channel. A client proxy then blocks on the protocol
 * object's response event and reads a fault, by-ref values and the result from the reply.
 * Initialize must run before any call, and a channel must be available.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml;

using Welrano.Net.Network;
using Welrano.Net.Network.Protocols;
using Welrano.Net.ObjectSerialization;

namespace Welrano.Net.ServiceFramework
{
    /// <summary>
    /// Makes typed proxies: classes generated at run time that implement a service interface on
    /// top of ServiceProxy, which sends each call as a SOAP request.
    /// </summary>
    public class ServiceProxyManager
    {
        #region Private Members
        /// <summary>
        /// A single dynamic module holds every generated proxy; it is created on first use under
        /// the _proxyTypes lock.
        /// </summary>
        private static ModuleBuilder _module;
        private static Hashtable _proxyTypes = new Hashtable();
        #endregion

        #region Public Methods
        /// <summary>
        /// A proxy of the service in the container. initData (proxy/address, proxy/port) says
        /// where Connect goes; without it an "IPCHTTP" proxy uses the current IPC service's
        /// channel.
        /// </summary>
        public object GetClientProxyInstance(Type serviceInterface, string containerName, string serviceName, XmlNode initData, string protocol)
        {
            // No constructor is defined on the generated type, so it gets a default one that calls
            // ServiceProxy's, and Activator uses that.
            ServiceProxy proxy = (ServiceProxy)Activator.CreateInstance(GetProxyType(serviceInterface));
            // Invoke relies on the _methods array set here, so this must run before any interface
            // method is called.
            proxy.Initialize(serviceInterface, containerName, serviceName, initData, protocol);

            return proxy;
        }
        #endregion

        #region Private Methods
        private static Type GetProxyType(Type serviceInterface)
        {
            lock (_proxyTypes)
            {
                Type proxyType = _proxyTypes[serviceInterface] as Type;

                if (proxyType != null)
                {
                    return proxyType;
                }

                if (_module == null)
                {
                    // AssemblyBuilderAccess.Run keeps the assembly in memory only.
                    AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Welrano.Net.ServiceProxies"), AssemblyBuilderAccess.Run);
                    _module = assembly.DefineDynamicModule("Welrano.Net.ServiceProxies");
                }

                // The count suffix keeps names unique, e.g. Proxy.MyNs.ICalc.2 when two types were
                // made before.
                TypeBuilder tb = _module.DefineType("Proxy." + serviceInterface.FullName + "." + _proxyTypes.Count, TypeAttributes.Public | TypeAttributes.Sealed, typeof(ServiceProxy), new Type[] { serviceInterface });
                // Invoke is protected, so it is looked up with NonPublic; generated subclasses may
                // call it.
                MethodInfo invoke = typeof(ServiceProxy).GetMethod("Invoke", BindingFlags.Instance | BindingFlags.NonPublic);
                // The index m emitted below refers to this array; ServiceProxy.Initialize builds
                // its own array with the same GetMethods call, and Invoke looks the method up
                // there.
                MethodInfo[] methods = serviceInterface.GetMethods();

                for (int m = 0; m < methods.Length; m++)
                {
                    ParameterInfo[] ps = methods[m].GetParameters();
                    Type[] paramTypes = new Type[ps.Length];

                    for (int i = 0; i < ps.Length; i++)
                    {
                        paramTypes[i] = ps[i].ParameterType;
                    }

                    // Virtual, NewSlot and Final, together with DefineMethodOverride below, make
                    // this method implement the interface method with the same signature,
                    // including by-ref parameter types.
                    MethodBuilder mb = tb.DefineMethod(methods[m].Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Final, methods[m].ReturnType, paramTypes);
                    ILGenerator il = mb.GetILGenerator();
                    LocalBuilder args = il.DeclareLocal(typeof(object[]));

                    // For example, Add(int a, int b, out int sum) gets a new object[3].
                    il.Emit(OpCodes.Ldc_I4, ps.Length);
                    il.Emit(OpCodes.Newarr, typeof(object));
                    il.Emit(OpCodes.Stloc, args);

                    for (int i = 0; i < ps.Length; i++)
                    {
                        Type type = paramTypes[i].IsByRef ? paramTypes[i].GetElementType() : paramTypes[i];

                        il.Emit(OpCodes.Ldloc, args);
                        il.Emit(OpCodes.Ldc_I4, i);
                        // Argument 0 is this, so parameter i is argument i + 1.
                        il.Emit(OpCodes.Ldarg, i + 1);
                        if (paramTypes[i].IsByRef)
                        {
                            // A by-ref argument is a managed pointer; Ldobj fetches the value it
                            // points to.
                            il.Emit(OpCodes.Ldobj, type);
                        }
                        if (type.IsValueType)
                        {
                            // Boxing lets Stelem_Ref store a value type in the object array; e.g.
                            // an int 5 becomes a boxed Int32.
                            il.Emit(OpCodes.Box, type);
                        }
                        il.Emit(OpCodes.Stelem_Ref);
                    }

                    // The stack holds this, the method index and the array; Invoke leaves its
                    // object result on the stack.
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldc_I4, m);
                    il.Emit(OpCodes.Ldloc, args);
                    il.Emit(OpCodes.Call, invoke);

                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (paramTypes[i].IsByRef)
                        {
                            Type type = paramTypes[i].GetElementType();

                            // After the call, each by-ref slot is written back through its pointer
                            // from args[i], converted by Unbox_Any; for reference types that acts
                            // as a cast, so a null element stays null.
                            il.Emit(OpCodes.Ldarg, i + 1);
                            il.Emit(OpCodes.Ldloc, args);
                            il.Emit(OpCodes.Ldc_I4, i);
                            il.Emit(OpCodes.Ldelem_Ref);
                            il.Emit(OpCodes.Unbox_Any, type);
                            il.Emit(OpCodes.Stobj, type);
                        }
                    }

                    if (methods[m].ReturnType == typeof(void))
                    {
                        // A void method drops Invoke's result so the stack is empty at Ret.
                        il.Emit(OpCodes.Pop);
                    }
                    else
                    {
                        // Unboxes a value-type result, or casts a reference-type one, to the
                        // declared return type.
                        il.Emit(OpCodes.Unbox_Any, methods[m].ReturnType);
                    }

                    il.Emit(OpCodes.Ret);
                    tb.DefineMethodOverride(mb, methods[m]);
                }

                // The type is cached only after CreateType succeeds.
                proxyType = tb.CreateType();
                _proxyTypes[serviceInterface] = proxyType;

                return proxyType;
            }
        }
        #endregion
    }

    /// <summary>
    /// The base of generated proxies: sends a call as a SOAP request over its channel and, for a
    /// client proxy, waits for the response on the channel's protocol object.
    /// </summary>
    public abstract class ServiceProxy : IServiceProxy
    {
        #region Private Members
        private Type _serviceInterface;
        private MethodInfo[] _methods;
        private string _containerName;
        private string _serviceName;
        private XmlNode _initData;
        private string _protocol;
        private string _pathSuffix;
        /// <summary>
        /// Sent as the SIDHeader of each request and replaced by the SID of any response that
        /// carries one, so later calls reach the instance the service created.
        /// </summary>
        private string _serviceInstanceID;
        /// <summary>
        /// true waits for a response to each call; false sends one-way.
        /// </summary>
        private bool _clientProxy = true;
        private string _httpMethod = "POST";
        private DataChannel _channel;
        private NetworkClient _client;
        #endregion

        #region Internal Methods
        internal void Initialize(Type serviceInterface, string containerName, string serviceName, XmlNode initData, string protocol)
        {
            _serviceInterface = serviceInterface;
            // Built with the same GetMethods call as GetProxyType, whose order gave the indices
            // Invoke receives.
            _methods = serviceInterface.GetMethods();
            _containerName = containerName;
            _serviceName = serviceName;
            _initData = initData;
            _protocol = protocol;
        }

        /// <summary>
        /// Sets the instance that calls go to, and the SID that the request path ends with.
        /// </summary>
        internal void SetTarget(string serviceInstanceID, string pathSuffix)
        {
            _serviceInstanceID = serviceInstanceID;
            // A null suffix leaves the path ending at the interface name.
            _pathSuffix = pathSuffix;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Calls the interface method with the given index; by-ref values come back in args.
        /// </summary>
        protected object Invoke(int methodIndex, object[] args)
        {
            MethodInfo method = _methods[methodIndex];
            ParameterInfo[] ps = method.GetParameters();
            string[] names = new string[ps.Length];
            Type[] types = new Type[ps.Length];
            object[] values = new object[ps.Length];

            for (int i = 0; i < ps.Length; i++)
            {
                names[i] = ps[i].Name;
                types[i] = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                // out parameters send nothing, because WriteValue leaves out null values.
                values[i] = (ps[i].IsOut && ps[i].ParameterType.IsByRef) ? null : args[i];

                // An interface argument is sent as its callback ID string, which is how
                // ServiceInstance reads interface parameters; a null one is left out.
                if (types[i].IsInterface && values[i] != null)
                {
                    values[i] = ClientCallbackProxyManager.Instance.RegisterCallbackObject(values[i]);
                    types[i] = typeof(string);
                }
            }

            // Serializes calls on one proxy: each call resets and waits on the protocol object's
            // response event, reads its ResponseMessage and may change _serviceInstanceID.
            lock (this)
            {
                // Read once, so the getter's IPC fallback is resolved a single time per call.
                DataChannel channel = Channel;

                if (channel == null)
                {
                    throw new InvalidOperationException("The service proxy is not connected");
                }

                byte[] request = CreateRequest(method.Name, names, types, values);

                if (!_clientProxy)
                {
                    channel.SendMessage(request, MessageType.OneWay);
                    // Returns null, or a default such as 0 or false for a value-type result, and
                    // leaves by-ref arguments as they were.
                    return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
                }

                IProtocol protocolObject = channel.ProtocolObject;
                // Reset before sending, so a signal left from an earlier call cannot end this wait
                // at once.
                protocolObject.ResponseEvent.Reset();
                channel.SendMessage(request, MessageType.RequestResponse);

                int timeoutSec = channel._commChannel.TimeoutSeconds;
                // A negative TimeoutSeconds waits without limit; otherwise seconds become
                // milliseconds, e.g. 30 gives 30000. The wait's outcome is not read, so what
                // follows depends only on ResponseMessage.
                protocolObject.ResponseEvent.WaitOne(timeoutSec < 0 ? -1 : timeoutSec * 1000, false);

                Message response = protocolObject.ResponseMessage;

                if (response == null)
                {
                    throw new ServiceException("Client", "No response from the service");
                }

                string sid = HttpProtocol.GetSID(response);

                if (sid != null)
                {
                    _serviceInstanceID = sid;
                }

                XmlElement body;

                using (MessageStream stream = new MessageStream(response))
                {
                    body = SoapSerializer.ReadBodyElement(stream);
                }

                // A fault is thrown as a ServiceException with its faultcode and faultstring,
                // which ReadValue matches by local name.
                if (body.LocalName == "Fault" && body.NamespaceURI == SoapSerializer.SoapNamespace)
                {
                    throw new ServiceException(SoapSerializer.ReadValue(body, "faultcode", typeof(string)) as string, SoapSerializer.ReadValue(body, "faultstring", typeof(string)) as string);
                }

                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i].ParameterType.IsByRef)
                    {
                        // Overwrites each ref and out slot with the element of the parameter's
                        // name, or its default when absent; the generated method then copies it
                        // back to the caller's variable.
                        args[i] = SoapSerializer.ReadValue(body, names[i], ps[i].ParameterType.GetElementType());
                    }
                }

                // The method name plus Result is the element name ServiceInstance writes.
                return (method.ReturnType == typeof(void)) ? null : SoapSerializer.ReadValue(body, method.Name + "Result", method.ReturnType);
            }
        }
        #endregion

        #region IServiceProxy Members
        public void Connect()
        {
            IPAddress address = IPAddress.Parse(_initData.SelectSingleNode("address").InnerText.Trim());
            int port = Convert.ToInt32(_initData.SelectSingleNode("port").InnerText.Trim());

            _client = new NetworkClient(_protocol);
            _client.Connect(new IPEndPoint(address, port));
            _channel = _client.Channel;
        }

        public void Disconnect()
        {
            if (_client != null)
            {
                _client.Disconnect();
                _client = null;
            }

            _channel = null;
        }

        public string ServiceInstanceID
        {
            get
            {
                return _serviceInstanceID;
            }
        }

        public bool ClientProxy
        {
            get
            {
                return _clientProxy;
            }
            set
            {
                _clientProxy = value;
            }
        }

        public DataChannel Channel
        {
            get
            {
                // The IPC fallback applies only when no channel was set, no initData was given and
                // the protocol is IPCHTTP, compared case-insensitively.
                if (_channel == null && _initData == null && string.Compare(_protocol, "IPCHTTP", true) == 0 && IPCService.CurrentService != null)
                {
                    return IPCService.CurrentService.Channel;
                }

                return _channel;
            }
            set
            {
                _channel = value;
            }
        }

        public string HttpMethod
        {
            get
            {
                return _httpMethod;
            }
            set
            {
                _httpMethod = value;
            }
        }
        #endregion

        #region Private Methods
        private byte[] CreateRequest(string methodName, string[] names, Type[] types, object[] values)
        {
            byte[] body = SoapSerializer.CreateEnvelope(_serviceInstanceID, methodName, names, types, values).ToArray();
            // For example, /Main/Calc/MyNs.ICalc/ab12 for a callback proxy whose containing SID is
            // ab12.
            string path = "/" + _containerName + "/" + _serviceName + "/" + _serviceInterface.FullName + (_pathSuffix != null ? "/" + _pathSuffix : "");
            // Content-Length is the envelope's UTF-8 byte count, and the blank line ends the
            // header block before the body.
            byte[] head = Encoding.UTF8.GetBytes(_httpMethod + " " + path + " HTTP/1.1\r\nContent-Length:" + body.Length + "\r\nContent-Type:text/xml; charset=utf-8\r\n\r\n");
            byte[] request = new byte[head.Length + body.Length];

            Buffer.BlockCopy(head, 0, request, 0, head.Length);
            Buffer.BlockCopy(body, 0, request, head.Length, body.Length);

            return request;
        }
        #endregion
    }
}
