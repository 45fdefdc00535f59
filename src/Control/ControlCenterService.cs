/*
 * Passes listener registration to the shared ControlCenterServiceMediator and broadcasts
 * controlled-object add, property-change and delete events to every listener the mediator holds,
 * not only to those registered here. Each instance also keeps the listeners it registered itself,
 * so Uninitialize removes just those from the mediator. Initialize ignores its XML data.
 */
namespace Welrano.Net.Control {
    using System;
    using System.Collections;
    using System.Xml;
    using Welrano.Net.ServiceFramework;

    public class ControlCenterService : IWelranoNetService, IControlCenterService {
        /// <summary>
        /// Listeners registered through this instance, one entry each; Uninitialize uses this list
        /// to unregister exactly these from the mediator.
        /// </summary>
        private ArrayList _ccsn = ArrayList.Synchronized(new ArrayList());

        #region IWelranoNetService members

        public void Initialize(XmlNode initData) {
            // Do nothing
        }

        public void Uninitialize() {
            // Takes this instance's own listeners out of the mediator.
            foreach(IControlCenterServiceNotification ccsn in _ccsn.ToArray()) {
                ControlCenterServiceMediator.Instance.Unregister(ccsn);
            }
            _ccsn.Clear();
        }

        public void Register(IControlCenterServiceNotification ccsn) {
            if(_ccsn.Contains(ccsn) == false) {
                _ccsn.Add(ccsn);
            }
            // The mediator skips a listener it already holds, and takes back one that another
            // instance's UnregisterAll dropped.
            ControlCenterServiceMediator.Instance.Register(ccsn);
        }

        public void Unregister(IControlCenterServiceNotification ccsn) {
            _ccsn.Remove(ccsn);
            ControlCenterServiceMediator.Instance.Unregister(ccsn);
        }

        public void UnregisterAll() {
            // Clears this list and the whole mediator, so listeners added through other instances
            // stop getting events as well, though those instances' own lists still name them.
            _ccsn.Clear();
            ControlCenterServiceMediator.Instance.UnregisterAll();
        }
        
        public void OnControlledObjectAdd(string type, string id, 
            string parentType, string parentId) {
                // Each broadcast takes a fresh array copy from the mediator, so listeners added or
                // removed during the loop do not change it; an exception from one listener stops
                // calls to the ones after it.
                IControlCenterServiceNotification[] ccsnList = 
                    ControlCenterServiceMediator.Instance.RegisteredCCSNList;
                if(ccsnList != null) {
                    for(int i = 0; i < ccsnList.Length; i++) {
                        ccsnList[i].OnControlledObjectAdd(type, id, parentType, parentId);
                    }
                }
            }
        public void OnControlledObjectSetProperty(
            ControlledObjectPropertySet[] arrChangedCOPropertySet) {
                IControlCenterServiceNotification[] ccsnList = 
                    ControlCenterServiceMediator.Instance.RegisteredCCSNList;
                if(ccsnList != null) {
                    for(int i = 0; i < ccsnList.Length; i++) {
                        ccsnList[i].OnControlledObjectSetProperty(arrChangedCOPropertySet);
                    }
                }
            }
        public void OnControlledObjectDelete(string type, string id) {
            IControlCenterServiceNotification[] ccsnList = 
                    ControlCenterServiceMediator.Instance.RegisteredCCSNList;
                if(ccsnList != null) {
                    for(int i = 0; i < ccsnList.Length; i++) {
                        ccsnList[i].OnControlledObjectDelete(type, id);
                    }
                }
        }

        #endregion
    }
}
