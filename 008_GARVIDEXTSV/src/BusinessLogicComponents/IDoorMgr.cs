/*
 * Door manager contract covering startup, heartbeat checks, opening and closing the product door,
 * taking the machine out of service and getting ready to exit.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public interface IDoorMgr
    {
        void Start();
        void TakeMachineOutOfService();
        void CheckHeartbeatTimer();
        void PrepareForExit();
        void OpenProductDoor();
        void CloseProductDoor();
    }
}
