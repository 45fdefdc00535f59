/*
 * Sends log calls to every active Logger that LoggerFactory had built when LoggerSink was first
 * used; that array is captured once in a static field and never refreshed. Log picks the Logger
 * method that matches the severity and formats the message at most once for all targets. The
 * Is*Enabled properties combine LoggerFactory's global level with whether any logger was captured.
 * Log itself does not check the level; the calling code shown tests an Is*Enabled property first.
 */
namespace Welrano.Net.LoggingFramework
{
	using System;
	using System.Reflection;
	
    /// <summary>
    /// NET Logger Sink that provides static methods to log
    /// error, warning, info, trace, and debug messages.
    /// </summary>
    public class LoggerSink
    {
        /// <summary>
        /// Snapshot taken during type initialisation; a logger created by LoggerFactory.GetLogger
        /// afterwards is not included, and an empty array makes every broadcast here do nothing.
        /// </summary>
        readonly private static Logger[] _netLoggers = LoggerFactory.GetActiveLoggers();

        public static void Start(string msg)
        {
            // Calls Start with the same text on every captured logger, in array order.
            short maxLoops = (short)_netLoggers.Length;
            if (maxLoops > 0)
            {
                for (short index = 0; index < maxLoops; index++)
                {
                    _netLoggers[index].Start(msg);
                }
            }
        }

        public static void Stop(string msg)
        {
            short maxLoops = (short)_netLoggers.Length;
            if (maxLoops > 0)
            {
                for (short index = 0; index < maxLoops; index++)
                {
                    _netLoggers[index].Stop(msg);
                }
            }
        }

        public static void Close()
        {
            // Delegates to the static Logger.Close rather than closing each captured logger one by
            // one.
            Logger.Close();
        }

        public static void Log(MethodBase mb, LogMessageSeverity logLevel)
        {
            // A null argument array means the message is passed on without string.Format, so an
            // empty message or one containing braces is logged as is.
            LoggerSink.Log(mb, logLevel, string.Empty, null);
        }

        public static void Log(MethodBase mb, 
            LogMessageSeverity logLevel,
            string message)
        {
            LoggerSink.Log(mb, logLevel, message, null);
        }

        public static void Log(MethodBase mb,
            LogMessageSeverity logLevel,
            string message,
            params object[] msgParams)
        {
            // Formatting happens once, before the loop, and only when parameters were given; for
            // example "Size={0}" with 42 becomes "Size=42" for every logger, and a format error
            // from string.Format reaches the caller.
            short maxLoops = (short)_netLoggers.Length;
            if (maxLoops > 0)
            {
                string formattedMessage = null;
                
                if(msgParams != null)
                {
                    formattedMessage = string.Format(message, msgParams);
                }

                switch (logLevel)
                {
                    // Stop is also handled as a severity and goes to Logger.Stop, which takes no
                    // method information; a severity with no case below is dropped without notice.
                    case LogMessageSeverity.Stop:

                        for (short index = 0; index < maxLoops; index++)
                        {
                            if (msgParams == null)
                            {
                                _netLoggers[index].Stop(message);
                            }
                            else
                            {
                                _netLoggers[index].Stop(formattedMessage);
                            }
                        }

                        break;

                    case LogMessageSeverity.Error:
                        for (short index = 0; index < maxLoops; index++)
                        {
                            if (msgParams == null)
                            {
                                _netLoggers[index].Error(message, mb);
                            }
                            else
                            {
                                _netLoggers[index].Error(formattedMessage, mb);
                            }
                        }

                        break;

                    case LogMessageSeverity.Warning:
                        for (short index = 0; index < maxLoops; index++)
                        {
                            if (msgParams == null)
                            {
                                _netLoggers[index].Warning(message, mb);
                            }
                            else
                            {
                                _netLoggers[index].Warning(formattedMessage, mb);
                            }
                        }

                        break;

                    case LogMessageSeverity.Info:
                        for (short index = 0; index < maxLoops; index++)
                        {
                            if (msgParams == null)
                            {
                                _netLoggers[index].Info(message, mb);
                            }
                            else
                            {
                                _netLoggers[index].Info(formattedMessage, mb);
                            }
                        }

                        break;

                    case LogMessageSeverity.Trace:
                        for (short index = 0; index < maxLoops; index++)
                        {
                            if (msgParams == null)
                            {
                                _netLoggers[index].Trace(message, mb);
                            }
                            else
                            {
                                _netLoggers[index].Trace(formattedMessage, mb);
                            }
                        }

                        break;

                    case LogMessageSeverity.SystemDebug:
                        for (short index = 0; index < maxLoops; index++)
                        {
                            if (msgParams == null)
                            {
                                _netLoggers[index].SystemDebug(message, mb);
                            }
                            else
                            {
                                _netLoggers[index].SystemDebug(formattedMessage, mb);
                            }
                        }

                        break;
                }
            }
        }

        public static Logger GetLogger(string name)
        {
            Logger logger = null;

            if (name != null)
            {
                foreach (Logger l in _netLoggers)
                {
                    // Both names are lowercased, so "File" finds "file"; the loop does not stop at
                    // the first match, so the last matching logger wins, and a name missing from
                    // the snapshot gives null.
                    if (l.Name.ToLower().Equals(name.ToLower()))
                    {
                        logger = l;
                    }
                }
            }
            return logger;
        }

        #region Public Properties

        /// <summary>
        /// False when no logger was captured, even if the global level allows errors, so callers
        /// skip building a message that no logger would receive.
        /// </summary>
        public static bool IsErrorEnabled
        {
            get
            {
                return (LoggerFactory.IsErrorEnabled && _netLoggers.Length > 0);
            }
        }

        public static bool IsWarningEnabled
        {
            get
            {
                return (LoggerFactory.IsWarningEnabled && _netLoggers.Length > 0);
            }
        }

        public static bool IsInfoEnabled
        {
            get
            {
                return (LoggerFactory.IsInfoEnabled && _netLoggers.Length > 0);
            }
        }

        public static bool IsTraceEnabled
        {
            get
            {
                return (LoggerFactory.IsTraceEnabled && _netLoggers.Length > 0);
            }
        }

        public static bool IsSystemDebugEnabled
        {
            get
            {
                return (LoggerFactory.IsSystemDebugEnabled && _netLoggers.Length > 0);
            }
        }

        /// <summary>
        /// Passes LoggerFactory's level through unchanged.
        /// </summary>
        public static LogMessageSeverity GlobalLogLevel
        {
            get
            {
                return LoggerFactory.GlobalLogLevel;
            }
        }

        #endregion
    }
}
