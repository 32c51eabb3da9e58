/*
 * Drives door relays on an ADU relay device through native aduhid.dll calls, and runs two
 * watchdogs from timers. Start reads the relay ids from custom machine settings and opens the
 * device when any of them is set. It then engages the cabinet lock, starts a product-door close
 * cycle and arms temperature monitoring. Open and close requests only set a state and fire the
 * cycle timer after 100 ms; the Elapsed handler then steps a four-state machine that holds each
 * relay for 30 s. A 10 s temperature tick also refreshes a heartbeat setting, and either watchdog
 * can zero inventory and show an out-of-service screen through the owning TSVMgr.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLDoorMgr : IDoorMgr
    {
        #region Ducl_Initialization
        private readonly log4net.Ext.GARVIDEX.IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly TSVMgr _parent;
        /// <summary>
        /// Device handle shared by every relay write. Start sets it only when at least one relay
        /// setting is non-empty, and PrepareForExit reopens it.
        /// </summary>
        private IntPtr _hAdu8Pin;
        /// <summary>
        /// Out target for the bytes-written count of each relay write.
        /// </summary>
        protected int UiWritten1;
        protected int UiWritten2;
        /// <summary>
        /// Relay ids from settings. An empty string suppresses that relay's actions, and each id is
        /// appended to a two-letter command.
        /// </summary>
        private String _aduRelayDoorLock = "";
        private String _aduRelayProductDoorClose = "";
        private String _aduRelayProductDoorOpen = "";
        /// <summary>
        /// Each state names the step the next timer tick will perform, not the door's physical
        /// position.
        /// </summary>
        private enum productDoorStates { PRODUCT_DOOR_CLOSING, PRODUCT_DOOR_CLOSED, PRODUCT_DOOR_OPENING, PRODUCT_DOOR_OPEN };
        private productDoorStates _productDoorState;
        /// <summary>
        /// One timer drives the whole product-door cycle, and its Interval is rewritten before each
        /// re-arm.
        /// </summary>
        private readonly Timer _productDoorCycleTimer = new Timer();

        // 2010.04.19 - Section for handling if temperature has gone above a threshold for a duration of time
        private readonly Timer _tempExpirationTimer = new Timer();
        /// <summary>
        /// Temperature limit and grace period parsed in SetTempMonitoring. Both stay 0 when the
        /// settings are absent, but the timer is then never enabled.
        /// </summary>
        private int _expTempThresholdDegC;
        private int _expTempDurationMin;
        private String _sExpTempAction = "";
        /// <summary>
        /// _bTempAlert and _dtTempAlertBegin record when the temperature first reached the limit;
        /// both reset as soon as a reading falls below it.
        /// </summary>
        private Boolean _bTempAlert;
        private DateTime _dtTempAlertBegin = DateTime.MinValue;
        #endregion

        #region DllImports, Hardware Implementations
        /// <summary>
        /// Protected wrappers around the native exports; all relay I/O below goes through them.
        /// </summary>
        [DllImport("aduhid.dll", EntryPoint = "OpenAduDeviceByProductId")]
        public static extern IntPtr OpenAduDeviceByProductIdDLL(int iProductId, int iTimeout);
        protected IntPtr OpenAduDeviceByProductId(int iProductId, int iTimeout)
        {
            return OpenAduDeviceByProductIdDLL(iProductId, iTimeout);
        }

        [DllImport("aduhid.dll", EntryPoint = "CloseAduDevice")]
        public static extern void CloseAduDeviceDLL(IntPtr hFile);
        protected void CloseAduDevice(IntPtr hFile)
        {
            CloseAduDeviceDLL(hFile);
        }

        [DllImport("aduhid.dll", EntryPoint = "WriteAduDevice")]
        public static extern bool WriteAduDeviceDLL(IntPtr hFile, [MarshalAs(UnmanagedType.LPStr)] string lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, int iTimeout);
        protected bool WriteAduDevice(IntPtr hFile, [MarshalAs(UnmanagedType.LPStr)] string lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, int iTimeout)
        {
            return WriteAduDeviceDLL(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, iTimeout);
        }
        #endregion

        /// <summary>
        /// Only records the owner and loads the log4net configuration, leaving the hardware
        /// untouched until Start. A failure here is logged, not thrown.
        /// </summary>
        public BLDoorMgr(TSVMgr owner)
        {
            try
            {
                _parent = owner;
                log4net.Config.XmlConfigurator.Configure();
                _log.Debug("::BLDoorMgr()");
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::BLDoorMgr[" + ex.Message + "]", ex);
            }
        }

        public void Start()
        {
            // The close relay comes from the aduRelayProductDoorLock key and the open relay from
            // aduRelayProductDoorUnLock.
            _aduRelayDoorLock = _parent.CustomMachineSettings.FetchSettingByKey("aduRelayDoorLock", "");
            _aduRelayProductDoorClose = _parent.CustomMachineSettings.FetchSettingByKey("aduRelayProductDoorLock", "");
            _aduRelayProductDoorOpen = _parent.CustomMachineSettings.FetchSettingByKey("aduRelayProductDoorUnLock", "");
            // The timer stays off until OpenProductDoor or CloseProductDoor sets a state; 100 ms
            // makes the first step almost immediate.
            _productDoorCycleTimer.Enabled = false;
            _productDoorCycleTimer.Interval = 100;
            _productDoorCycleTimer.Elapsed += productDoorCycleTimer_Elapsed;

            // The device handle is opened whenever any relay is configured.
            if (_aduRelayDoorLock != "" || _aduRelayProductDoorClose != "" || _aduRelayProductDoorOpen != "")
                _hAdu8Pin = OpenAduDeviceByProductId(200, 500);

            if (_aduRelayDoorLock != "")
            {
                _log.Info("Lock Door");

                // "sk" engages a relay and "rk" releases it, as the cycle handler's log lines
                // show. The length 3 fits a two-letter command plus a one-character relay id.
                WriteAduDevice(_hAdu8Pin, "sk" + _aduRelayDoorLock, 3, out UiWritten1, 500);

                // Going through CloseProductDoor also empties the cart and resets the credit
                // balance at startup.
                CloseProductDoor();
            }

            // 2010.04.19 - Establish the temp expiration timer
            _tempExpirationTimer.Interval = 10000;
            _tempExpirationTimer.Elapsed += tempExpirationTimer_Elapsed;

            // The temperature timer is enabled only inside SetTempMonitoring, so without valid
            // temperature settings neither the temperature check nor the heartbeat check ever
            // runs.
            SetTempMonitoring();
        }


        /// <summary>
        /// Shared end point of both watchdogs. Once a limit is exceeded it is called again on every
        /// later tick, not just once.
        /// </summary>
        public void TakeMachineOutOfService()
        {
            _log.Info("takeMachineOutOfService()");

            // Disable Building Credit
            _parent.InventoryControl.ZeroInventory();

            _parent.GuiManager.Gui.SetMachineOutOfService("Sorry - Out of Service");
        }

        /// <summary>
        /// Compares the time stored under heartbeatTimer with now. A blank value counts as a fresh
        /// start and is seeded. Otherwise an age over 15 minutes reports HEARTBEAT_EXCEPTION and
        /// takes the machine out of service, while a younger value is overwritten with now. Because
        /// this runs on the 10 s temperature tick, the stored time is normally seconds old; for
        /// example, stored 10:00 and checked at 10:16 gives 16 &gt; 15.
        /// </summary>
        public void CheckHeartbeatTimer()
        {
            _log.Info("checkHeartbeatTimer()");

            // 2010.04.20 - Heartbeat timer (15 minutes max).
            //  if no deliver time in 15 min, Gui indicates machine fault, dbase disables building credit
            //  otherwise update last-read-time
            try
            {

                // reset timer if customMachineSetting is empty
                var lastRead = _parent.CustomMachineSettings.FetchSettingByKey("heartbeatTimer", null);

                if (lastRead == "")
                {
                    // Written with DateTime.ToString in the current culture, which DateTime.Parse
                    // below reads back in the same culture.
                    _parent.CustomMachineSettings.UpdateCustomMachineSettingByKey("heartbeatTimer", DateTime.Now.ToString());
                }
                else
                {
                    // A value that does not parse throws into the catch, which only logs and
                    // leaves the stored value as it was.
                    var lastReadTime = DateTime.Parse(lastRead);
                    _log.Info(" Last Heartbeat Value: [" + lastRead + "][" + lastReadTime + "]");
                    // check duration for last reading
                    var duration = DateTime.Now - lastReadTime;
                    var lastReadAge = duration.TotalMinutes;
                    _log.Info("Its been [" + lastReadAge + "] minutes since the last read");

                    if (lastReadAge > 15)
                    {
                        _log.Info("15 min exceeded. Take machine out of service");
                        _parent.Notification.ReportEvent(VMSEventType.HEARTBEAT_EXCEPTION, 0, null);
                        TakeMachineOutOfService();

                    }
                    else
                    {
                        // The time is refreshed only on this branch, so an expired heartbeat stays
                        // expired on later ticks.
                        _parent.CustomMachineSettings.UpdateCustomMachineSettingByKey("heartbeatTimer", DateTime.Now.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in checkHeartbeatTimer:" + ex.Message);
            }

        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread. Disabling first stops the auto-resetting timer
        /// from firing again mid-step, and each branch re-arms it only if another step follows. An
        /// open request runs OPENING (close released, open engaged, 30 s), then OPEN (open
        /// released, 15 s), then CLOSING (close engaged, 30 s), then CLOSED (close released, timer
        /// left off).
        /// </summary>
        void productDoorCycleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Info("productDoorCycleTimer_Elapsed()");
            _log.Info(String.Format("Current Product Door Lock State: {0}", _productDoorState));

            _productDoorCycleTimer.Enabled = false;

            try
            {
                switch (_productDoorState)
                {
                    case productDoorStates.PRODUCT_DOOR_CLOSING:
                        _log.Info("release the door open relay");
                        WriteAduDevice(_hAdu8Pin, "rk" + _aduRelayProductDoorOpen, 3, out UiWritten1, 500);

                        // The opposing relay is released and 500 ms pass before this one is
                        // engaged, so both are never engaged at once.
                        System.Threading.Thread.Sleep(500);

                        _log.Info("engage the door close relay");
                        WriteAduDevice(_hAdu8Pin, "sk" + _aduRelayProductDoorClose, 3, out UiWritten1, 500);

                        _productDoorState = productDoorStates.PRODUCT_DOOR_CLOSED;
                        _productDoorCycleTimer.Interval = 30000; // Extend the Elapsed signal
                        _productDoorCycleTimer.Enabled = true; // Enabled repetitive signal (see: productDoorCycleTimer_Elapsed())
                        break;
                    case productDoorStates.PRODUCT_DOOR_CLOSED:
                        // Final step: the close relay is released and the timer is not re-armed,
                        // so the cycle stops until a new request.
                        WriteAduDevice(_hAdu8Pin, "rk" + _aduRelayProductDoorClose, 3, out UiWritten1, 500);
                        break;
                    case productDoorStates.PRODUCT_DOOR_OPENING:
                        _log.Info("release the door close relay");
                        WriteAduDevice(_hAdu8Pin, "rk" + _aduRelayProductDoorClose, 3, out UiWritten1, 500);

                        System.Threading.Thread.Sleep(500);

                        _log.Info("engage the door open relay");
                        WriteAduDevice(_hAdu8Pin, "sk" + _aduRelayProductDoorOpen, 3, out UiWritten1, 500);

                        _productDoorState = productDoorStates.PRODUCT_DOOR_OPEN;
                        _productDoorCycleTimer.Interval = 30000; // Extend the Elapsed signal
                        _productDoorCycleTimer.Enabled = true; // Enabled repetitive signal (see: productDoorCycleTimer_Elapsed())
                        break;
                    case productDoorStates.PRODUCT_DOOR_OPEN:
                        WriteAduDevice(_hAdu8Pin, "rk" + _aduRelayProductDoorOpen, 3, out UiWritten1, 500);
                        // After the open hold the cycle moves on by itself to a close 15 s later,
                        // so every open ends with an automatic close.
                        _productDoorState = productDoorStates.PRODUCT_DOOR_CLOSING;
                        _productDoorCycleTimer.Interval = 15000; // delay between Elapsed signals
                        _productDoorCycleTimer.Enabled = true; // Enabled repetitive signal (see: productDoorCycleTimer_Elapsed())
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in productDoorCycleTimer_Elapsed: " + ex.Message);
            }

        }

        /// <summary>
        /// Releases the cabinet lock relay on a newly opened handle. It then blanks the heartbeat
        /// setting, so the next run's first check seeds it instead of comparing against an old
        /// time.
        /// </summary>
        public void PrepareForExit()
        {
            if (_aduRelayDoorLock != "")
                {
                    _log.Info("Unlock Door");
                    _hAdu8Pin = OpenAduDeviceByProductId(200, 500);
                    WriteAduDevice(_hAdu8Pin, "rk" + _aduRelayDoorLock, 3, out UiWritten1, 500);
                }
                _parent.CustomMachineSettings.UpdateCustomMachineSettingByKey("heartbeatTimer", "");
        }

        /// <summary>
        /// Only sets the state and arms the timer; the relay writes happen later on the timer
        /// thread. A request made mid-cycle overwrites the state and restarts from that first step.
        /// </summary>
        public void OpenProductDoor()
        {
            if (_aduRelayProductDoorOpen != "")
            {
                _log.Info("OpenProductDoor()");
                _productDoorCycleTimer.Interval = 100;
                _productDoorState = productDoorStates.PRODUCT_DOOR_OPENING;
                _productDoorCycleTimer.Enabled = true;
            }
            else
            {
                _log.Info("Suppressing Open Product Door");
            }
        }

        /// <summary>
        /// Gated on the open-relay setting, like OpenProductDoor. Besides starting the close cycle,
        /// it clears the shopping cart and resets the credit balance.
        /// </summary>
        public void CloseProductDoor()
        {
            if (_aduRelayProductDoorOpen != "")
            {
                _log.Info("CloseProductDoor()");
                _productDoorCycleTimer.Interval = 100;
                _productDoorState = productDoorStates.PRODUCT_DOOR_CLOSING;
                _productDoorCycleTimer.Enabled = true;
                _parent.ShoppingCart.EmptyCart(0.0M);
                _parent.CheckoutManager.ResetCreditBalance();
            }
            else
            {
                _log.Info("Suppressing Close Product Door");
            }
        }

        /// <summary>
        /// Runs every 10 s while no vend is in progress: the heartbeat check first, then the
        /// temperature alert. With a 5 minute grace period, a first reading at or above the limit
        /// at 10:00:00 starts the alert. At 10:05:59 the truncated age 5 is not &gt; 5, so only
        /// TEMP_THRESHOLD_EXCEEDED is reported again. From 10:06:00 on, the machine is taken out of
        /// service on each tick.
        /// </summary>
        private void tempExpirationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Info("tempExpirationTimer_Elapsed()");

            try
            {
                // Both checks are skipped during a vend, so the heartbeat is not refreshed then
                // either.
                if (!_parent.VendManager.Vending)
                {
                    CheckHeartbeatTimer();

                    // 2010.04.19 - Check temperature expiration procedure
                    // get current temp
                    var curTemp = _parent.MachineStatus.CheckTemperature(0);
                    _log.Info("Current Temp: " + curTemp);
                    if (curTemp >= _expTempThresholdDegC)
                    {
                        // if >= to threshold, check duration since alert
                        _log.Info("ALERT: Temp >= threshold!!");
                        if (_bTempAlert)
                        {
                            // check arrival of threshold
                            var duration = DateTime.Now - _dtTempAlertBegin;
                            var minSinceAlert = (int)duration.TotalMinutes;
                            _log.Info("We've been in tempAlert for [" + minSinceAlert + "] minutes");

                            // if exceeds min threshold, take machine out of service and contact maintenance
                            if (minSinceAlert > _expTempDurationMin)
                            {
                                _log.Info(" expTempDurationMin exceeded");
                                _parent.Notification.ReportEvent(VMSEventType.TEMP_THRESHOLD_EXP_TIME_EXCEEDED, 0, null);
                                TakeMachineOutOfService();
                            }
                            else
                            {
                                _log.Info(" expTempDurationMin not exceeded");
                                _parent.Notification.ReportEvent(VMSEventType.TEMP_THRESHOLD_EXCEEDED, 0, null);
                            }
                        }
                        else
                        {
                            // start the alert
                            _bTempAlert = true;
                            _dtTempAlertBegin = DateTime.Now;
                            _parent.Notification.ReportEvent(VMSEventType.TEMP_THRESHOLD_EXCEEDED, 0, null);
                        }
                    }
                    else
                    {
                        // if below threshold, reset all
                        _bTempAlert = false;
                        _dtTempAlertBegin = DateTime.MinValue;
                    }
                }
                else
                {
                    _log.Info(" Vend in progress. Temp checks suppressed.");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in tempExpirationTimer_Elapsed:" + ex.Message);
            }
        }

        /// <summary>
        /// Loads the threshold, duration and action settings. The timer starts only when all three
        /// are non-empty and both numbers parse; the action is only logged.
        /// </summary>
        private void SetTempMonitoring()
        {
            _log.Info("setTempMonitoring()");

            Boolean bActive = false;

            var thresholdDegC = _parent.CustomMachineSettings.FetchSettingByKey("expTempThresholdDegC", null);
            var duration = _parent.CustomMachineSettings.FetchSettingByKey("expTempDurationMin", null);
            _sExpTempAction = _parent.CustomMachineSettings.FetchSettingByKey("expTempAction", null);

            // not going to worry about the Action for now
            if (thresholdDegC != "" && duration != "" && _sExpTempAction != "")
            {
                // update config and status gui
                try
                {
                    bActive = true;
                    // A parse failure throws before the timer is enabled, and the catch keeps it
                    // off.
                    _expTempThresholdDegC = Int32.Parse(thresholdDegC);
                    _expTempDurationMin = Int32.Parse(duration);
                    _tempExpirationTimer.Enabled = true;
                }
                catch (Exception ex)
                {
                    _log.Error("Caught Exception in setTempMonitoring: " + ex.Message);
                    _tempExpirationTimer.Enabled = false;
                }
            }

            _log.Info(" expTempThresholdDegC:   [" + thresholdDegC + "]");
            _log.Info(" expTempDurationMin:     [" + duration + "]");
            _log.Info(" expTempAction:          [" + _sExpTempAction + "]");
            _log.Info(" temp monitoring active: [" + bActive + "]");
        }
    }
}
