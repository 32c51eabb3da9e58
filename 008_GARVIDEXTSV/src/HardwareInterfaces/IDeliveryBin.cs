/*
 * Defines a delivery bin: door control and door state, adding and delivering product, fault mode,
 * and checks for a blocked or full bin. BinDoorState covers open, closed and indeterminate doors.
 */
using GARVIDEX.HID.LockInterfaceDevice;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public enum BinDoorState
    {
        Indeterminate,
        Open,
        Closed
    }
    public interface IDeliveryBin
    {
        bool IsBlocked();
        void OpenDoor(Node node = null);
        void CloseDoor();
        BinDoorState GetDoorState();
        void AddProduct();
        void Deliver();
        void SetFaultMode();
        void ClearFaultMode();
        bool IsFaulted();
        bool IsBinFull();
    }
}
