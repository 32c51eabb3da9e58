/*
 * Purpose of an identity check: Login (0) or AgeVerification (1).
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum IdentityService
    {
        Login,
        AgeVerification
    }
}
