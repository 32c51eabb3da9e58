/*
 * Card processing outcomes; NO_CONNECTION takes the value 0, ahead of SUCCESS.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum ProcessCreditCardResultEnums
    {
        NO_CONNECTION,
        SUCCESS,
        DECLINED,
        UNKNOWN_ERROR
    }
}
