namespace Welrano.Net.LoggingFramework
{
    using System.Collections;
    using System.Reflection;

    /// <summary>
    /// A named logger: hands each message whose severity its level lets through to its ILogger
    /// component. Start and Stop messages always pass.
    /// </summary>
    public class Logger
    {
        #region Private Members
        private static ArrayList _allLoggers = ArrayList.Synchronized(new ArrayList());

        private ILogger _component;
        private string _name;
        private LogMessageSeverity _level;
        private bool _active;
        #endregion

        #region Constructors
        public Logger(ILogger component, string name, LogMessageSeverity level, bool active, string customData, string dataStore)
        {
            _component = component;
            _name = name;
            _level = level;
            _active = active;

            _component.Init(customData, dataStore);
            _allLoggers.Add(this);
        }
        #endregion

        #region Public Methods
        public void Start(string msg)
        {
            Write(LogMessageSeverity.Start, msg, null);
        }

        public void Stop(string msg)
        {
            Write(LogMessageSeverity.Stop, msg, null);
        }

        public void Error(string msg, MethodBase mb)
        {
            Write(LogMessageSeverity.Error, msg, mb);
        }

        public void Warning(string msg, MethodBase mb)
        {
            Write(LogMessageSeverity.Warning, msg, mb);
        }

        public void Info(string msg, MethodBase mb)
        {
            Write(LogMessageSeverity.Info, msg, mb);
        }

        public void Trace(string msg, MethodBase mb)
        {
            Write(LogMessageSeverity.Trace, msg, mb);
        }

        public void SystemDebug(string msg, MethodBase mb)
        {
            Write(LogMessageSeverity.SystemDebug, msg, mb);
        }

        /// <summary>
        /// Uninitialises the component of every logger created in this process.
        /// </summary>
        public static void Close()
        {
            lock (_allLoggers.SyncRoot)
            {
                foreach (Logger l in _allLoggers)
                {
                    lock (l)
                    {
                        l._active = false;
                        l._component.Uninit();
                    }
                }
                _allLoggers.Clear();
            }
        }
        #endregion

        #region Properties
        public string Name
        {
            get
            {
                return _name;
            }
        }

        public bool Active
        {
            get
            {
                return _active;
            }
        }
        #endregion

        #region Private Methods
        private void Write(LogMessageSeverity severity, string msg, MethodBase mb)
        {
            if (severity > _level)
            {
                return;
            }

            lock (this)
            {
                if (_active)
                {
                    _component.Log(new LogMessage(severity, mb, msg));
                }
            }
        }
        #endregion
    }
}
