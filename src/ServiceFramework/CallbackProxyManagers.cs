/*
 * Carries callbacks in both directions. On the client, ServiceProxy.Invoke registers each
 * interface-typed argument with ClientCallbackProxyManager and sends the returned ID in its place.
 * When a callback arrives, InvokeCallbackInterfaceMethod finds the object by that ID and runs the
 * interface method named by the SOAP body element. On the service, ServerCallbackProxyManager
 * builds one non-client proxy per channel and callback ID, so its calls go out as one-way messages
 * on the channel the call came in on. Both managers are process-wide singletons, and neither class
 * removes entries from its tables.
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
    /// Client side of callbacks: keeps the objects passed as interface-typed arguments under a
    /// callback instance ID, and invokes the method that a callback request names on them.
    /// </summary>
    public class ClientCallbackProxyManager
    {
        #region Private Members
        private static readonly ClientCallbackProxyManager _instance = new ClientCallbackProxyManager();

        /// <summary>
        /// The two maps are kept in step under _idsByObject's lock: ID to object for incoming
        /// callbacks, and object to ID so that registering the same object again reuses its ID.
        /// </summary>
        private Hashtable _objectsByID = Hashtable.Synchronized(new Hashtable());
        private Hashtable _idsByObject = Hashtable.Synchronized(new Hashtable());
        #endregion

        #region Public Methods
        /// <summary>
        /// The callback instance ID of the object, a new one the first time.
        /// </summary>
        public string RegisterCallbackObject(object callbackObject)
        {
            // Locking the SyncRoot makes the lookup and both inserts a single step, so two threads
            // registering one object get the same ID.
            lock (_idsByObject.SyncRoot)
            {
                string id = _idsByObject[callbackObject] as string;

                if (id == null)
                {
                    id = Guid.NewGuid().ToString("N");
                    _idsByObject[callbackObject] = id;
                    _objectsByID[id] = callbackObject;
                }

                return id;
            }
        }

        public void InvokeCallbackInterfaceMethod(string sid, Stream stream)
        {
            // Expected to be the callback ID, which a server callback proxy writes as its
            // envelope's SID.
            object callbackObject = (sid == null) ? null : _objectsByID[sid];

            if (callbackObject == null)
            {
                throw new ApplicationException(string.Format("No callback object for SID: {0}", sid));
            }

            XmlElement request = SoapSerializer.ReadBodyElement(stream);

            foreach (Type intf in callbackObject.GetType().GetInterfaces())
            {
                // The first interface in GetInterfaces order that declares the name wins;
                // GetMethod by name alone throws AmbiguousMatchException when an interface
                // overloads it.
                MethodInfo method = intf.GetMethod(request.LocalName);

                if (method != null)
                {
                    ParameterInfo[] ps = method.GetParameters();
                    object[] args = new object[ps.Length];

                    for (int i = 0; i < ps.Length; i++)
                    {
                        args[i] = SoapSerializer.ReadValue(request, ps[i].Name, ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType);
                    }

                    // The return value and by-ref results are dropped, since nothing is sent back
                    // from here.
                    FastInvoker.GetMethodInvoker(method)(callbackObject, args);
                    return;
                }
            }

            throw new MissingMethodException(callbackObject.GetType().FullName, request.LocalName);
        }
        #endregion

        #region Properties
        public static ClientCallbackProxyManager Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion
    }

    /// <summary>
    /// Service side of callbacks: proxies whose calls go back as one-way requests over the
    /// channel that the call carrying the callback came in on.
    /// </summary>
    public class ServerCallbackProxyManager
    {
        #region Private Members
        private static readonly ServerCallbackProxyManager _instance = new ServerCallbackProxyManager();

        private Hashtable _proxies = Hashtable.Synchronized(new Hashtable());
        #endregion

        #region Public Methods
        public object GetCallbackProxyObjectFromSID(string containingSID, string callbackInstanceID, Type callbackServiceInterfaceType, DataChannel channel)
        {
            lock (_proxies.SyncRoot)
            {
                // For example, a channel hashing to 4711 with callback ID ab12 gives the key
                // 4711/ab12.
                string key = channel.GetHashCode() + "/" + callbackInstanceID;
                ServiceProxy proxy = _proxies[key] as ServiceProxy;

                if (proxy == null)
                {
                    // The containing instance supplies the container and service names for the
                    // request path; when its SID is unknown or closed, "-" stands for both.
                    ServiceInstance containing = ServiceInstance.GetInstance(containingSID);
                    string containerName = (containing != null) ? containing.Container.Name : "-";
                    string serviceName = (containing != null) ? containing.ServiceName : "-";

                    proxy = (ServiceProxy)new ServiceProxyManager().GetClientProxyInstance(callbackServiceInterfaceType, containerName, serviceName, null, channel._commChannel.Protocol);
                    // Not a client proxy, so Invoke sends one-way and returns a default value
                    // instead of waiting for a response.
                    proxy.ClientProxy = false;
                    proxy.Channel = channel;
                    // Each callback request carries the callback ID as its SID, and its path ends
                    // with the containing SID.
                    proxy.SetTarget(callbackInstanceID, containingSID);
                    _proxies[key] = proxy;
                }

                return proxy;
            }
        }
        #endregion

        #region Properties
        public static ServerCallbackProxyManager Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion
    }
}
