using System;
using System.Security;

namespace Welrano.Net.ServiceFramework
{
    /// <summary>
    /// A SOAP fault: the fault code and the message of the exception that caused it.
    /// </summary>
    public class ServiceException : Exception
    {
        #region Private Members
        private string _faultCode;
        private string _prefix;
        #endregion

        #region Constructors
        public ServiceException(string faultCode, string message) : this(faultCode, null, message, null)
        {
        }

        public ServiceException(string faultCode, string prefix, string message, Exception innerException) : base(message, innerException)
        {
            _faultCode = faultCode;
            _prefix = prefix;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Wraps an exception as a fault whose code is written with the given namespace prefix.
        /// </summary>
        public static ServiceException GetServiceException(Exception ex, string faultCode, string prefix)
        {
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return new ServiceException(faultCode, prefix, ex.Message, ex);
        }

        /// <summary>
        /// The soap:Fault element of this fault.
        /// </summary>
        public string GetFaultXml()
        {
            string p = (_prefix != null && _prefix.Length > 0) ? _prefix + ":" : "";

            return string.Format("<{0}Fault><faultcode>{0}{1}</faultcode><faultstring>{2}</faultstring></{0}Fault>", p, SecurityElement.Escape(_faultCode), SecurityElement.Escape(Message));
        }
        #endregion

        #region Properties
        public string FaultCode
        {
            get
            {
                return _faultCode;
            }
        }
        #endregion
    }
}
