using System;

using Welrano.Net;
using Welrano.Net.Network;
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.ServiceFramework
{
  /// <summary>
  /// Enum for defining service registry type
  /// </summary>
  public enum ServiceRegistryType 
  {
    /// <summary>
    /// Values start at 1, so a zero-valued ServiceRegistryType is neither System nor User.
    /// </summary>
    System = 1,
    User = 2
  }

  /// <summary>
  /// Interface for a service registry factory
  /// </summary>
  public interface IServiceRegistryFactory
  {
    /// <summary>
    /// Gets a service registry
    /// </summary>
    /// <param name="dataSource">Name of the data source for the service registry implementation</param>
    /// <returns>A service registry object</returns>
    IServiceRegistry GetServiceRegistry(string dataSource);
  }

  /// <summary>
  /// Interface to the Welrano.Net service registration.
  /// </summary>
  [ServiceInterface()]
  public interface IServiceRegistry
  {
    /// <summary>
    /// Create a new service container type information in the service repository
    /// </summary>
    /// <param name="svcCntrTypeInfo">A service container type information object</param>
    /// <see cref="Welrano.Net.ServiceFramework.IServiceContainer"/>
    /// <see cref="Welrano.Net.ServiceFramework.ServiceContainerTypeInformation"/>
    void CreateServiceContainerTypeInformation(ServiceContainerTypeInformation svcCntrTypeInfo);
    /// <summary>
    /// Modifies service container type information in the service repository
    /// </summary>
    /// <param name="svcCntrTypeName">Service container type name</param>
    /// <param name="svcCntrTypeInfo">A service container type information object</param>
    /// <see cref="Welrano.Net.ServiceFramework.IServiceContainer"/>
    /// <see cref="Welrano.Net.ServiceFramework.ServiceContainerTypeInformation"/>
    void ModifyServiceContainerTypeInformation(string svcCntrTypeName, ServiceContainerTypeInformation svcCntrTypeInfo);
    /// <summary>
    /// Deletes a specific service container type information
    /// </summary>
    /// <param name="svcCntrTypeName">Service container type name</param>
    /// <param name="deleteAssociatedAssembly">whether to delete the service container
    /// assembly file</param>
    void DeleteServiceContainerTypeInformation(string svcCntrTypeName, bool deleteAssociatedAssembly);
    /// <summary>
    /// Gets a specific service container type information
    /// </summary>
    /// <param name="svcCntrTypeName">Service container type name</param>
    /// <returns>A service container type information object</returns>
    /// <see cref="Welrano.Net.ServiceFramework.IServiceContainer"/>
    /// <see cref="Welrano.Net.ServiceFramework.ServiceContainerTypeInformation"/>
    ServiceContainerTypeInformation GetServiceContainerTypeInformation(string svcCntrTypeName);
    /// <summary>
    /// Gets all service container type information
    /// </summary>
    /// <returns>all service container type information</returns>
    ServiceContainerTypeInformation[] GetAllServiceContainerTypesInformation();
    /// <summary>
    /// Deletes all service container type information 
    /// </summary>
    /// <param name="deleteAssociatedAssemblies">whether to delete associated service 
    /// container assembly files</param>
    void DeleteAllServiceContainerTypesInformation(bool deleteAssociatedAssemblies);
    /// <summary>
    /// Creates a new service container information
    /// </summary>
    /// <param name="svcCntrInfo">A service container information object</param>
    /// <see cref="Welrano.Net.ServiceFramework.IServiceContainer"/>
    /// <see cref="Welrano.Net.ServiceFramework.ServiceContainerInformation"/>
    void CreateServiceContainerInformation(ServiceContainerInformation svcCntrInfo);
    /// <summary>
    /// Modifies a specific service container information
    /// </summary>
    /// <param name="svcCntrName">Name of the service container to be modified</param>
    /// <param name="svcCntrInfo">A service container information object</param>
    /// <see cref="Welrano.Net.ServiceFramework.IServiceContainer"/>
    /// <see cref="Welrano.Net.ServiceFramework.ServiceContainerInformation"/>
    void ModifyServiceContainerInformation(string svcCntrName, ServiceContainerInformation svcCntrInfo);
    /// <summary>
    /// Deletes a specific service container information
    /// </summary>
    /// <param name="svcCntrName">Name of the service container to be deleted</param>
    /// <param name="deleteAssociatedAssembly">whether to delete the service container
    /// assembly file</param>
    void DeleteServiceContainerInformation(string svcCntrName, bool deleteAssociatedAssembly);
    /// <summary>
    /// Gets a specific service container information
    /// </summary>
    /// <param name="svcCntrName">Name of the service container</param>
    /// <returns>A service container information object</returns>
    /// <see cref="Welrano.Net.ServiceFramework.IServiceContainer"/>
    /// <see cref="Welrano.Net.ServiceFramework.ServiceContainerInformation"/>
    ServiceContainerInformation GetServiceContainerInformation(string svcCntrName);
    /// <summary>
    /// Gets all service container information
    /// </summary>
    /// <returns>all service container information</returns>
    ServiceContainerInformation[] GetAllServiceContainersInformation();
    /// <summary>
    /// Delete all service container information
    /// </summary>
    /// <param name="deleteAssociatedAssemblies">whether to delete all service container
    /// assembly files</param>
    void DeleteAllServiceContainersInformation(bool deleteAssociatedAssemblies);
  }
}
