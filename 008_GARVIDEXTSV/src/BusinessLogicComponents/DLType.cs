/*
 * Values a DLType can take, numbered from zero: UNKNOWN, PARSE_FAILED, AAMVA, CA.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum DLType
    {
        UNKNOWN,
        PARSE_FAILED,
        AAMVA,
        CA
    }
}
