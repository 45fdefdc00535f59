/*
 * Builds the user service registry from the welrano.net.serviceRegistry configuration section and
 * keeps it, with a system registry, in static fields. Load creates the configured
 * IServiceRegistryFactory by reflection, passes it the dataSource text and stores the registry it
 * returns. It does nothing for a user registry that is already loaded, and it reaches the system
 * registry step only if the user registry exists. UnLoad clears both fields so that a later Load
 * reads the configuration again, and GetServiceRegistry returns one of them by type.
 */
namespace Welrano.Net.ServiceFramework
{
    using System;
    using System.Reflection;
    using System.Xml;
    using System.Configuration;
    using Welrano.Net.LoggingFramework;

    /// <summary>
    /// The service container factory configuration handler.
    /// </summary>
    internal class ServiceRegistryConfigHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Returns the section node unparsed; Load reads the elements it needs with XPath.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }
    }

    /// <summary>
    /// The entry point for the service container sub-system.
    /// </summary>
    public class ServiceRegistryLoader
    {
        /// <summary>
        /// Registry built by the configured factory; null until Load succeeds and again after
        /// UnLoad.
        /// </summary>
        private static IServiceRegistry _serviceRegistry = null;

        private static IServiceRegistry _systemServiceRegistry = null;

        public static void Load()
        {
            // The configuration is read only while the user registry is null, so repeated Load
            // calls keep the existing registry.
            if (_serviceRegistry == null)
            {
                XmlNode config = ConfigurationManager.GetSection("welrano.net.serviceRegistry") as XmlNode;

                // A missing section and a missing typeFactory/class element both end in the same
                // "class not specified" exception below.
                XmlNode factory = (config != null) ? config.SelectSingleNode("typeFactory/class") : null;
                if (factory != null)
                {
                    string assemblyName;
                    string typeName = factory.InnerText;

                    // Load the Service Registry Factory Type specified in the configuration
                    if ((typeName != null) && (typeName.Length > 0))
                    {
                        // dll name or assembly name
                        assemblyName = "";
                        XmlNode assembly = config.SelectSingleNode("typeFactory/assembly");
                        if (assembly != null)
                        {
                            if ((assembly.InnerText != null) && (assembly.InnerText.Length > 0))
                            {
                                assemblyName = assembly.InnerText;
                            }
                        }

                        Assembly assemblyObj = null;

                        // With no assembly element the factory class must be in the assembly that
                        // contains this loader; otherwise the text is used as a file path for
                        // Assembly.LoadFrom.
                        if (assemblyName.Length <= 0)
                        {
                            assemblyObj = Assembly.GetExecutingAssembly();
                            assemblyName = assemblyObj.FullName;
                        }
                        else
                        {
                            assemblyObj = Assembly.LoadFrom(assemblyName);
                        }

                        IServiceRegistryFactory serviceRegistryFactory =
                            assemblyObj.CreateInstance(typeName) as IServiceRegistryFactory;

                        // A class that is not found or does not implement IServiceRegistryFactory
                        // yields null here and ends in the "Failed to create service registry
                        // factory" exception.
                        if (serviceRegistryFactory != null)
                        {
                            string connStr = null;
                            // The dataSource text is passed to the factory unchanged; an absent or
                            // empty element stops the load before any registry is created.
                            XmlNode connectionString = config.SelectSingleNode("dataSource");
                            if ((connectionString != null) &&
                                (connectionString.InnerText != null) &&
                                (connectionString.InnerText.Length > 0))
                            {
                                connStr = connectionString.InnerText;
                            }
                            else
                            {
                                throw new ApplicationException("dataSource is not specified for the service registry");
                            }

                            _serviceRegistry = serviceRegistryFactory.GetServiceRegistry(connStr);

                            if (_serviceRegistry == null)
                            {
                                throw new ApplicationException(
                                    "Failed to create service registry object. Cannot start service registry services.");
                            }
                        }
                        else
                        {
                            throw new ApplicationException(
                                "Failed to create service registry factory object. Cannot start service registry services.");
                        }
                    }
                    else
                    {
                        throw new Exception(
                            "IServiceRegistryFactory class not specified in the config XML data");
                    }
                }
                else
                {
                    throw new Exception(
                        "IServiceRegistryFactory class not specified in the config XML data");
                }
            }

            if (_systemServiceRegistry == null)
            {
                // Created without configuration, and only once the user registry exists, because
                // every failure above throws before this point.
                _systemServiceRegistry = new SystemServiceRegistry();
            }
        }

        public static void UnLoad()
        {
            _serviceRegistry = null;
            _systemServiceRegistry = null;
        }

        public static IServiceRegistry GetServiceRegistry(ServiceRegistryType svcRegType)
        {
            // Returns null for a type other than User or System, and for either of them before
            // Load or after UnLoad.
            if (svcRegType == ServiceRegistryType.User)
            {
                return _serviceRegistry;
            }
            else if (svcRegType == ServiceRegistryType.System)
            {
                return _systemServiceRegistry;
            }

            return null;
        }
    }
}
