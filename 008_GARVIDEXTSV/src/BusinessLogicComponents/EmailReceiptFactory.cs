using System;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    // This would be better represented by an interface, if only an interface could make calls to static methods.
    public static class EmailReceiptFactory
    {
        /// <summary>
        /// Maps a template name to its renderer. Only "TelnotoEmailReceipt" is known, and any other
        /// name throws NotSupportedException.
        /// </summary>
        public static string RunReceiptTemplate(TSVMgr mgr, string templateName)
        {
            switch (templateName)
            {
                case "TelnotoEmailReceipt":
                    return new TelnotoEmailReceipt(mgr.ShoppingCart, mgr.MachineSettings, mgr.CustomMachineSettings).TransformText();
                default:
                    throw new NotSupportedException(
                        string.Format("No implementation defined for email template \"{0}\"", templateName));
            }
        }
    }
}
