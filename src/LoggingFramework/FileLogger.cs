using System.IO;

namespace Welrano.Net.LoggingFramework
{
    /// <summary>
    /// FileLogger logs the logging message into a log file
    /// </summary>
    public class FileLogger : ILogger
    {
        #region Private Members

        /// <summary>
        /// Writer over the log file. It is null until Init opens the file, so Log must not be
        /// called before Init.
        /// </summary>
        private StreamWriter _sw;

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public FileLogger()
        { }
        #endregion

        #region ILogger

		#region Methods

        /// <summary>
        /// Logs the logging message into the log file maintained by the FileLogger
        /// </summary>
        /// <param name="lm">LogMessage object to be logged.</param>
        public void Log(LogMessage lm)
        {
            // The message writes itself through the shared writer, which Init must already have
            // opened.
            lm.WriteToStream(_sw);
        }

        /// <summary>
        /// Initilalizes the FileLogger object for logging
        /// </summary>
        /// <param name="customData">Custom data specific information to be passed for initilalizing the Logger</param>
        /// <param name="dataStore">The dataStore from and to where the log data is to be logged for a given Log</param>
        public void Init(string customData, string dataStore)
        {
            // Open the file and keep it ready for logging
            OpenFile(dataStore);
        }

        /// <summary>
        /// Uninitilalizes the FileLogger object and performs related clean up required
        /// </summary>
        public void Uninit()
        {
            // Close the log file
            CloseFile();
        }
        #endregion

        #region Private helper functions
        /// <summary>
        /// Creates a StreamWriter which appends to the file specified by fileName.
        /// </summary>
        /// <param name="fileName">The file for the StreamWriter to write to.</param>
        private void OpenFile(string fileName)
        {
            // Any writer already held is closed first, so calling Init again switches files
            // without leaving the earlier file open.
            CloseFile();
            // The true argument opens in append mode: an existing log keeps its contents, and a
            // missing file is created.
            _sw = new StreamWriter(fileName, true);
        }

        /// <summary>
        /// Closes the file which the FileLogger is using for logging.
        /// </summary>
        private void CloseFile()
        {
            // Close is skipped when no file was ever opened.
            if (_sw != null)
            {
                _sw.Close();
            }
        }

        /// <summary>
        /// Removes all contents from the file and re-uses it.
        /// </summary>
        private void CleanFile()
        {
            _sw.BaseStream.SetLength(0);
        }
        #endregion

        #endregion
        
    }
}
