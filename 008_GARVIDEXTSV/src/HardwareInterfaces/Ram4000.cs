using System;
using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    /// <summary>
    /// User control for the RAM4000 and Coilmaster
    /// </summary>
    public class RAM4000 : IVendingMachineInterface
    {
        /// <summary>
        /// The device is used as given. The factory calls Enable before wrapping it, because this
        /// class never enables it itself.
        /// </summary>
        private readonly AduRam4000 _ram4000;
        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;
        private readonly object _protectVmsEvent = new object();
        private readonly object _protectMapStatusEvent = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ram4000">The ADU4000 implementation</param>
        public RAM4000(AduRam4000 ram4000)
        {
            _ram4000 = ram4000;
        }

        /// <summary>
        /// Multi-vend, delivery, standby timers, lights and payline calls are accepted and ignored.
        /// Unsupported features below throw NotSupportedException instead.
        /// </summary>
        public void StartMultiVend(bool isMultiVend)
        {
        }

        /// <summary>
        /// Start the rotation of a coil.
        /// </summary>
        /// <param name="location">Coil to be rotated.</param>
        public void VendProduct(int machineId, string location)
        {
            // machineId is ignored because this adapter drives one device. location goes to the
            // device unchanged.
            _ram4000.RotateCoil(location);
        }

        /// <summary>
        /// Dummy methods
        /// </summary>
        /// <param name="machineId"></param>
        public void Deliver(int machineId)
        {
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
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
        }

        public bool CheckDropSensor(int machineId, int timeout)
        {
            // The timeout goes to the device unconverted, and machineId is ignored.
            return _ram4000.WaitForDropSensor(timeout);
        }
        
        /// <summary>
        /// RAM4000.WaitForUnblockedDropSensor
        /// NOT IMPLEMENTED: Returns true
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="timeout"></param>
        /// <param name="onBlocked"></param>
        /// <returns>Return true immediately</returns>
        /// 
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            // return true: Don't make RAM4000 functionality dependent on an unimplemented method, so that we will cause
            // less disruption with RAM4000 deployments
            return true;
        }

        public void EndMultiVend()
        {
        }

        public void SetLights(int machineId, bool lightOn)
        {
        }

        public double CheckTemperature(int machineId)
        {
            throw new NotSupportedException();
        }

        public void WriteToDisplay(Byte deviceAddress, String line1, String line2)
        {
            throw new NotSupportedException();
        }

        public event JofemarMessageReceived KeyPress
        {
            // Both subscribing and unsubscribing throw, so key-press handlers cannot be attached
            // to this adapter.
            add { throw new NotSupportedException();}
            remove{ throw new NotSupportedException();}
        }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
        }

        public void TurnOffPayline()
        {
        }

        public int CoilToCoilNumber(string coil)
        {
            // Accepts plain digits only, with surrounding whitespace allowed: " 12 " gives 12.
            // "A1" throws FormatException, and null gives 0.
            return Convert.ToInt32(coil);
        }

        public void ResetVendProperties(int machineId)
        {
            
        }

        public void SetVendProperty(int machineId, string name, string value)
        {            
        }

        public bool CanVendProduct(int machineId, string location)
        {
            // Always true, whatever location is passed.
            return true;
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            return false;
        }

        public IAduRam4000 GetAduRam4000()
        {
            // Returns the same instance passed to the constructor.
            return _ram4000;
        }

        public IAduRam5000 GetAduRam5000()
        {
            throw new NotSupportedException();
        }

        public bool UnmanagedInventory(int machineId)
        {
            return false;
        }

        /// <summary>
        /// returns whether or not this platform is capable of cooking
        /// </summary>
        /// <param name="machineId">machine to check whether or not we can communicate with</param>
        /// <returns>whether or not this platform is capable of cooking</returns>
        public bool CanCook(int machineId)
        {
            return false;
        }

        public event VmsEventDelegate VmsEvent
        {
            // Delegates are immutable, so += is a read-modify-write. The lock stops two concurrent
            // subscribers from overwriting each other.
            add { lock (_protectVmsEvent) { _vmsEvent += value; } }
            remove { lock (_protectVmsEvent) { _vmsEvent -= value; } }
        }

        protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
        {
            // Reads into a local so a concurrent unsubscribe between the null check and the call
            // cannot leave a null delegate to invoke.
            VmsEventDelegate localVmsEvent = _vmsEvent;
            if (localVmsEvent != null)
            {
                // A handler exception is swallowed rather than reaching the hardware caller.
                // Handlers after the throwing one in the list are not called.
                try
                {
                    localVmsEvent(this, new VmsEventArgs(eventType, eventMessage));
                }
                catch
                {
                }
            }
        }

        public int[] MachineIds()
        {
            // This adapter exposes exactly one machine, with id 0.
            var idlist = new []{0};
            return idlist;
        }

        public string DeviceName(int machineId)
        {
          return "RAM4000";
        }

        public bool DeliveryBinFull(int machineId)
        {
            return false;
        }

        /// <summary>
        /// Access to the control for the selected machine's delivery device (tray, chute, bin, etc).
        /// </summary>
        /// <param name="machineId">The machine being interrogated.</param>
        /// <returns><see cref="IDeliveryBin"/> if successful.</returns>
        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            // Always null, so callers must check before use.
            return null;
        }

        /// <summary>
        /// An event to report map status.
        /// </summary>
        public event MapStatusDelegate MapStatus
        {
            add { lock (_protectMapStatusEvent) { _mapStatusEvent += value; } }
            remove { lock (_protectMapStatusEvent) { _mapStatusEvent -= value; } }
        }

        public bool Clean(int machineId)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        ///   If the vending machine supports automated mapping, then attempt to auto map as many locations as possible to logical tray numbers
        /// </summary>
        /// <param name="onlyLogicalTray">Updates auto-mapping for the indicated logical tray number</param>
        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// NOT IMPLEMENTED: This stub method is required by the interface, but the RAM-4000 does not have cupboard "trays"
        /// </summary>
        public IEnumerable<string> FetchValidTrays(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetDeviceName(string deviceName)
        {
            throw new NotSupportedException();
        }

        public void Activate()
        {
        }

        public IEnumerable<Fault> GetFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            // Always null.
            return null;
        }
    }
}
