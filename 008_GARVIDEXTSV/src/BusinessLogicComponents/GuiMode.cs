/*
 * Screen mode, numbered from zero: idle, out of service, or any other state.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum GuiMode
    {
        Idle,
        OutOfService,
        Other
    }
}
