/*
 * Controls one ADU device, chosen by serial number or by product id, for coil rotation, relays,
 * the door lock and a timed drop-sensor wait. It raises in-retail and door status events.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public interface IAduRam4000
    {
        event InRetailStatusChangeDelegate OnInRetailChange;
        event DoorStatusChangeDelegate OnDoorStatusChange;

        bool MonitorInRetail { get; set; }
        void Disable();
        void Enable(string adu8PinSerialNumber);
        void Enable(int iProductId);
        bool IsConnected(string adu8PinSerialNumber);
        bool IsConnected(int iProductId);
        void RotateCoil(string coilNumber);
        void SetAduRelay(int relayNum, bool close);
        bool WaitForDropSensor(int timeout);
        void SetDoorLock(bool lockDoor);
    }
}
