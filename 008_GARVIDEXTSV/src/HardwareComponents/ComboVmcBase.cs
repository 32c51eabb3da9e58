/*
 * Presents several underlying vending machine controllers as one IVendingMachineInterface by
 * translating each caller's machine id and location into a target controller, target machine id
 * and target location. Subclasses register routes through AddMachineMapping and
 * AddLocationMapping. Each per-machine call goes through Redirect, RedirectCheck or Redirect<T>,
 * which look up the route with GetRoute and forward the call to the target controller. Controllers
 * are created lazily, one per platform name, on the first lookup of a route that names them; they
 * are cached in VmcSingletons and also stored on the route. Broadcast calls and event add/remove
 * reach only the controllers created so far, so routes must be resolved before subscribing if
 * handlers are to reach every controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.HardwareComponents
{
    public abstract class ComboVmcBase
        : IVendingMachineInterface
    {
        /// <summary>
        /// Cache of controllers keyed by platform name, filled only by GetPlatformSingleton;
        /// Distribute and the event accessors iterate it, so its contents decide which controllers
        /// receive broadcasts and handlers.
        /// </summary>
        private readonly Dictionary<string, IVendingMachineInterface> VmcSingletons = new Dictionary<string,IVendingMachineInterface>();

        protected readonly TSVMgr _owner;
        private readonly Dictionary<string, Route> _route;
        /// <summary>
        /// Source machine ids in registration order, read by MachineIds.
        /// </summary>
        private readonly List<int> _machineIds = new List<int>();

        /// <summary>
        /// Shared with subclasses; the declaring type here is ComboVmcBase, so subclass messages
        /// are logged under that type.
        /// </summary>
        protected static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Target of one source key: the platform name used to obtain the controller, plus the
        /// machine id and location passed to that controller.
        /// </summary>
        protected class Route
        {
            /// <summary>
            /// Null until the first GetRoute for this entry fills it.
            /// </summary>
            public IVendingMachineInterface Vmc;
            public int MachineId;
            public string Location;
            public string VmcName;

            /// <summary>
            /// Keeps the first controller assigned; later calls leave Vmc unchanged even when given
            /// a different instance.
            /// </summary>
            public void CheckVmc(IVendingMachineInterface vmc)
            {
                if (Vmc == null)
                {
                    Vmc = vmc;
                }
            }
        }

        protected ComboVmcBase(TSVMgr owner, string devicesDescriptor)
        {
            // Loads log4net settings from the application configuration before anything is logged
            // through Log.
            XmlConfigurator.Configure();

            _owner = owner;
            _route = new Dictionary<string, Route>();
        }

        /// <summary>
        /// Returns the cached controller for a platform name, or creates one through VmcFactory and
        /// stores it; a stored null counts as absent and is replaced.
        /// </summary>
        private IVendingMachineInterface GetPlatformSingleton(string vmcName)
        {
            Log.DebugFormat("GetPlatformSingleton({0})", vmcName);

            if (VmcSingletons.ContainsKey(vmcName) && VmcSingletons[vmcName] != null) { return VmcSingletons[vmcName]; }
            else { return VmcSingletons[vmcName] = VmcFactory.CreateVmcByPlatformName(_owner, vmcName, true); }
        }

        /// <summary>
        /// Resolves the route and invokes the action with the target controller, target machine id
        /// and target location; an unregistered key throws KeyNotFoundException from the dictionary
        /// lookup in GetRoute.
        /// </summary>
        private void Redirect(int sourceMachineId, string sourceLocation, Action<IVendingMachineInterface, int, string> a)
        {
            Route r = GetRoute(sourceMachineId, sourceLocation);
            a(r.Vmc, r.MachineId, r.Location);
        }

        /// <summary>
        /// Behaves like Redirect&lt;T&gt; for a bool result, but logs the source arguments first.
        /// </summary>
        private bool RedirectCheck(int sourceMachineId, string sourceLocation, Func<IVendingMachineInterface, int, string, bool> a)
        {
            Log.DebugFormat("RedirectCheck({0}, {1})", sourceMachineId, sourceLocation);

            Route r = GetRoute(sourceMachineId, sourceLocation);
            return a(r.Vmc, r.MachineId, r.Location);
        }

        private T Redirect<T>(int sourceMachineId, string sourceLocation, Func<IVendingMachineInterface, int, string, T> a)
        {
            Route r = GetRoute(sourceMachineId, sourceLocation);
            return a(r.Vmc, r.MachineId, r.Location);
        }

        /// <summary>
        /// Runs the action on every controller created so far; a controller that no GetRoute call
        /// has reached yet is skipped.
        /// </summary>
        private void Distribute(Action<IVendingMachineInterface> a)
        {
            foreach (var v in VmcSingletons.Values) { a(v); }
        }

        /// <summary>
        /// Looks up the route and, on first use, attaches the platform controller, creating it if
        /// needed; this is the only path that populates VmcSingletons.
        /// </summary>
        private Route GetRoute(int machineId, string location)
        {
            string routeKey = GetRouteKey(machineId, location);
            Log.Debug("Route Key: " + routeKey);
            var r = _route[GetRouteKey(machineId, location)];
            r.CheckVmc(GetPlatformSingleton(r.VmcName));
            return r;
        }

        private string GetRouteKey(int machineId, string location)
        {
            if (location == null || location.Trim().Count().Equals(0) || location.Trim().ToUpper().Equals("N/A")) { location = "*"; }
            return machineId + "/" + location;
        }

        public void StartMultiVend(bool isMultiVend)
        {
            // Not routed: the call goes to every controller created so far.
            Distribute(v => v.StartMultiVend(isMultiVend));
        }

        public void EndMultiVend()
        {
            Distribute(v => v.EndMultiVend());
        }

        public void ResetVendProperties(int machineId)
        {
            // A null location selects the machine-level route, so only the machine id is
            // translated and the target location is ignored.
            Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) => vmc.ResetVendProperties(targetMachineId));
        }

        public void SetVendProperty(int machineId, string name, string value)
        {
            Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) => vmc.SetVendProperty(targetMachineId, name, value));
        }

        public void VendProduct(int machineId, string location)
        {
            // Uses the location-specific route, so an unmapped location throws instead of falling
            // back to the machine route.
            Redirect(machineId, location, (vmc, targetMachineId, targetLocation) => vmc.VendProduct(targetMachineId, targetLocation));
        }

        public void Deliver(int machineId)
        {
            Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) => vmc.Deliver(targetMachineId));
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            return RedirectCheck(machineId, location, (vmc, targetMachineId, targetLocation) =>
                vmc.HasInventorySensor(targetMachineId, targetLocation));
        }

        public bool CanVendProduct(int machineId, string location)
        {
            return RedirectCheck(machineId, location, (vmc, targetMachineId, targetLocation) =>
                vmc.CanVendProduct(targetMachineId, targetLocation));
        }

        public bool CheckDropSensor(int sourceMachineId, int timeout)
        {
            return RedirectCheck(sourceMachineId, null, (vmc, targetMachineId, dummyTragetLocation) =>
                vmc.CheckDropSensor(targetMachineId, timeout));
        }

        public bool WaitForUnblockedDropSensor(int sourceMachineId, uint timeout, Action<int> onBlocked)
        {
            // The wrapper callback passes the caller's source machine id, so onBlocked never
            // receives the target id.
            return RedirectCheck(sourceMachineId, null, (vmc, targetMachineId, dummyTargetLocation) =>
                vmc.WaitForUnblockedDropSensor(targetMachineId, timeout, (tmid) => onBlocked(sourceMachineId)));
        }

        public bool CanCook(int sourceMachineId)
        {
            return RedirectCheck(sourceMachineId, null, (vmc, targetMachineId, dummyLocation) =>
                vmc.CanCook(targetMachineId));
        }

        public bool UnmanagedInventory(int sourceMachineId)
        {
            return RedirectCheck(sourceMachineId, null, (vmc, targetMachineId, dummyLocation) =>
                vmc.UnmanagedInventory(targetMachineId));
        }

        public void SetLights(int machineId, bool lightOn)
        {
            Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) =>
                vmc.SetLights(targetMachineId, lightOn));
        }

        public double CheckTemperature(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) =>
                vmc.CheckTemperature(targetMachineId));
        }

        public bool ClearMachineFaults(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) =>
                vmc.ClearMachineFaults(targetMachineId));
        }

        public bool ClearMachineFaultsAsync(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) =>
                vmc.ClearMachineFaultsAsync(targetMachineId));
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
            Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) =>
                vmc.SetAbandonToStandby(targetMachineId, minutes));
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
            Redirect(machineId, null, (vmc, targetMachineId, dummyTargetLocation) =>
                vmc.SetTakenToStandby(targetMachineId, seconds));
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            // Not supported; every call throws.
            throw new NotSupportedException();
        }

        private readonly object _protectKeyPressEvent = new object();
        public event JofemarMessageReceived KeyPress
        {
            add
            {
                // Adds the handler to each controller created so far; controllers created later do
                // not get it, and removal likewise touches only the current controllers.
                lock (_protectKeyPressEvent)
                {
                    foreach (var v in VmcSingletons.Values)
                    {
                        v.KeyPress += value;
                    }
                }
            }
            remove
            {
                lock (_protectKeyPressEvent)
                {
                    foreach (var v in VmcSingletons.Values)
                    {
                        v.KeyPress -= value;
                    }
                }
            }
        }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
            Distribute(v => v.DeviceEnableEventSink(that, e));
        }

        private readonly object _protectVmsEvent = new object();
        public event VmsEventDelegate VmsEvent
        {
            add
            {
                // Uses the same per-controller fan-out as KeyPress, so the same
                // subscribe-after-routing order applies.
                lock (_protectVmsEvent)
                {
                    Log.Debug("ComboVmsBase::VmsEvent.Add()");
                    foreach (var v in VmcSingletons.Values)
                    {
                        Log.Debug("Register VmsEvent");
                        v.VmsEvent += value;
                    }
                }
            }
            remove
            {
                lock (_protectVmsEvent)
                {
                    Log.Debug("ComboVmsBase::VmsEvent.Add()");
                    foreach (var v in VmcSingletons.Values)
                    {
                        Log.Debug("Unregister VmsEvent");
                        v.VmsEvent -= value;
                    }
                }
            }
        }

        public void TurnOffPayline()
        {
            throw new NotSupportedException();
        }


        public IAduRam4000 GetAduRam4000()
        {
            throw new NotSupportedException();
        }

        public IAduRam5000 GetAduRam5000()
        {
            throw new NotSupportedException();
        }

        public int CoilToCoilNumber(string coil)
        {
            // Throws FormatException for non-numeric text; no route lookup takes place.
            return int.Parse(coil);
        }

        protected void AddLocationMapping(int sourceMachineId, string sourceLocation, string machineName, int targetMachineId, string targetLocation)
        {
            // Overwrites any existing route with the same key; a null, blank or "N/A" source
            // location registers the machine-level route.
            _route[GetRouteKey(sourceMachineId, sourceLocation)] = new Route { Location = targetLocation, MachineId = targetMachineId, VmcName = machineName };
        }

        protected void AddMachineMapping(string machineName, int sourceMachineId, int targetMachineId)
        {
            // Only ids added here are reported by MachineIds; location-only mappings are not.
            _machineIds.Add(sourceMachineId);
            AddLocationMapping(sourceMachineId, null, machineName, targetMachineId, null);
        }

        public virtual int[] MachineIds()
        {
            // Example: source 2, routed to target 0 on the right pair, is kept only if that
            // controller's MachineIds contains 0; the surviving source ids are sorted in ascending
            // order. Resolving each route also creates its controller.
            var it = _machineIds
                // Convert to pair with route
                .Select(mid => new { mid, route = GetRoute(mid, "*") })
                // Keep pairs whose target machine id is present on the target VMC
                .Where(i => i.route.Vmc.MachineIds().Contains(i.route.MachineId))
                // Extract the machine id from the pair
                .Select(i => i.mid)
                // OrderBy
                .OrderBy(m => m);
            
            return it.ToArray();
        }

        public string DeviceName(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) =>
                vmc.DeviceName(targetMachineId));
        }

        public bool DeliveryBinFull(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) =>
                vmc.DeliveryBinFull(targetMachineId));
        }

        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) =>
                vmc.GetDeliveryControl(targetMachineId));
        }

        private readonly object _protectMapStatusEvent = new object();
        public event MapStatusDelegate MapStatus
        {
            add
            {
                lock (_protectMapStatusEvent)
                {
                    Log.Debug("ComboVmsBase::MapStatus.Add()");
                    foreach (var v in VmcSingletons.Values)
                    {
                        Log.Debug("Register MapStatusEvent");
                        v.MapStatus += value;
                    }
                }
            }
            remove
            {
                lock (_protectMapStatusEvent)
                {
                    Log.Debug("ComboVmsBase::MapStatus.Remove()");
                    foreach (var v in VmcSingletons.Values)
                    {
                        Log.Debug("Unregister MapStatusEvent");
                        v.MapStatus -= value;
                    }
                }
            }
        }

        public bool Clean(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) => vmc.Clean(targetMachineId));
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            Redirect(machineID, null, (vmc, targetMachineId, dummyLocation) => vmc.AutoMap(targetMachineId, onlyLogicalTray));
        }

        #region IStatusableObject Members

        public IEnumerable<string> FetchValidTrays(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) => vmc.FetchValidTrays(targetMachineId));
        }
        #endregion

        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) => vmc.FetchValidCoils(targetMachineId));
        }

        public void SetDeviceName(string deviceName)
        {
            throw new NotSupportedException();
        }

        #region IVendingMachineInterface Members


        public void Activate()
        {
            // Don't activate the pairs - under the covers they are a multi. Activation will be handled separately from VMC point-of-view.
        }

        #endregion


        #region IStatusableObject Members


        public IEnumerable<Fault> GetFaults(int machineId)
        {
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) => vmc.GetFaults(targetMachineId));            
        }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            // The device argument is not passed on; the name comes from the target controller for
            // the translated machine id.
            return Redirect(machineId, null, (vmc, targetMachineId, dummyLocation) =>vmc.GetDropSensorInfo(vmc.DeviceName(targetMachineId),targetMachineId) ); 
        }
        #endregion
    }

}
