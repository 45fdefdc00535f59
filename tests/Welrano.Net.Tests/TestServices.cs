using System.Collections.Generic;
using System.Threading;
using System.Xml;

using Welrano.Net.Control;
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.Tests
{
    [ServiceInterface]
    public interface ITestService
    {
        /// <summary>
        /// Adds a controlled object of the type and sets its "touched" property.
        /// </summary>
        void Touch(string type);
    }

    public class TestService : ITestService, IWelranoNetService
    {
        public static int Uninitialized;

        public void Touch(string type)
        {
            ControlledObject co = new ControlledObject(type);
            ControlCenter.Instance.AddControlledObject(co);
            co.SetProperty("touched", "yes", true);
        }

        public void Initialize(XmlNode initData)
        {
        }

        public void Uninitialize()
        {
            Interlocked.Increment(ref Uninitialized);
        }
    }

    /// <summary>
    /// A type that holds its own type, for the WSDL tests.
    /// </summary>
    [System.Serializable]
    public class TreeNode
    {
        public decimal Value;
        public TreeNode Parent;
    }

    /// <summary>
    /// A type that holds an array of its own type, for the WSDL tests.
    /// </summary>
    [System.Serializable]
    public class Folder
    {
        public Folder[] Subfolders;
    }

    [ServiceInterface]
    public interface ITreeService
    {
        decimal Total(TreeNode node, Folder[] folders);
    }

    /// <summary>
    /// Records what the control center tells it, one line an event.
    /// </summary>
    public class RecordingListener : IControlCenterServiceNotification
    {
        public readonly List<string> Events = new List<string>();

        public void OnControlledObjectAdd(string type, string id, string parentType, string parentId)
        {
            lock (Events) Events.Add("add " + type + " " + id);
        }

        public void OnControlledObjectSetProperty(ControlledObjectPropertySet[] arrChangedCOPropertySet)
        {
            lock (Events)
            {
                foreach (ControlledObjectPropertySet cops in arrChangedCOPropertySet)
                {
                    Events.Add("set " + cops.Type + " " + cops.ID + " " + cops.PropertyName + "=" + cops.PropertyValue);
                }
            }
        }

        public void OnControlledObjectDelete(string type, string id)
        {
            lock (Events) Events.Add("delete " + type + " " + id);
        }

        public bool Has(string start)
        {
            lock (Events) return Events.Exists(e => e.StartsWith(start));
        }

        public int Count(string start)
        {
            lock (Events) return Events.FindAll(e => e.StartsWith(start)).Count;
        }
    }
}
