/*
 * Internal identity states: anonymous, awaiting a secret, failed, checking the shopper, and logged
 * in.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    internal enum IdentityState
    {
        Anonymous,
        WaitSecret,
        Failed,
        CheckingShopper,
        LoggedIn
    }
}
