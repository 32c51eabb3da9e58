/*
 * Door positions, with PartiallyOpen kept separate from both Open and Shut.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DoorState
    {
        Open = 0,
        Shut = 1,
        PartiallyOpen = 2,
    }
}
