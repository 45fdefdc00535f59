/*
 * Runs SOAP requests against one service object. Each instance registers itself by ID in a static
 * table when constructed and leaves it on Close, so GetInstance can resolve SIDs to live
 * instances. InvokeMethod reads the request body and finds the interface method it names. It then
 * builds the arguments from the body, invokes the method and, for request-response calls, hands
 * the result handler an envelope holding the by-ref values and the result.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;

using Welrano.Net.Network;
using Welrano.Net.ObjectSerialization;

namespace Welrano.Net.ServiceFramework
{
    /// <summary>
    /// Wraps a service object of an in-process container: invokes the interface method that a
    /// SOAP request names and answers with the SOAP response, under this instance's ID.
    /// </summary>
    public class ServiceInstance : IServiceInstance
    {
        #region Private Members
        /// <summary>
        /// An instance built with an ID already in the table replaces the earlier entry.
        /// </summary>
        private static Hashtable _liveInstances = Hashtable.Synchronized(new Hashtable());

        private object _service;
        private string _serviceInterfaceName;
        private string _serviceName;
        private IServiceContainer _container;
        private string _instanceID;
        #endregion

        #region Constructors
        public ServiceInstance(object service, string serviceInterfaceName, string serviceName, IServiceContainer container)
            : this(service, serviceInterfaceName, serviceName, container, Guid.NewGuid().ToString("N"))
        {
        }

        public ServiceInstance(object service, string serviceInterfaceName, string serviceName, IServiceContainer container, string instanceID)
        {
            _service = service;
            _serviceInterfaceName = serviceInterfaceName;
            _serviceName = serviceName;
            _container = container;
            _instanceID = instanceID;
            // Registered before Initialize runs, so GetInstance can find it from here on.
            _liveInstances[instanceID] = this;
        }
        #endregion

        #region IServiceInstance Members
        /// <summary>
        /// Services that do not implement IWelranoNetService receive no init data.
        /// </summary>
        public void Initialize(XmlNode initData)
        {
            IWelranoNetService wns = _service as IWelranoNetService;

            if (wns != null)
            {
                wns.Initialize(initData);
            }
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

        public void InvokeMethod(string msgSID, Message msg, ServiceMethodInvocationType invcType, IMethodResultHandler mrh, object callerObject)
        {
            XmlElement request;

            // The stream is disposed once the document is loaded; the element stays usable because
            // it belongs to the loaded document.
            using (MessageStream stream = new MessageStream(msg))
            {
                request = SoapSerializer.ReadBodyElement(stream);
            }

            MethodInfo method = FindMethod(request.LocalName);
            ParameterInfo[] ps = method.GetParameters();
            object[] args = new object[ps.Length];

            for (int i = 0; i < ps.Length; i++)
            {
                Type type = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;

                // out parameters read nothing from the request and start at the default, e.g. 0
                // for out int.
                if (ps[i].IsOut && ps[i].ParameterType.IsByRef)
                {
                    args[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                else if (type.IsInterface)
                {
                    // An interface argument arrives as the client's callback ID in string form; a
                    // missing element gives null, and the handler turns an ID into a proxy tied to
                    // this instance.
                    string callbackInstanceID = SoapSerializer.ReadValue(request, ps[i].Name, typeof(string)) as string;
                    args[i] = (callbackInstanceID == null) ? null : mrh.GetCallbackProxyObject(_instanceID, callbackInstanceID, type);
                }
                else
                {
                    args[i] = SoapSerializer.ReadValue(request, ps[i].Name, type);
                }
            }

            // By-ref parameters write back into args, which the response below reads.
            object result = FastInvoker.GetMethodInvoker(method)(_service, args);

            // One-way calls stop here, and their result and out values are dropped.
            if (invcType != ServiceMethodInvocationType.RequestResponse)
            {
                return;
            }

            ArrayList names = new ArrayList();
            ArrayList types = new ArrayList();
            ArrayList values = new ArrayList();

            // Every ref and out parameter is returned under its own name and element type, ahead
            // of the result.
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].ParameterType.IsByRef)
                {
                    names.Add(ps[i].Name);
                    types.Add(ps[i].ParameterType.GetElementType());
                    values.Add(args[i]);
                }
            }

            if (method.ReturnType != typeof(void))
            {
                // For example, GetCount gives GetCountResult, the name ServiceProxy.Invoke reads.
                names.Add(method.Name + "Result");
                types.Add(method.ReturnType);
                values.Add(result);
            }

            // The instance ID goes in as the SIDHeader, so the caller's proxy sends its later
            // calls to this same instance.
            mrh.OnResponse(SoapSerializer.CreateEnvelope(_instanceID, method.Name + "Response", (string[])names.ToArray(typeof(string)), (Type[])types.ToArray(typeof(Type)), values.ToArray()), callerObject);
        }

        /// <summary>
        /// The service object itself takes no other messages.
        /// </summary>
        public void HandleMessage(Message msg, MessageFormatType msgFmtType)
        {
        }

        public void Close()
        {
            // Removed first, so the ID no longer resolves while the service is being
            // uninitialized.
            _liveInstances.Remove(_instanceID);

            IWelranoNetService wns = _service as IWelranoNetService;

            if (wns != null)
            {
                wns.Uninitialize();
            }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// The live instance with the given ID, or null.
        /// </summary>
        internal static ServiceInstance GetInstance(string instanceID)
        {
            return (instanceID == null) ? null : _liveInstances[instanceID] as ServiceInstance;
        }

        internal IServiceContainer Container
        {
            get
            {
                return _container;
            }
        }
        #endregion

        #region Private Methods
        private MethodInfo FindMethod(string name)
        {
            foreach (Type intf in _service.GetType().GetInterfaces())
            {
                // Only the interface whose full name matches is searched, so other interfaces on
                // the object cannot be called through this instance.
                if (intf.FullName == _serviceInterfaceName)
                {
                    MethodInfo method = intf.GetMethod(name);

                    if (method != null)
                    {
                        return method;
                    }
                }
            }

            throw new MissingMethodException(_serviceInterfaceName, name);
        }
        #endregion
    }
}
