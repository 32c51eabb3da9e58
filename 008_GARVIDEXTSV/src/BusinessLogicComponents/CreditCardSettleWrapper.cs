/*
 * Runs credit card settlement once on a background STA thread started by the constructor, so
 * creating the wrapper returns at once while _parent.CreditCard.SettleCreditCard runs. Settle
 * catches and logs any exception, so nothing escapes the thread. Because the thread is background,
 * it does not keep the process alive.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    class CreditCardSettleWrapper
    {
        private readonly TSVMgr _parent;

        public CreditCardSettleWrapper(TSVMgr owner)
        {
            _parent = owner;

            log4net.Config.XmlConfigurator.Configure();

            Log.Debug("::CreditCardSettleWrapper()");

            var t = new Thread(Settle) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public void Settle()
        {
            try
            {
                _parent.CreditCard.SettleCreditCard();
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in Settle(): " + ex.Message, ex);
            }
        }

        private static readonly IAVTLog Log = log4net.Ext.GARVIDEX.GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
