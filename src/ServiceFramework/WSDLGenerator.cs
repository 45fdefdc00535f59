using System;
namespace Welrano.Net.ServiceFramework
{
	using System.Collections;
	using System.Reflection;
	using System.Xml;
	using System.IO;

    /// <summary>
    /// Abstract service description generator class. The derived class would have to
    /// be factory class in order to create service description object using reflection.
    /// </summary>
    public abstract class WSDLGenerator : IServiceDescriptionGenerator
    {
        #region Protected members

        /// <summary>
        /// Standard namespace URIs for XML Schema, the WSDL SOAP 1.1 and SOAP 1.2 bindings, SOAP
        /// encoding, the WSDL HTTP binding and WSDL itself, for derived generators to use when
        /// building documents.
        /// </summary>
        protected const string c_nsXmlSchema = "http://www.w3.org/2001/XMLSchema";
        protected const string c_nsSOAP1_1 = "http://schemas.xmlsoap.org/wsdl/soap/";
        protected const string c_nsSOAP1_2 = "http://schemas.xmlsoap.org/wsdl/soap12/";
        protected const string c_nsSOAPEncoding = "http://schemas.xmlsoap.org/soap/encoding/";
        protected const string c_nsSOAPHTTPBinding = "http://schemas.xmlsoap.org/wsdl/http/";
        protected const string c_nsWSDL = "http://schemas.xmlsoap.org/wsdl/";

		/// <summary>
		/// Attribute type names that the derived factory sets before generation. They are looked up
		/// with Assembly.GetType, so each must be a namespace-qualified full name. The interface
		/// attribute is required, and the method attribute is optional.
		/// </summary>
		private string _serviceInterfaceAttributeTypeName = null;
		private string _serviceMethodAttributeTypeName = null;
		private string _soapFormattingAttributeTypeName = null;

		private string _serviceNamePropertyName;
		private string _serviceMethodNamePropertyName;
		private string _targetNamespacePropertyName;
		private string _methodBodyStylePropertyName;
		private string _parameterEncodingPropertyName;
		
		/// <summary>
		/// Maps a service name to its URI. Hashtable.Add throws when a name is added twice.
		/// </summary>
		private Hashtable _serviceAddressTable = new Hashtable();

		/// <summary>
		/// These three tables are filled only through the protected Add methods, and nothing in
		/// this class reads them.
		/// </summary>
		private Hashtable _bindingTypesTable = new Hashtable();
		private Hashtable _methodBodyStyleTable = new Hashtable();
		private Hashtable _parameterEncodingTypeTable = new Hashtable();
        #endregion

        #region Private members

        /// <summary>
        /// A private member of the type Hashtable, contains the mappings between the Service Interface TYPE
        /// and the corresponding XmlDocuments, which contain the XML Root objects for the respective Interfaces
        /// </summary>
		private Hashtable _wsdlXmlDocumentTable = new Hashtable();

        #endregion
		
		/// <summary>
		/// Called first for each service type, after its empty XmlDocument is registered, so an
		/// implementation gets that document through GetServiceInterfaceWSDLDocument and builds the
		/// root into it.
		/// </summary>
		protected abstract void GenerateWSDLRootPart(Type serviceType);
        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethodInfoArray">Array of Service Methods</param>
		protected abstract void GenerateTypesPart (Type serviceType, 
            MethodInfo[] serviceMethodInfoArray);

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethodInfoArray">Array of Service Methods</param>		
		protected abstract void GenerateMessageParts (Type serviceType,
			MethodInfo[] serviceMethodInfoArray);
	
        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethodInfoArray">Array of Service Methods</param>		
		protected abstract void GenerateServiceInterfacePart (Type serviceType,
			MethodInfo[] serviceMethodInfoArray);

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethodInfoArray">Array of Service Methods</param>		
		protected abstract void GenerateBindingParts (Type serviceType,
			MethodInfo[] serviceMethodInfoArray);

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
		protected abstract void GenerateServicePart (Type serviceType);
		
        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethod">Service Interface Method</param>				
		protected abstract string GetInputTypeElementName (Type serviceType,
			MethodInfo serviceMethod);

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethod">Service Interface Method</param>				
		protected abstract string GetOutputTypeElementName(Type serviceType,
		    MethodInfo serviceMethod);
		

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethod">Service Interface Method</param>				
		protected abstract string GetInputMessageElementName(Type serviceType,
			MethodInfo serviceMethod);
		
        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
        /// <param name="serviceMethod">Service Interface Method</param>				
		protected abstract string GetOutputMessageElementName(Type serviceType,
		    MethodInfo serviceMethod);

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
		protected abstract string GetPortTypeElementName(Type serviceType);
		
        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
		protected abstract string GetBindingElementName(Type serviceType);

