using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents {
    /// <summary>
    /// Runs one microwave cell. The coils feed product past a drop sensor. The top and bottom
    /// doors, the refrigeration relay and the heating relay are sequenced so that heating and
    /// cooling are never on together. A timer restores the idle state between vends.
    /// </summary>
    class Vmc96Microwave : IVendingMachineInterface, IDisposable {
        enum SpecialMotorId {
            CloseTopDoor = 0x16,
            OpenTopDoor = 0x26,
            CloseBottomDoor = 0x36,
            OpenBottomDoor = 0x46,
        }

        private const VMC96Link.ControllerId RefrigerationRelay = VMC96Link.ControllerId.GpRelay1;
        private const VMC96Link.ControllerId MicrowaveRelay = VMC96Link.ControllerId.GpRelay2;

        #region Class variables and flags
        private VmsEventDelegate _vmsEvent;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private MapStatusDelegate _mapStatusEvent;
        private readonly VMC96Link _link;
        private int _cookTime;
        private bool _bottomDoorClosed;
        private bool _topDoorClosed;
        private bool _refrigeration;
        private bool _cooking;
        private readonly object _guardDropSensor = new object();
        private bool _vendInProgress;
        private int _coolDownTime;
        private readonly bool _dummyCook;
        private bool _dropSensorTriggered;
        private bool _pollDropSensor;
        private bool _productDropped;  

        private readonly object _protectVmsEvent = new object();
        private const int SpinPollDelay = 200;
        private const int MicrowaveDoorTimeout = 8000;
        private const int CoilSpinTimeout = 6000;
        private const int MaxCookTime = 90000;
        private const int DropSensorTimeout = 10000;
        private const int DropSensorPollDelay = 100;
        private const int BgTaskPollPeriod = 400;
        private const int SensorPollHistory = 1280;
        private const int OptoSamplePeriod = 40;
        private readonly Timer _timer;
        #endregion

        #region Class constructor
        public Vmc96Microwave(string comPort, bool dummyCook) {
            // Use log4net.config to specify the log level: typically local-debug / Error
            XmlConfigurator.Configure();

            _log.Info("::VMC96Link");
            _link = new VMC96Link(comPort);

            OpenTopDoor(true);

            OpenBottomDoor(true);
            _timer = new Timer(BackgroundTask, this, 500, BgTaskPollPeriod);
            _dummyCook = dummyCook;
            _log.Info("::VMC96Link initialization completed.");
        }

        /// <summary>
        /// Runs every 400 ms on a pool thread. When no vend is running it puts the idle state back:
        /// heater off, cooling on, both doors open. It then polls the drop sensor unless that poll
        /// is disabled or the sensor has already latched.
        /// </summary>
        private void BackgroundTask(object state) {
            _log.Debug("BackgroundTask()");

            // Holding the timer lock keeps overlapping ticks from driving relays or doors at the
            // same time, and Dispose takes the same lock to stop them.
            lock (_timer) {
                if (!_vendInProgress) {
                    if (_cooking) {
                        try {
                            // These are logged as errors because reaching this branch means an
                            // earlier vend left the hardware out of its idle state.
                            _log.Error("BG task turning off microwave");
                            Cook(false);
                        } catch { }
                    }
                    if (!_refrigeration) {
                        try {
                            _log.Error("BG task turning on refrigeration");
                            Refrigeration(true);
                        } catch { }
                    }
                    if (_topDoorClosed) {
                        try {
                            _log.Error("BG task opening top door");
                            OpenTopDoor(true);
                        } catch { }
                    }
                    if (_bottomDoorClosed) {
                        try {
                            _log.Error("BG task opening bottom door");
                            OpenBottomDoor(true);
                        } catch { }
                    }
                }
                // Once the sensor is latched, polling stops until RefreshDropTrigger clears it, so
                // a drop cannot be overwritten by a later clear reading.
                if (_dropSensorTriggered) return;
                if (!_pollDropSensor) return;
                lock (_guardDropSensor) {
                    try {
                        PollDropSensor();
                    } catch (TimeoutException e) {
                        _log.Error("BG task drop sensor poll failed", e);
                    }
                }
            }
        }

        /// <summary>
        /// A nonzero byte in the opto-line status sets _dropSensorTriggered. All-zero data, or an
        /// empty reply, clears it.
        /// </summary>
        private void PollDropSensor() {
            // The drop sensor poll often fails for unknown, sporadic reasons in the field.
            // We'll retry a few times before concluding the drop sensor is dead and letting the error propagate
            int attempt = 4;
            byte[] status;
            do {
                try {
                    attempt--;
                    status = _link.Command(VMC96Link.ControllerId.MotorArray, VMC96Link.CommandId.MotorOptoLineStatus);
                    break;  // Successful
                } catch (TimeoutException e) {
                    _log.Error("Failed to read status from the drop sensor.", e);
                    if (attempt <= 0) throw;    // No more tries... propagate exception
                }
                _log.Info("Retry drop sensor poll...");
                Thread.Sleep(10);
            } while (true);

            if (_dropSensorTriggered = status.Where(b => b != 0x00).Any()) _log.Info("Drop sensor triggered");
        }

        /// <summary>
        /// Door actuators are driven as coils and report no position, so a door counts as done when
        /// its motor stops drawing current or 8000 ms pass.
        /// </summary>
        private void OperateMicrowaveDoor(bool ignoreTimeoutError, bool refuseIfCooking, int motorId) {
            _log.DebugFormat("OperateMicrowaveDoor(ignoreTimeoutError={0}, refuseIfCooking={1}, motorId=0x{2:x})",
                ignoreTimeoutError, refuseIfCooking, motorId);

            // The open/close commands to the microwave door actuator coils don't communicate door status.
            // I.e. open command while door is open does nothing, and it doesn't return an error.
            // To prevent confusion at startup where open/close/open/close is done to initialize the microwave,
            // but some of those ops are redundant with default state, we'll ignore open door commands
            // when cooking is already in progress.
            if (refuseIfCooking && _cooking) throw new FaultException(string.Format("Refused... software attempted to open door MotorId={0:x} while cooking", motorId));

            try {
                SpinCoil(motorId, MicrowaveDoorTimeout);
            } catch (TimeoutException) {
                if (!ignoreTimeoutError) throw;
            }
        }

        /// <summary>
        /// The door state flag is updated after the move even when a timeout was ignored, so the
        /// flag records the command that was sent, not a confirmed door position.
        /// </summary>
        private void OpenBottomDoor(bool ignoreTimeoutError = false) {
            _log.DebugFormat("OpenBottomDoor({0})", ignoreTimeoutError);

            // The decimal ids 70, 54, 38 and 22 equal the SpecialMotorId values 0x46, 0x36, 0x26
            // and 0x16.
            OperateMicrowaveDoor(ignoreTimeoutError, true, 70);
            _bottomDoorClosed = false;
        }

        private void CloseBottomDoor(bool ignoreTimeoutError = false) {
            _log.DebugFormat("CloseBottomDoor({0})", ignoreTimeoutError);

            OperateMicrowaveDoor(ignoreTimeoutError, false, 54);
            _bottomDoorClosed = true;
        }

        private void OpenTopDoor(bool ignoreTimeoutError = false) {
            _log.DebugFormat("OpenTopDoor({0})", ignoreTimeoutError);

            OperateMicrowaveDoor(ignoreTimeoutError, true, 38);
            _topDoorClosed = false;
        }

        private void CloseTopDoor(bool ignoreTimeoutError = false) {
            _log.DebugFormat("CloseTopDoor({0})", ignoreTimeoutError);

            OperateMicrowaveDoor(ignoreTimeoutError, false, 22);
            _topDoorClosed = true;
        }

        /// <summary>
        /// Refuses any relay change while cooking, including turning it off, so the caller must
        /// switch off Cook first.
        /// </summary>
        private void Refrigeration(bool enable)
        {
            _log.DebugFormat("Refrigeration({0})", enable);

            if (_cooking) {
                throw new Exception("Cannot turn on refrigeration while the microwave is on");
            }
            _link.Command(VMC96Link.ControllerId.GpRelay1, VMC96Link.CommandId.RelaySetRelay, enable ? (byte) 0x01 : (byte) 0x00);
            _refrigeration = enable;
            _log.Info("Refrigeration turned " + (enable ? "on" : "off"));
        }

        /// <summary>
        /// Reset the fault condition for the designated machine
        /// </summary>
        /// <param name="machineId">machineId for the vending machine</param>
        /// <returns>True if the operation is successful</returns>
        public bool ClearMachineFaults(int machineId) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// asynchronous reset the fault condition for the designated machine
        /// </summary>
        /// <param name="machineId">machineId for the vending machine</param>
        /// <returns>True if the operation is successful</returns>
        public bool ClearMachineFaultsAsync(int machineId) {
            throw new NotSupportedException();
        }

        public void SetAbandonToStandby(int machineId, int minutes) { }
        public void SetTakenToStandby(int machineId, int seconds) { }

        /// <summary>
        /// In dummy mode only the enable is skipped. The off command is always sent and _cooking
        /// still tracks the requested state, so the interlocks behave the same.
        /// </summary>
        private void Cook(bool enable) {
            _log.DebugFormat("Cook({0})", enable);
            if (enable && _refrigeration) {
                throw new Exception("Cannot turn on microwave while refrigeration is enabled");
            }
            if (!enable || !_dummyCook) {
                _link.Command(VMC96Link.ControllerId.GpRelay2, VMC96Link.CommandId.RelaySetRelay, enable ? (byte)0x01 : (byte)0x00);
            } else {
                _log.Debug("Dummy microwave mode... enablement of microwave skipped");
            }

            _cooking = enable;
            _log.Info("Microwave turned " + (enable ? "on" : "off"));
        }

        /// <summary>
        /// Begin a multi vend operation.  When this operation is active, the vendingmachines should not disable their
        /// vend motors in between vendinge transactions.  The client is responsible for calling EndMultiVend() at the
        /// end of the multi vend session to allow the vending machines to disable their vending motors to conserve power.
        /// </summary>
        ///
        /// <param name="isMultiVend">True to start multi vend mode, false to end it</param>
        public void StartMultiVend(bool isMultiVend)
        {
            _log.Debug("StartMultiVend()");
        }

        /// <summary>
        /// Reset the speed/pause vend properties--called by RMT 2.0 to reset speeds across motor vend events
        /// </summary>
        /// <param name="machineId">The affected machineId by vend property reset</param>
        public void ResetVendProperties(int machineId)
        {
            _log.Debug("ResetVendProperties()");
            _cookTime = 0;
            _coolDownTime = 0;
        }

        /// <summary>
        /// Set a vend property -- for most vending machines "pausetime" or "speed"... for the microwave it's "cookTime"
        /// </summary>
        /// <param name="machineId">Machine ID</param>
        /// <param name="name">Vend parameter name currently only "pausetime" and "speed" supported</param>
        /// <param name="value">Value for the vend parameter</param>
        public void SetVendProperty(int machineId, string name, string value)
        {
            _log.DebugFormat("SetVendProperty({0}, {1})", name, value);
            switch(name) {
                case "cookTime":
                    // Milliseconds, capped at 90000. A nonnumeric value throws FormatException to
                    // the caller.
                    _cookTime = Math.Min(int.Parse(value), MaxCookTime);
                    break;
                case "coolDownTime":
                    _coolDownTime = int.Parse(value);
                    break;
                default:
                    _log.Info("Ignored unsupported vend property " + name + ":" + value);
                    break;
            }
        }

        /// <summary>
        /// Puts the hardware back in its idle state on a best-effort basis. Cook goes off before
        /// refrigeration goes on, because Refrigeration refuses while _cooking is set.
        /// </summary>
        private void ResetMicrowave() {
            _log.Info("ResetMicrowave()");
            // Ignore exceptions... we're just resetting in prep for next use
            try { Cook(false); } catch (Exception e) { _log.Error("Failed to stop cooking", e); }
            try { Refrigeration(true); } catch (Exception e) { _log.Error("Failed to start refrigeration", e); }                      
            try { OpenBottomDoor(true); } catch (Exception e) { _log.Error("ResetMicrowave::OpenBottomDoor failed", e); }
            try { OpenTopDoor(true); } catch (Exception e) { _log.Error("ResetMicrowave::OpenTopDoor failed", e); }

        }

        // The motors measured a speed around 500 RPMs. Determining when they are still spinning is not
        // necessarily easy. The motor driver board provides feedback, but it's not clear it is meaningful.
        // Spinning with no load, the current measured 275 mA DC with no reported back voltage or inductance.
        // As such we'll simply monitor current since we don't know the physical relationship between
        // spin time and the time to open a given tray.

        /// <summary>
        /// Activate the specified coil (spring drive) specified, optionally waiting with a timeout for current to stop flowing
        /// </summary>
        /// <param name="motorId">Motor ID specified by the sum of the controller ID and the motor number</param>
        /// <param name="maxWait">Timeout in milliseconds, 0 for none</param>
        private void SpinCoil(int motorId, int maxWait = 0) {
            _log.DebugFormat("SpinCoil(0x{0:x}, {1})", motorId, maxWait);
            _link.Command(VMC96Link.ControllerId.MotorArray, VMC96Link.CommandId.MotorSetMotorRun, (byte)motorId);
            var timeout = DateTime.Now.AddMilliseconds(maxWait);

            int statusRequestRetries = 0;
            byte[] currentSense;  // Defined out of loop scope, as program behavior depends on exit condition
            do {
                if (maxWait != 0 && DateTime.Now >= timeout) {
                    throw new TimeoutException("Coil spinning for too long.");
                }

                // Getting occasional timeout waiting for Motor Status Request response.
                // Seems to be 1:10 chance though we only have two real data points.
                // As such we'll retry a few times before abandoning the SpinCoil operation.
                // This is probably a transient electrical issue (maybe signal integrity),
                // so hopefully a delay is sufficient
                try {
                    currentSense = _link.Command(VMC96Link.ControllerId.MotorArray, VMC96Link.CommandId.MotorStatusRequest);
                } catch (TimeoutException e) {
                    // After four consecutive status timeouts, the fifth is rethrown. A successful
                    // reply resets the count.
                    if (++statusRequestRetries < 5) {
                        _log.Error("Got timeout waiting for motor status. Retry(" + statusRequestRetries + ")...", e);
                        Thread.Sleep(SpinPollDelay);
                        continue;
                    }

                    _log.Error("No more status request retries. Failing coil spin operation with timeout", e);
                    throw;
                }
                statusRequestRetries = 0;

                // If this payload length is zero, then current stopped flowing implying the motor stopped
                if (currentSense.Length == 0) return;
                Thread.Sleep(SpinPollDelay);
            } while (true);
        }
        #endregion

        #region VendProduct()
        /// <summary>
        /// Vends directly when no cook time is set; otherwise it runs the cook cycle. Any failure
        /// first resets the hardware and then rethrows. Background polling is always re-enabled on
        /// the way out.
        /// </summary>
        public void VendProduct(int machineId, string location) {
            _log.DebugFormat("VendProduct(machineID = {0}, location = {1})", machineId, location);
            
            try {

                _vendInProgress = true;
                _productDropped = false;         // Optimistically assume we won't drop

                int coil = Int32.Parse(location);
                // Location digits map to a motor id of tens*0x10 + units. For example, "23" gives
                // 0x23 and "7" gives 0x07. Nonnumeric input throws before any hardware moves.
                int motorId = (coil / 10) * 0x10 + coil % 10;
                if (_cookTime > 0) {
                    CookVend(motorId);
                } else {
                    // Spin the coil until the product passes the sensor
                    RefreshDropTrigger();
                    SpinCoil(motorId, CoilSpinTimeout);
                    // This relies on the background poll having latched the drop during the spin.
                    // A fast product that passed between polls reads as not dropped.
                    _productDropped = _dropSensorTriggered;
                }
            } catch (Exception e) {
                _log.Error("Failed to vend product", e);
                ResetMicrowave();
                throw;
            } finally {
                _vendInProgress = false;
                PollDropSensorEnabled(true);
            }
        }
        #endregion

        #region Deliver()
        public void Deliver(int machineId) {
            // No locking so drop sensor state won't change merely because of this operation
            // Drop sensor would indicate product was moved to an accessible spot.
        }
        #endregion

        /// <summary>
        /// The sequence is: sensor clear, bottom door shut, spin, sensor trigger, sensor clear, top
        /// door shut, cook, cool, then the doors open. Each wait can time out and abort the vend
        /// through VendProduct's reset.
        /// </summary>
        private void CookVend(int motorId) {
            _log.DebugFormat("CookVend(0x{0:x})", motorId);

            // Premise is that product blocking drop sensor is the first thing to check.
            RefreshDropTrigger();

            // Re-assert readiness to receive drop
            WaitForDropSensorClear(DropSensorTimeout);

            // The bottom door must be closed before the spin so the product lands inside the oven.
            CloseBottomDoor(true);
            SpinCoil(motorId, CoilSpinTimeout);

            // Our drink motors fling product hard enough to escape the machine
            // So we'll let the product arrive and trigger the sensor.
            WaitForDropSensorTrigger(DropSensorTimeout);
            _log.Info("Giving product time to pass the sensor");
            Thread.Sleep(500);

            // Product passed the sensor. Wait until it clears, before trying to turn over and cook
            // This assures there's no jam or other issue that could cause the motor tray to turn
            // with product on top of it which could cause it to spin up and unpredictably apply
            // spring force to eject the product against the machine window.
            RefreshDropTrigger();
            WaitForDropSensorClear(DropSensorTimeout);

            CloseTopDoor();
            // Refrigeration must go off before Cook(true), which throws while _refrigeration is
            // set. The reverse order is used after cooking.
            Refrigeration(false);
            Cook(true);
            // threads will be asleep during cooking, short circuiting the polling that is part of the protocol
            // specification and including the drop sensor operation which is later queried without delay.
            // Thus we'll simply sleep the full cook time
            Thread.Sleep(_cookTime);
            Cook(false);
            Refrigeration(true);

            OpenTopDoor();

            // Let product cool down
            Thread.Sleep(_coolDownTime);

            // Things cool, open the door for product removal
            OpenBottomDoor();
            // Reported as dropped once the bottom door opens, whether or not the sensor saw it
            // leave.
            _productDropped = true;
        }

        private void PollDropSensorEnabled(bool enable) {
            _pollDropSensor = enable;
        }


        private void WaitForDropSensorClear(int dropSensorTimeout) {
            _log.Debug("WaitForDropSensorClear(" + dropSensorTimeout + " msec)");

            var timeout = DateTime.Now.AddMilliseconds(dropSensorTimeout);
            // The background poll skips while the flag is latched, so the sensor is polled here
            // under its lock to update it.
            while (_dropSensorTriggered) {
                if (DateTime.Now > timeout) throw new TimeoutException();
                Thread.Sleep(DropSensorPollDelay);
                lock (_guardDropSensor) {
                    PollDropSensor();
                }
            }
        }

        private void WaitForDropSensorTrigger(int dropSensorTimeout) {
            _log.Debug("WaitForDropSensor(" + dropSensorTimeout + " msec)");
            var timeout = DateTime.Now.AddMilliseconds(dropSensorTimeout);
            while (!_dropSensorTriggered) {
                if (DateTime.Now > timeout) throw new TimeoutException();
                Thread.Sleep(DropSensorPollDelay);
            }
        }

        /// <summary>
        /// Issue a new SenSor communication, stopping short of the current state which may be stale if something
        /// has blocked the drop sensor since the last traffic on that line.
        /// Clear the state of the drop sensor event without disrupting SENSOR communication such that the next
        /// time the sensor events to true we'll know for sure the product passed.
        /// Assure the next SENSOR communication indicates nothing is currently in the way.
        /// The timing of the last sensor poll performed by the BackgroundTask might not be "live" data.
        /// </summary>
        private void RefreshDropTrigger() {
            _log.Debug("RefreshDropTrigger()");
            lock (_guardDropSensor) {
                // This prevents next scheduled poll from running
                PollDropSensorEnabled(false);

                // Query one last time to assure there's no increment of drop sensor since last poll
                PollDropSensor();
                _dropSensorTriggered = false;

                // Empirically, the actuator triggers the drop sensor a few tens of ms later, so we'll delay 50 ms
                // to allow that edge to pass before we request new state and validate its clear
                Thread.Sleep(50);
                PollDropSensor();

                PollDropSensorEnabled(true);
            }
        }

        // Not currently used... PollDropSensor() effectively did all the work we needed
        private void ClearDropTrigger() {
            lock (_guardDropSensor) {
                _dropSensorTriggered = false;
            }
        }

        #region VendingInterface Method Definitions
        public bool HasInventorySensor(int machineId, string location) {
            return false;
        }
        public bool CanVendProduct(int machineId, string location) {
            return true;
        }

        public bool CheckDropSensor(int machineId, int timeout) {
            lock (_guardDropSensor) {
                return _productDropped;
            }
        }
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked) {
            return true;
        }

        /// <summary>
        /// End a multi vend operation.  This will enable the vending machines to disable their vend motors to conserver power
        /// </summary>
        public void EndMultiVend() { }

        public void SetLights(int machineId, bool lightOn) { }

        public Double CheckTemperature(int machineId) {
            throw new NotSupportedException();
        }
        public void WriteToDisplay(byte deviceAddress, string line1, string line2) {
            throw new NotSupportedException();
        }

        public event JofemarMessageReceived KeyPress {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }
        #endregion

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e) {
        }

        public void TurnOffPayline() { }

        public IAduRam4000 GetAduRam4000() {
            return null;
        }

        public IAduRam5000 GetAduRam5000() {
            return null;
        }

        public int CoilToCoilNumber(string coil) {
            return Int32.Parse(coil);
        }

        public bool CanCook(int machineId) {
            return true;
        }

        public bool UnmanagedInventory(int machineId) {
            return false;
        }

        #region Dispose
        ~Vmc96Microwave() {
            this.Dispose();
        }

        public void Dispose() {
            GC.SuppressFinalize(this);
            // Stops the timer under its lock so no tick is left running while the hardware is
            // reset below.
            lock (_timer) {
                _timer.Change(-1, -1);
            }
            _vendInProgress = false;
            _pollDropSensor = false;
            ResetMicrowave();
            _link.Dispose();
        }
        #endregion

        public event VmsEventDelegate VmsEvent {
            add { lock (_protectVmsEvent) { _vmsEvent += value; } }
            remove { lock (_protectVmsEvent) { _vmsEvent -= value; } }
        }
        protected virtual void OnVmsEvent(VMSEventType eventType, String eventMessage) {
            VmsEventDelegate ev = _vmsEvent;
            if (ev != null) {
                try {
                    ev(this, new VmsEventArgs(eventType, eventMessage));
                } catch {
                }
            }
        }
        /// <summary>
        /// Reports a single machine, whose id is 0.
        /// </summary>
        public Int32[] MachineIds() {
            var ids = new Int32[1];
            return ids;
        }

        public String DeviceName(Int32 machineId) {
            return "Vmc96Microwave";
        }


        public bool DeliveryBinFull(int machineId) {
            return false;
        }

        public IDeliveryBin GetDeliveryControl(int machineId) {
            return null;
        }

        public event MapStatusDelegate MapStatus {
            add { lock (_protectVmsEvent) { _mapStatusEvent += value; } }
            remove { lock (_protectVmsEvent) { _mapStatusEvent -= value; } }
        }


        public bool Clean(int machineId) {
            throw new NotSupportedException();
        }


        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId) {
            throw new NotSupportedException();
        }


        public void AutoMap(int machineID, int? onlyLogicalTray = null) {
            throw new NotSupportedException();
        }

        public IEnumerable<string> FetchValidTrays(int machineId) {
            throw new NotSupportedException();
        }


 
        public void SetDeviceName(string deviceName) {
            throw new NotSupportedException();
        }


        public void Activate() { }

        /// <summary>
        /// Get faults by machine. NOT SUPPORTED
        /// </summary>
        /// <param name="machineId">the machine Id to retrieve faults for</param>
        public IEnumerable<Fault> GetFaults(int machineId) {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Checks to see if the drop sensor is still covered.
        /// </summary>
        /// <param name="device"> The store device.</param>
        /// <param name="machineId">The specified machine.</param>
        /// <returns></returns>
        public DropSensorInfo GetDropSensorInfo(string device, int machineId) {
            return null;
        }
    }
}
