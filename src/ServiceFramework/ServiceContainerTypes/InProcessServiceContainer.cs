/*
 * Hosts services from a single assembly, loaded by path, inside the current process. Initialize
 * must run first, because it loads the assembly named in the init XML. Once per service name,
 * GetService checks under a lock that the service type and its interface type both resolve, and
 * then either creates and records a new instance or looks up an existing one by ID. CloseService
 * and CloseAllServices close instances and forget them; instances are kept per service name in
 * synchronized Hashtables keyed by instance ID.
 */
using System;
using System.Reflection;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Welrano.Net.ServiceFramework.ServiceContainerTypes
{
	public class InProcessServiceContainer : IServiceContainer 
	{

		Hashtable _serviceInstanceMap = Hashtable.Synchronized(new Hashtable());
		string       _name;
			
		Assembly     _assembly;
		
		public InProcessServiceContainer()
		{}
		
		#region IServiceContainer Members

		public string Type
		{
			get 
			{
				return "Welrano.Net.ServiceContainer.InProcess";
			}
		}
		
		public string Name
		{
			get 
			{
				return _name;
			}
		}

		public void Initialize(string serviceContainerName, XmlNode initData)
		{
			_name = serviceContainerName;
			
			// The path "assembly" selects a direct child element of initData.
			XmlNode assemblyNode = initData.SelectSingleNode("assembly");
			if (assemblyNode != null)
			{
				string assemblyPath = assemblyNode.InnerText;
				if (assemblyPath != null && assemblyPath.Length > 0)
				{
					// The assembly comes from the path text of the assembly element. A missing
					// or empty element throws ApplicationException.
					_assembly = Assembly.LoadFrom(assemblyPath);
				}
				else
				{
					throw new ApplicationException("Service Container assembly path not found");
				}
			}
			else
			{
				throw new ApplicationException("Service Container assembly path not found");
			}
		}
		
		public IServiceInstance GetService(string serviceName, 
			string serviceInterfaceName, string instanceID, bool useSID)
		{
			IServiceInstance service = null;
			
			Hashtable serviceInstanceList = null;

			serviceInstanceList = 
				_serviceInstanceMap[serviceName] as Hashtable;
			// The first read is unlocked; the second read under the lock ensures only one thread
			// builds the table for a name.
			if (serviceInstanceList == null)
			{
				// double-check lock pattern
				try
				{
					Monitor.Enter(this);
					serviceInstanceList =
						_serviceInstanceMap[serviceName] as Hashtable;
					if (serviceInstanceList == null)
					{
						Type serviceType = _assembly.GetType(serviceName);
						Type intfType    = _assembly.GetType(serviceInterfaceName);
						// The interface may live in a referenced assembly, and the first match
						// wins; an exception from Assembly.Load propagates.
						if (intfType == null)
						{
							// try referenced assemblies
							AssemblyName [] anames = 
							_assembly.GetReferencedAssemblies();

							foreach(AssemblyName name in anames)
							{
								Assembly refAssembly = Assembly.Load(name);
								if (refAssembly != null)
								{
									intfType = refAssembly.GetType(
									 serviceInterfaceName);
									if (intfType != null)
									{
										break;
									}
								}
							}
						}
						if (serviceType != null && intfType != null)
						{
							serviceInstanceList = 
								Hashtable.Synchronized(new Hashtable());
							_serviceInstanceMap[serviceName] = serviceInstanceList;
						}
						else
						{
							throw new Exception("Service and/or Service Interface type is not found");
						}
					}
				}
				catch(Exception)
				{
					throw;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
				
			// With ("Svc", "ISvc", "abc", false) an existing "abc" instance, or null, is returned;
			// with useSID true a new instance is made under "abc", overwriting any entry with that
			// key, and with a null ID ServiceInstance chooses the ID.
			if (instanceID == null || useSID)
			{
				if (useSID)
				{
					service = new ServiceInstance(
						_assembly.CreateInstance(serviceName), 
						serviceInterfaceName, serviceName, this, instanceID);
				}
				else
				{
					service = new ServiceInstance(
						_assembly.CreateInstance(serviceName), 
						serviceInterfaceName, serviceName, this);
				}
				serviceInstanceList[service.InstanceID] = service;
			}
			else
			{
				service = serviceInstanceList[instanceID] as IServiceInstance;
			}
			
			return service;
		}
		
		public string[] GetServiceNames()
		{
			ArrayList svcNames = new ArrayList();
			return svcNames.ToArray(typeof(string)) as string[];
		}

		public void CloseService(string serviceName, string instanceID)
		{
			Hashtable serviceInstanceList = 
				_serviceInstanceMap[serviceName] as Hashtable;
			if (serviceInstanceList != null)
			{
				IServiceInstance svc = 
					serviceInstanceList[instanceID] as IServiceInstance;
				if (svc != null)
				{
					// Removed before Close, so a concurrent lookup no longer finds an instance
					// that is closing.
					serviceInstanceList.Remove(instanceID);
					svc.Close();
				}
			}
		}
		
		public void CloseAllServices()
		{
			foreach(Hashtable htList in _serviceInstanceMap.Values)
			{
				if (htList != null)
				{
					foreach(IServiceInstance si in htList.Values)
					{
						if (si != null)
						{
							si.Close();
						}
					}
					htList.Clear();
				}
			}
			_serviceInstanceMap.Clear();
		}
		
		public void Close()
		{
			// The loaded assembly stays, so GetService can still create new instances afterwards.
			CloseAllServices();
		}
		
		#endregion
	}
}
