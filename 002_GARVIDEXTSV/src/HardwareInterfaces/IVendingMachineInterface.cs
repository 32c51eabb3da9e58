/*
 * Hardware-facing operations for one or more vending machines, each addressed by an int machine id
 * that MachineIds lists. Callers use it to vend, to deliver, to check sensors, faults and
 * temperature, to clean, to set lights and standby timers, and to map trays and coils. It also
 * hands out the delivery bin and ADU controllers. KeyPress, VmsEvent and MapStatus report back to
 * subscribers.
 */
using System;
using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public interface IVendingMachineInterface
    {
        void StartMultiVend(bool isMultiVend);
        void ResetVendProperties(int machineId);
        void SetVendProperty(int machineId, string name, string value);
        void VendProduct(int machineId, string location);
        void Deliver(int machineId);
        bool HasInventorySensor(int machineId, string location);
        bool CanVendProduct(int machineId, string location);
        bool CanCook(int machineId);
        bool CheckDropSensor(int machineId, int timeout);
        bool UnmanagedInventory(int machineId);
        string DeviceName(int machineId);
        bool DeliveryBinFull(int machineId);
        IEnumerable<Fault> GetFaults(int machineId);
        bool ClearMachineFaults(int machineId);
        bool ClearMachineFaultsAsync(int machineId);
        void SetAbandonToStandby(int machineId, int minutes);
        void SetTakenToStandby(int machineId, int seconds);
        void SetDeviceName(string deviceName);
        bool Clean(int machineId);
        DropSensorInfo GetDropSensorInfo(string device, int machineId);
        void Activate();
        /// <summary>
        /// timeout is a uint, so a negative value cannot be passed; onBlocked receives an int.
        /// </summary>
        bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked);
        void EndMultiVend();
        void SetLights(int machineId, bool lightOn);
        double CheckTemperature(int machineId);
        void WriteToDisplay(byte deviceAddress, string line1, string line2);

        event JofemarMessageReceived KeyPress;
        /// <summary>
        /// A method rather than an event: its (object, args) shape lets it be attached as a handler
        /// to an event that delivers DeviceEnableEventArgs.
        /// </summary>
        void DeviceEnableEventSink(object that, DeviceEnableEventArgs e);
        event VmsEventDelegate VmsEvent;
        event MapStatusDelegate MapStatus;
        void TurnOffPayline();
        IDeliveryBin GetDeliveryControl(int machineId);

        int[] MachineIds();
        IAduRam4000 GetAduRam4000();
        IAduRam5000 GetAduRam5000();
        int CoilToCoilNumber(string coil);
        /// <summary>
        /// onlyLogicalTray defaults to null, so callers can leave it out.
        /// </summary>
        void AutoMap(int machineID, int? onlyLogicalTray = null);

        IEnumerable<string> FetchValidTrays(int machineId);
        IEnumerable<JofemarCoil> FetchValidCoils(int machineId);
    }
}
