/*
 * Simulates a vending machine and its security sensors in software, reading its settings from the
 * parent TSVMgr's MachineSettings. VendProduct records the requested location and then either
 * throws for locations listed in FailTestVMCVends or sleeps three seconds. CheckDropSensor answers
 * from that recorded location, so the two must be called in that order on the same instance.
 * Machine ids come from the configured machine count and drop sensor info is looked up in the
 * settings. Fault, door and tilt queries return fixed values, and most other members do nothing or
 * return constants.
 */
using System;
using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using System.Linq;
using System.Threading;
using System.Reflection;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    internal class TestVMC : IVendingMachineInterface, ISecuritySensors
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the last vend location, starting at 0; this is the state shared between
        /// VendProduct and CheckDropSensor.
        /// </summary>
        private int _currentVendLocation = 0;
        private readonly object _protectVmsEvent = new object();
        public event JofemarMessageReceived KeyPress { add { throw new NotSupportedException(); } remove { throw new NotSupportedException(); } }
        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;
        /// <summary>
        /// Supplies MachineSettings and must be non-null, because VendProduct, MachineIds and
        /// GetDropSensorInfo dereference it.
        /// </summary>
        private readonly TSVMgr _parent;
        private string _deviceName;

        public TestVMC(TSVMgr parent)
        {
            XmlConfigurator.Configure();
            Log.Debug("::TestVMC()");

            _parent = parent;
        }

        public void VendProduct(int machineId, string location)
        {
            Log.Debug("VendProduct()");
            Log.Info(string.Format("Machine[{0}] Vending Coil: {1}", machineId, location));
            // Stored before the failure check, so CheckDropSensor reflects this location even
            // after a simulated failure. int.Parse throws on null or non-numeric text before
            // anything is stored.
            _currentVendLocation = int.Parse(location);

            // A location listed in FailTestVMCVends makes the vend throw a plain Exception; for
            // example, listing 12 makes every vend of "12" fail.
            if (_parent.MachineSettings.FailTestVMCVends.Contains(int.Parse(location)))
            {
                Log.Debug("FailTestVMCVends set; Simulating failed vend");
                throw new Exception(string.Format("Vend failure simulation machine id: {0} location: {1}", machineId, location));
            }

            // Yaaawn..
            Thread.Sleep(3000);
        }

        public void Deliver(int machineId)
        {
        }

        /// <summary>
        /// Ignores machineId and timeout and returns at once: location 15 gives true, 20 or 25 give
        /// false, and before any vend the starting value 0 gives true.
        /// </summary>
        public bool CheckDropSensor(int machineId, int timeout)
        {
            var sensor = false;
            Log.Debug("CheckDropSensor()");

            // spring coils < 20 have a drop sensor
            if (_currentVendLocation < 20)
                sensor = true;

            return sensor;
        }

        public void SetLights(int machineId, bool lightOn)
        {
            Log.Debug("SetLights()");
        }

        public double CheckTemperature(int machineId)
        {
            return 5.0;
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            Log.Info(string.Format("Writing To Display {0} {1} {2}", deviceAddress, line1, line2));
        }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
        }

        public void TurnOffPayline()
        {
        }

        public void StartMultiVend(bool isMultiVend)
        {
        }

        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            return true;
        }

        /// <summary>
        /// Returns true only for machine 0; every other id reports failure.
        /// </summary>
        public bool ClearMachineFaults(int machineId)
        {
            Log.DebugFormat("TestVMC::ClearMachineFaults({0})", machineId);

            return machineId == 0;
        }

        /// <summary>
        /// Blocks the caller for one second, then reports success whatever the machine id.
        /// </summary>
        public bool ClearMachineFaultsAsync(int machineId)
        {
            // Yaaawn..
            Thread.Sleep(1000);

            return true;
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
        }

        public void EndMultiVend()
        {
        }

        /// <summary>
        /// Uses the same decimal parse as CoilToCoilNumber; non-numeric text throws
        /// FormatException.
        /// </summary>
        public int CoilToCoil(string coil)
        {
            return Convert.ToInt32(coil);
        }

        public int CoilToCoilNumber(string coil)
        {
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

        // Protect everything that involves the event delegate
        public event VmsEventDelegate VmsEvent
        {
            add
            {
                lock (_protectVmsEvent)
                    _vmsEvent += value;
            }
            remove
            {
                lock (_protectVmsEvent)
                    _vmsEvent -= value;
            }
        }

        /// <summary>
        /// Invokes a local copy of the delegate so a concurrent remove cannot null it mid-call.
        /// Handler exceptions are swallowed, which ends the invocation list at the handler that
        /// threw.
        /// </summary>
        protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
        {
            var localReference = _vmsEvent;
            if (localReference != null)
            {
                try
                {
                    localReference(this, new VmsEventArgs(eventType, eventMessage));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Ids run from 0 to MachineCount - 1, so a count of 3 gives [0, 1, 2]; a count of 0 or
        /// less gives an empty array.
        /// </summary>
        public int[] MachineIds()
        {
            var ids = new List<int>();
            for (var i = 0; i < _parent.MachineSettings.MachineCount; i++)
                ids.Add(i);

            return ids.ToArray();
        }

        public string DeviceName(int machineId)
        {
            // Returns the same fixed name for every machine id.
            return "TestVMC";
        }

        public bool DeliveryBinFull(int machineId)
        {
            return false;
        }

        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            return null;
        }

        #region implement ISecuritySensors
        public void ReleaseDoor()
        {
            Log.Debug("TestVMC.ReleaseDoor");
        }

        public void SecureDoor()
        {
            Log.Debug("TestVMC.SecureDoor");
        }

        public DoorLockState GetDoorState()
        {
            Log.Debug("TestVMC.GetDoorState");
            // Fixed reading, unaffected by any earlier ReleaseDoor call, which only logs.
            return DoorLockState.Secured;
        }

        public TiltState GetTiltState()
        {
            Log.Debug("TestVMC.GetTiltState");
            return TiltState.Level;
        }

        public event SecuritySensorHandler SecuritySensor;
        /// <summary>
        /// Copies the event field before the null check, as OnVmsEvent does, but lets handler
        /// exceptions propagate to the caller.
        /// </summary>
        protected virtual void OnSecuritySensor(object instance, SecuritySensorArgs eventargs)
        {
            var handler = SecuritySensor;
            if (handler != null) handler(instance, eventargs);
        }
        #endregion

        /// <summary>
        /// Locks on the instance itself rather than on a dedicated object as VmsEvent does.
        /// </summary>
        public event MapStatusDelegate MapStatus { add { lock (this) _mapStatusEvent += value; } remove { lock (this) _mapStatusEvent -= value; } }

        public bool Clean(int machineId)
        {
            return true;
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<string> FetchValidTrays(int machineId)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotImplementedException();
        }

        public void SetDeviceName(string deviceName)
        {
            _deviceName = deviceName;
        }

        public void Activate()
        {
        }

        /// <summary>
        /// Works as an iterator: nothing runs until enumeration. Each enumeration yields one new
        /// Fault with code 0x41 tied to TLS_KEYPAD_DISCONNECTED, whatever the machine id.
        /// </summary>
        public IEnumerable<Fault> GetFaults(int machineId)
        {
            var fault = new Fault
            {
                FaultCode = 0x41,
                FaultDescription = "FAULT IN 485 BUS",
                VmsEventID = VMSEventType.TLS_KEYPAD_DISCONNECTED
            };
            yield return fault;
        }

        /// <summary>
        /// Looks the info up in the parent's settings, whereas the hardware adapters here return
        /// null.
        /// </summary>
        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            return _parent.MachineSettings.DropSensorInfo(device, machineId);
        }
    }
}
