namespace Welrano.Net.ServiceFramework
{
	using Welrano.Net.LoggingFramework;

    /// <summary>
    /// Class responsible for providing service registry functionality
    /// </summary>
    [ServiceInterfaceImpl]
    public class ServiceRegistryService : IServiceRegistry
    {
        #region Private members
        /// <summary>
        /// OS specific service manager class
        /// </summary>
        static IServiceRegistry _serviceRegistry = null;
        #endregion

        #region Public methods
        /// <summary>
        /// Create a ServiceContainerInformation entry.
        /// </summary>
        /// <param name="svcCntrTypeInfo">ServiceContainer type information</param>
        public void CreateServiceContainerTypeInformation(ServiceContainerTypeInformation svcCntrTypeInfo)
        {
            // Every instance method forwards to the shared static registry. Start must have run
            // first, because before Start and after Stop the field is null.
            _serviceRegistry.CreateServiceContainerTypeInformation(svcCntrTypeInfo);
        }

        /// <summary>
        /// Modify a ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrTypeName">ServiceContainer type name</param>
        /// <param name="svcCntrTypeInfo">ServiceContainer type information</param>
        public void ModifyServiceContainerTypeInformation(string svcCntrTypeName, ServiceContainerTypeInformation svcCntrTypeInfo)
        {
            _serviceRegistry.ModifyServiceContainerTypeInformation(svcCntrTypeName, svcCntrTypeInfo);
        }

        /// <summary>
        /// Delete a ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrTypeName">ServiceContainer type name</param>
        /// <param name="deleteAssociatedAssembly">Delete associated assembly</param>
        public void DeleteServiceContainerTypeInformation(string svcCntrTypeName, bool deleteAssociatedAssembly)
        {
            // The assembly-deletion flag is passed through unchanged. Whether any files are
            // removed is decided by the registry.
            _serviceRegistry.DeleteServiceContainerTypeInformation(svcCntrTypeName, deleteAssociatedAssembly);
        }

        /// <summary>
        /// Get ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrTypeName">ServiceContainer type name</param>
        public ServiceContainerTypeInformation GetServiceContainerTypeInformation(string svcCntrTypeName)
        {
            // The result is a struct, so the caller gets a copy and changing it does not alter
            // what the registry holds.
            return _serviceRegistry.GetServiceContainerTypeInformation(svcCntrTypeName);
        }

        /// <summary>
        /// Get all ServiceContainerInformations
        /// </summary>
        public ServiceContainerTypeInformation[] GetAllServiceContainerTypesInformation()
        {
           return _serviceRegistry.GetAllServiceContainerTypesInformation();        
        }

        /// <summary>
        /// Delete all ServiceContainerInformations
        /// </summary>
        /// <param name="deleteAssociatedAssemblies">true if all associated assemblies need to be deleted</param>
        public void DeleteAllServiceContainerTypesInformation(bool deleteAssociatedAssemblies)
        {
            // The flag applies to every entry removed by this call.
            _serviceRegistry.DeleteAllServiceContainerTypesInformation(deleteAssociatedAssemblies);
        }

        /// <summary>
        /// Create a ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrInfo">ServiceContainer Information</param>
        public void CreateServiceContainerInformation(ServiceContainerInformation svcCntrInfo)
        {
            _serviceRegistry.CreateServiceContainerInformation(svcCntrInfo);
        }

        /// <summary>
        /// Modify a ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrName">ServiceContainer name</param>
        /// <param name="svcCntrInfo">ServiceContainer information</param>
        public void ModifyServiceContainerInformation(string svcCntrName, ServiceContainerInformation svcCntrInfo)
        {
            _serviceRegistry.ModifyServiceContainerInformation(svcCntrName, svcCntrInfo);
        }

        /// <summary>
        /// Delete a ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrName">ServiceContainer name</param>
        /// <param name="deleteAssociatedAssembly">Delete associated assembly</param>
        public void DeleteServiceContainerInformation(string svcCntrName, bool deleteAssociatedAssembly)
        {
            _serviceRegistry.DeleteServiceContainerInformation(svcCntrName, deleteAssociatedAssembly);
        }

        /// <summary>
        /// Get ServiceContainerInformation
        /// </summary>
        /// <param name="svcCntrName">ServiceContainer Information</param>
        public ServiceContainerInformation GetServiceContainerInformation(string svcCntrName)
        {
            return _serviceRegistry.GetServiceContainerInformation(svcCntrName);
        }

        /// <summary>
        /// Get all ServiceContainerInformations
        /// </summary>
        public ServiceContainerInformation[] GetAllServiceContainersInformation()
        {
            return _serviceRegistry.GetAllServiceContainersInformation();
        }

        /// <summary>
        /// Delete all ServiceContainerInformations
        /// </summary>
        /// <param name="deleteAssociatedAssemblies">true if all associated assemblies need to be deleted</param>
        public void DeleteAllServiceContainersInformation(bool deleteAssociatedAssemblies)
        {
            _serviceRegistry.DeleteAllServiceContainersInformation(deleteAssociatedAssemblies);
        }

        /// <summary>
        /// Start acts only when no registry is held. Repeated calls do nothing until Stop clears
        /// the reference.
        /// </summary>
        public static void Start()
        {
            if (_serviceRegistry == null)
            {
                // The loader is loaded before the registry is requested from it.
                ServiceRegistryLoader.Load();
                // This service always works against the User registry type.
                _serviceRegistry = ServiceRegistryLoader.GetServiceRegistry(ServiceRegistryType.User);
            }
        }

        /// <summary>
        /// Stop unloads whether or not Start ran, and clears the reference so a later Start loads
        /// again.
        /// </summary>
        public static void Stop()
        {
            ServiceRegistryLoader.UnLoad();
            _serviceRegistry = null;
        }
        #endregion
    }
}
