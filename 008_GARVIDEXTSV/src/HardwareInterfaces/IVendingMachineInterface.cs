/*
 * Defines the contract between vend logic and the vending hardware. Most methods take a machine
 * id, and MachineIds lists the ids. It covers vending from a location, delivery and bins, faults,
 * cleaning, standby timers, lights, temperature, display text, auto mapping and access to the ADU
 * controllers. Progress and events come back through VmsEvent, MapStatus and KeyPress.
 */
using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces {
  public delegate void VmsEventDelegate(object source, VmsEventArgs e);
  public delegate void InRetailStatusChangeDelegate(InRetailEventArgs e);
  public delegate void MapStatusDelegate(object source, MapStatusArgs e);
  /// <summary>
  /// This is a separate type from the same-named delegate in GARVIDEX.TSV.HardwareComponents, so an
  /// instance of one cannot be assigned where the other is expected without wrapping it.
  /// </summary>
  public delegate void JofemarMessageReceived(object sender, JofemarMessageReceivedArgs e);

  /// <summary>
  /// WaitIdle is 0 and the rest count up implicitly, so End is 14; inserting a member shifts every
  /// later value.
  /// </summary>
  public enum MapStatus {
    WaitIdle = 0,
    Begin,
    Checking,
    InvalidTray,
    ValidTrayChannel,
    InvalidChannel,
    Vend,
    Spinning,
    ErrorWillRetry,
    ErrorFailed,
    ErrorAbort,
    Map,
    WriteMap,
    WriteMapError,
    End
  }

  public interface IVendingMachineInterface {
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
    /// <summary>
    /// Both fault-clearing calls return bool; this one returns no Task, so it cannot be awaited.
    /// </summary>
    bool ClearMachineFaultsAsync(int machineId);
    void SetAbandonToStandby(int machineId, int minutes);
    void SetTakenToStandby(int machineId, int seconds);
    void SetDeviceName(string deviceName);
    bool Clean(int machineId);
    DropSensorInfo GetDropSensorInfo(string device, int machineId);
    void Activate();
    bool WaitForUnblockedDropSensor(int machineId, uint timeout, System.Action<int> onBlocked);
    void EndMultiVend();
    void SetLights(int machineId, bool lightOn);
    double CheckTemperature(int machineId);
    void WriteToDisplay(byte deviceAddress, string line1, string line2);
    event JofemarMessageReceived KeyPress;
    void DeviceEnableEventSink(object that, DeviceEnableEventArgs e);
    event VmsEventDelegate VmsEvent;
    event MapStatusDelegate MapStatus;
    void TurnOffPayline();
    IDeliveryBin GetDeliveryControl(int machineId);
    int[] MachineIds();
    IAduRam4000 GetAduRam4000();
    IAduRam5000 GetAduRam5000();
    int CoilToCoilNumber(string coil);
    void AutoMap(int machineID, int? onlyLogicalTray = null);
    IEnumerable<string> FetchValidTrays(int machineId);
    IEnumerable<JofemarCoil> FetchValidCoils(int machineId);
  }
}
