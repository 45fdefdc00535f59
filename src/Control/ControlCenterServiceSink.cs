/*
 * Delivers control-center notifications in process by passing each one to every listener in
 * ControlCenterServiceMediator.Instance.RegisteredCCSNList. Add and delete events are forwarded
 * unchanged, while property changes are first turned into ControlledObjectPropertySet records with
 * string values. With no registered listeners, nothing happens.
 */
using System;
using Welrano.Net.LoggingFramework;


namespace Welrano.Net.Control
{
    #region class ControlCenterServiceSink

    /// <summary>
    /// ControlCenterServiceSink
    /// </summary>
    public class ControlCenterServiceSink : IControlCenterNotificationSink
    {
        #region Private variables

        /// <summary>
        /// Plain storage for the IControlCenterNotificationSink timing properties;
        /// CreateCCNSinkComponent replaces a zero interval with 1000 after creation.
        /// </summary>
        private long _lastUpdateTime;
        private long _notificationInterval;

        #endregion

        #region constructors
        #endregion

        #region IControlCenterNotificationSink Members
        public void OnControlledObjectAdd(string type, string id, string parentType, string parentId)
        {
            // Listeners are called in list order, and an exception from one stops delivery to the
            // rest and reaches the caller.
            foreach (IControlCenterServiceNotification iCCSN
                in ControlCenterServiceMediator.Instance.RegisteredCCSNList)
            {
                iCCSN.OnControlledObjectAdd(type, id, parentType, parentId);
            }
        }

        public void OnControlledObjectSetProperty(ControlledObjectSet[] arrChangedCOSet)
        {
            // The listener list is fetched once, before the conversion, and reused for the
            // delivery loop.
            IControlCenterServiceNotification[] arrICCSN
                = ControlCenterServiceMediator.Instance.RegisteredCCSNList;
            ControlledObjectPropertySet[] arrChangedCOPSet = new ControlledObjectPropertySet[arrChangedCOSet.Length];
            for (int i = 0; i < arrChangedCOSet.Length; i++)
            {
                arrChangedCOPSet[i] = new ControlledObjectPropertySet();
                arrChangedCOPSet[i].Type = arrChangedCOSet[i].Type;
                arrChangedCOPSet[i].ID = arrChangedCOSet[i].ID;
                arrChangedCOPSet[i].PropertyName = arrChangedCOSet[i].PropertyName;
                // A null value becomes an empty string, so listeners never see null; a value such
                // as the int 7 arrives as "7".
                arrChangedCOPSet[i].PropertyValue = (arrChangedCOSet[i].PropertyValue != null) ?
                    arrChangedCOSet[i].PropertyValue.ToString() : "";
                arrChangedCOPSet[i].LastModifiedTime = arrChangedCOSet[i].LastModifiedTime;
            }
            for (int i = 0; i < arrICCSN.Length; i++)
            {
                // Every listener receives the same array instance, so a change made by one
                // listener is visible to the listeners after it.
                arrICCSN[i].OnControlledObjectSetProperty(arrChangedCOPSet);
            }
        }

        public void OnControlledObjectDelete(string type, string id)
        {
            foreach (IControlCenterServiceNotification iCCSN
                in ControlCenterServiceMediator.Instance.RegisteredCCSNList)
            {
                iCCSN.OnControlledObjectDelete(type, id);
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
    }

    #endregion class ControlCenterServiceSink
}
