/*
 * Defines an oven with upper and lower doors, a product drop sensor whose latch can be cleared,
 * and cook timing. CookVend takes one callback for dropping product, given a machine id and
 * location, and one for cancelling. The door timeouts and the product wait default to 20.
 */
using System;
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
        void CookVend(int cookTime, int coolDownTime, int machineId, string location, Action<int, string> dropProduct, Action<int> cancel);
        bool WaitCook(int seconds);
    }
}
