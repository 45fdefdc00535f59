/*
 * Hosts service instances that run in a separate process, sharing one IPCProcessManager among all
 * containers that name the same process. Initialize takes or creates that manager under a lock on
 * a static table and registers the container for requests and responses on the manager's data
 * channel. GetService creates proxy instances bound to that channel and keys them by instance id.
 * HandleMessage later finds the target instance by the SID in each message and passes the message
 * to it. Close closes the instances, removes the callbacks and, when the manager's count reaches
 * zero, drops the manager from the shared table.
 */
namespace Welrano.Net.ServiceFramework.ServiceContainerTypes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using Welrano.Net.Network;
    using System.Reflection;
    using Welrano.Net.LoggingFramework;

    /// <summary>
    /// Out Process Service Container implemetation.
    /// </summary>
    public class OutProcessServiceContainer
        : IServiceContainer, ICommunicationChannelCallback
    {
        #region Public Methods

        /// <summary>
        /// Gets the service container type
        /// </summary>
        /// <value>Service Container Type</value>
        public string Type
        {
            get
            {
                return "Welrano.Net.ServiceContainer.OutProcess";
            }
        }

        /// <summary>
        /// Name of the service container.
        /// </summary>
        /// <value>Service Container Name</value>
        public string Name
        {
            get 
            {
                return _name;
            }
        }

        /// <summary>
        /// Initialize the service container.
        /// </summary>
        /// <param name="serviceContainerName">Name of the service container.</param>
        /// <param name="initData">Initialization Data.</param>
        public void Initialize(
            string serviceContainerName,
            XmlNode initData)
        {
            try
            {
                // Locking the shared table makes the lookup and the insert below a single step, so
                // two containers naming the same process get one manager.
                System.Threading.Monitor.Enter(_processManagerTable);
                
                _name = serviceContainerName;

                XmlNode processNameNode = initData.SelectSingleNode("processName");
                if (processNameNode != null)
                {
                    string processName = processNameNode.InnerText;
                    if (processName != null)
                    {
                        // A manager already created for this process name is reused and its count
                        // raised with AddRef; otherwise a new one is built and stored under the
                        // name.
                        _procMgr = _processManagerTable[processName] as IPCProcessManager;

                        if (_procMgr == null)
                        {
                            double dotNetVersion = 0.0;

                            processNameNode = initData.SelectSingleNode("dotNetVersion");
                            if (processNameNode != null)
                            {
                                string version = processNameNode.InnerText;
                                if (version != null)
                                {
                                    // Invariant culture makes "2.0" parse as 2.0 whatever the
                                    // machine's locale; an absent element leaves 0.0, non-numeric
                                    // text throws a FormatException out of Initialize, and the
                                    // value is used only when a new manager is created.
                                    dotNetVersion = Convert.ToDouble(version, System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }

                            _procMgr = new IPCProcessManager(processName, dotNetVersion);

                            _processManagerTable[processName] = _procMgr;
                        }
                        else
                        {
                            _procMgr.AddRef();
                        }

                        // every container of the process hears its messages
                        _procMgr.AssociatedDataChannel._commChannel.AddCommunicationChannelCallback(this, MessageFormatType.Request);
                        _procMgr.AssociatedDataChannel._commChannel.AddCommunicationChannelCallback(this, MessageFormatType.Response);
                    }
                    else
                    {
                        throw new ApplicationException("Service Container Process Name not found");
                    }
                }
                else
                {
                    throw new ApplicationException("Service Container Process Name not found");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {                
                // Exit runs on every path, including the exceptions thrown for a missing
                // processName element.
                System.Threading.Monitor.Exit(_processManagerTable);
            }
        }

        public IServiceInstance GetService(
            string serviceName,
            string serviceInterfaceName,
            string instanceID,
            bool useSID)
        {
            IServiceInstance svc = null;

            // An existing instance is returned when instanceID is found in this container's map; a
            // null or unknown id creates a new instance, whose own InstanceID may differ from the
            // id that was asked for.
            if (instanceID != null)
            {
                svc = _serviceInstanceMap[instanceID] as IServiceInstance;
            }

            if (svc == null)
            {
                svc = new OutProcessServiceInstance(_procMgr.AssociatedDataChannel, serviceInterfaceName, serviceName, this);
                // Keyed by the new instance's own id, which is the SID that HandleMessage later
                // looks up.
                _serviceInstanceMap[svc.InstanceID] = svc;
            }
            else
            {
                svc = _serviceInstanceMap[instanceID] as IServiceInstance;
            }

            return svc;
        }

        /// <summary>
        /// Get a set of all the services encapsulated in the service container.
        /// </summary>
        /// <returns>Array of service identifiers as strings.</returns>
        public string[] GetServiceNames()
        {
            ArrayList list = new ArrayList();

            return list.ToArray(typeof(string)) as string[];
        }

        public void CloseService(string serviceName, string instanceID)
        {
            IServiceInstance svc = _serviceInstanceMap[instanceID] as IServiceInstance;
            if (svc != null)
            {
                // The entry is removed before Close, so a message arriving during Close no longer
                // finds the instance; an unknown id does nothing.
                _serviceInstanceMap.Remove(instanceID);
                svc.Close();
            }
        }

        public void CloseAllServices()
        {
            foreach (IServiceInstance svc in _serviceInstanceMap.Values)
            {
                if (svc != null)
                {
                    svc.Close();
                }
            }

            // Cleared after the loop, since removing entries while enumerating Values would throw.
            _serviceInstanceMap.Clear();
        }

        public void Close()
        {
            CloseAllServices();

            _procMgr.AssociatedDataChannel._commChannel.RemoveCommunicationChannelCallback(this, MessageFormatType.Request);
            _procMgr.AssociatedDataChannel._commChannel.RemoveCommunicationChannelCallback(this, MessageFormatType.Response);

            // Release returns the remaining count; at zero the manager is dropped from the shared
            // table, so the next Initialize with the same process name builds a new one, and any
            // exception during that removal is swallowed.
            if (_procMgr.Release() == 0)
            {
                try
                {
                    System.Threading.Monitor.Enter(_processManagerTable);
                    _processManagerTable.Remove(_procMgr.Name);
                    _procMgr = null;
                }
                catch (Exception)
                {
                }
                finally
                {
                    System.Threading.Monitor.Exit(_processManagerTable);
                }
            }
        }

        public bool HandleMessage(Message msg, MessageFormatType msgFmtType)
        {
            try
            {
                string sid = null;

                // Responses carry the SID where GetSID reads it; requests carry it as the fifth
                // segment of the URI path.
                if (msgFmtType == MessageFormatType.Response)
                {
                    sid = Welrano.Net.Network.Protocols.HttpProtocol.GetSID(msg);
                }
                else if (msgFmtType == MessageFormatType.Request)
                {
                    string sidStr = msg.TokenDataMap[Welrano.Net.Network.Protocols.MessageState.RequestResponseLine][1].ToString();
                    string[] sidStrTokens = sidStr.Split('/');
                    // "/C/S/I/abc" splits into five parts with "abc" last; a path with fewer parts
                    // gives no SID, and the error log then shows the whole first line joined by
                    // spaces.
                    if (sidStrTokens.Length >= 5)
                    {
                        sid = sidStrTokens[4];

                        if (LoggerSink.IsSystemDebugEnabled)
                        {
                            LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                LogMessageSeverity.SystemDebug,
                                "Found SID [{0}] in the Request Response URI",
                                sid);
                        }
                    }
                    else if (LoggerSink.IsErrorEnabled)
                    {
                        string reqResLine = null;

                        List<StringBuilder> sbData = msg.TokenDataMap[Welrano.Net.Network.Protocols.MessageState.RequestResponseLine];
                        foreach (StringBuilder sb in sbData)
                        {
                            reqResLine += sb.ToString();
                            reqResLine += " ";
                        }

                        if (LoggerSink.IsErrorEnabled)
                        {
                            LoggerSink.Log(MethodBase.GetCurrentMethod(),
                                LogMessageSeverity.Error,
                                "No SID in the Request Response URI [{0}]. SID [{1}]. ReqRes Line [{2}]",
                                sidStr,
                                Welrano.Net.Network.Protocols.HttpProtocol.GetSID(msg),
                                reqResLine);
                        }
                    }
                }

                if (sid != null)
                {
                    // The map holds only instances this container created, so a SID that belongs
                    // to another container sharing the same process ends in the "Cannot find"
                    // exception.
                    IServiceInstance svc = _serviceInstanceMap[sid] as IServiceInstance;

                    if (svc != null)
                    {
                        svc.HandleMessage(msg, msgFmtType);
                    }
                    else
                    {
                        throw new Exception(string.Format("Cannot find Service Instance for SID: {0}", sid));
                    }
                }
                else
                {
                    throw new Exception("SID is null for a request/response message from the Out Process Service Container");
                }
            }
            catch (Exception e)
            {
                // Every failure, including a null or unknown SID, is written to the console and
                // not rethrown; the method returns true in every case.
                Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
            }

            return true;
        }
        #endregion

        #region Private Members
		
        /// <summary>
        /// Instances created by GetService, keyed by InstanceID, in a synchronized wrapper so that
        /// channel callbacks and container calls can use it concurrently.
        /// </summary>
        private Hashtable _serviceInstanceMap = Hashtable.Synchronized(new Hashtable());
        private string _name;

        // list of processes with their process name as key
        static private Hashtable _processManagerTable = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Manager shared through _processManagerTable; set by Initialize and cleared when Close
        /// releases the last reference.
        /// </summary>
        private IPCProcessManager _procMgr;

        #endregion
    }
}
