/*
 * Adapts the vending-machine interface onto a VMC96RAM controller created with the instance. A
 * vend re-arms the controller's drop sensor, rotates the coil named by the location string and
 * then pauses. CheckDropSensor waits on that sensor, and WaitForUnblockedDropSensor reads it
 * repeatedly until it shows clear or a retry limit is passed. No controller call receives the
 * machineId. The remaining members do nothing, return fixed values for a single machine with id 0,
 * or throw.
 */
using System;
using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using System.Threading;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    internal class VMC96 : IVendingMachineInterface
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _protectVmsEvent = new object();
        private readonly object _protectMapStatusEvent = new object();
        /// <summary>
        /// The adapter owns this single controller, which is given no port or address here.
        /// </summary>
        private readonly VMC96RAM _vmc = new VMC96RAM();
        public event JofemarMessageReceived KeyPress { add { throw new NotSupportedException(); } remove { throw new NotSupportedException(); } }
        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;

        public VMC96()
        {
            XmlConfigurator.Configure();

            Log.Debug("::VMC96()");
        }

        /// <summary>
        /// Disables the drop sensor, waits 500 ms and enables it again, which adds half a second to
        /// every vend before the coil turns.
        /// </summary>
        private void ResetDropSensor()
        {
            _vmc.EnableDropSensor(false);
            Thread.Sleep(500);
            _vmc.EnableDropSensor(true);
        }

        public void VendProduct(int machineId, string location)
        {
            Log.Info(string.Format("Machine[{0}] Vending Coil: {1}", machineId, location));

            // Runs before RotateCoil, so the sensor is enabled again before the drop that
            // CheckDropSensor later waits for.
            ResetDropSensor();

            // The location string goes to the controller as it is, without the integer conversion
            // that CoilToCoilNumber applies.
            _vmc.RotateCoil(location);

            Thread.Sleep(2000);  // compensate for delay in setting flags on abandoned / taken.
        }

        public void Deliver(int machineId)
        {
        }

        public bool CheckDropSensor(int machineId, int timeout)
        {
            Log.Debug("CheckDropSensor()");
            // Returns the controller's result unchanged; WaitForUnblockedDropSensor treats true as
            // a blocked sensor.
            var sensor = _vmc.WaitForDropSensor(timeout);

            return sensor;
        }

        public IEnumerable<Fault> GetFaults(int machineId)
        {
            throw new NotSupportedException();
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

        public void SetLights(int machineId, bool lightOn)
        {
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
        }

        /// <summary>
        /// Returns 0 for every machine without querying the controller.
        /// </summary>
        public double CheckTemperature(int machineId)
        {
            var temp = 0;

            return temp;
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

        public void Activate()
        {
        }

        /// <summary>
        /// Returns true once a read shows the sensor clear, and false if it is still blocked after
        /// more than timeout / 500 reads. onBlocked runs only on the first blocked read and must be
        /// non-null whenever the sensor can be blocked.
        /// </summary>
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            var minTimeout = (uint) 1000; // msec
            var testTimeout = (uint) 500; // msec

            // Timeouts under 1000 ms are rejected with ArgumentOutOfRangeException before any
            // read.
            if (timeout < minTimeout)
                throw new ArgumentOutOfRangeException("Must choose a timeout of at least " + minTimeout + " msec");

            var startTime = uint.MinValue;
            // The timeout only sets the retry count: 3000 ms gives numTries 6, and 1999 ms gives 3
            // because of integer division.
            var numTries = timeout / testTimeout;
            bool blocked;

            // Each pass reads the sensor with a 1000 ms wait, whatever timeout was requested. A
            // clear first read skips the loop and returns true without calling onBlocked.
            while (blocked = CheckDropSensor(machineId, (int) minTimeout))
            {
                // startTime counts blocked reads; with numTries 6, the seventh consecutive blocked
                // read breaks out and the method returns false.
                startTime++;
                if (startTime == 1) onBlocked.Invoke(machineId);
                if (startTime > numTries)
                    break;
                // Pauses between reads; the pause is not taken after the read that passes the
                // limit.
                Thread.Sleep((int) testTimeout);
            }

            return !blocked;
        }

        public void EndMultiVend()
        {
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
        /// A new int[1] holds its default value, so this reports a single machine with id 0.
        /// </summary>
        public int[] MachineIds()
        {
            var ids = new int[1];

            return ids;
        }

        public string DeviceName(int machineId)
        {
            return "RAM5000_VMC96";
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
        /// Uses its own lock object, separate from VmsEvent's, so subscriptions to the two events
        /// never wait on each other.
        /// </summary>
        public event MapStatusDelegate MapStatus { add { lock (_protectMapStatusEvent) { _mapStatusEvent += value; } } remove { lock (_protectMapStatusEvent) { _mapStatusEvent -= value; } } }

        public bool Clean(int machineId)
        {
            throw new NotSupportedException();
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
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null, so callers get no drop sensor details from this controller.
        /// </summary>
        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            return null;
        }
    }
}
