using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    /// <summary>
    /// Code behind for the RAM5000 Adu user control.
    /// </summary>
    ///
    /// The Ram 5000 is a delivery chute not a lift so some of the methods are not implemented.
    ///
    internal class RAM5000 : IVendingMachineInterface
    {
        /// <summary>
        /// The device is used as given. The factory calls Enable with its addresses before wrapping
        /// it.
        /// </summary>
        private readonly HardwareComponents.AduRam5000 _dev;
        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;
        private Regex _matchCoil = new Regex("^(?<row>[a-z])(?<column>[0-9])", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
        private readonly object _protectVmsEvent = new object();
        private readonly object _protectMapStatusEvent = new object();


        #region Constructor

        /// <summary>
        ///   Constructor
        /// </summary>
        /// <param name="dev">The ram5000.</param>
        public RAM5000(HardwareComponents.AduRam5000 dev)
        {
            _dev = dev;
        }

        #endregion

        #region Method

        /// <summary>
        /// Starts the multi vend.
        /// </summary>
        /// <param name="isMultiVend">if set to <c>true</c> [is multi vend].</param>
        public void StartMultiVend(bool isMultiVend)
        {
        }

        /// <summary>
        ///   Start the rotation of a coil.
        /// </summary>
        public void VendProduct(int machineId, string location)
        {
            // machineId is ignored. location is passed unconverted, not through CoilToCoilNumber.
            _dev.RotateCoil(location);
        }

        /// <summary>
        /// Deliver: Not implemented for RAM5000, its chutes are already out.
        /// </summary>
        /// <param name="machineId">dispensing machine</param>
        public void Deliver(int machineId)
        {
        }

        public bool CheckDropSensor(int machineId, int timeout)
        {
            // The timeout goes to the device unconverted, and machineId is ignored.
            return _dev.WaitForDropSensor(timeout);
        }

        /// <summary>
        /// RAM5000.WaitForUnblockedDropSensor
        /// NOT IMPLEMENTED: Returns true
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="timeout"></param>
        /// <param name="onBlocked"></param>
        /// <returns>Return true immediately</returns>
        /// 
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            // return true: Don't make RAM5000 functionality dependent on an unimplemented method, so that we will cause
            // less disruption with RAM5000 deployments
            return true;
        }

        /// <summary>
        /// EndMultiVend: Not implemented for RAM5000.
        /// </summary>
        public void EndMultiVend()
        {
            // StartMultiVend is a silent no-op here but this throws. The RAM4000 adapter ignores
            // both.
            throw new NotSupportedException();
        }

        /// <summary>
        /// ClearMachineFaults: Not implemented for RAM5000.
        /// </summary>
        /// <param name="machineId">Dispensing machine to clear faults on.</param>
        public bool ClearMachineFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// ClearMachineFaultsAsync: Not implemented for RAM5000.
        /// </summary>
        /// <param name="machineId">Dispensing machine to clear faults on.</param>
        public bool ClearMachineFaultsAsync(int machineId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Set Abandon timeout: Not implemented for RAM5000.
        /// </summary>
        /// <param name="machineId">dispensing machine</param>
        /// <param name="minutes">Number of minutes to wait after the door is opened (0 = disable).</param>
        public void SetAbandonToStandby(int machineId, int minutes)
        {
        }

        /// <summary>
        /// Set Taken timeout: Not implemented for RAM5000.
        /// </summary>
        /// <param name="machineId">waiting for drop sensor to block</param>
        /// <param name="seconds">Number of seconds to wait after the drop sensor is blocked and then unblocked (0 = disable).</param>
        public void SetTakenToStandby(int machineId, int seconds)
        {
        }

        public void SetLights(int machineId, bool lightOn)
        {
        }

        public double CheckTemperature(int machineId)
        {
            throw new NotSupportedException();
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            throw new NotSupportedException();
        }

        public event JofemarMessageReceived KeyPress
        {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
        }


        public void TurnOffPayline()
        {
        }

        /// <summary>
        /// Return a canonical numeric coil, given a pretty alphanumeric coil number.
        /// </summary>
        /// <param name="coil"></param>
        /// <returns></returns>
        public int CoilToCoilNumber(string coil)
        {
            // We have a string like A1, which come from the vendlistref/vendlistlink table in the database.
            // We have a delimited string like A1A2A3A4A5A6A7A8A9A0B1B2B3B4B5B6B7B8B9B0C1C2C3C4C5C6C7C8C9C0
            // We must know where in the string we can find the two characters given.
            string symbolic = @"A1A2A3A4A5A6A7A8A9A0B1B2B3B4B5B6B7B8B9B0C1C2C3C4C5C6C7C8C9C0D1D2D3D4D5D6D7D8D9D0E1E2E3E4E5E6E7E8E9E0F1F2F3F4F5F6F7F8F9F0";
            // Normalises case so "b3" and "B3" map to the same coil.
            var coilIgnoreCase = coil.Trim().ToUpper();

            // Handle special cases to make polymorphic
            if (coil.Length != 2)
            {
                // Values that are not two characters long are parsed as plain numbers: "7" gives
                // 7, "105" gives 105. Non-digits throw FormatException.
                return Convert.ToInt32(coil);
            }

            // Each letter-digit pair starts at an even offset, so halving the offset gives the
            // coil. "A1" is at 0 and gives 0; "B3" is at 24 and gives 12; "F0" is at 118 and gives
            // 59. The range is 0–59.
            var characterPos = symbolic.IndexOf(coilIgnoreCase, StringComparison.Ordinal);

            // A two-character value that is not in the table, such as "12", falls back to a
            // numeric parse. Letters here throw FormatException.
            if (characterPos < 0)
            {
                // No match found; maybe the coil name is one digit, not two (yep, at least for the RAM 5000, numbers are accepted)
                return Convert.ToInt32(coilIgnoreCase);
            }

            // Only every other string will match
            return characterPos >> 1;
        }

        public void ResetVendProperties(int machineId)
        {
        }

        public void SetVendProperty(int machineId, string name, string value)
        {
        }

        public bool CanVendProduct(int machineId, string location)
        {
            return true; // Not implemented: need to verify hardware availability/operability
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            return false;
        }

        public IAduRam4000 GetAduRam4000()
        {
            // Throws, the reverse of the RAM4000 adapter, which returns its device here and throws
            // for GetAduRam5000.
            throw new NotSupportedException();
        }

        public IAduRam5000 GetAduRam5000()
        {
            // Returns the same instance passed to the constructor.
            return _dev;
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
            // The lock keeps concurrent += and -= from losing a subscriber, since each one
            // rebuilds the delegate.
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
                // A handler exception is swallowed. Handlers after the throwing one in the list
                // are not called.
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
            // A single machine with id 0, and every machineId argument in this class is ignored.
            var idlist = new int[1] { 0 };
            return idlist;
        }

        public string DeviceName(int machineId)
        {
            return @"RAM5000";
        }

        public bool DeliveryBinFull(int machineId)
        {
            return false;
        }

        /// <summary>
        ///   Not implmented here.
        /// </summary>
        /// <param name="machineId">dispensing machine</param>
        /// <returns>The IDeliveryBin object that was found at that machineid else NULL</returns>
        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            // Always null, so callers must check before use.
            return null;
        }

        /// <summary>
        ///   An event to report map status.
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

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotSupportedException();
        }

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
            return null;
        }

        #endregion
    }
}
