/*
 * Drives an oven with upper and lower doors, a drop sensor and a cook timer. Every door call
 * defaults timeoutSeconds to 20, and WaitForProduct defaults maxWaitTime to 20. CookVend takes
 * callbacks whose int and string parameters match its machineId and location arguments.
 */
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public interface IOven
    {
        void ClearDropSensorLatch();
        bool ProductDropDetected { get; }

        DoorState UpperDoorState { get; }
        DoorState LowerDoorState { get; }
        bool WaitForProduct(int maxWaitTime = 20);
        void OpenBottomDoor(int timeoutSeconds = 20);
        void CloseBottomDoor(int timeoutSeconds = 20);
        void OpenTopDoor(int timeoutSeconds = 20);
        void CloseTopDoor(int timeoutSeconds = 20);

        void StartCook(int cookTime);
        void CancelCook();
        void CookVend(int cookTime, int coolDownTime, int machineId, string location, System.Action<int,string> dropProduct, System.Action<int> cancel);
        bool WaitCook(int seconds);
    }
}
