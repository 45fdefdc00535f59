/*
 * Reads the welrano.net.logger configuration section once, when LoggerFactory is first used. From
 * it, the code sets a process-wide log level and builds one Logger for each configured logger
 * element. GetLogger looks a name up in a shared table under a lock. On a miss,
 * CreateLoggerComponent finds the matching logger element, loads the named ILogger class by
 * reflection, and reads its level, data store and custom data. Only loggers that are active and
 * whose class loaded are kept in the table, and GetActiveLoggers returns a copy of them, which
 * LoggerSink takes once as its list of targets. The Is*Enabled properties test the global level
 * only, never a logger's own level.
 */
namespace Welrano.Net.LoggingFramework
{
    using System;
    using System.Threading;
    using System.Xml;
    using System.Reflection;
    using System.Configuration;
    using System.Collections;

    /// <summary>
    /// Logger factory handler that handles the instantiation of Logger classes based
    /// on users XML configuration file.
    /// </summary>
    internal class LoggerConfigHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Returns the raw section node unparsed, so ConfigurationManager.GetSection hands
        /// LoggerFactory an XmlNode that it then reads with XPath itself.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }
    }

    /// <summary>
    /// Logger factory class that creates a logger of user specified logger types.
    /// Manages the life cycle of Logger objects.
    /// A logger class that implements the ILogger interface is loaded
    /// based on the types speicified in the user XML configuration file.
    /// 
    /// Provides global methods that can be access from any where to operate
    /// on all the active Logger objects in the Logger factory.
    /// </summary>
    public class LoggerFactory
    {
        /// <summary>
        /// Lock object taken around every read and write of _namedLoggers in GetLogger and
        /// GetActiveLoggers.
        /// </summary>
        private static readonly object _synObj = new object();

        /// <summary>
        /// Loggers keyed by their configured name; GetLogger adds an entry only for a logger that
        /// was active and whose class was loaded.
        /// </summary>
        private static Hashtable _namedLoggers = new Hashtable();

        /// <summary>
        /// The logger configuration section, or null when the configuration has none, in which case
        /// CreateLoggerComponent finds no element and every GetLogger call returns null.
        /// </summary>
        private static XmlNode _welranoNetConfigXml = null;

        /// <summary>
        /// Process-wide level behind GlobalLogLevel and the Is*Enabled properties; it stays Info
        /// unless a recognised top-level logLevel element sets it.
        /// </summary>
        private static LogMessageSeverity _globalLogLevel = LogMessageSeverity.Info;

        /// <summary>
        /// Runs once before the first use of LoggerFactory; an exception thrown here, such as the
        /// one for an unnamed logger, surfaces to callers as a TypeInitializationException and
        /// leaves the type unusable.
        /// </summary>
        static LoggerFactory()
        {
            _welranoNetConfigXml = ConfigurationManager.GetSection("welrano.net.logger") as XmlNode;

            // without the logger section there are no loggers and the global level stays info
            if (_welranoNetConfigXml == null)
            {
                return;
            }

            // get the global level
            XmlNode logLevel = _welranoNetConfigXml.SelectSingleNode("logLevel");
            // The text is trimmed and lowercased before the switch, so " Trace " selects Trace; a
            // value not listed leaves the level at Info, because the switch has no default case.
            if ((logLevel != null) && logLevel.InnerText != null && logLevel.InnerText.Length > 0)
            {
                switch (logLevel.InnerText.Trim().ToLower())
                {
                    case "error":
                        _globalLogLevel = LogMessageSeverity.Error;
                        break;

                    case "warning":
                        _globalLogLevel = LogMessageSeverity.Warning;
                        break;

                    case "info":
                        _globalLogLevel = LogMessageSeverity.Info;
                        break;

                    case "trace":
                        _globalLogLevel = LogMessageSeverity.Trace;
                        break;

                    case "systemdebug":
                        _globalLogLevel = LogMessageSeverity.SystemDebug;
                        break;
                }
            }

            // load the named loggers
            XmlNodeList logFactoryNodeMap = _welranoNetConfigXml.SelectNodes("logger");
            if (logFactoryNodeMap != null && logFactoryNodeMap.Count > 0)
            {
                // Building each named logger here fills _namedLoggers before LoggerSink reads the
                // active list; an element that repeats an earlier name just gets back the logger
                // already cached for that name.
                foreach (XmlNode logFactoryNode in logFactoryNodeMap)
                {
                    XmlAttribute loggerName = logFactoryNode.Attributes["name"];
                    if (loggerName != null && loggerName.Value != null && loggerName.Value.Length > 0)
                    {
                        LoggerFactory.GetLogger(loggerName.Value);
                    }
                    else
                    {
                        // Any logger element with a missing or empty name attribute stops the
                        // whole static initialisation, not just that logger.
                        throw new Exception("Every Logger configuration should have a unique name");
                    }
                }
            }
        }

        /// <summary>
        /// Get a logger that has already been created or create a new one based on the
        /// specified logger name in the configuration file.
        /// </summary>
        /// <param name="loggerName">The name of the logger in the config file to load and/or instantiate.</param>
        public static Logger GetLogger(string loggerName)
        {
            // Returns null when the name is not configured, when its active attribute is false, or
            // when the section is absent; such misses are not cached, so each later call for that
            // name reads the configuration again.
            Logger logger = null;

            // The lock covers both the lookup and the creation, so two threads asking for the same
            // new name build only one Logger.
            Monitor.Enter(_synObj);

            try
            {
                // find a logger with the same name
                logger = _namedLoggers[loggerName] as Logger;

                // create one if it doesnot exisit
                if (logger == null)
                {
                    string dataStore = null;
                    string customData = null;
                    // Defaults that CreateLoggerComponent keeps when the element has no recognised
                    // logLevel or no dataStore: Info level and a null data store.
                    LogMessageSeverity severityLvl = LogMessageSeverity.Info;
                    bool active = true;

                    // create a logger
                    ILogger loggerComponent = CreateLoggerComponent(loggerName, ref severityLvl, ref active, ref dataStore, ref customData);

                    if(active)
                    {
                        if(loggerComponent != null)
                        {
                            logger = new Logger(loggerComponent,
                                loggerName,
                                severityLvl,
                                active,
                                customData,
                                dataStore);

                            // The only place a logger enters the table, after a successful build;
                            // GetActiveLoggers, and through it LoggerSink, see nothing else.
                            _namedLoggers[loggerName] = logger;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                Monitor.Exit(_synObj);
            }
            return logger;
        }

        /// <summary>
        /// Get the list of active loggers.
        /// </summary>
        public static Logger[] GetActiveLoggers()
        {
            Logger[] activeLoggers = null;

            Monitor.Enter(_synObj);

            try
            {
                // Copies the entries into a new array while holding the lock, so callers can
                // iterate the result while other threads add loggers.
                System.Collections.Generic.List<Logger> loggersList = new System.Collections.Generic.List<Logger>();

                foreach (Logger l in _namedLoggers.Values)
                {
                    if (l.Active)
                    {
                        loggersList.Add(l);
                    }
                }

                activeLoggers = loggersList.ToArray();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                Monitor.Exit(_synObj);
            }

            return activeLoggers;
        }

        /// <summary>
        /// Create a logger object based on the specified logger name in the user
        /// XML configuration file.
        /// </summary>
        /// <param name="loggerName">The name of the logger in the user configuration file.</param>
        /// <param name="severityLevel">The log severity level.</param>
        /// <param name="active">Determines whether the logger is active.</param>
        /// <param name="dataStore">The data store for this logger.</param>
        /// <param name="customData">The custom logger data string.</param>
        private static ILogger CreateLoggerComponent(
            string loggerName,
            ref LogMessageSeverity severityLevel,
            ref bool active,
            ref string dataStore,
            ref string customData)
        {
            ILogger logger = null;

            try
            {
                // The XPath picks the first logger element whose name attribute equals loggerName
                // exactly, so "File" matches name="File" but not name="file".
                string xpath = "logger[@name='" + loggerName + "']";

                XmlNode loggerFactoryNode = (_welranoNetConfigXml != null) ? _welranoNetConfigXml.SelectSingleNode(xpath) : null;

                // a name that is not configured gives no logger
                if (loggerFactoryNode == null)
                {
                    return null;
                }

                XmlAttribute activeLogger = loggerFactoryNode.Attributes["active"];
                // Only the text "false", in any case, disables the logger; a missing attribute or
                // any other value such as "no" leaves it active.
                if (activeLogger != null && activeLogger.Value.ToLower().Equals("false"))
                {
                    active = false;
                }
                else
                {
                    active = true;
                }

                // For an inactive logger the method returns null with active set to false, and
                // none of the other settings are read.
                if (active)
                {
                    XmlNode classNameNode = loggerFactoryNode.SelectSingleNode("type/class");
                    if (classNameNode != null)
                    {
                        string typeName = classNameNode.InnerText;

                        if ((typeName != null) && (typeName.Length > 0))
                        {
                            // dll name or assembly name
                            string assemblyName = "";

                            XmlNode assemblyNode = loggerFactoryNode.SelectSingleNode("type/assembly");
                            if (assemblyNode != null)
                            {
                                if ((assemblyNode.InnerText != null) && 
                                    (assemblyNode.InnerText.Length > 0))
                                {
                                    assemblyName = assemblyNode.InnerText;
                                }
                            }

                            Assembly assemblyObj = null;

                            // With no assembly element the class is looked up in the assembly that
                            // contains LoggerFactory; its full name is kept for the error text
                            // below.
                            if (assemblyName.Length <= 0)
                            {
                                assemblyObj = Assembly.GetExecutingAssembly();
                                assemblyName = assemblyObj.FullName;
                            }
                            else
                            {
                                // Assembly.LoadFrom treats the text as a file path, resolved
                                // against the current directory when it is relative.
                                assemblyObj = Assembly.LoadFrom(assemblyName);
                            }

                            // CreateInstance returns null when the type is not found in that
                            // assembly, and the as cast gives null when the object does not
                            // implement ILogger, so both cases end in the same exception.
                            logger = assemblyObj.CreateInstance(typeName) as ILogger;

                            if (logger == null)
                            {
                                throw new Exception(string.Format(
                                    "The class {0} in assembly {1} does not implement ILogger interface. Failed to get the logger class.",
                                    typeName,
                                    assemblyName));
                            }
                        }
                        else
                        {
                            throw new Exception("Logger class not specified in the config XML data");
                        }
                    }
                    else
                    {
                        throw new Exception("Logger class not specified in the config XML data");
                    }

                    // get the custom data
                    XmlNode customDataNodes = loggerFactoryNode.SelectSingleNode("customData");
                    if (customDataNodes != null)
                    {
                        // OuterXml keeps the customData element's own tags around its content, so
                        // the Logger receives a whole XML fragment; without the element it gets an
                        // empty string.
                        customData = customDataNodes.OuterXml;
                    }
                    else
                    {
                        customData = "";
                    }

                    // get the severity level
                    XmlNode logLevel = loggerFactoryNode.SelectSingleNode("logLevel");
                    if (logLevel != null)
                    {
                        string logLevelStr = logLevel.InnerText;
                        if (logLevelStr != null)
                        {
                            // Uses the same trimmed, lowercase matching as the global level; an
                            // unknown value keeps the Info default that GetLogger passed in.
                            switch (logLevelStr.Trim().ToLower())
                            {
                                case "error":
                                    severityLevel = LogMessageSeverity.Error;
                                    break;

                                case "warning":
                                    severityLevel = LogMessageSeverity.Warning;
                                    break;

                                case "info":
                                    severityLevel = LogMessageSeverity.Info;
                                    break;

                                case "trace":
                                    severityLevel = LogMessageSeverity.Trace;
                                    break;

                                case "systemdebug":
                                    severityLevel = LogMessageSeverity.SystemDebug;
                                    break;
                            }
                        }
                    }

                    XmlNode dataStoreNode = loggerFactoryNode.SelectSingleNode("dataStore");
                    if (dataStoreNode != null)
                    {
                        // InnerText of the dataStore element; dataStore stays null when the
                        // element is absent.
                        dataStore = dataStoreNode.InnerText;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged through LoggerSink and then rethrown unchanged, so GetLogger
                // and the static constructor still see them.
                if (LoggerSink.IsErrorEnabled)
                {
                    LoggerSink.Log(MethodBase.GetCurrentMethod(),
                        LogMessageSeverity.Error,
                        "Exception occurred [Message={0}][Trace={1}]",
                        e.Message,
                        e.StackTrace);
                }

                throw;
            }

            return logger;
        }

        #region Public Properties

        /// <summary>
        /// Level read from the top-level logLevel element; it is assigned only in the static
        /// constructor, so it does not change afterwards.
        /// </summary>
        public static LogMessageSeverity GlobalLogLevel
        {
            get
            {
                return _globalLogLevel;
            }
        }

        /// <summary>
        /// Each Is*Enabled check compares the global level with one severity in the enum's numeric
        /// order, so it is true when the global level is that severity or sorts after it.
        /// </summary>
        public static bool IsErrorEnabled
        {
            get
            {
                return (_globalLogLevel >= LogMessageSeverity.Error);
            }
        }

        public static bool IsWarningEnabled
        {
            get
            {
                return (_globalLogLevel >= LogMessageSeverity.Warning);
            }
        }

        public static bool IsInfoEnabled
        {
            get
            {
                return (_globalLogLevel >= LogMessageSeverity.Info);
            }
        }

        public static bool IsTraceEnabled
        {
            get
            {
                return (_globalLogLevel >= LogMessageSeverity.Trace);
            }
        }

        public static bool IsSystemDebugEnabled
        {
            get
            {
                return (_globalLogLevel >= LogMessageSeverity.SystemDebug);
            }
        }

        #endregion
    }
}
