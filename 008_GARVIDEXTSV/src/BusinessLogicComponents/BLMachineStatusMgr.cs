/*
 * Tracks machine status for the front end: GUI mode, door lock state and, when the machine has a
 * vessel sensor, whether a vessel is present. Door lock changes are pushed to the ADU4000 through
 * the owner's VendManager. If settings enable the vessel sensor and a VMCGP link exists, a timer
 * polls an input bit, holds back a change until it has been stable for StableVesselMsecs, and
 * raises VesselPresentEvent only when the reported state flips. Card swipes from the owner's
 * CreditCard raise PrepareForVend at most once per 30 seconds, and Dispose stops the timer and
 * disposes the link.
 */
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net.Ext.GARVIDEX;
using System;
using System.Threading;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    //This class represents the BLMachineStatusMgr Business Logic module
    /// <summary>
    /// Public class BLMachineStatusMgr.
    /// </summary>
    /// 
    public class BLMachineStatusMgr : IVessel, IDisposable
    {
        // Minimum time before PrepareForVend debounce
        private const int VendPrepDebounceSeconds = 30;
        
        /// <summary>
        /// The status of the door as read by the ADU4000
        /// or notified by the VMC via GP message.
        /// </summary>
        public DoorStatus DoorStatus;

        DoorLockStatus _doorLockStatus;


        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private GuiMode _guiMode = GuiMode.Idle;

        public delegate void PrepareForVendHandler();
        public event PrepareForVendHandler PrepareForVend;
        /// <summary>
        /// Copies the event to a local before the null check so a handler removed on another thread
        /// between the check and the call cannot cause a NullReferenceException; handler exceptions
        /// are logged and not rethrown.
        /// </summary>
        public virtual void OnPrepareForVend() {
            _log.Debug("OnPrepareForVend()");
            try {
                PrepareForVendHandler h = PrepareForVend;
                if (h != null) {
                    h();
                } else _log.Debug("No handler registered for OnPrepareForVend()");
            } catch (Exception ex) {
                _log.Error("Failed OnPrepareForVend " + ex.Message, ex);
            }
        }

        public DoorLockStatus DoorLockStatus
        {
            get { return _doorLockStatus;  }
            set
            {
                // Only DoorLocked and DoorUnlocked drive the lock hardware; any other value is
                // just stored. Because the hardware call comes first, if SetDoorLock throws, the
                // stored status keeps its old value.
                switch (value)
                {
                    case DoorLockStatus.DoorLocked:
                        _parent.VendManager.Adu4000.SetDoorLock(true);
                        break;
                    case DoorLockStatus.DoorUnlocked:
                        _parent.VendManager.Adu4000.SetDoorLock(false);
                        break;
                }
                _doorLockStatus = value;
            }
        }

        public GuiMode GuiMode {
            get { return _guiMode; }
            set {
                _guiMode = value;
                _log.DebugFormat("GuiMode set to: {0}", _guiMode);
            }
        }

        private readonly TSVMgr _parent;
        private readonly Timer _checkVessel;
        private readonly VMCGPLink _vlink;

        /// <summary>
        /// Starts 30 seconds in the past so the very first swipe already passes the debounce check
        /// in the constructor's handler.
        /// </summary>
        private DateTime _lastPrepareForVend = DateTime.Now.AddSeconds(-VendPrepDebounceSeconds);

        private DateTime? _presenceChangedAt;
        private bool _present;
        private readonly int _presenceStableMsecs;

        #region Methods
        public BLMachineStatusMgr(TSVMgr owner)
        {
            try
            {
                _parent = owner;
                log4net.Config.XmlConfigurator.Configure();
                _log.Info("::BLMachineStatusMgr()");

                try
                {
                    if (owner.MachineSettings.HasVesselSensor) {
                        _vlink = owner.VMCGPLink;
                        if (_vlink != null) {
                            _presenceStableMsecs = owner.MachineSettings.StableVesselMsecs;
                            // First poll after 1000 ms, then every half of the stable time clamped
                            // to 150 to 500 ms: StableVesselMsecs 400 gives 200 ms, 2000 gives 500
                            // ms and 100 gives 150 ms, so more than one poll usually falls inside
                            // each stability window.
                            _checkVessel = new Timer(PollVesselPresence, null, 1000,
                                Math.Max(Math.Min(500, _presenceStableMsecs / 2), 150));
                        } else {
                            _log.Error("Machine configured with HasVesselSensor but no VMCGP detected");
                        }
                    }

                    
                    // This subscription shares the try block with the vessel setup, so an
                    // exception there also skips it. A swipe more than 30 seconds after the last
                    // accepted one raises PrepareForVend and restarts the interval; earlier swipes
                    // are only logged.
                    _parent.CreditCard.CardDataChanged += () => {
                        if ((DateTime.Now - _lastPrepareForVend).TotalSeconds > VendPrepDebounceSeconds) {
                            _lastPrepareForVend = DateTime.Now;
                            OnPrepareForVend();
                        } else _log.Error("Not generating PrepareForVend event from swipe... too soon.");
                    };
                }
                catch (Exception exc)
                {
                    _log.Error("Failed to set up vessel sensor: " + exc.Message, exc);
                }
            }
            catch (Exception exc)
            {
                _log.Error("Caught Exception in ::BLMachineStatusMgr[" + exc.Message + "]", exc);
            }
        }

        /// <summary>
        /// CheckTemperature
        /// </summary>
        /// <returns>Temperature</returns>
        public double CheckTemperature(int machineId)
        {
            return _parent.VendManager.Vmc.CheckTemperature(machineId);
        }


        public bool IsIdle()
        {
            return _guiMode == GuiMode.Idle;
        }

        public Timer CheckVessel {
            get { return _checkVessel; }
        }

        /// <summary>
        /// Returns the debounced presence: bit 0x10 of the VMCGP input is the raw reading, and a
        /// difference from the last reported value (_present) is passed on only once it has lasted
        /// StableVesselMsecs. It does not store the result; PollVesselPresence does. On a read
        /// error it reports true and leaves any pending change untouched.
        /// </summary>
        public bool IsVesselPresent(int machineId) {
            var present = false;
            try {
                present = (_vlink.Input() & 0x10) != 0;
            } catch (Exception exc) {
                _log.Error("Failed to read vessel sensor" + exc.Message, exc);
                return true;
            }
            // The raw reading agrees with what is reported, so a pending change was only brief and
            // its start time is dropped.
            if (present == _present) {
                _presenceChangedAt = null;
                // no change;
                return _present;
            }
            var now = DateTime.Now;
            if (_presenceChangedAt == null) {
                _presenceChangedAt = now;
                _log.Debug("Detected change at " + _presenceChangedAt);
            }
            // Example with StableVesselMsecs 1000 and 500 ms polling: the raw bit flips at t, the
            // polls at t and t+500 still return the old value, and the poll at t+1000 returns the
            // new one. After PollVesselPresence stores it, the next matching poll clears
            // _presenceChangedAt.
            if (now < _presenceChangedAt.Value.AddMilliseconds(_presenceStableMsecs)) {
                // Still instable, don't change reported value
                return _present;
            }
            _log.Debug("Change effective at " + now);
            return present;
        }

        private void OnVesselPresentChange(VesselEventArgs e) {
            var eh = VesselPresentEvent;
            if (eh != null) {
                lock (eh) {
                    VesselPresentEvent(this, e);
                }
            }
        }

        public event VesselPresenceEvent VesselPresentEvent;

        /// <summary>
        /// Timer callback; lock(this) keeps overlapping callbacks from interleaving their reads and
        /// updates of _present and _presenceChangedAt. The event is raised with machine id 0 and
        /// only when the debounced value changes.
        /// </summary>
        private void PollVesselPresence(object state) {
            lock (this) {
                try {
                    var present = IsVesselPresent(0);
                    if (_present != present) {
                        // change!
                        _present = present;
                        OnVesselPresentChange(new VesselEventArgs(0, _present));
                    }
                } catch (Exception exc) {
                    _log.Error("Exception calling OnVesselPresentChange" + exc.Message, exc);
                }
            }
        }
        
        /// <summary>
        /// Changes the timer to Infinite before disposing it so no new callbacks are scheduled; the
        /// VMCGP link obtained from the owner is disposed here as well.
        /// </summary>
        public void Dispose()
        {
            if (_checkVessel != null) {
                _checkVessel.Change(Timeout.Infinite, Timeout.Infinite);
                _checkVessel.Dispose();
            }
            if (_vlink != null) {
                _vlink.Dispose();
            }
        }
        #endregion
    }
}
