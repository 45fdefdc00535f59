namespace Welrano.Net.LoggingFramework
{
    using System.IO;
    using System.Reflection;
    using Welrano.Net.Utilities;

    /// <summary>
    /// One log entry: its time, severity, the method that logged it and the message.
    /// </summary>
    public class LogMessage
    {
        #region Private Members
        private string _time = DateTimeString.NowDateTime;
        private LogMessageSeverity _severity;
        private MethodBase _method;
        private string _message;
        #endregion

        #region Constructors
        public LogMessage(LogMessageSeverity severity, MethodBase method, string message)
        {
            _severity = severity;
            _method = method;
            _message = message;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Writes the entry as one line and flushes the writer.
        /// </summary>
        public void WriteToStream(TextWriter writer)
        {
            string method = (_method != null) ? (_method.DeclaringType != null ? _method.DeclaringType.FullName + "." : "") + _method.Name : "";

            writer.WriteLine("{0} [{1}] [{2}] {3}", _time, _severity, method, _message);
            writer.Flush();
        }
        #endregion
    }
}
