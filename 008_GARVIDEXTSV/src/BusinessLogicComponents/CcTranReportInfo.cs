/*
 * Declares no fields and no behaviour beyond an empty constructor.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class CcTranReportInfo
    {
        public CcTranReportInfo()
        {
        }
    }
}
