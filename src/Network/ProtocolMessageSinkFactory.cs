/*
 * Builds a static table from a lower-cased protocol name to an array of
 * IProtocolMessageSinkFactory instances, each created by reflection from a class name and an
 * optional assembly file. The config handler hands back the raw section node, so Initialize can
 * query it with XPath. Initialize must run before any lookup, and UnInitialize empties the table.
 */
using System.Xml;
using System.Collections.Generic;

using Welrano.Net.LoggingFramework;
using System.Configuration;

namespace Welrano.Net.Network
{
    internal class ProtocolMessageSinkFactoryConfigHandler : IConfigurationSectionHandler
    {
        #region IConfigurationSectionHandler Members

        public object Create(object parent, object configContext, XmlNode section)
        {
            // Returns the section node unchanged, so GetSection yields the XmlNode that Initialize
            // casts to.
            return section;
        }

        #endregion
    }

    public class ProtocolMessageSinkFactory
    {
        /// <summary>
        /// Static and unlocked; Initialize clears it and refills it.
        /// </summary>
        private static Dictionary<string, IProtocolMessageSinkFactory[]> _protocolMessageSinkFactoryTable = new Dictionary<string, IProtocolMessageSinkFactory[]>();

        /// <summary>
        /// Fills the table from the section welrano.net.protocolMessageSinkFactory: for each
        /// protocol[@name], the sinkFactory/typeFactory classes (assembly optional). No section
        /// means no sinks.
        /// </summary>
        public static void Initialize()
        {
            _protocolMessageSinkFactoryTable.Clear();

            XmlNode config = ConfigurationManager.GetSection("welrano.net.protocolMessageSinkFactory") as XmlNode;

            if (config == null)
            {
                return;
            }

            foreach (XmlNode protocolNode in config.SelectNodes("protocol[@name]"))
            {
                List<IProtocolMessageSinkFactory> factories = new List<IProtocolMessageSinkFactory>();

                foreach (XmlNode typeFactory in protocolNode.SelectNodes("sinkFactory/typeFactory"))
                {
                    XmlNode assemblyNode = typeFactory.SelectSingleNode("assembly");
                    // LoadFrom takes a file path; a missing or empty assembly element means the
                    // type is looked up in this assembly.
                    System.Reflection.Assembly assembly = (assemblyNode != null && assemblyNode.InnerText.Length > 0) ?
                        System.Reflection.Assembly.LoadFrom(assemblyNode.InnerText) : System.Reflection.Assembly.GetExecutingAssembly();
                    string className = typeFactory.SelectSingleNode("class").InnerText;
                    // CreateInstance returns null when the type is not found, so an unknown class
                    // name also ends in the exception below.
                    IProtocolMessageSinkFactory factory = assembly.CreateInstance(className) as IProtocolMessageSinkFactory;

                    if (factory == null)
                    {
                        throw new System.Exception(string.Format("The class {0} does not implement IProtocolMessageSinkFactory", className));
                    }

                    factories.Add(factory);
                }

                // Keys are lower-cased. A repeated protocol name replaces the earlier entry, and a
                // protocol with no typeFactory elements maps to an empty array.
                _protocolMessageSinkFactoryTable[protocolNode.Attributes["name"].Value.ToLower()] = factories.ToArray();
            }
        }

        public static void UnInitialize()
        {
            _protocolMessageSinkFactoryTable.Clear();
        }

        public static IProtocolMessageSinkFactory[] GetProtocolMessageSinkFactories(string protocolName)
        {
            IProtocolMessageSinkFactory[] arrPMSF = null;

            // Both sides are lower-cased, so "ABC" and "abc" find the same entry. An unknown name
            // throws KeyNotFoundException rather than returning null.
            arrPMSF = _protocolMessageSinkFactoryTable[protocolName.ToLower()];

            return arrPMSF;
        }
    }
}
