/*
 * Delivery bin control: the door, its contents, delivery, and a fault mode with set, clear and
 * query calls. OpenDoor's Node parameter defaults to null. DoorLockState is declared here and is
 * the type ISecuritySensors.GetDoorState returns.
 */
using GARVIDEX.HID.LockInterfaceDevice;

namespace GARVIDEX.TSV.HardwareInterfaces
{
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

    public enum DoorLockState
    {
        Unsecured = 0,
        Secured = 1,
        Unopened = 2,
    }
}
