namespace Welrano.Net.ServiceFramework
{
    using System;

    /// <summary>
    /// The class that defines a ServiceContainer information for creating a loading the service container.
    /// </summary>
    [Serializable]
    public struct ServiceContainerInformation
    {
        /// <summary>
        /// A value type marked Serializable. Assigning or returning it copies every field, and a
        /// default value has null strings and Active set to false.
        /// </summary>
        string _name;
        string _type;
        bool _active;
        string _initData;
        /// <summary>
        /// Gets/Sets the Name field.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }
        /// <summary>
        /// Gets/Sets the Type field.
        /// </summary>
        public string Type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// Gets/Sets the Active field.
        /// </summary>
        public bool Active { get { return _active; } set { _active = value; } }
        /// <summary>
        /// Gets/Sets the Initilization data field.
        /// </summary>
        public string InitData { get { return _initData; } set { _initData = value; } }
    }
}
