/*
 * Connects the active GUI to events raised by the owning TSVMgr's subsystems. Gui starts as a
 * StubGui, so it refers to an object before any real GUI exists. InstallGui swaps in the real GUI
 * and subscribes its handlers, and UninstallGui unsubscribes them and restores the stub. Each
 * subscription step runs on its own, so a missing subsystem is logged and skipped without aborting
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Web.Services.Protocols;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLGuiMgr
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly TSVMgr _parent;
        /// <summary>
        /// Kept so that UninstallGui can restore this same stub instance.
        /// </summary>
        private readonly IGui _stubGui;

        public IGui Gui { get; private set; }

        /// <summary>
        /// Gui starts as the stub; the real GUI arrives through InstallGui.
        /// </summary>
        public BLGuiMgr(TSVMgr owner, IGui gui)
        {
            try
            {
                _parent = owner;
                log4net.Config.XmlConfigurator.Configure();
                _stubGui = new StubGui();
                Gui = _stubGui;

                _log.Debug("::BLGuiMgr()");
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::BLGuiMgr[" + ex.Message + "]", ex);
            }
        }

        public void InstallGui(IGui gui)
        {
            Gui = gui;
            WireGui();
        }

        public void UninstallGui()
        {
            // Must run while Gui is still the installed object, because each -= removes a delegate
            // bound to the current Gui. After the swap it would target the stub and remove
            // nothing.
            UnwireGUI();

            Gui = _stubGui;
        }


        /// <summary>
        /// Runs each action in order. Any exception, for example a NullReferenceException from an
        /// unset subsystem property, is logged before moving on to the next action.
        /// </summary>
        private void DoAll(IEnumerable<Action> toDo)
        {
            foreach (Action action in toDo)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    _log.Error("Failed " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Wire up dependent systems with GUI event handlers
        /// </summary>
        public void WireGui()
        {
            // Each lambda reads Gui when it runs, so the handlers bind to whatever Gui holds at
            // call time.
            DoAll(
                new List<Action>
                    {
                        () => _parent.VendManager.VendingItem += Gui.VendingItem,
                        () => _parent.IdentityMgr.IdentityEvent += Gui.IdentityEvent,
                        () => _parent.IdentityMgr.Crud.CrudComplete += Gui.OnCrudComplete,
                        () => _parent.MaintenanceMgr.ServiceStatusChanged += Gui.ServiceStatusChanged,
                        () => _parent.MachineStatus.VesselPresentEvent += Gui.VesselPresenceEvent,
                        WireSensors,
                        () => _parent.VendManager.Vmc.MapStatus += Gui.MapCoilEvent,
                        () => _parent.CreditCard.CardProcessingEvent += Gui.CreditCardEvent,
                        () => _parent.VendManager.DropSensorBlocked += Gui.DropSensorBlocked,
                        () => _parent.CheckoutManager.CashlessDevice.CashlessEvent += Gui.CashlessEvent
                    });
        }

        /// <summary>
        /// Mirrors WireGui entry for entry, so each handler added there is removed here.
        /// </summary>
        public void UnwireGUI()
        {
            DoAll(
                new List<Action>
                    {
                        () => _parent.VendManager.VendingItem -= Gui.VendingItem,
                        () => _parent.IdentityMgr.IdentityEvent -= Gui.IdentityEvent,
                        () => _parent.IdentityMgr.Crud.CrudComplete -= Gui.OnCrudComplete,
                        () => _parent.MaintenanceMgr.ServiceStatusChanged -= Gui.ServiceStatusChanged,
                        () => _parent.MachineStatus.VesselPresentEvent -= Gui.VesselPresenceEvent,
                        UnwireSensors,
                        () => _parent.VendManager.Vmc.MapStatus -= Gui.MapCoilEvent,
                        () => _parent.CreditCard.CardProcessingEvent -= Gui.CreditCardEvent,
                        () => _parent.VendManager.DropSensorBlocked -= Gui.DropSensorBlocked,
                        () => _parent.CheckoutManager.CashlessDevice.CashlessEvent -= Gui.CashlessEvent
                    });
        }

        /// <summary>
        /// Subscribes before Activate so that sensor events raised on activation reach the GUI. A
        /// null manager is skipped.
        /// </summary>
        private void WireSensors()
        {
            if(_parent.SecuritySensorsManager != null)
            {
                _log.Debug("Wiring up SecuritySensorsManager");
                _parent.SecuritySensorsManager.SecuritySensor += Gui.HandleSecuritySensorChange;
                _parent.SecuritySensorsManager.SecurityFault += Gui.HandleSecurityFault;
                _parent.SecuritySensorsManager.Activate();
            }
        }

        /// <summary>
        /// Reverse order of WireSensors: the manager is deactivated first, then unsubscribed.
        /// </summary>
        private void UnwireSensors()
        {
            if (_parent.SecuritySensorsManager != null)
            {
                _parent.SecuritySensorsManager.Deactivate();
                _parent.SecuritySensorsManager.SecuritySensor -= Gui.HandleSecuritySensorChange;
                _parent.SecuritySensorsManager.SecurityFault -= Gui.HandleSecurityFault;
            }
        }
    }
}
