using System;
using System.IO;
using System.Xml;

using Welrano.Net;
using Welrano.Net.Network;
using Welrano.Net.ObjectSerialization;
using Welrano.Net.ServiceFramework;
using Welrano.Net.Network.Protocols;

namespace Welrano.Net.ServiceFramework
{
  /// <summary>
  /// Enum for defining how a service method is invocated. 
  /// </summary>
  /// <remarks>
  /// A request / response service method returns a response message back to the request 
  /// message caller. For one way service method, Welrano.Net just drops off the response
  /// message after the service method has been invoked.
  /// </remarks>
  public enum ServiceMethodInvocationType 
  { 
    /// <summary>
    /// OneWay is 1 here but 2 in MessageType, so convert between the two enums by name and not by
    /// numeric value.
    /// </summary>
    OneWay = 1,
    RequestResponse = 2
  }

  /// <summary>
  /// Interface for a service container object. Service container can contain multiple service objects. 
  /// </summary>
  /// <remarks>
  /// A typical service container can be an .NET assembly, a task processing application or a database. 
  /// For this release, Welrano.Net supports a .NET assembly service container type, which is used to host and manage 
  /// instances of .NET Service classes, which contain service methods that are invokable by a Welrano.Net Service Engine.
  /// </remarks>
  public interface IServiceContainer
  {
    /// <summary>
    /// The service container type name
    /// </summary>
    string Type { get; }
    /// <summary>
    /// The instance name of the service container
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Called by Service Manager to initialize a Service Container.
    /// </summary>
    /// <param name="serviceContainerName">The service container instance name</param>
    /// <param name="initData">The configuration XML element node for innitializing a service container</param>
    void Initialize(string serviceContainerName, XmlNode initData);
    /// <summary>
    /// Gets a IServiceInstance object from the service container. A service instance object wraps a service object
    /// and managing a service object's life time.
    /// </summary>
    /// <param name="serviceName">The service name</param>
    /// <param name="serviceInterfaceName">The name of the service interface</param>
    /// <param name="instanceID">The instance ID of the service instance</param>
    /// <param name="useSID">Whether to use a Welrano Id (SID) to locate a service object
    /// </param>
    /// <returns>A service instance object (IServiceInstance)</returns>
    IServiceInstance GetService(string serviceName, string serviceInterfaceName, string instanceID, bool useSID);
    /// <summary>
    /// Gets the name of all the services hosted by this service container
    /// </summary>
    /// <returns>An array of service names hosted by this service container</returns> 
    string[] GetServiceNames();
    /// <summary>
    /// Close a specific service
    /// </summary>
    /// <param name="serviceName">The service name of the service to be closed</param>
    /// <param name="instanceID">The instance ID of the service to be closed</param>
    void CloseService(string serviceName, string instanceID);
    /// <summary>
    /// Close all services hosted by this service container
    /// </summary>
    void CloseAllServices();
    /// <summary>
    /// Close the service container and all services hosted by it.
    /// </summary>
    void Close();
  }

  /// <summary>
  /// Interface for a service instance object which wraps the actual .NET service object.
  /// </summary>
  public interface IServiceInstance
  {
    /// <summary>
    /// Initialize the service instance object from a XmlNode object. This method is called 
    /// by the service container 
    /// </summary>
    /// <param name="initData">The configuration XmlNode object for the service object</param>
    void Initialize(XmlNode initData);
    /// <summary>
    /// Gets the instance ID of this service instance object
    /// </summary>
    string InstanceID { get;}
    /// <summary>
    /// Gets the name of the service hosted by this service instance
    /// </summary>
    string ServiceName { get;}
    /// <summary>
    /// Gets the qualified service interface name of the service hosted by this service instance
    /// </summary>
    string ServiceInterfaceName { get;}

    /// <summary>
    /// Invokes a service method on the service object managed by this service instance.
    /// </summary>
    /// <param name="msgSID">The SID of the message object to be processed</param>
    /// <param name="msg">The message object to be processed</param>
    /// <param name="invcType">The invocation type of the service method called</param>
    /// <param name="mrh">The method result handler for processing the response message</param>
    /// <param name="callerObject">The state object which will be passed back to method result handler
    /// identifying the caller of the service method</param>
    void InvokeMethod(string msgSID, Message msg, ServiceMethodInvocationType invcType, IMethodResultHandler mrh, object callerObject);
    /// <summary>
    /// Let a service instance process any message. Currently, all incoming messages which
    /// can not be processed by service proxy are sent to the service instance for basic
    /// message handling.   
    /// </summary>
    /// <param name="msg">The message object to be processed</param>
    /// <param name="msgFmtType">the message type</param>
    void HandleMessage(Message msg, MessageFormatType msgFmtType);
    /// <summary>
    /// Close the service instance and all server proxies
    /// </summary>
    void Close();
  }

  /// <summary>
  /// Interface for a method result handler object which is used for processing a method response message
  /// </summary>
  public interface IMethodResultHandler
  {
    /// <summary>
    /// Called when a response message is returned for the service method invocation 
    /// request / options.
    /// </summary>
    /// <param name="responseXml">The response XML message</param>
    /// <param name="callerObject">The state object identifying the caller of the service method
    /// </param>
    void OnResponse(Stream responseXml, object callerObject);
    /// <summary>
    /// Called when a request message is received
    /// </summary>
    /// <param name="msg">The request message</param>
    void OnRequest(Message msg);
    /// <summary>
    /// Gets a client proxy object which facilitates a service to invoke service methods on
    /// a callback service object (a typed object with return policy of RequestCallback or OptionsCallback)
    /// </summary>
    /// <param name="containingSID">The SID of the message containing the request for a callback
    /// service method. </param>
    /// <param name="callbackInstanceID">The callback instance ID provided in the request</param>
    /// <param name="callbackServiceInterfaceType">The model object of the service interface name
    /// </param>
    /// <returns>a callback service object</returns>
    /// <remarks>
    /// Method return policy is defined in SvcInterface method custom atribute
    /// </remarks>
    object GetCallbackProxyObject(string containingSID, string callbackInstanceID, Type callbackServiceInterfaceType);
  }

  /// <summary>
  /// Interface for service proxy objects. A service proxy object wraps the communication
  /// between a client and a service. It also manages a server proxy object's runtest state.
  /// </summary>
  public interface IServiceProxy
  {
    /// <summary>
    /// Let the service proxy connect to the default remote service defined by the configuration XML
    /// element node used to initialize the service proxy.
    /// </summary>
    void Connect();
    /// <summary>
    /// Let the service proxy disconnect from the current service connected.
    /// </summary>
    void Disconnect();
    /// <summary>
    /// Gets the instance id of the service instance object that this proxy communicates with
    /// </summary>
    string ServiceInstanceID { get; }
    /// <summary>
    /// Gets / Sets whether a proxy object is a client proxy object or a service proxy obejct
    /// </summary>
    bool ClientProxy { get; set; }
    /// <summary>
    /// Gets the DataChannel object between this proxy and its remote service
    /// </summary>
    DataChannel Channel { get; set;}
    /// <summary>
    /// Gets the communcation protocol for the communication between this proxy and
    /// its remote service
    /// </summary>
    string HttpMethod { get; set;}
  }
}
