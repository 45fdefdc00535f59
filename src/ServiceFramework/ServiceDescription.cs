/*
 * Pairs a service interface's type name with a stream of its description, as two settable
 * properties with no checks.
 */
using System.IO;

namespace Welrano.Net.ServiceFramework
{
    /// <summary>
    /// The generated description (a WSDL document) of one service interface.
    /// </summary>
    public class ServiceDescription
    {
        #region Private Members
        private string _serviceInterfaceTypeName;
        /// <summary>
        /// The stream is stored as given, so its position and disposal stay with the code that sets
        /// and reads it.
        /// </summary>
        private Stream _serviceDescriptionStream;
        #endregion

        #region Properties
        public string ServiceInterfaceTypeName
        {
            get
            {
                return _serviceInterfaceTypeName;
            }
            set
            {
                _serviceInterfaceTypeName = value;
            }
        }

        public Stream ServiceDescriptionStream
        {
            get
            {
                return _serviceDescriptionStream;
            }
            set
            {
                _serviceDescriptionStream = value;
            }
        }
        #endregion
    }
}
