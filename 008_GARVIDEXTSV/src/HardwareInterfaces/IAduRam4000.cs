/*
 * Defines control of an ADU-driven unit. The device is enabled or checked by either a serial
 * string or a product id. Callers can rotate coils, set relays and the door lock, and wait for the
 * drop sensor. The unit raises events for door status and in-retail changes.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void DoorStatusChangeDelegate(DoorStatusChangeEventArgs e);

    public interface IAduRam4000
    {
        void Disable();
        void Enable(string adu8PinSerialNumber);
        void Enable(int iProductId);
        bool IsConnected(string adu8PinSerialNumber);
        bool IsConnected(int iProductId);
        void RotateCoil(string coilNumber);
        void SetAduRelay(int relayNum, bool close);
        bool WaitForDropSensor(int timeout);

        event InRetailStatusChangeDelegate OnInRetailChange;
        event DoorStatusChangeDelegate OnDoorStatusChange;

        bool MonitorInRetail { get; set; }

        void SetDoorLock(bool lockDoor);
    }
}
