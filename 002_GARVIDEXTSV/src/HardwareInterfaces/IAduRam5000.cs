/*
 * Controls a pair of ADU devices, a 4-pin one and an 8-pin one, chosen together by serial numbers
 * or by product ids. SetAduRelay takes an aduId that picks which device's relay to set.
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
