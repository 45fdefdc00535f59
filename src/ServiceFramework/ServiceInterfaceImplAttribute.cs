/*
 * Attribute that tags a class with an optional Name; AttributeUsage allows one per class, and
 * subclasses inherit it.
 */
namespace Welrano.Net.ServiceFramework {
    using System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public class ServiceInterfaceImplAttribute : Attribute {
        private string _name;
        public string Name {
            get {
                return _name;
            }
            set {
                _name = value;
            }
        }
    }
}
