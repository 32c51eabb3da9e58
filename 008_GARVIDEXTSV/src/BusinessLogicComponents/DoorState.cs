/*
 * Door position with no unknown value: open, shut or partially open.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DoorState
    {
        Open,
        Shut,
        PartiallyOpen
    }
}
