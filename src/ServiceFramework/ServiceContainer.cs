/*
 * Creates service containers by name and caches them for reuse, and starts and reference-counts
 * helper processes reached over IPC. GetServiceContainer picks the system or user registry by
 * checking the fixed system-name list. It reads the container's settings and its type's settings,
 * loads the type's assembly (or the executing one when no path is given) and creates the class. It
 * then initialises the instance with the container name and the parsed InitData root, and stores
 * it in a shared table, so later calls with the same name get the same object.
 * CloseAllServiceContainers closes every cached container and empties the table. IPCProcessManager
 * launches a child process, connects an IPC client to it, and closes both when its reference count
 * reaches zero.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Welrano.Net.ServiceFramework
{
	#region ServiceContainerType
    public class ServiceContainerType
    {
		// the class that loads ServiceContainer class in same process
        public const string InProcess = "Welrano.Net.ServiceContainer.InProcess";
		// the class that loads ServiceContainer class in OutProcess
		public const string OutProcess = "Welrano.Net.ServiceContainer.OutProcess";
    };
	#endregion

	#region SystemServiceContainerList
	internal class SystemServiceContainerList
	{
		private static string[] _systemSvcCntrList = {"Welrano.Net.ServiceRegistry", "Welrano.Net.ControlCenter"};

		/// <summary>
		/// Matching ignores case, so "welrano.net.controlcenter" counts as a system container; a
		/// null name equals no entry and gives false.
		/// </summary>
		internal static bool IsSystemServiceContainer(string svcCntrName)
		{
			bool br = false;
			foreach(string scName in _systemSvcCntrList)
			{
				if (String.Compare(svcCntrName, scName, true) == 0)
				{
					br = true;
					break;
				}
			}
			return br;
		}
	}
	#endregion

	#region ServiceContainerFactory
	public class ServiceContainerFactory
	{
		#region public static methods
		/// <summary>
		/// Single instance built by the static field initializer; every caller shares one container
		/// table and one lock.
		/// </summary>
		public static ServiceContainerFactory Instance
		{
			get
			{
				return _svcContainerFactory;
			}
		}
		#endregion

		#region public methods
		public IServiceContainer GetServiceContainer(string serviceContainerName)
		{
			return GetServiceContainer(serviceContainerName, null);
		}
		
		/// <summary>
		/// Double-checked lookup: the first read takes no lock; the second, inside Monitor, catches
		/// a container that another thread built while this one waited, so each name is built once.
		/// A null serviceContainerTypeName means the type comes from the registry entry for the
		/// container.
		/// </summary>
		public IServiceContainer GetServiceContainer(string serviceContainerName, string serviceContainerTypeName)
		{
			IServiceContainer svcContainer = _svcContainerTable[serviceContainerName] as IServiceContainer;
			if (svcContainer == null)
			{
				try
				{
					Monitor.Enter(this);
					
					svcContainer = _svcContainerTable[serviceContainerName] as IServiceContainer;
					if (svcContainer == null)
					{
						IServiceRegistry serviceRegistry = null;
						if (SystemServiceContainerList.IsSystemServiceContainer(serviceContainerName))
						{
							serviceRegistry = ServiceRegistryLoader.GetServiceRegistry(ServiceRegistryType.System);
						}
						else
						{
							serviceRegistry = ServiceRegistryLoader.GetServiceRegistry(ServiceRegistryType.User);
						}
					
						/*
						 * Get Service Container Parameter Information from Service Registry
						 */
						ServiceContainerInformation svcContainerInfo = serviceRegistry.GetServiceContainerInformation(serviceContainerName);
						
						// An explicit type name overrides the type recorded for the container in
						// the registry.
						if (serviceContainerTypeName == null)
						{
							serviceContainerTypeName = svcContainerInfo.Type;
						}
					
						/*
						 * Get Service Container Type Information from Service Registry
						 */
						ServiceContainerTypeInformation svcContainerTypeInfo = serviceRegistry.GetServiceContainerTypeInformation(serviceContainerTypeName);
					
						string assemPath = svcContainerTypeInfo.AssemblyPath;
						Assembly assem = null;

						// With no assembly path the class must live in this assembly; assemPath is
						// swapped for the assembly's full name only so the error message below
						// names something.
						if ((assemPath == null) || (assemPath.Length <= 0))
						{
							assem = Assembly.GetExecutingAssembly();
							assemPath = assem.FullName;
						}
						else
						{
							assem = Assembly.LoadFrom(assemPath);
						}

						// Assembly.CreateInstance returns null when the class is not found, and
						// the as-cast gives null when it does not implement IServiceContainer;
						// both cases end in the exception below.
						svcContainer = assem.CreateInstance(svcContainerTypeInfo.Class) as IServiceContainer;
						if (svcContainer == null)
						{
							throw new Exception(string.Format("The class {0} in assembly {1} does not implement IServiceContainer interface. Failed to get the service container type class.", svcContainerTypeInfo.Class, assemPath));
						}
						
						XmlDocument xdInitData = new XmlDocument();
						// With no resolver, external references in InitData (such as a DTD) are
						// not fetched while parsing.
						xdInitData.XmlResolver = null;
						xdInitData.LoadXml(svcContainerInfo.InitData);
						// Parsing and Initialize run before the table write, so if either throws
						// nothing is cached and the next call for the name tries again.
						svcContainer.Initialize(serviceContainerName, xdInitData.DocumentElement);
						
						_svcContainerTable[serviceContainerName] = svcContainer;
					}
				}
				catch(Exception)
				{
					throw;
				}
				finally
				{
					// Runs on success and on failure, so a throwing registry lookup, load or
					// Initialize never leaves the lock held.
					Monitor.Exit(this);
				}
			}
			return svcContainer;
		}

		/// <summary>
		/// Each cached container gets Close, then the table is emptied; a later GetServiceContainer
		/// builds a fresh instance.
		/// </summary>
		public void CloseAllServiceContainers()
		{
			foreach(IServiceContainer svcCntr in _svcContainerTable.Values)
			{
				svcCntr.Close();
			}
			_svcContainerTable.Clear();
		}
		#endregion

		#region private fields
		/// <summary>
		/// The synchronized wrapper lets the unlocked read in GetServiceContainer run alongside
		/// writes made under the lock.
		/// </summary>
		private Hashtable _svcContainerTable = Hashtable.Synchronized(new Hashtable());

		private static readonly ServiceContainerFactory _svcContainerFactory = new ServiceContainerFactory();
		#endregion
	}
	#endregion

	#region IPCProcessManager
	public class IPCProcessManager
	{
		private Process _proc = new Process();
		private string _name;
		private Network.IPCClient _ipcClient;
		/// <summary>
		/// Starts at 1 because the creator holds the first reference; one Release with no AddRef
		/// closes the process link.
		/// </summary>
		private int _refCount = 1;

		#region public constructor
		/// <summary>
		/// On Windows-family platforms the executable is started directly with the pipe path
		/// "\\.\pipe\&lt;name&gt;" as its argument, and the client connects to that path. Elsewhere
		/// "mono" runs the executable with the quoted name, and the client connects to the bare
		/// name. A dotNetVersion of 0 keeps the default working directory; 4.5 gives "Net.4.5" on
		/// Windows and "Net_4_5" elsewhere.
		/// </summary>
		public IPCProcessManager(string processName, double dotNetVersion)
		{
			_name = processName;
			string targetObjUri=null;

			if (Environment.OSVersion.Platform == PlatformID.Win32NT 
				|| Environment.OSVersion.Platform == PlatformID.Win32S
				|| Environment.OSVersion.Platform == PlatformID.Win32Windows
				|| Environment.OSVersion.Platform == PlatformID.WinCE)
			{
				targetObjUri = "\\\\.\\pipe\\" + _name;
				if (dotNetVersion == 0d)
				{
					_proc.StartInfo.FileName = "Welrano.Net.ServiceContainer.OutProcess.exe";
				}
				else
				{
					_proc.StartInfo.WorkingDirectory = "Net." + dotNetVersion.ToString(CultureInfo.InvariantCulture);
					_proc.StartInfo.FileName = "Welrano.Net.ServiceContainer.OutProcess.exe";
				}
				_proc.StartInfo.Arguments = targetObjUri;
			}
			else
			{
				targetObjUri = _name;
				if (dotNetVersion == 0d)
				{
					_proc.StartInfo.FileName = "mono";
				}
				else
				{
					_proc.StartInfo.WorkingDirectory = "Net_" + dotNetVersion.ToString(CultureInfo.InvariantCulture).Replace(".", "_");
					_proc.StartInfo.FileName = "mono";
				}
				_proc.StartInfo.Arguments = "Welrano.Net.ServiceContainer.OutProcess.exe \"" + _name + "\"";
			}

			// Process.Start returns false when no new process was started.
			if (!_proc.Start())
			{
				throw new Exception(string.Format("Failed to create process: {0}", _name));
			}

			_ipcClient = new Network.IPCClient("IPCHTTP");
			_ipcClient.Connect(targetObjUri);
		}
		#endregion

		#region public methods
		public int AddRef()
		{
			int i = 0;
			
			Monitor.Enter(this);
			i = Interlocked.Increment(ref _refCount);
			Monitor.Exit(this);

			return i;
		}

		/// <summary>
		/// The instance that drops the count to zero closes the client and process while still
		/// holding the lock; the returned value lets the caller see that 0.
		/// </summary>
		public int Release()
		{
			int i = 0;

			Monitor.Enter(this);
			i = Interlocked.Decrement(ref _refCount);
			if (i == 0)
			{
				Close();
			}
			Monitor.Exit(this);

			return i;
		}

		/// <summary>
		/// Nulls the client, so AssociatedDataChannel must not be read after Close. Process.Close
		/// frees the Process component's resources but does not stop the child.
		/// </summary>
		public void Close()
		{
			_ipcClient.Disconnect();
			_ipcClient = null;
			_proc.Close();
		}
		#endregion
		
		#region public properties
		public string Name
		{
			get
			{
				return _name;
			}
		}
		#endregion

		#region internal properties
		internal Network.DataChannel AssociatedDataChannel
		{
			get
			{
				return _ipcClient.Channel;
			}
		}

		internal Process AssociatedProcess
		{
			get
			{
				return _proc;
			}
		}
		#endregion
	}
	#endregion
}
