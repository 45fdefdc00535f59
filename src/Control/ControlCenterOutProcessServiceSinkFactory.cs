/*
 * Supplies ControlCenterOutProcessServiceSink instances when named as a notification sink factory
 * in configuration. Each call builds a new sink, but all of them share that sink type's single
 * static service proxy.
 */
using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Control
{
    #region class ControlCenterOutProcessServiceSinkFactory

    public class ControlCenterOutProcessServiceSinkFactory : IControlCenterNotificationSinkFactory
    {
        #region IControlCenterNotificationSinkFactory Members
        /// <summary>
        /// Required by the interface.
        /// Returns a ControlCenterOutProcessServiceSink object
        /// </summary>
        public IControlCenterNotificationSink GetControlCenterNotificationSink()
        {
            return new ControlCenterOutProcessServiceSink();
        }
        #endregion
    }

    #endregion class ControlCenterOutProcessServiceSinkFactory
}
