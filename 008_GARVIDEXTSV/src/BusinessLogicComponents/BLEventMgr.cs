/*
 * Connects vending controller events according to the configured VMC platform, and records door
 * lock and door open changes on the owner's MachineStatus. The constructor reads
 * MachineSettingsMgr.VmcPlatform. For "JofemarV3_Tools_Multi" it subscribes vmc_KeyPress to the
 * Vmc's KeyPress event, which republishes keypress messages through OnKeyPress. For
 * "JofemarExtractor" it routes the owner's receipt printing and payment device enable events to
 * the Vmc's DeviceEnableEventSink. Any other platform value wires nothing.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLEventMgr
    {
        private readonly TSVMgr _parent;
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);  
        
        public BLEventMgr(TSVMgr owner)
        {

            // Any exception during wiring is logged and swallowed, so construction completes even
            // if only some handlers were attached.
            try {
                _parent = owner;

                XmlConfigurator.Configure();

                _log.Info("::BLEventNotificationManager()");


                _log.Info("Set Event Handlers");

                // With no Vmc, no handlers are attached and only an error is logged; the object
                // still constructs.
                if (owner.VendManager.Vmc != null)
                {
                    switch (MachineSettingsMgr.VmcPlatform)
                    {
                        case "JofemarV3_Tools_Multi":
                            _parent.VendManager.Vmc.KeyPress += vmc_KeyPress;
                            break;
                        case "JofemarExtractor":
                            owner.ReceiptManager.ReceiptPrintingEvent += owner.VendManager.Vmc.DeviceEnableEventSink;
                            owner.PaymentDeviceEnableEvent += owner.VendManager.Vmc.DeviceEnableEventSink;
                            break;
                    }
                }
                else
                {
                    _log.Error("  FAILED. Vending component is not there");
                }
            
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::BLEventNotificationManager[" + ex.Message + "]", ex);
            }


        }

        public delegate void KeyPress(object sender, JofemarMessageReceivedArgs e);

        public event KeyPress OnKeyPress;
        // ReSharper disable InconsistentNaming
        void vmc_KeyPress(object sender, JofemarMessageReceivedArgs e)
        // ReSharper restore InconsistentNaming
        {
            _log.Info("vmc_KeyPress()");

            // Only Keypress messages reach OnKeyPress subscribers; every other message type
            // arriving on the same event is logged and dropped.
            switch (e.MessageType)
            {
                case JofemarAsyncEvent.Keypress:
                    // The null check skips raising the event when nothing has subscribed;
                    // subscribers run synchronously inside this handler.
                    if (OnKeyPress != null)
                        OnKeyPress(this,e);
                    break;
                default:
                    _log.Info("Ignoring Message");
                    break;
            }

        }

        /// <summary>
        /// Maps the flag onto the owner's MachineStatus: true sets DoorLocked, false sets
        /// DoorUnlocked.
        /// </summary>
        public void UpdateDoorLockStatus(bool doorLocked)
        {
            _log.Info("UpdateDoorLockStatus()");

            if (doorLocked)
            {
                _log.Info("  Door Locked [True]");
                _parent.MachineStatus.DoorLockStatus = DoorLockStatus.DoorLocked;
            }
            else
            {
                _log.Info("  Door Locked [False]");
                _parent.MachineStatus.DoorLockStatus = DoorLockStatus.DoorUnlocked;
            }

        }
    
        /// <summary>
        /// Same pattern for the door itself: DoorOpen true sets DoorStatus.DoorOpen, otherwise
        /// DoorClosed.
        /// </summary>
        private void ADURelaysRAM4000_OnDoorStatusChange(DoorStatusChangeEventArgs e)
        {
            _log.Info("ADURelaysRAM4000_OnDoorStatusChange()");

            if (e.DoorOpen)
            {
                _log.Info("  Door Status [Open]");
                _parent.MachineStatus.DoorStatus = DoorStatus.DoorOpen;
            }
            else
            {
                _log.Info("  Door Status [Closed]");
                _parent.MachineStatus.DoorStatus = DoorStatus.DoorClosed;
            }
        }


    }
}
