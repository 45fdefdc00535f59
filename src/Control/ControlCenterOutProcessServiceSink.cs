/*
 * Forwards control-center notifications to an out-of-process control center service through a
 * client proxy. A static constructor creates that proxy once for the type, so every instance
 * shares it. Each notification method passes its call on only while the proxy has a channel and
 * drops it otherwise. Property changes are converted to string-valued records before sending.
 */
using System;
using Welrano.Net.LoggingFramework;
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.Control
{
    #region class ControlCenterOutProcessServiceSink

    public class ControlCenterOutProcessServiceSink : IControlCenterNotificationSink
    {
        #region Private variables

        private long _lastUpdateTime;
        private long _notificationInterval;
        /// <summary>
        /// Shared by all instances; _sp is the same proxy seen through IServiceProxy and is used
        /// for channel checks and settings.
        /// </summary>
        private static IControlCenterService _ccs = null;
        private static IServiceProxy _sp = null;
        #endregion

        #region Constructor

        static ControlCenterOutProcessServiceSink()
        {
            // Runs once, before the first use of the type. The proxy is requested for
            // IControlCenterService with the "IPCHTTP" transport, then set to not act as a client
            // proxy and to use the "IPC" method.
            _ccs = new ServiceProxyManager().GetClientProxyInstance(typeof(IControlCenterService),
                "Welrano.Net.ControlCenter", "Welrano.Net.Control.ControlCenterService", null, 
                "IPCHTTP") as IControlCenterService;
            _sp = _ccs as IServiceProxy;
            _sp.ClientProxy = false;
            _sp.HttpMethod = "IPC";
        }

        #endregion Constructor

        #region IControlCenterNotificationSink Members
        public void OnControlledObjectAdd(string type, string id, string parentType, string parentId)
        {
            // With no channel, the add notification is silently dropped, not queued or retried.
            if (_sp.Channel != null)
            {
                _ccs.OnControlledObjectAdd(type, id, parentType, parentId);
            }
        }

        public void OnControlledObjectSetProperty(ControlledObjectSet[] arrChangedCOSet)
        {
            if (_sp.Channel != null)
            {
                // Each value is sent as its ToString() text, with null sent as an empty string;
                // for example, an int 42 becomes "42".
                ControlledObjectPropertySet[] arrChangedCOPSet = new ControlledObjectPropertySet[arrChangedCOSet.Length];
                for (int i = 0; i < arrChangedCOSet.Length; i++)
                {
                    arrChangedCOPSet[i] = new ControlledObjectPropertySet();
                    arrChangedCOPSet[i].Type = arrChangedCOSet[i].Type;
                    arrChangedCOPSet[i].ID = arrChangedCOSet[i].ID;
                    arrChangedCOPSet[i].PropertyName = arrChangedCOSet[i].PropertyName;
                    arrChangedCOPSet[i].PropertyValue = (arrChangedCOSet[i].PropertyValue != null) ?
                        arrChangedCOSet[i].PropertyValue.ToString() : "";
                    arrChangedCOPSet[i].LastModifiedTime = arrChangedCOSet[i].LastModifiedTime;
                }
                _ccs.OnControlledObjectSetProperty(arrChangedCOPSet);
            }
        }

        public void OnControlledObjectDelete(string type, string id)
        {
            if (_sp.Channel != null)
            {
                _ccs.OnControlledObjectDelete(type, id);
            }
        }

        /// <summary>
        /// Gets/Sets the time when the last update notification was pushed out
        /// </summary>
        public long LastUpdateTime
        {
            get
            {
                return _lastUpdateTime;
            }
            set
            {
                _lastUpdateTime = value;
            }
        }

        /// <summary>
        /// Gets/Sets the interval between two consecutive consolidated update notifications
        /// </summary>
        public long NotificationInterval
        {
            get
            {
                return _notificationInterval;
            }
            set
            {
                _notificationInterval = value;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Exposes the shared proxy so other code can inspect or configure it.
        /// </summary>
        public static IServiceProxy ServerControlCenterServiceProxy
        {
            get
            {
                return _sp;
            }
        }

        #endregion Properties
    }

    #endregion class ControlCenterOutProcessServiceSink
}
