namespace Welrano.Net.ServiceFramework
{
    using System;

    /// <summary>
    /// The class that defines a ServiceContainer type information. The architecture provides a type name 
    /// for service container registration. A service container is created from a name instead of 
    /// type and assembly info.
    /// </summary>
    [Serializable]
    public struct ServiceContainerTypeInformation
    {
        /// <summary>
        /// A value type marked Serializable, so every assignment copies all fields. A default value
        /// has null strings and Flag set to false. Per the summary, a container is created from
        /// Name instead of from the class and assembly fields.
        /// </summary>
        string _name;
        string _class;
        string _assemblyPath;
        string _assembly;
        bool _flag;
        /// <summary>
        /// Gets/Sets the Name field.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }
        /// <summary>
        /// Gets/Sets the Class field.
        /// </summary>
        public string Class { get { return _class; } set { _class = value; } }
        /// <summary>
        /// Gets/Sets the assembly path field.
        /// </summary>
        public string AssemblyPath { get { return _assemblyPath; } set { _assemblyPath = value; } }
        /// <summary>
        /// Gets/Sets the assembly field.
        /// </summary>
        public string Assembly { get { return _assembly; } set { _assembly = value; } }
        /// <summary>
        /// Gets/Sets the flag field.
        /// </summary>
        public bool Flag { get { return _flag; } set { _flag = value; } }
    }
}
