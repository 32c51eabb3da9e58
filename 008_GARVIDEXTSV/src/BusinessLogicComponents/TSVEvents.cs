/*
 * Relays in-retail status changes from the vend manager's Adu4000 unit, when there is one, to
 * subscribers of OnInRetailChange. The constructor subscribes to the unit's event and turns its
 * monitoring on. Each change is then passed on asynchronously through HandleInRetailStatusChanged,
 * so the unit's own event call does not wait for subscribers.
 */
using System;
using GARVIDEX.TSV.HardwareInterfaces;
using GARVIDEX.TSV.HardwareComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
  /// <summary>
  /// Summary description for TSVEvents.
  /// </summary>
  public class TSVEvents
  {
    private readonly TSVMgr _parent;
    public event InRetailStatusChangeDelegate OnInRetailChange;

    private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    public TSVEvents(TSVMgr owner)
    {
      try
      {
        _parent = owner;
                Log.Debug("::TSVEvents()");
                log4net.Config.XmlConfigurator.Configure();

        // Without an Adu4000 no subscription is made, so this class never raises OnInRetailChange.
        if (_parent.VendManager.Adu4000 != null)
        {
          _parent.VendManager.Adu4000.OnInRetailChange += ADU4000_OnInRetailChange;
          _parent.VendManager.Adu4000.MonitorInRetail = true;
        }
      }
      catch (Exception ex)
      {
                Log.Error("Caught Exception in ::TSVEvents[" + ex.Message + "]", ex);
      }
    }
    private void ADU4000_OnInRetailChange(InRetailEventArgs e)
    {
            Log.Debug("ADU4000_OnInRetailChange()");
      // With no subscribers the change is dropped. Otherwise the handler runs on a thread-pool
      // thread, and AfterEvent is called when it ends.
      if (null != OnInRetailChange)
      {
        InRetailStatusChangeDelegate delg = HandleInRetailStatusChanged;
        delg.BeginInvoke(e, AfterEvent, "this is state" );
      }

    }
        private void HandleInRetailStatusChanged(
            InRetailEventArgs args)
        {
            Log.Info("HandleInRetailStatusChanged()");
            OnInRetailChange(args);
        }
        private static void AfterEvent(
            IAsyncResult result)
        {
        }

  }
}
