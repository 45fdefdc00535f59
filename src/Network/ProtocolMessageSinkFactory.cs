using System.Xml;
using System.Collections.Generic;

using Welrano.Net.LoggingFramework;
using System.Configuration;

namespace Welrano.Net.Network
{
    /// <summary>
    /// Hands the raw configuration XML to the caller without parsing it.
    /// </summary>
    internal class ProtocolMessageSinkFactoryConfigHandler : IConfigurationSectionHandler
    {
        #region IConfigurationSectionHandler Members

        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }

        #endregion
    }

    public class ProtocolMessageSinkFactory
    {
        private static Dictionary<string, IProtocolMessageSinkFactory[]> _protocolMessageSinkFactoryTable = new Dictionary<string, IProtocolMessageSinkFactory[]>();

        public static void Initialize()
        {
        }

        public static void UnInitialize()
        {
            _protocolMessageSinkFactoryTable.Clear();
        }

        /// <summary>
        /// The protocol name is lower-cased before lookup. An unknown name makes the Dictionary
        /// indexer throw KeyNotFoundException, not return null.
        /// </summary>
        public static IProtocolMessageSinkFactory[] GetProtocolMessageSinkFactories(string protocolName)
        {
            IProtocolMessageSinkFactory[] arrPMSF = null;

            arrPMSF = _protocolMessageSinkFactoryTable[protocolName.ToLower()];

            return arrPMSF;
        }
    }
}
