/*
 * Writes two text lines to the vending controller display through the owning TSVMgr's
 * VendManager.Vmc. The owner is stored at construction and must have a Vmc by the time SetDisplay
 * is called.
 */
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLDisplayMgr
    {
        private readonly TSVMgr _parent;
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);  

        public BLDisplayMgr(TSVMgr owner)
        {
            XmlConfigurator.Configure();

            _log.Debug("::BLDisplayManager()");

            _parent = owner;

        }

        public void SetDisplay(string line1, string line2)
        {
            _parent.VendManager.Vmc.WriteToDisplay(0x81, line1, line2);
        }

    }
}
