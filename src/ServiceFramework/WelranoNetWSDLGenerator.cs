/*
 * Builds a WSDL description of a service type by overriding the generator's part methods. These
 * add, in turn, the definitions root with its prefixes, a schema holding a request and a response
 * element for each method plus the SIDHeader type, the messages, a portType, a document/literal
 * SOAP 1.1 binding whose operations all carry the sid header, and a service address. The parts
 * refer to one another only through names made by the Get*Name overrides and the fixed "tns"
 * prefix, so a name changed in one place must change wherever it is referenced. GenerateTypeSchema
 * maps parameter and return types to XML Schema by reflection, recursing into public members,
 * while _commonTypes records which complex types are already written, so each is emitted once and
 * self-referencing types stop recursing.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Welrano.Net.ServiceFramework
{
	public class WelranoNetWSDLGenerator : WSDLGenerator
	{
		/// <summary>
		/// Service interfaces are the types marked with ServiceInterfaceAttribute.
		/// </summary>
		public WelranoNetWSDLGenerator()
		{
			ServiceInterfaceAttributeTypeName = typeof(ServiceInterfaceAttribute).FullName;
		}

		/// <summary>
		/// Appends the XML declaration and then the wsdl:definitions root; the other parts append
		/// to xdWSDL.DocumentElement, so they expect this element to be in place. A null or empty
		/// namespace falls back to tempuri.org, the same fallback used in GenerateTypesPart and
		/// GenerateBindingParts, so all three agree.
		/// </summary>
		protected override void GenerateWSDLRootPart(Type serviceType)
		{
			String targetNS = GetTargetNamespace(serviceType);
			if ((null == targetNS) || (targetNS.Length <= 0))
			{
				targetNS = "http://tempuri.org/";
			}

			XmlDocument xdWSDL = GetServiceInterfaceWSDLDocument(serviceType);
			xdWSDL.AppendChild(xdWSDL.CreateXmlDeclaration("1.0", "utf-8", string.Empty));

			XmlElement elemDef = xdWSDL.CreateElement("wsdl:definitions", c_nsWSDL);
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("targetNamespace")).Value = targetNS;
			// Binds "tns" to the target namespace; every "tns:" reference written by the other
			// parts resolves through this declaration.
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:tns")).Value = targetNS;
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:s")).Value = c_nsXmlSchema;
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:wsdl")).Value = c_nsWSDL;
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:soap")).Value = c_nsSOAP1_1;
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:soap12")).Value = c_nsSOAP1_2;
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:soapenc")).Value = c_nsSOAPEncoding;
			elemDef.Attributes.Append(xdWSDL.CreateAttribute("xmlns:http")).Value = c_nsSOAPHTTPBinding;
			
			xdWSDL.AppendChild(elemDef);
		}

		/// <summary>
		/// Every method gets a request element named like the method and a response element named
		/// method+"Response". When a direction carries nothing, its element holds just an empty
		/// complexType, because GenerateMessageParts refers to both elements for every method. For
		/// void Ping() the output is &lt;Ping&gt; and &lt;PingResponse&gt;, each wrapping an empty
		/// complexType.
		/// </summary>
		protected override void GenerateTypesPart(Type serviceType, MethodInfo[] serviceMethodInfoArray)
		{
			String targetNS = GetTargetNamespace(serviceType);
			if ((null == targetNS) || (targetNS.Length <= 0))
			{
				targetNS = "http://tempuri.org/";
			}
			
			XmlDocument xdWSDL = GetServiceInterfaceWSDLDocument(serviceType);
			
			XmlNode wsdlDef = xdWSDL.DocumentElement;

			XmlElement typesElement = xdWSDL.CreateElement("wsdl:types", c_nsWSDL);
			XmlElement schemaElement = xdWSDL.CreateElement("s:schema", c_nsXmlSchema);
			schemaElement.Attributes.Append(xdWSDL.CreateAttribute("elementFormDefault")).Value = "qualified";
			schemaElement.Attributes.Append(xdWSDL.CreateAttribute("targetNamespace")).Value = targetNS;
			
			foreach(MethodInfo mInfo in serviceMethodInfoArray)
			{
				if (HasInParameters(mInfo))
				{
					XmlElement inputElement = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					inputElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetInputTypeElementName(serviceType, mInfo);

					XmlElement complexTypeElement = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
					inputElement.AppendChild(complexTypeElement);
					XmlElement sequenceElement = xdWSDL.CreateElement("s:sequence", c_nsXmlSchema);
					complexTypeElement.AppendChild(sequenceElement);

					ParameterInfo[] mParmsInfo = mInfo.GetParameters();
					foreach(ParameterInfo pInfo in mParmsInfo)
					{
						// Only parameters accepted by IsInParameter become request fields; for int
						// Divide(int a, int b, out int rem) the request sequence holds a and b.
						if (IsInParameter(pInfo))
						{
							GenerateTypeSchema(pInfo.ParameterType, pInfo.Name, sequenceElement, schemaElement);
						}
					}

					schemaElement.AppendChild(inputElement);
				}
				else
				{
					XmlElement inputElement = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					inputElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetInputTypeElementName(serviceType, mInfo);
					
					XmlElement complexTypeElement = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
					inputElement.AppendChild(complexTypeElement);
					
					schemaElement.AppendChild(inputElement);
				}

				if (HasOutParameters(mInfo))
				{
					XmlElement OutputElement = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					OutputElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetOutputTypeElementName(serviceType, mInfo);
					
					XmlElement complexTypeElement = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
					OutputElement.AppendChild(complexTypeElement);
					
					XmlElement sequenceElement = xdWSDL.CreateElement("s:sequence", c_nsXmlSchema);
					complexTypeElement.AppendChild(sequenceElement);
					
					ParameterInfo[] mParmsInfo = mInfo.GetParameters();
					foreach(ParameterInfo pInfo in mParmsInfo)
					{
						// Only parameters flagged IsOut are copied into the response; for the
						// Divide example the sequence gets rem and then DivideResult.
						if (pInfo.IsOut)
						{
							GenerateTypeSchema(pInfo.ParameterType, pInfo.Name, sequenceElement, schemaElement);
						}
					}
					// A void method that has out parameters gets no Result element.
					if (mInfo.ReturnType != typeof(void))
					{
						GenerateTypeSchema(mInfo.ReturnType, mInfo.Name + "Result", sequenceElement, schemaElement);
					}

					schemaElement.AppendChild(OutputElement);
				}
				else
				{
					XmlElement OutputElement = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					OutputElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetOutputTypeElementName(serviceType, mInfo);
					
					XmlElement complexTypeElement = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
					OutputElement.AppendChild(complexTypeElement);
					
					schemaElement.AppendChild(OutputElement);
				}
			} // end of foreach

			// declares a new type SIDHeader, and an element using this new type;
			// also, declares an element use existing type string.
			// they are two separated things
			XmlElement typeElement = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
			typeElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = "SIDHeader";
			{
				XmlElement sqElement = xdWSDL.CreateElement("s:sequence", c_nsXmlSchema);
				{
					XmlElement sidDTElement = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					sidDTElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = "sid";
					sidDTElement.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = "s:string";

					sqElement.AppendChild(sidDTElement);
				}
				typeElement.AppendChild(sqElement);

				schemaElement.AppendChild(typeElement);
			}

			// The type attribute points at the SIDHeader complexType above. GenerateMessageParts
			// refers to this element as tns:SIDHeader, so both the element name and the type name
			// must stay "SIDHeader".
			XmlElement elmSID = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
			elmSID.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = "SIDHeader";
			elmSID.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = "tns:SIDHeader";
			schemaElement.AppendChild(elmSID);

			typesElement.AppendChild(schemaElement);
			wsdlDef.AppendChild(typesElement);
		}

		/// <summary>
		/// Each method gets two messages, each with one part named "parameters" that points at its
		/// schema element: for Add, AddSoapIn refers to tns:Add and AddSoapOut refers to
		/// tns:AddResponse. After the loop, one header message is added, named after the interface
		/// plus "SID". It exists even when there are no methods, because every binding operation
		/// refers to it.
		/// </summary>
		protected override void GenerateMessageParts(Type serviceType, MethodInfo[] serviceMethodInfoArray)
		{
			string targetNSPrefix = "tns";
			XmlDocument xdWSDL = GetServiceInterfaceWSDLDocument(serviceType);
			
			XmlNode wsdlDef = xdWSDL.DocumentElement;

			foreach(MethodInfo mInfo in serviceMethodInfoArray)
			{
				XmlElement soapInMessage = xdWSDL.CreateElement("wsdl:message", c_nsWSDL);
				soapInMessage.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetInputMessageElementName(serviceType, mInfo);
				{
					XmlElement soapInMessageParamsPart = xdWSDL.CreateElement("wsdl:part", c_nsWSDL);
					soapInMessageParamsPart.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = "parameters";
					soapInMessageParamsPart.Attributes.Append(xdWSDL.CreateAttribute("element")).Value = targetNSPrefix + ":" + GetInputTypeElementName(serviceType, mInfo);
				
					soapInMessage.AppendChild(soapInMessageParamsPart);
				}
				wsdlDef.AppendChild(soapInMessage);
		
				XmlElement soapOutMessage = xdWSDL.CreateElement("wsdl:message", c_nsWSDL);
				soapOutMessage.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetOutputMessageElementName(serviceType, mInfo);
				{
					XmlElement soapOutMessageParamsPart = xdWSDL.CreateElement("wsdl:part", c_nsWSDL);
					soapOutMessageParamsPart.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = "parameters";
					soapOutMessageParamsPart.Attributes.Append(xdWSDL.CreateAttribute("element")).Value = targetNSPrefix + ":" + GetOutputTypeElementName(serviceType, mInfo);

					soapOutMessage.AppendChild(soapOutMessageParamsPart);
				}
				wsdlDef.AppendChild(soapOutMessage);
			}

			{
				XmlElement soapSIDHeaderMessage = xdWSDL.CreateElement("wsdl:message", c_nsWSDL);
				soapSIDHeaderMessage.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetServiceInterfaceName(serviceType) + "SID";
				{
					XmlElement soapSIDMessageParamsPart = xdWSDL.CreateElement("wsdl:part", c_nsWSDL);
					soapSIDMessageParamsPart.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = "sid";
					soapSIDMessageParamsPart.Attributes.Append(xdWSDL.CreateAttribute("element")).Value = targetNSPrefix + ":SIDHeader";
				
					soapSIDHeaderMessage.AppendChild(soapSIDMessageParamsPart);
				}
				wsdlDef.AppendChild(soapSIDHeaderMessage);
			}
		}

		/// <summary>
		/// Operations here must carry the same names as the binding's operations, and their input
		/// and output refer to the message names made in GenerateMessageParts. The portType name is
		/// what the binding's type attribute points to.
		/// </summary>
		protected override void GenerateServiceInterfacePart(Type serviceType, MethodInfo[] serviceMethodInfoArray)
		{
			string targetNSPrefix = "tns";
			XmlDocument xdWSDL = GetServiceInterfaceWSDLDocument(serviceType);
			
			XmlNode wsdlDef = xdWSDL.DocumentElement;

			XmlElement elemPortType = xdWSDL.CreateElement("wsdl:portType", c_nsWSDL);
			elemPortType.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetPortTypeElementName(serviceType);

			foreach(MethodInfo mInfo in serviceMethodInfoArray)
			{
				XmlElement operationElement = xdWSDL.CreateElement("wsdl:operation", c_nsWSDL);
				operationElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetServiceInterfaceMethodName(serviceType, mInfo);

				XmlElement inputElement = xdWSDL.CreateElement("wsdl:input", c_nsWSDL);
				inputElement.Attributes.Append(xdWSDL.CreateAttribute("message")).Value = targetNSPrefix + ":" + GetInputMessageElementName(serviceType, mInfo);
				operationElement.AppendChild(inputElement);
			
				XmlElement outputElement = xdWSDL.CreateElement("wsdl:output", c_nsWSDL);
				outputElement.Attributes.Append(xdWSDL.CreateAttribute("message")).Value = targetNSPrefix + ":" + GetOutputMessageElementName(serviceType, mInfo);
				operationElement.AppendChild(outputElement);

				elemPortType.AppendChild(operationElement);
			}

			wsdlDef.AppendChild(elemPortType);
		}

		/// <summary>
		/// Document/literal over the SOAP HTTP transport. Each operation's input and output hold a
		/// literal body and a soap:header that points at the "sid" part of the &lt;interface&gt;SID
		/// message, so the header names must match GenerateMessageParts.
		/// </summary>
		protected override void GenerateBindingParts(Type serviceType, MethodInfo[] serviceMethodInfoArray)
		{
			string targetNSPrefix = "tns"; // WARNING: fixed string
			string targetNS = GetTargetNamespace(serviceType);
			if ((null == targetNS) || (targetNS.Length <= 0))
			{
				targetNS = "http://tempuri.org/";
			}
			string strBindingTransport = "http://schemas.xmlsoap.org/soap/http";
			string strBindingStyle = "document";
			string strBindingUse = "literal";

			XmlDocument xdWSDL = GetServiceInterfaceWSDLDocument(serviceType);
			
			XmlNode wsdlDef = xdWSDL.DocumentElement;
			XmlElement bindingElement = xdWSDL.CreateElement("wsdl:binding", c_nsWSDL);
			bindingElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetBindingElementName(serviceType);
			bindingElement.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = targetNSPrefix + ":" + GetPortTypeElementName(serviceType);
			{
				XmlElement soapBindingElem = xdWSDL.CreateElement("soap:binding", c_nsSOAP1_1);
				soapBindingElem.Attributes.Append(xdWSDL.CreateAttribute("transport")).Value = strBindingTransport;
				soapBindingElem.Attributes.Append(xdWSDL.CreateAttribute("style")).Value = strBindingStyle;

				bindingElement.AppendChild(soapBindingElem);
			}

			foreach(MethodInfo mInfo in serviceMethodInfoArray)
			{
				XmlElement wsdlOperationElem = xdWSDL.CreateElement("wsdl:operation", c_nsWSDL);
				wsdlOperationElem.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetServiceInterfaceMethodName(serviceType, mInfo);
				{
					XmlElement soapOperationElem = xdWSDL.CreateElement("soap:operation", c_nsSOAP1_1);
					soapOperationElem.Attributes.Append(xdWSDL.CreateAttribute("soapAction")).Value = targetNS + GetServiceInterfaceMethodName(serviceType, mInfo);
					soapOperationElem.Attributes.Append(xdWSDL.CreateAttribute("style")).Value = strBindingStyle;

					wsdlOperationElem.AppendChild(soapOperationElem);
				}
				
				XmlElement wsdlInputElem = xdWSDL.CreateElement("wsdl:input", c_nsWSDL);
				{
					XmlElement soapBodyElem = xdWSDL.CreateElement("soap:body", c_nsSOAP1_1);
					soapBodyElem.Attributes.Append(xdWSDL.CreateAttribute("use")).Value = strBindingUse;
					
					XmlElement soapHeaderElem = xdWSDL.CreateElement("soap:header", c_nsSOAP1_1);
					soapHeaderElem.Attributes.Append(xdWSDL.CreateAttribute("message")).Value = targetNSPrefix + ":" + GetServiceInterfaceName(serviceType) + "SID";
					soapHeaderElem.Attributes.Append(xdWSDL.CreateAttribute("part")).Value = "sid";
					soapHeaderElem.Attributes.Append(xdWSDL.CreateAttribute("use")).Value = strBindingUse;
				
					wsdlInputElem.AppendChild(soapBodyElem);
					wsdlInputElem.AppendChild(soapHeaderElem);
				}
				wsdlOperationElem.AppendChild(wsdlInputElem);
				
				XmlElement wsdlOutputElem = xdWSDL.CreateElement("wsdl:output", c_nsWSDL);
				{
					XmlElement soapBodyElem = xdWSDL.CreateElement("soap:body", c_nsSOAP1_1);
					soapBodyElem.Attributes.Append(xdWSDL.CreateAttribute("use")).Value = strBindingUse;
					
					XmlElement soapHeaderElem = xdWSDL.CreateElement("soap:header", c_nsSOAP1_1);
					soapHeaderElem.Attributes.Append(xdWSDL.CreateAttribute("message")).Value = targetNSPrefix + ":" + GetServiceInterfaceName(serviceType) + "SID";
					soapHeaderElem.Attributes.Append(xdWSDL.CreateAttribute("part")).Value = "sid";
					soapHeaderElem.Attributes.Append(xdWSDL.CreateAttribute("use")).Value = strBindingUse;
				
					wsdlOutputElem.AppendChild(soapBodyElem);
					wsdlOutputElem.AppendChild(soapHeaderElem);
				}
				wsdlOperationElem.AppendChild(wsdlOutputElem);

				bindingElement.AppendChild(wsdlOperationElem);
			}

			wsdlDef.AppendChild(bindingElement);
		}

		/// <summary>
		/// Only a null URI falls back to localhost; an empty string is written as the location. The
		/// port takes both its name and its binding reference from GetBindingElementName, so for a
		/// type Calc both read CalcSoap.
		/// </summary>
		protected override void GenerateServicePart(Type serviceType)
		{
			string targetNSPrefix = "tns"; // WARNING: fixed string
			string strBindingLocation = GetServiceUri(GetServiceInterfaceName(serviceType));
			if (strBindingLocation == null)
			{
				strBindingLocation = "http://localhost/";
			}
			
			XmlDocument xdWSDL = GetServiceInterfaceWSDLDocument(serviceType);
			XmlNode wsdlDef = xdWSDL.DocumentElement;
			XmlElement elemService = xdWSDL.CreateElement("wsdl:service", c_nsWSDL);
			elemService.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetServiceInterfaceElementName(serviceType);
			
			XmlElement elemPort = xdWSDL.CreateElement("wsdl:port", c_nsWSDL);
			elemPort.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = GetBindingElementName(serviceType);
			elemPort.Attributes.Append(xdWSDL.CreateAttribute("binding")).Value = targetNSPrefix + ":" + GetBindingElementName(serviceType);

			XmlElement elemSOAPPort = xdWSDL.CreateElement("soap:address", c_nsSOAP1_1);
			elemSOAPPort.Attributes.Append(xdWSDL.CreateAttribute("location")).Value = strBindingLocation;

			elemPort.AppendChild(elemSOAPPort);
			elemService.AppendChild(elemPort);

			wsdlDef.AppendChild(elemService);
		}

		protected override String GetInputTypeElementName(Type serviceType, MethodInfo serviceMethod)
		{
			return serviceMethod.Name;
		}

		protected override String GetOutputTypeElementName(Type serviceType, MethodInfo serviceMethod)
		{
			return serviceMethod.Name + "Response";
		}

		protected override String GetInputMessageElementName(Type serviceType, MethodInfo serviceMethod)
		{
			return serviceMethod.Name + "SoapIn";
		}

		protected override String GetOutputMessageElementName(Type serviceType, MethodInfo serviceMethod)
		{
			return serviceMethod.Name + "SoapOut";
		}

		/// <summary>
		/// portType and binding both get the type name plus "Soap", e.g. CalcSoap; WSDL keeps the
		/// two kinds of names apart, so the shared name does not clash, and the service element
		/// uses the bare name.
		/// </summary>
		protected override String GetPortTypeElementName(Type serviceType)
		{
			return serviceType.Name + "Soap";
		}

		protected override String GetBindingElementName(Type serviceType)
		{
			return serviceType.Name + "Soap";
		}

		protected override String GetServiceInterfaceElementName(Type serviceType)
		{
			return serviceType.Name;
		}

		#region PrivateMethods

		/// <summary>
		/// True at the first parameter IsInParameter accepts; a method with no parameters gives
		/// false and gets an empty request element.
		/// </summary>
		private bool HasInParameters(MethodInfo mInfo)
		{
			bool rc = false;
			ParameterInfo[] pInfos = mInfo.GetParameters();
			foreach(ParameterInfo pInfo in pInfos)
			{
				if (IsInParameter(pInfo))
				{
					rc = true;
					break;
				}
			}
			return rc;
		}

		/// <summary>
		/// A non-void return is enough, compared by FullName. Otherwise the method needs at least
		/// one IsOut parameter: void Log(string s) gives false, void Read(out int n) gives true.
		/// </summary>
		private bool HasOutParameters(MethodInfo mInfo)
		{
			bool rc = false;
			if (!mInfo.ReturnType.FullName.Equals(typeof(void).FullName))
			{
				rc = true;
			}
			else
			{
				ParameterInfo[] pInfos = mInfo.GetParameters();
				foreach(ParameterInfo pInfo in pInfos)
				{
					if (pInfo.IsOut)
					{
						rc = true;
						break;
					}
				}
			}
			return rc;
		}

		/// <summary>
		/// False only when IsIn is unset and IsOut or IsRetval is set. A plain int x has no flags
		/// and counts as input; out int x has IsOut only and is excluded.
		/// </summary>
		private bool IsInParameter(ParameterInfo paramInfo)
		{
			return !((!paramInfo.IsIn) && (paramInfo.IsIn || paramInfo.IsOut || paramInfo.IsRetval));
		}

		/// <summary>
		/// Appends to xnParent one s:element named objectName for objectType, and writes any named
		/// complex types it needs straight into xnXmlSchema. Listed primitives and decimal map to
		/// built-in s: types, arrays to an ArrayOf type, and string to s:string. Any other
		/// serializable type maps to a tns: complexType built from its public instance fields and
		/// properties. Types that match none of these emit nothing, so that member is missing from
		/// the sequence.
		/// </summary>
		private void GenerateTypeSchema(Type objectType, string objectName, XmlNode xnParent, XmlNode xnXmlSchema)
		{
			XmlDocument xdWSDL = xnParent.OwnerDocument;
			// "s" marks built-in XML Schema types and "tns" marks types defined in this schema;
			// both must match the prefixes declared in GenerateWSDLRootPart.
			string sDefaultTypes = "s";
			string sCurrentTypes = "tns";
			string typeName = null;

			// Primitives, and decimal, are matched by short type name. A primitive that is not
			// listed, such as char, leaves typeName null and emits no element.
			if (objectType.IsPrimitive || objectType == typeof(decimal))
			{
				// Each check compares the short CLR name (Int32, UInt64, Single and so on) and
				// sets the XML Schema name; the names differ, so at most one check matches.
				if (objectType.Name.Equals(typeof(bool).Name))
				{
					typeName = "boolean";
				}

				if (objectType.Name.Equals(typeof(sbyte).Name))
				{
					typeName = "byte";
				}
				if (objectType.Name.Equals(typeof(byte).Name))
				{
					typeName = "unsignedByte";
				}

				if (objectType.Name.Equals(typeof(short).Name))
				{
					typeName = "short";
				}
				if (objectType.Name.Equals(typeof(ushort).Name))
				{
					typeName = "unsignedShort";
				}
				
				if (objectType.Name.Equals(typeof(int).Name))
				{
					typeName = "int";
				}
				if (objectType.Name.Equals(typeof(uint).Name))
				{
					typeName = "unsignedInt";
				}
				
				if (objectType.Name.Equals(typeof(long).Name))
				{
					typeName = "long";
				}
				if (objectType.Name.Equals(typeof(System.UInt64).Name))
				{
					typeName = "unsignedLong";
				}

				if (objectType.Name.Equals(typeof(float).Name))
				{
					typeName = "float";
				}

				if (objectType.Name.Equals(typeof(double).Name))
				{
					typeName = "double";
				}

				if (objectType.Name.Equals(typeof(decimal).Name))
				{
					typeName = "decimal";
				}

				if (typeName != null)
				{
					XmlElement xmlEle = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					xmlEle.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = objectName;
					xmlEle.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = sDefaultTypes + ":" + typeName;
					xnParent.AppendChild(xmlEle);
					
					return;
				}
			}
			else
			{
				if (objectType.IsArray)
				{
					bool isSerializable = false;

					// Array types are recognised by name: int[] has the Name "Int32[]", which
					// matches typeof(int).Name + "[]" and maps to the item type "int".
					if (objectType.Name.Equals(typeof(bool).Name + "[]"))
					{
						typeName = "boolean";
					}
					else if (objectType.Name.Equals(typeof(sbyte).Name + "[]"))
					{
						typeName = "byte";
					}
					else if (objectType.Name.Equals(typeof(byte).Name + "[]"))
					{
						typeName = "unsignedByte";
					}
					else if (objectType.Name.Equals(typeof(short).Name + "[]"))
					{
						typeName = "short";
					}
					else if (objectType.Name.Equals(typeof(ushort).Name + "[]"))
					{
						typeName = "unsignedShort";
					}
					else if (objectType.Name.Equals(typeof(int).Name + "[]"))
					{
						typeName = "int";
					}
					else if (objectType.Name.Equals(typeof(uint).Name + "[]"))
					{
						typeName = "unsignedInt";
					}
					else if (objectType.Name.Equals(typeof(long).Name + "[]"))
					{
						typeName = "long";
					}
					else if (objectType.Name.Equals(typeof(System.UInt64).Name + "[]"))
					{
						typeName = "unsignedLong";
					}
					else if (objectType.Name.Equals(typeof(float).Name + "[]"))
					{
						typeName = "float";
					}
					else if (objectType.Name.Equals(typeof(double).Name + "[]"))
					{
						typeName = "double";
					}
					else if (objectType.Name.Equals(typeof(decimal).Name + "[]"))
					{
						typeName = "decimal";
					}
					else if (objectType.IsSerializable)
					{
						// Removing "[]" gives the element name: Order[] becomes "Order", and
						// String[] becomes "String", which maps to the built-in "string" and
						// writes no complexType.
						typeName = objectType.Name.Replace("[]", "");
						if (typeName.Equals(typeof(string).Name))
						{
							typeName = "string";
						}
						else
						{
							isSerializable = true;

							// The element type is registered before the ArrayOf type is built, and
							// before its fields, so a field of its own type finds it. The ArrayOf
							// type then refers to it with tns: when it is a custom type, and with
							// s: for string.
							if (!_commonTypes.Contains(typeName))
							{
								_commonTypes.Add(typeName);
								XmlElement complexTypeColumn = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
								complexTypeColumn.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = typeName;
								xnXmlSchema.AppendChild(complexTypeColumn);

								XmlElement sequenceElement = xdWSDL.CreateElement("s:sequence", c_nsXmlSchema);

								// The element type's complexType is built from its public instance
								// fields only; unlike the non-array path below, properties are not
								// included.
								Type elementType = objectType.GetElementType() ?? objectType;
								FieldInfo[] fiArray = elementType.GetFields(BindingFlags.Public | BindingFlags.Instance);
								foreach(FieldInfo fieldInfo in fiArray)
								{
									GenerateTypeSchema(fieldInfo.FieldType, fieldInfo.Name, sequenceElement, xnXmlSchema);
								}
								
								complexTypeColumn.AppendChild(sequenceElement);
							}
						}
					}
					
					if (typeName != null)
					{
						// int[] gives ArrayOfint with s:int items, Order[] gives ArrayOfOrder with
						// tns:Order items, and string[] gives ArrayOfstring with s:string items.
						// minOccurs 0 with maxOccurs unbounded allows an empty array. The ArrayOf
						// type is written once per name, but the parameter element is added on
						// every call.
						String arrayTypeName="ArrayOf" + typeName;
					
						if (!_commonTypes.Contains(arrayTypeName))
						{
							XmlElement arrTypeElem = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
							arrTypeElem.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = arrayTypeName;
							xnXmlSchema.AppendChild(arrTypeElem);
							
							XmlElement arrTypeElemSeq = xdWSDL.CreateElement("s:sequence", c_nsXmlSchema);
							arrTypeElem.AppendChild(arrTypeElemSeq);
							
							XmlElement arrayTypeElem = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
							arrayTypeElem.Attributes.Append(xdWSDL.CreateAttribute("minOccurs")).Value = "0";
							arrayTypeElem.Attributes.Append(xdWSDL.CreateAttribute("maxOccurs")).Value = "unbounded";
							arrayTypeElem.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = typeName;
							arrayTypeElem.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = ((isSerializable) ? sCurrentTypes : sDefaultTypes) + ":" + typeName;
							arrTypeElemSeq.AppendChild(arrayTypeElem);
							_commonTypes.Add(arrayTypeName);
						}
						
						XmlElement paramElem = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
						paramElem.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = objectName;
						paramElem.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = sCurrentTypes + ":" + arrayTypeName;
						xnParent.AppendChild(paramElem);
						
						return;
					}
				}
				else if (objectType.IsSerializable)
				{
					// For a class Order with a public int field Id and a string property Name,
					// this writes complexType Order with Id as s:int and Name as s:string, and the
					// parameter element gets type tns:Order. When Order is already registered,
					// only the parameter element is added.
					typeName = objectType.Name;
					if (objectType.Name.Equals(typeof(string).Name))
					{
						typeName = "string";

						XmlElement xmlEle = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
						xmlEle.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = objectName;
						xmlEle.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = sDefaultTypes + ":" + typeName;
						xnParent.AppendChild(xmlEle);
						
						return;
					}
					else if (!_commonTypes.Contains(objectType.Name))
					{
						// Registered before its members, so a member of its own type finds it.
						_commonTypes.Add(objectType.Name);
						XmlElement complexTypeColumn = xdWSDL.CreateElement("s:complexType", c_nsXmlSchema);
						complexTypeColumn.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = typeName;
						xnXmlSchema.AppendChild(complexTypeColumn);

						XmlElement sequenceElement = xdWSDL.CreateElement("s:sequence", c_nsXmlSchema);

						{
							FieldInfo[] fiArray = objectType.GetFields(BindingFlags.Public | BindingFlags.Instance);
							foreach(FieldInfo fieldInfo in fiArray)
							{
								GenerateTypeSchema(fieldInfo.FieldType, fieldInfo.Name, sequenceElement, xnXmlSchema);
							}
							PropertyInfo[] propInfoArray = objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
							foreach(PropertyInfo propertyInfo in propInfoArray)
							{
								GenerateTypeSchema(propertyInfo.PropertyType, propertyInfo.Name, sequenceElement, xnXmlSchema);
							}
						}
						
						complexTypeColumn.AppendChild(sequenceElement);
					}
					
					XmlElement xmlElement = xdWSDL.CreateElement("s:element", c_nsXmlSchema);
					xmlElement.Attributes.Append(xdWSDL.CreateAttribute("name")).Value = objectName;
					xmlElement.Attributes.Append(xdWSDL.CreateAttribute("type")).Value = sCurrentTypes + ":" + typeName;
					xnParent.AppendChild(xmlElement);
				}
			}
		}
		#endregion

		/// <summary>
		/// Plain type names (not namespace-qualified) of every complexType and ArrayOf type this
		/// instance has written. The list lives as long as the generator, and a name in it is never
		/// written again by later calls.
		/// </summary>
		private ArrayList _commonTypes = new ArrayList();
	}
}
