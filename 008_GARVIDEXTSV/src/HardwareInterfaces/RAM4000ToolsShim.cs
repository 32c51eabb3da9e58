/*
 * Adapts the vending-machine interface onto a RAM4000Tools controller reached over the configured
 * VMC serial port. The constructor derives one bus address from the machine serial number, opens
 * the connection and switches the light on. After that, the vend, drop-sensor and light calls all
 * go to that one address and ignore the machineId they are given. Most other interface members do
 * nothing, return fixed values (one machine with id 0, no inventory sensor, no delivery bin) or
 * throw NotSupportedException or NotImplementedException. The VmsEvent and MapStatus events keep
 * their delegates behind separate lock objects.
 */
using System;
using System.Linq;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using System.Collections.Generic;
using System.Threading;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    internal class RAM4000ToolsShim : IVendingMachineInterface
    {
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _protectVmsEvent = new object();
        private readonly object _protectMapStatusEvent = new object();
        /// <summary>
        /// The controller is created once with the serial port, and every hardware call passes
        /// _deviceAddress along with it.
        /// </summary>
        private readonly RAM4000Tools _vmc;
        /// <summary>
        /// Adding or removing a KeyPress handler throws NotSupportedException, so callers must not
        /// attach handlers to this adapter.
        /// </summary>
        public event JofemarMessageReceived KeyPress { add { throw new NotSupportedException(); } remove { throw new NotSupportedException(); } }
        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;

        /// <summary>
        /// Computed once in the constructor as 0x80 plus the hexadecimal value of the serial
        /// number's last two characters.
        /// </summary>
        private readonly byte _deviceAddress;

        public RAM4000ToolsShim()
        {
            XmlConfigurator.Configure();

            Log.Debug("::Ram4000()");
            _vmc = new RAM4000Tools(MachineSettingsMgr.VmcControlComPort);

            // Takes only the last two characters; a serial number shorter than two characters
            // makes Substring throw ArgumentOutOfRangeException.
            var serialNumber = MachineSettingsMgr.MachineSerialNumber.Substring(
                MachineSettingsMgr.MachineSerialNumber.Length - 2, 2);
            // The digits are read as hexadecimal: a serial ending in "12" gives "0x12", byte 18,
            // and an address of 0x80 + 0x12 = 0x92. Non-hex characters make the parse throw
            // FormatException.
            var hexString = string.Format("0x{0}", serialNumber);
            var exa = GetByteArray(hexString);
            _deviceAddress = 0x80;
            _deviceAddress += exa[0];

            Log.Info("Opening connection to machine: " + _deviceAddress);
            // The connection is opened before the first command is sent to the address, and the
            // light is switched on as part of construction.
            _vmc.OpenConnection(_deviceAddress);
            _vmc.SetLight(_deviceAddress, true);
        }

        /// <summary>
        /// Splits on '-' and parses each piece as a base-16 byte. Convert.ToByte accepts the "0x"
        /// prefix, so "0x1A" yields the single byte 26, and a piece above FF throws
        /// OverflowException.
        /// </summary>
        private static byte[] GetByteArray(string str)
        {
            string[] arrStr = str.Split(new char[] { '-' });
            return arrStr.Select(x => Convert.ToByte(x, 16)).ToArray();
        }

        /// <summary>
        /// Location must be a decimal coil number: Convert.ToInt32 throws FormatException on other
        /// text and turns a null location into coil 0.
        /// </summary>
        public void VendProduct(int machineId, string location)
        {
            Log.Info(string.Format("Machine[{0}] Vending Coil: {1}", machineId, location));
            _vmc.RotateCoil(_deviceAddress, Convert.ToInt32(location));
        }

        public void Deliver(int machineId)
        {
        }

        public bool ClearMachineFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public bool ClearMachineFaultsAsync(int machineId)
        {
            throw new NotImplementedException();
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
        }

        /// <summary>
        /// Hands the wait to the controller with the caller's timeout unchanged; machineId is only
        /// logged.
        /// </summary>
        public bool CheckDropSensor(int machineId, int timeout)
        {
            Log.Info(string.Format("CheckDropSensor[{0}] Timeout: {1}", machineId, timeout));
            return _vmc.WaitForDropSensor(_deviceAddress, timeout);
        }

        public void SetLights(int machineId, bool lightOn)
        {
            _vmc.SetLight(_deviceAddress, lightOn);
        }

        /// <summary>
        /// Returns 0 for every machine without querying the controller.
        /// </summary>
        public double CheckTemperature(int machineId)
        {
            var temp = 0;

            return temp;
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            Log.Error("WriteToDisplay() not implemented");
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

        /// <summary>
        /// Reports the sensor as clear at once, without reading it or calling onBlocked.
        /// </summary>
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            return true;
        }

        public void EndMultiVend()
        {
        }

        /// <summary>
        /// Uses the same decimal parse as VendProduct, so "07" gives 7.
        /// </summary>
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
        /// Copies the delegate before the null check, so a concurrent remove cannot null it between
        /// the check and the call. Any exception from a handler is swallowed, which also skips the
        /// handlers after it in the invocation list.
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
            return "RAM4000_Tools";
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
        /// Locks the same way as VmsEvent but on its own lock object, so subscriptions to the two
        /// events never wait on each other.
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

        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotImplementedException();
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<string> FetchValidTrays(int machineId)
        {
            throw new NotImplementedException();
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

        /// <summary>
        /// Returns null, so callers get no drop sensor details from this controller.
        /// </summary>
        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            return null;
        }
    }
}
