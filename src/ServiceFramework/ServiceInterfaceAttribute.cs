/*
 * Attribute that tags an interface with an optional Name; AttributeUsage allows at most one on
 * each interface.
 */
namespace Welrano.Net.ServiceFramework {
    using System;

    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public class ServiceInterfaceAttribute : Attribute {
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
