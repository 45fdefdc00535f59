/*
 * Two service interfaces marked with ServiceInterface. The service keeps registered notification
 * objects, which it can add one at a time, remove one at a time or drop all at once, and it
 * accepts add, property-set and delete events. The notification interface has those same three
 * event methods.
 */
using Welrano.Net.ServiceFramework;

namespace Welrano.Net.Control
{
    // ICCS maintains a list of ICCSNs subscribed
    [ServiceInterface]
    public interface IControlCenterService
    {
        void Register(IControlCenterServiceNotification ccsn);
        void Unregister(IControlCenterServiceNotification ccsn);
        void UnregisterAll();

        void OnControlledObjectAdd(string type, string id, string parentType, string parentId);
        void OnControlledObjectSetProperty(ControlledObjectPropertySet[] arrChangedCOPropertySet);
        void OnControlledObjectDelete(string type, string id);
    }

    // ICSN notifies ICCS using ICCSN interface
    [ServiceInterface]
    public interface IControlCenterServiceNotification
    {
        void OnControlledObjectAdd(string type, string id, string parentType, string parentId);
        void OnControlledObjectSetProperty(ControlledObjectPropertySet[] arrChangedCOPropertySet);
        void OnControlledObjectDelete(string type, string id);
    }
}