        /// <summary>
        /// An Abstract Method which needs to be implemented by a derived class
        /// </summary>
        /// <param name="serviceType">Service Interface Type</param>
		protected abstract string GetServiceInterfaceElementName(Type serviceType);
	

		/// <summary>
		/// Builds one description for each type in the assembly that carries the interface
		/// attribute. Each stream is positioned at its start. Any failure discards every
		/// description built so far.
		/// </summary>
		public ServiceDescription[] GenerateServiceDescriptions(string assemblyPath)
		{
			ArrayList sdArrayList = new ArrayList();
			try
			{
				// Step 1. Load the service assembly
				Assembly serviceAssembly = Assembly.LoadFrom(assemblyPath);
				
				// Step 2. Read the Type Information from the ServiceAssembly
				Type[] serviceTypes = serviceAssembly.GetTypes();
				// Step 3. Check for Interface Type (Type of the Attribute)
				Type serviceInterfaceType =
					serviceAssembly.GetType(_serviceInterfaceAttributeTypeName);
			
				// Step 4. Run Through all the references Assemblies (If nothing is present
				// in the Service Type Assembly
				if (serviceInterfaceType == null)
				{
					// Referenced assemblies are loaded in declaration order, and the first one
					// that defines the attribute type wins. A reference that cannot be resolved
					// throws and ends the call.
					AssemblyName[] referencedAssemblyNames =
						serviceAssembly.GetReferencedAssemblies();
					foreach (AssemblyName asmName in referencedAssemblyNames)
					{
						Assembly refAssembly = Assembly.Load(asmName);
						serviceInterfaceType =
							refAssembly.GetType
							(_serviceInterfaceAttributeTypeName);
						// If no assembly defines the attribute type, it stays null, and
						// GetCustomAttributes below throws ArgumentNullException.
						if (serviceInterfaceType != null)
							break;
					}
				}

				//Step 5. Process All the types which Implement the Service Interface
				Type serviceMethodType = null;
				// The method attribute is looked up in the service assembly, then in its
				// references, as the interface attribute is.
				if (_serviceMethodAttributeTypeName != null)
				{
					serviceMethodType = serviceAssembly.GetType(
						_serviceMethodAttributeTypeName);
					if (serviceMethodType == null)
					{
						foreach (AssemblyName asmName in serviceAssembly.GetReferencedAssemblies())
						{
							serviceMethodType = Assembly.Load(asmName).GetType(_serviceMethodAttributeTypeName);
							if (serviceMethodType != null)
								break;
						}
					}
				}
				if (_soapFormattingAttributeTypeName != null)
				{
					Type soapFormattingType =
						serviceAssembly.GetType(_soapFormattingAttributeTypeName);
				}
			
				foreach (Type asmType in serviceTypes)
				{
					object[] attributes = 
						asmType.GetCustomAttributes(serviceInterfaceType, false);
					if (attributes != null && attributes.Length > 0)
					{
						MethodInfo[] mis = asmType.GetMethods();
						ArrayList methodInfoList = new ArrayList();
						foreach (MethodInfo mi in mis)
						{
							// Without a method attribute type, every public method is taken,
							// including inherited ones such as ToString, Equals, GetHashCode and
							// GetType.
							if (serviceMethodType != null)
							{
								if (mi.GetCustomAttributes(
									serviceMethodType, false).Length > 0)
								{
									methodInfoList.Add(mi);
								}
							}
							else
							{
								methodInfoList.Add(mi);
							}
						}
						// A marked type with no qualifying methods throws, which aborts generation
						// for the whole assembly.
						if (methodInfoList.Count <= 0)
						{
							throw new Exception("No service " +
							    String.Concat("interface methods found in the service [",asmType.FullName ,"]"));
						}
						MethodInfo[] serviceMethodInfoArray = 
							(MethodInfo[])(methodInfoList.ToArray(typeof(MethodInfo)));
						XmlDocument doc = new XmlDocument();
						// The document is registered before the part generators run so that they
						// can find it by type. Within one run each type is added once, and the
						// table is cleared in finally, so Add never sees a duplicate key.
						this._wsdlXmlDocumentTable.Add(asmType, doc);

						//Step 5.1 Generate Root part
						GenerateWSDLRootPart(asmType);
					
						//Step 5.2 Generate types part
						GenerateTypesPart(asmType, serviceMethodInfoArray);

						//Step 5.3 Generate input and output parts
						GenerateMessageParts(asmType, serviceMethodInfoArray);

						//Step 5.4 Generate PortType part
						GenerateServiceInterfacePart(asmType, serviceMethodInfoArray);

						//Step 5.5 Generate Binding parts
						GenerateBindingParts(asmType, serviceMethodInfoArray);

						//Step 5.6 Generate Service part
						GenerateServicePart(asmType);

						// The parts above run in the order their sections appear in a WSDL
						// document: root, types, messages, port type, binding, service.
						MemoryStream ms = new MemoryStream();
						
						doc.Save(ms);
						// Rewound after Save so readers start at the beginning. The stream is not
						// closed here, and the description keeps it.
						ms.Seek(0, SeekOrigin.Begin);

						ServiceDescription sd = new ServiceDescription();
						sd.ServiceInterfaceTypeName = asmType.FullName;
						sd.ServiceDescriptionStream = ms;

						sdArrayList.Add(sd);
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				// Documents are dropped after every run, on success or failure, so
				// GetServiceInterfaceWSDLDocument gives null outside a run.
				this._wsdlXmlDocumentTable.Clear();
			}
			return (ServiceDescription[])(sdArrayList.ToArray(
				typeof(ServiceDescription)));
		}

		/// <summary>
		/// Returns null when no URI is registered for the name.
		/// </summary>
		public string GetServiceUri (string serviceName)
		{
			string serviceUri = null;
			if (_serviceAddressTable.Contains(serviceName))
			{
				serviceUri = _serviceAddressTable[serviceName] as string;
			}
			return serviceUri;
		}

		public void AddSerivceUri (string serviceName, string uri)
		{
			// A name already present throws ArgumentException, so a URI must be removed before it
			// is replaced.
			_serviceAddressTable.Add(serviceName, uri);
		}
		
		public void RemoveSerivceUri (string serviceName)
		{
			// Removing a name that is not present does nothing.
			_serviceAddressTable.Remove(serviceName);
		}
		
		public void ClearSerivceUriTable ()
		{
			_serviceAddressTable.Clear();
		}

		public string ServiceInterfaceAttributeTypeName
		{
			get 
			{
				return _serviceInterfaceAttributeTypeName;
			}
			set
			{
				_serviceInterfaceAttributeTypeName = value;
			}
		}

		/// <summary>
		/// Optional. When it is null or names no type in the service assembly, every public method
		/// of a service type is used.
		/// </summary>
		public string ServiceMethodAttributeTypeName
		{
			get 
			{
				return _serviceMethodAttributeTypeName;
			}
			set
			{
				_serviceMethodAttributeTypeName = value;
			}
		}

		public string SoapFormattingAttributeTypeName
		{
			get 
			{
				return _soapFormattingAttributeTypeName;
			}
			set
			{
				_soapFormattingAttributeTypeName = value;
			}
		}



		/// <summary>
		/// The property name used to get the 'service name' value 
		/// of a service interface TYPE or instance
		/// </summary>
		public string ServiceNamePropertyName
		{
			get
			{
				return _serviceNamePropertyName;
			}
			set
			{
				_serviceNamePropertyName = value;
			}
		}

		/// <summary>
		/// The property name used to get the 'service method name' value 
		/// of a service interface TYPE or instance
		/// </summary>
		public string ServiceMethodNamePropertyName
		{
			get
			{
				return _serviceMethodNamePropertyName;
			}
			set
			{
				_serviceMethodNamePropertyName = value;
			}
		}

		/// <summary>
		/// The property name used to get the 'target namespace' value 
		/// of a service interface TYPE or instance
		/// </summary>
		public string TargetNamespacePropertyName
		{
			get
			{
				return _targetNamespacePropertyName;
			}
			set
			{
				_targetNamespacePropertyName = value;
			}
		}

		/// <summary>
		/// The property name used to get the 'method body style' value 
		/// of a service interface TYPE or instance
		/// </summary>
		public string MethodBodyStylePropertyName
		{
			get
			{
				return _methodBodyStylePropertyName;
			}
			set
			{
				_methodBodyStylePropertyName = value;
			}
		}

		/// <summary>
		/// The property name used to get the 'parameter encoding' value 
		/// of a service interface TYPE or instance
		/// </summary>
		public string ParameterEncodingPropertyName
		{
			get
			{
				return _parameterEncodingPropertyName;
			}
			set
			{
				_parameterEncodingPropertyName = value;
			}
		}

		protected Type[] GetServiceInterfaceTypes ()
		{
			return null;
		}
		
        /// <summary>
        /// Get the Service INterface Name
        /// </summary>
        /// <param name="serviceInterfaceType">Interface Type Name</param>
		protected string GetServiceInterfaceName (Type serviceInterfaceType)
		{
			// The simple name, without the namespace.
			return serviceInterfaceType.Name;
		}

        /// <summary>
        /// Get the service interface method Name
        /// </summary>
        /// <param name="serviceInterfaceType">Interface Type</param>
        /// <param name="serviceInterfaceMethod">Interface Method</param>
		protected string GetServiceInterfaceMethodName (
			Type serviceInterfaceType, MethodInfo serviceInterfaceMethod)
		{
			// Overloaded methods all give the same name.
			return serviceInterfaceMethod.Name;
		}

		protected string GetTargetNamespace (Type serviceInterfaceType)
		{
			return null;
		}
		
		protected string GetServiceInterfaceMethodBodyStyle (
			Type serviceInterfaceType, MethodInfo serviceInterfaceMethod)
		{
			return null;
		}

		protected string GetServiceInterfaceMethodParameterEncoding (
			Type serviceInterfaceType, MethodInfo serviceInterfaceMethod)
		{
			return null;
		}

		protected XmlDocument GetServiceInterfaceWSDLDocument (
			Type serviceInterfaceType)
		{
			// Gives null outside GenerateServiceDescriptions, or for a type that is not being
			// generated in the current run.
			return this._wsdlXmlDocumentTable[serviceInterfaceType] as XmlDocument;
		}

		protected void AddBindingType (string bindingTypeName,
			string bindingTypeValue)
		{
			// A name already present throws ArgumentException. Remove of a missing name does
			// nothing.
			_bindingTypesTable.Add(bindingTypeName, bindingTypeValue);
		}

		protected void RemoveBindingType (string bindingTypeName)
		{
			_bindingTypesTable.Remove(bindingTypeName);
		}

		protected void ClearBindingTypeTable ()
		{
			_bindingTypesTable.Clear();
		}

		protected void AddServiceMethodBodyStyle (string bodyStyle,
			string bodyStyleValue)
		{
			// Same rule as the binding table: a duplicate key throws.
			_methodBodyStyleTable.Add(bodyStyle, bodyStyleValue);
		}

		protected void RemoveServiceMethodBodyStyle (string bodyStyle)
		{
			_methodBodyStyleTable.Remove(bodyStyle);
		}

		protected void ClearServiceMethodBodyStyle ()
		{
			_methodBodyStyleTable.Clear();
		}

		protected void AddServiceMethodParameterEncoding (
			string parameterEncoding, string parameterEncodingValue)
		{
			// Same rule: a duplicate key throws, and removing a missing key does nothing.
			_parameterEncodingTypeTable.Add(parameterEncoding, parameterEncodingValue);
		}
		
		protected void RemoveServiceMethodParameterEncoding (
			string parameterEncoding)
		{
			_parameterEncodingTypeTable.Remove(parameterEncoding);
		}

		protected void ClearServiceMethodParameterEncoding ()
		{
			_parameterEncodingTypeTable.Clear();
		}
	}
}
