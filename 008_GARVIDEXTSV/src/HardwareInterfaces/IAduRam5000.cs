/*
 * Defines the same controls for a unit driven by two ADU boards. Enabling and connection checks
 * take an identifier for each board, and SetAduRelay picks the board by aduId. Unlike IAduRam4000,
 * this interface declares no events.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public interface IAduRam5000
    {
        void Disable();
        void Enable(string adu4PinSerialNumber, string adu8PinSerialNumber);
        void Enable(int adu4ProductId, int adu8ProductId);
        bool IsConnected(string adu4PinSerialNumber, string adu8PinSerialNumber);
        bool IsConnected(int iAdu4ProductId, int iAdu8ProductId);
        void RotateCoil(string coilNumber);
        void SetAduRelay(int aduId, int relayNum, bool close);
        bool WaitForDropSensor(int timeout);
        void SetDoorLock(bool lockDoor);
    }
}
