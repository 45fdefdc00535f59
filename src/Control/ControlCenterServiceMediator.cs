/*
 * Holds the one process-wide list of notification listeners shared by every ControlCenterService
 * instance. Register adds a listener only once, Unregister and UnregisterAll remove from the
 * shared list, and RegisteredCCSNList returns a new array copy so a broadcast can loop while the
 * list changes.
 */
namespace Welrano.Net.Control {
    using System;
    using System.Collections;
    
    internal class ControlCenterServiceMediator {        
        private ArrayList _ccsnList = ArrayList.Synchronized(new ArrayList());
        
        private static ControlCenterServiceMediator _ccServiceMediator = null;
        private static object _syncObj = new object();

        public void Register(IControlCenterServiceNotification ccsn) {
            if(_ccsnList.Contains(ccsn) == false) {
                _ccsnList.Add(ccsn);
            }
        }

        public void Unregister(IControlCenterServiceNotification ccsn) {
            _ccsnList.Remove(ccsn);
        }

        public void UnregisterAll() {
            _ccsnList.Clear();
        }
        
        public IControlCenterServiceNotification[] RegisteredCCSNList  {
            get {
                return (IControlCenterServiceNotification[])_ccsnList
                    .ToArray(typeof(IControlCenterServiceNotification));
            }
        }

        public static ControlCenterServiceMediator Instance {
            get {
                // Double-checked creation: the unlocked test skips the lock once the instance
                // exists, and the test inside the lock keeps two first callers from each creating
                // one.
                if(_ccServiceMediator == null) {
                    lock(_syncObj) {
                        if(_ccServiceMediator == null) {
                            _ccServiceMediator = new ControlCenterServiceMediator();
                        }
                    }
                }
                return _ccServiceMediator;
            }
        }
    }
}
