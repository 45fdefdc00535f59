using Welrano.Net.LoggingFramework;


namespace Welrano.Net.Control
{
    #region class ControlCenterServiceSinkFactory

    /// <summary>
    /// ControlCenterServiceSink factory
    /// </summary>
    public class ControlCenterServiceSinkFactory : IControlCenterNotificationSinkFactory
    {
        #region IControlCenterNotificationSinkFactory Members
        /// <summary>
        /// Required by the interface.
        /// Returns a ControlCenterServiceSink object
        /// </summary>
        public IControlCenterNotificationSink GetControlCenterNotificationSink()
        {
            // Each call returns a new sink, so LastUpdateTime and NotificationInterval are kept
            // per instance and never shared.
            return new ControlCenterServiceSink();
        }
        #endregion
    }

    #endregion class ControlCenterServiceSinkFactory
}
