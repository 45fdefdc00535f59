/*
 * Serves a fixed, read-only set of registry entries: one in-process container type and two
 * in-process containers. All of them are built once in the constructor and kept in
 * case-insensitive dictionaries. The lookup and list methods read those dictionaries. Every
 * create, modify and delete member throws the NotSupportedException built by ReadOnly, so the
 * contents never change after construction.
 */
using System;
using System.Collections.Generic;

namespace Welrano.Net.ServiceFramework
{
    /// <summary>
    /// The fixed, in-memory registry of the system containers: the service registry and the
    /// control center, both in-process and served from this library.
    /// </summary>
    internal class SystemServiceRegistry : IServiceRegistry
    {
        #region Private Members
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so a name that differs only in letter case finds
        /// the same entry, both here and in the containers dictionary.
        /// </summary>
        private Dictionary<string, ServiceContainerTypeInformation> _types = new Dictionary<string, ServiceContainerTypeInformation>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, ServiceContainerInformation> _containers = new Dictionary<string, ServiceContainerInformation>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Constructors
        public SystemServiceRegistry()
        {
            // The single type maps the in-process type name to the class that hosts in-process
            // containers, which is the Type both containers below name.
            ServiceContainerTypeInformation typeInfo = new ServiceContainerTypeInformation();
            typeInfo.Name = ServiceContainerType.InProcess;
            typeInfo.Class = typeof(ServiceContainerTypes.InProcessServiceContainer).FullName;
            _types[typeInfo.Name] = typeInfo;

            // SecurityElement.Escape turns characters such as &, < and quotes in the assembly path
            // into XML entities, so such a path still gives well-formed initData. Both containers
            // share this one string, which points at the assembly this class is in.
            string initData = "<initData><assembly>" + System.Security.SecurityElement.Escape(typeof(SystemServiceRegistry).Assembly.Location) + "</assembly></initData>";

            // A name repeated in this array would overwrite the earlier entry through the indexer
            // rather than throw.
            foreach (string name in new string[] { "Welrano.Net.ServiceRegistry", "Welrano.Net.ControlCenter" })
            {
                ServiceContainerInformation info = new ServiceContainerInformation();
                info.Name = name;
                info.Type = ServiceContainerType.InProcess;
                info.Active = true;
                info.InitData = initData;
                _containers[name] = info;
            }
        }
        #endregion

        #region IServiceRegistry Members
        public void CreateServiceContainerTypeInformation(ServiceContainerTypeInformation svcCntrTypeInfo)
        {
            throw ReadOnly();
        }

        public void ModifyServiceContainerTypeInformation(string svcCntrTypeName, ServiceContainerTypeInformation svcCntrTypeInfo)
        {
            throw ReadOnly();
        }

        public void DeleteServiceContainerTypeInformation(string svcCntrTypeName, bool deleteAssociatedAssembly)
        {
            throw ReadOnly();
        }

        public ServiceContainerTypeInformation GetServiceContainerTypeInformation(string svcCntrTypeName)
        {
            ServiceContainerTypeInformation info;

            // A null name makes TryGetValue throw ArgumentNullException before the
            // ApplicationException below is built.
            if (!_types.TryGetValue(svcCntrTypeName, out info))
            {
                throw new ApplicationException(string.Format("ServiceContainerType do not exists [{0}]", svcCntrTypeName));
            }

            return info;
        }

        public ServiceContainerTypeInformation[] GetAllServiceContainerTypesInformation()
        {
            // Each call copies the values into a new array, so callers can change the array
            // without touching the dictionary. The order follows the dictionary's enumeration,
            // which is not guaranteed.
            return new List<ServiceContainerTypeInformation>(_types.Values).ToArray();
        }

        public void DeleteAllServiceContainerTypesInformation(bool deleteAssociatedAssemblies)
        {
            throw ReadOnly();
        }

        public void CreateServiceContainerInformation(ServiceContainerInformation svcCntrInfo)
        {
            throw ReadOnly();
        }

        public void ModifyServiceContainerInformation(string svcCntrName, ServiceContainerInformation svcCntrInfo)
        {
            throw ReadOnly();
        }

        public void DeleteServiceContainerInformation(string svcCntrName, bool deleteAssociatedAssembly)
        {
            throw ReadOnly();
        }

        public ServiceContainerInformation GetServiceContainerInformation(string svcCntrName)
        {
            ServiceContainerInformation info;

            if (!_containers.TryGetValue(svcCntrName, out info))
            {
                throw new ApplicationException(string.Format("ServiceContainer do not exists [{0}]", svcCntrName));
            }

            return info;
        }

        public ServiceContainerInformation[] GetAllServiceContainersInformation()
        {
            return new List<ServiceContainerInformation>(_containers.Values).ToArray();
        }

        public void DeleteAllServiceContainersInformation(bool deleteAssociatedAssemblies)
        {
            throw ReadOnly();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns the exception instead of throwing it, so every mutating member shares one
        /// message while each still throws from its own body.
        /// </summary>
        private static Exception ReadOnly()
        {
            return new NotSupportedException("The system service registry cannot be changed");
        }
        #endregion
    }
}
