/*
 * Adapts a DrinkUpController to the vending-machine interface for a single machine with six vend
 * positions. VendProduct maps the location string to a controller slot and stores the controller's
 * result. CheckDropSensor later returns that result, so callers must vend before checking the drop
 * sensor. Most other members do nothing, return fixed values such as false, 0, null or true, or
 * throw NotSupportedException. VMS and map-status subscribers are kept in delegate fields, each
 * guarded by its own lock object.
 */
using System;
using System.Reflection;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    class DrinkUp : IVendingMachineInterface
    {

        /// <summary>
        /// One logger is shared by all instances, named after the declaring type found through
        /// reflection.
        /// </summary>
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The controller is created in the constructor on the VMC COM port from machine settings,
        /// and every vend goes through it.
        /// </summary>
        private readonly DrinkUpController _vmc;
        /// <summary>
        /// Holds the result of the latest VendProduct call. It is reset to false at the start of
        /// each vend, so an unknown location reads afterwards as no drop.
        /// </summary>
        private bool _currentVendSuccess;

        /// <summary>
        /// Subscribing or unsubscribing throws NotSupportedException, so no key-press handler can
        /// be attached to this device.
        /// </summary>
        public event JofemarMessageReceived KeyPress
        {
            add
            {
                throw new NotSupportedException();
            }
            remove
            {
                throw new NotSupportedException();
            }
        }

        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;
        private readonly TSVMgr _myOwner;

        public DrinkUp(TSVMgr owner)
        {
            // Loads log4net configuration from the application config each time an instance is
            // built.
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("::DrinkUp()");
            _myOwner = owner;
            // A null owner is only logged. Construction continues, and the null is passed on to
            // the controller.
            if (_myOwner == null)
            {
                Log.Info("myOwner is NULL");
            }

            _vmc = new DrinkUpController(owner, MachineSettingsMgr.VmcControlComPort);
        }

        /// <summary>
        /// Locations "11" to "16" map to controller slots 0 to 5; for example, "13" becomes
        /// VendProduct(2). Matching is an exact string comparison, so "011" or " 11" falls to the
        /// default branch.
        /// </summary>
        public void VendProduct(int machineId, string location)
        {
            Log.Info("Machine[" + machineId + "] Vending location: " + location);
            _currentVendSuccess = false;
            switch (location)
            {
                case "11":
                    _currentVendSuccess = _vmc.VendProduct(0);
                    break;
                case "12":
                    _currentVendSuccess = _vmc.VendProduct(1);
                    break;
                case "13":
                    _currentVendSuccess = _vmc.VendProduct(2);
                    break;
                case "14":
                    _currentVendSuccess = _vmc.VendProduct(3);
                    break;
                case "15":
                    _currentVendSuccess = _vmc.VendProduct(4);
                    break;
                case "16":
                    _currentVendSuccess = _vmc.VendProduct(5);
                    break;
                // An unknown location vends nothing and leaves _currentVendSuccess false.
                default:
                    Log.Error("Unknown vend location: " + location);
                    break;
            }

        }

        public void Deliver(int machineId)
        {
        }

        /// <summary>
        /// Ignores both arguments and does not wait for the timeout. It returns at once with the
        /// outcome recorded by the last VendProduct, so it reports false before any vend.
        /// </summary>
        public bool CheckDropSensor(int machineId, int timeout)
        {
            return _currentVendSuccess;
        }

        public void SetLights(int machineId, bool lightOn)
        {
            // not implemented
        }

        public bool ClearMachineFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public bool ClearMachineFaultsAsync(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
            //not implemented
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
            //not implemented
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            //not implemented
        }

        /// <summary>
        /// Reports a fixed 0 because no temperature is read.
        /// </summary>
        public double CheckTemperature(int machineId)
        {
            const double temp = 0;
            return temp;
        }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
            //not implemented, there are no enable lights to control
        }

        public void TurnOffPayline()
        {
            //not implemented
        }

        public void StartMultiVend(bool isMultiVend)
        {
            // not implemented
        }
        /// <summary>
        /// Reports the sensor as unblocked at once and never calls onBlocked.
        /// </summary>
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            return true; // not implemented
		}

        public void EndMultiVend()
        {
            // not implemented
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for null and throws FormatException for non-numeric text.
        /// </summary>
        public int CoilToCoilNumber(string coil)
        {
            return Convert.ToInt32(coil);
        }
        public void ResetVendProperties(int machineId)
        {
            // not implemented
        }

        public void SetVendProperty(int machineId, string name, string value)
        {
            // not implemented
        }

        /// <summary>
        /// Always permits vending because no inventory is checked, consistent with
        /// HasInventorySensor returning false.
        /// </summary>
        public bool CanVendProduct(int machineId, string location)
        {
            // not implemented
            return true;
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            return false;
        }

        public IAduRam4000 GetAduRam4000()
        {
            throw new NotSupportedException();
        }
        public IAduRam5000 GetAduRam5000()
        {
            throw new NotSupportedException();
        }

        public bool UnmanagedInventory(int machineId)
        {
            return false;
        }

        public bool CanCook(int machineId)
        {
            return false;
        }

        /// <summary>
        /// Handlers are added and removed under _protectVmsEvent, so concurrent subscribers do not
        /// lose each other's updates.
        /// </summary>
        public event VmsEventDelegate VmsEvent
        {
            add
            {
                lock (_protectVmsEvent)
                {
                    _vmsEvent += value;
                }
            }

            remove
            {
                lock (_protectVmsEvent)
                {
                    _vmsEvent -= value;
                }
            }

        }

        /// <summary>
        /// Copies the delegate to a local before the null check, so a concurrent unsubscribe cannot
        /// null it between the check and the call. Any exception thrown by a handler is caught and
        /// discarded without logging.
        /// </summary>
        protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
        {
            VmsEventDelegate handler = _vmsEvent;
            if (handler != null)
            {
                try
                {
                    handler(this, new VmsEventArgs(eventType, eventMessage));
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Returns a one-element array whose default value 0 is the only machine id.
        /// </summary>
        public int[] MachineIds()
        {
            int[] ids = new int[1]; // 0 is the fixed machineid for single machines
            return ids;
        }

        public string DeviceName(int machineId)
        {
            return "DrinkUp";
        }

        public bool DeliveryBinFull(int machineId)
        {
            return false;
        }

        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            return null;
        }

        /// <summary>
        /// Subscriptions are only stored here, under their own lock.
        /// </summary>
        public event MapStatusDelegate MapStatus
        {
            add
            {
                lock (_protectMapStatusEvent)
                {
                    _mapStatusEvent += value;
                }
            }

            remove
            {
                lock (_protectMapStatusEvent)
                {
                    _mapStatusEvent -= value;
                }
            }

        }

        public bool Clean(int machineId)
        {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotSupportedException();
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.IEnumerable<String> FetchValidTrays(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetDeviceName(string deviceName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Separate lock objects for the two event fields, created with the instance and used by
        /// the event accessors above.
        /// </summary>
        private readonly object _protectVmsEvent = new object();
        private readonly object _protectMapStatusEvent = new object();

        public void Activate()
        {
        }

        public System.Collections.Generic.IEnumerable<Fault> GetFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            return null;
        }
    }
}
