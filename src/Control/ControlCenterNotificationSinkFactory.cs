/*
 * Builds control-center notification sinks from the "welrano.net.controlCenter" configuration
 * section. ControlCenterConfigHandler passes the raw section element back to ConfigurationManager.
 * GetActiveCCNSinks loads that element into a static field and walks its notificationSink children
 * by name, asking GetActiveCCNSink for each one. CreateCCNSinkComponent reads the sink's active
 * flag, loads the configured factory class by reflection, takes a sink from it and sets the sink's
 * notification interval. Inactive sinks come back as null and are left out, while configuration
 * errors are logged and rethrown to the caller.
 */
using System;
using System.Reflection;
using System.Configuration;
using System.Collections.Generic;
using System.Xml;
using Welrano.Net.LoggingFramework;

namespace Welrano.Net.Control
{
    #region class ControlCenterConfigHandler

    /// <summary>
    /// Returning the section node unchanged means GetSection yields the XmlNode itself, which is
    /// what the 'as XmlNode' cast in GetActiveCCNSinks expects; nothing is parsed or validated
    /// here.
    /// </summary>
    internal class ControlCenterConfigHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            // We are returning the XmlNode itself. In this type of usage.
            // This is sufficient.

            return section;
        }
    }

    #endregion class ControlCenterConfigHandler

    /// <summary>
    /// Factory class to make the ControlCenterSink classes
    /// </summary>
    public class ControlCenterNotificationSinkFactory
    {
        #region Private members

        /// <summary>
        /// Section element shared by every call. Only GetActiveCCNSinks sets it and
        /// CreateCCNSinkComponent reads it, so a direct call to GetActiveCCNSink relies on the
        /// section having been loaded first. It is null when the section is absent.
        /// </summary>
        private static XmlNode _welranoNetCCConfigXml;

        #endregion Private members

        #region Public members
        /// <summary>
        /// Returns the named ControlCenterSink if it is active, otherwise null
        /// </summary>
        /// <param name="ccnSinkName">Name of the notification sink in the configuration</param>
        public static IControlCenterNotificationSink GetActiveCCNSink(string ccnSinkName)
        {
            IControlCenterNotificationSink ccnSink = null;
            // Starts as true and is overwritten by CreateCCNSinkComponent, which sets it to false
            // only for a sink configured as inactive.
            bool active = true;
            ccnSink = CreateCCNSinkComponent(ccnSinkName, ref active);
            // For an inactive sink no component is built, so callers get null and treat it as a
            // sink to skip.
            if (ccnSink == null || active == false)
            {
                return null;
            }
            return ccnSink;
        }

        /// <summary>
        /// Get methods returns an array of all the active ControlCenterSinks
        /// </summary>
        public static IControlCenterNotificationSink[] GetActiveCCNSinks()
        {
            IControlCenterNotificationSink[] ccnSinks = null;
            List<IControlCenterNotificationSink> ccnSinkList = new List<IControlCenterNotificationSink>();
            // The section is re-read on every call, refreshing the shared field before any sink is
            // created.
            _welranoNetCCConfigXml = ConfigurationManager.GetSection("welrano.net.controlCenter") as XmlNode;
            // Only notificationSink elements directly under the section are considered, and
            // without the section there are none.
            XmlNodeList ccnSinkXmlNl = (_welranoNetCCConfigXml != null) ? _welranoNetCCConfigXml.SelectNodes("notificationSink") : null;
            if (ccnSinkXmlNl != null && ccnSinkXmlNl.Count > 0)
            {
                foreach (XmlNode ccnSinkXml in ccnSinkXmlNl)
                {
                    // Each element needs a non-empty name, because CreateCCNSinkComponent uses
                    // that name to find the element again with XPath.
                    XmlAttribute notificationSinkNameAttrib = ccnSinkXml.Attributes["name"];
                    if (notificationSinkNameAttrib != null && notificationSinkNameAttrib.Value != null 
                        && notificationSinkNameAttrib.Value.Length > 0)
                    {
                        IControlCenterNotificationSink ccnSink = GetActiveCCNSink(notificationSinkNameAttrib.Value);
                        if (ccnSink != null)
                        {
                            ccnSinkList.Add(ccnSink);    
                        }
                    }
                    else
                    {
                        // A missing or empty name aborts the whole call, and any sinks already
                        // built for earlier elements are not returned.
                        throw new Exception("Every ControlCenter notification sink configuration should have a unique name");
                    }
                }
            }
            // With no section or no notificationSink elements, the result is an empty array rather
            // than null.
            ccnSinks = ccnSinkList.ToArray();
            return ccnSinks;
        }
        #endregion Public members

        #region Private methods

        /// <summary>
        /// This methods reads the notification sink configuration entries to retrieve the 
        /// CCN Sink information like active flag, type factory and notification interval. It creates the component 
        /// which implements the IControlCenterNotificationSink using Reflection
        /// </summary>
        /// <param name="ccnSinkName">Name of the notification sink in the configuration</param>
        /// <param name="active">Set to false if the sink is configured as inactive</param>
        private static IControlCenterNotificationSink CreateCCNSinkComponent(string ccnSinkName, ref bool active)
        {
            IControlCenterNotificationSink ccnSink = null;
            try
            {
                // The element is found by name, so when two elements share a name only the first
                // in document order is used.
                String findXPathCCNSink = "notificationSink[@name='" + ccnSinkName + "']";
                XmlNode ccnSinkXml = _welranoNetCCConfigXml.SelectSingleNode(findXPathCCNSink);

                XmlAttribute activeAttrib = ccnSinkXml.Attributes["active"];
                // Only the exact, case-sensitive value "false" disables a sink. active="false"
                // gives false, while "False", "0" or a missing attribute leave the sink active.
                if (activeAttrib != null && String.Compare(activeAttrib.Value, "false") == 0)
                {
                    active = false; 
                }
                else
                {
                    active = true;    
                }

                if (active)
                {
                    // The factory class name is read from typeFactory/class beneath this sink's
                    // element; a missing or empty class is an error for an active sink.
                    XmlNode ccnSinkFactoryXml = ccnSinkXml.SelectSingleNode("typeFactory/class");
                    if (ccnSinkFactoryXml != null)
                    {
                        String ccnSinkFactoryType = ccnSinkFactoryXml.InnerText; 
                        if (ccnSinkFactoryType != null && ccnSinkFactoryType.Length > 0)
                        {
                            String ccnSinkFactoryAssembly = "";
                            XmlNode ccnSinkFactoryAssemblyXml = ccnSinkXml.SelectSingleNode("typeFactory/assembly");
                            if (ccnSinkFactoryAssemblyXml != null && ccnSinkFactoryAssemblyXml.InnerText != null 
                                && ccnSinkFactoryAssemblyXml.InnerText.Length > 0)
                            {
                                ccnSinkFactoryAssembly = ccnSinkFactoryAssemblyXml.InnerText;
                            }
                            Assembly singleAssembly = null;
                            // With no assembly given, the type is looked up in the assembly
                            // running this code, and that assembly's full name is used in the
                            // error messages below.
                            if (ccnSinkFactoryAssembly.Length <= 0)
                            {
                                singleAssembly = Assembly.GetExecutingAssembly();
                                ccnSinkFactoryAssembly = singleAssembly.FullName;
                            }
                            else
                            {
                                // Otherwise the assembly element is treated as a file path and
                                // loaded with Assembly.LoadFrom.
                                singleAssembly = Assembly.LoadFrom(ccnSinkFactoryAssembly);
                            }

                            // CreateInstance needs a public parameterless constructor. A type that
                            // is not found, or that does not implement
                            // IControlCenterNotificationSinkFactory, ends up null through the 'as'
                            // cast and reaches the exception below.
                            IControlCenterNotificationSinkFactory ccnSinkFactory =
                                singleAssembly.CreateInstance(ccnSinkFactoryType) as IControlCenterNotificationSinkFactory;
                            if (ccnSinkFactory != null)
                            {
                                ccnSink = ccnSinkFactory.GetControlCenterNotificationSink();
                                if (ccnSink == null)
                                {
                                    throw new Exception(String.Format("The class {0} in assembly {1} has returned a null reference" +
                                        " to IControlCenterNotificationSink object.",
                                        ccnSinkFactoryType, ccnSinkFactoryAssembly));
                                }
                                // The interval is optional. When given, it must parse as a whole
                                // number, or Convert.ToInt64 throws and the error is logged and
                                // rethrown.
                                XmlNode ccniNode = ccnSinkXml.SelectSingleNode("notificationInterval");
                                if (ccniNode != null)
                                {
                                    String notificationIntervalStr = ccniNode.InnerText;
                                    if (notificationIntervalStr != null && notificationIntervalStr.Length > 0)
                                    {
                                        ccnSink.NotificationInterval = Convert.ToInt64(notificationIntervalStr);
                                    }
                                }
                                // Zero or negative intervals fall back to 1000, including a sink
                                // whose own default is zero when no interval is configured. For
                                // example, "250" stays 250, while "0" or "-5" becomes 1000.
                                if (ccnSink.NotificationInterval <= 0)
                                {
                                    ccnSink.NotificationInterval = 1000;
                                }
                            }
                            else
                            {
                                throw new Exception(String.Format("The class {0} in assembly {1} does not " +
                                    "implement IControlCenterNotificationSinkFactory interface. " +
                                    "Failed to get the ControlCenterNotificationSinkFactory class.",
                                    ccnSinkFactoryType, ccnSinkFactoryAssembly));
                            }
                        }
                        else
                        {
                            throw new Exception("IControlCenterNotificationSinkFactory class not specified in the config XML data");
                        }
                    }
                    else
                    {
                        throw new Exception("IControlCenterNotificationSinkFactory class not specified in the config XML data");
                    }
                }
            }
            catch (Exception e)
            {
                // Log Exception
                if (Welrano.Net.LoggingFramework.LoggerSink.IsErrorEnabled)
                {
                    // The message and stack trace are logged only when error logging is enabled;
                    // the bare throw then rethrows the original exception with its stack intact.
                    Welrano.Net.LoggingFramework.LoggerSink.Log(MethodInfo.GetCurrentMethod(),
                        LoggingFramework.LogMessageSeverity.Error,
                        "Exception occurred [Message={0}][Trace={1}]", e.Message, e.StackTrace);
                }
                throw;
            }
            return ccnSink;
        }
        #endregion Private methods
    }
}
