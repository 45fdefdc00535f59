/*
 * A serializable record of one property change on a controlled object, plus a sink interface that
 * receives add, property-set and delete notifications and carries a last-update time and a
 * notification interval. A factory interface hands out such sinks.
 */
using System;
namespace Welrano.Net.Control
{
    // must implement Serializable in order to pass between AppDomains
    [Serializable]
    public struct ControlledObjectPropertySet
    {
        public string Type;
        public string ID;
        public string PropertyName;
        public string PropertyValue;
        /// <summary>
        /// Int64 timestamp of the change; the unit is not fixed here.
        /// </summary>
        public Int64 LastModifiedTime;
    }

    public interface IControlCenterNotificationSink
    {
        void OnControlledObjectAdd(string type, string id, string parentType, string parentId);
        void OnControlledObjectSetProperty(ControlledObjectSet[] arrChangedCOSet);       
        void OnControlledObjectDelete(string type, string id);

        Int64 LastUpdateTime
        {
            get;
            set;
        }

        Int64 NotificationInterval
        {
            get;
            set;
        }
    }

    public interface IControlCenterNotificationSinkFactory
    {
        IControlCenterNotificationSink GetControlCenterNotificationSink();
    }
}
