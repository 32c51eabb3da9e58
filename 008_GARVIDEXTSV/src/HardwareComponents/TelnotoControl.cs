/*
 * Drives a delivery bin and a main door lock through a LID device whose nodes are picked by
 * address, one node each for the door lock, the light and beam sensors, and the bin door motor.
 * Deliver opens the bin and sets the first delivery state, and each later IsBlocked call reads the
 * beams once and runs the current state's handler, which returns the next state. Handlers share
 * one deadline field, _waitUntil, whose meaning depends on the state, so timers only advance when
 * IsBlocked is polled. Failures along the way put the bin in Fault, which only ClearFaultMode
 * leaves. Every hardware call is made while holding a lock on _lid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARVIDEX.HID.LockInterfaceDevice;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    using GARVIDEX.TSV.HardwareInterfaces;
    public class TelnotoControl : IDeliveryBin, ISecuritySensors
    {
        private enum Command : byte
        {
            CloseDeliveryDoor = 7,
            OpenDeliveryDoor = 8
        }
        /// <summary>
        /// Idle is the default value, so a new instance starts Idle.
        /// </summary>
        private enum DeliveryState
        {
            Idle,
            Dropped,
            Blocked,
            Unblocked,
            Clearing,
            Closing,
            Braking,
            Fault
        }

        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int LightControlNode = 2;
        /// <summary>
        /// The sensor bay shares node address 2 with the light, so the same node serves both
        /// purposes.
        /// </summary>
        private const int DeliveryBinSensorBayNode = 2;
        private const int DeliveryBinControlNode = 3;
        private const int DoorLockControlNode = 1;

        /// <summary>
        /// Door timeouts are in seconds; DOOR_BRAKE_TIME is in milliseconds.
        /// </summary>
        private const int CLOSE_DOOR_TIMEOUT = 8;
        private const int OPEN_DOOR_TIMEOUT = 8;
        private const int OPEN_DOOR_MINWAIT = 5;
        private const int CLOSE_DOOR_MINWAIT = 5;
        private const int DOOR_BRAKE_TIME = 2000;
        /// <summary>
        /// Used as the index into the TakenToStandbySeconds setting.
        /// </summary>
        private const int _machineId = 0;
        private readonly LID _lid;
        private readonly TSVMgr _tsv;
        private readonly int _brakeTime = DOOR_BRAKE_TIME;
        /// <summary>
        /// Single deadline reused by each state: abandon time in Blocked and Unblocked, standby
        /// time in Clearing, close timeout in Closing, and brake end in Braking.
        /// </summary>
        private DateTime _waitUntil;
        private DeliveryState _state;
        private readonly int _abandonedTimeoutMinutes;
        /// <summary>
        /// Maps each delivery state to the step that picks the next state; a null entry means Feed
        /// leaves that state unchanged.
        /// </summary>
        private readonly Dictionary<DeliveryState, HandlerDelegate> _handler = new Dictionary<DeliveryState, HandlerDelegate>();

        /// <summary>
        /// Builds a three-byte frame, or a four-byte frame when aux is given, sends it with aux as
        /// the extra argument, and reads the reply; a null reply is turned into an exception.
        /// </summary>
        private byte[] MelritoCmd(Command cmd, byte? aux = null)
        {
            // cmd is 7 for 'close' and 8 for 'open'

            byte[] txData = (aux == null)
                ? new[] { (byte)0x00, (byte)0x9C, (byte)cmd }
                : new[] { (byte)0x00, (byte)0x9C, (byte)cmd, aux.Value };

            _lid.SendData(txData, (int?)aux);
            var rx = _lid.ReadData(156, txData, (int?)aux);
            if (rx == null)
            {
                throw new NullReferenceException("Null returned as RX");
            }
            return rx;
        }

        /// <summary>
        /// Has no fault check, so it also reopens the door while faulted; it uses the given node or
        /// looks up the bin control node.
        /// </summary>
        private void StartOpenDoor(Node motorControl = null)
        {
            lock (_lid)
            {
                var node = motorControl ?? GetNode(DeliveryBinControlNode);
                node.Unlock();
                node.Unlock();
            }
        }

        /// <summary>
        /// Does nothing but log when faulted, so a faulted bin is never driven closed from here.
        /// </summary>
        private void StartCloseDoor(Node motorControl = null)
        {
            _log.Debug("TelnotoControl.StartCloseDoor");
            if (IsFaulted())
            {
                _log.Error("Discarding StartCloseDoor; faulted.");
            }
            else
            {
                lock (_lid)
                {
                    var node = motorControl ?? GetNode(DeliveryBinControlNode);
                    node.Lock();
                    node.Lock();
                }
            }
        }
        private void Transition(DeliveryState state)
        {
            // A repeated state neither logs nor changes anything, so handlers can return _state
            // freely.
            if (_state == state) return;
            _log.DebugFormat("Deliver bin [{0}] -> [{1}]", _state, state);
            _state = state;
        }
        private Node GetNode(int nodeNumber)
        {
            _log.DebugFormat("GetNode ({0})", nodeNumber);
            // SingleOrDefault gives null when no bay has that address and throws when more than
            // one does.
            return _lid.Bays.SingleOrDefault(n => n.NodeAddress == nodeNumber);
        }
        private bool ConsideredBlocked()
        {
            // Every state except Idle counts as blocked, including Dropped, Closing, Braking and
            // Fault.
            return _state != DeliveryState.Idle;
        }

        /// <summary>
        /// Gives the door 8 seconds from now to reach Closed; HandleClosing checks this deadline.
        /// </summary>
        private DeliveryState Close(DateTime when)
        {
            _waitUntil = when.AddSeconds(CLOSE_DOOR_TIMEOUT);
            SetDeliveryLight(false);
            StartCloseDoor();
            return DeliveryState.Closing;
        }
        /// <summary>
        /// Restarts the abandon timer and reopens the door, so something entering the bin always
        /// stops a close in progress.
        /// </summary>
        private DeliveryState Blocked(DateTime when)
        {
            _waitUntil = when.AddMinutes(_abandonedTimeoutMinutes);
            StartOpenDoor();
            return DeliveryState.Blocked;
        }

        private DeliveryState HandleBlocked(bool actuallyBlocked, DateTime now)
        {
            if (!actuallyBlocked)
            {
                // Product removed: wait the standby time before closing.
                _waitUntil = now.AddSeconds(_tsv.MachineSettings.TakenToStandbySeconds[_machineId]);
                return DeliveryState.Clearing;
            }
            // For example, with a 3-minute abandon timeout and delivery at 12:00:00, a bin still
            // blocked at 12:03:01 starts closing, with a close deadline of 12:03:09.
            return now > _waitUntil ? Close(now) : _state;
        }
        private DeliveryState HandleUnblocked(bool actuallyBlocked, DateTime when)
        {
            // Unlike Blocked(), this does not reopen the door, because Deliver already opened it.
            if (actuallyBlocked)
            {
                _waitUntil = when.AddMinutes(_abandonedTimeoutMinutes);
                return DeliveryState.Blocked;
            }

            // The deadline here is the abandon time Deliver set, so an empty bin closes after that
            // many minutes.
            return when > _waitUntil ? Close(when) : _state;
        }
        private DeliveryState HandleClearing(bool actuallyBlocked, DateTime when)
        {
            if (actuallyBlocked)
            {
                return Blocked(when);
            }
            return when > _waitUntil ? Close(when) : _state;
        }

        private DeliveryState HandleClosing(bool actuallyBlocked, DateTime when)
        {
            if (actuallyBlocked)
            {
                return Blocked(when);
            }
            // The door reports Closed, so motion is done and only the braking period remains.
            if (GetDoorState() == BinDoorState.Closed)
            {
                _waitUntil = when.AddMilliseconds(_brakeTime);
                return DeliveryState.Braking;
            }
            if (when > _waitUntil)
            {
                // SetFaultMode moves _state to Fault, so returning _state below keeps the bin in
                // Fault.
                SetFaultMode();
            }
            return _state;
        }
        private DeliveryState HandleBraking(bool actuallyBlocked, DateTime when)
        {
            // Reaching Idle needs the full braking period with no blockage; a blockage at any
            // point reopens the door.
            return actuallyBlocked ? Blocked(when) : when > _waitUntil ? DeliveryState.Idle : _state;
        }
        public TelnotoControl(TSVMgr tsv)
        {
            log4net.Config.XmlConfigurator.Configure();
            _log.Info("::TelnotoControl");
            try
            {
                _tsv = tsv;
                // The LID controller is set to three nodes and found by its USB vendor and product
                // IDs before Connect.
                _lid = new LID
                {
                    NoOfNodes = 3,
                    ProductID = "003F",
                    VendorID = "04D8"
                };
                _lid.Connect();
                _log.Info("(DEFAULT)-LID controller connected baylength(" + _lid.NoOfNodes + ")");
                // Each of the eight states gets an entry, so Feed's missing-handler exception
                // cannot happen for a valid state.
                _handler.Add(DeliveryState.Idle, null);
                _handler.Add(DeliveryState.Dropped, null);
                _handler.Add(DeliveryState.Blocked, HandleBlocked);
                _handler.Add(DeliveryState.Unblocked, HandleUnblocked);
                _handler.Add(DeliveryState.Clearing, HandleClearing);
                _handler.Add(DeliveryState.Closing, HandleClosing);
                _handler.Add(DeliveryState.Braking, HandleBraking);
                _handler.Add(DeliveryState.Fault, null);
                // Uses the first configured abandon timeout, or 3 minutes when none is configured.
                _abandonedTimeoutMinutes = 0 < _tsv.MachineSettings.AbandonedToStandbyMinutes.Count()
                        ? _tsv.MachineSettings.AbandonedToStandbyMinutes[0]
                        : 3;
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception opening connection to LID controller", ex);
                // Rethrown after logging, so no instance exists without a connected controller.
                throw;
            }
        }

        public void AddProduct()
        {
            _log.Debug("TelnotoControl.AddProduct()");
            if (_state == DeliveryState.Fault) throw new Exception("Cannot AddProduct, in fault mode");
            // Dropped has no handler, so the bin stays Dropped (and reports blocked) until Deliver
            // sets a new state.
            Transition(DeliveryState.Dropped);
        }
        public void SetFaultMode()
        {
            _log.Error("TelnotoControl.SetFaultMode()");
            // The inventory cache is cleared before the door is opened; errors while opening are
            // ignored so that Fault is always entered.
            _tsv.VendManager.ClearInventoryLevelCache();
            try
            { StartOpenDoor(); }
            catch { }
            Transition(DeliveryState.Fault);
        }
        public void ClearFaultMode()
        {
            // The state leaves Fault first, so CloseDoor drives the door closed.
            Transition(DeliveryState.Idle);
            // Errors from CloseDoor are ignored, so the bin ends Idle even if the door did not
            // close.
            try
            {
                CloseDoor();
            }
            catch { }
            Transition(DeliveryState.Idle);
        }
        public bool IsFaulted()
        {
            return _state == DeliveryState.Fault;
        }
        public bool IsBlocked()
        {
            // Each call advances the delivery state by at most one step before reporting.
            Feed();
            return ConsideredBlocked();
        }
        private void Feed()
        {
            try
            {
                // Sensors and the clock are read once, and the same values are given to the
                // handler.
                var isBlocked = IsBlockedInternal();
                var now = DateTime.Now;

                HandlerDelegate handler;
                if (!_handler.TryGetValue(_state, out handler))
                    throw new Exception("Missing state handler");
                if (handler != null)
                    Transition(handler(isBlocked, now));
            }
            catch (Exception ex)
            {
                _log.Error("IsBlocked failed, entering fault mode", ex);
                SetFaultMode();
                // Any failure, including a sensor read, leaves the bin in Fault before the
                // exception reaches the caller.
                throw;
            }
        }
        /// <summary>
        /// Returns true if the sensor bay or safety bay detects a blockage.
        /// </summary>
        private bool IsBlockedInternal()
        {
            _log.Info("Checking for blocked sensor");
            try
            {
                lock (_lid)
                {
                    var node = GetNode(DeliveryBinSensorBayNode);
                    // A missing sensor node is reported as blocked, which keeps the door from
                    // being closed on a blockage that cannot be checked.
                    if (node == null)
                    {
                        _log.ErrorFormat("Couldn't find node {0}", DeliveryBinSensorBayNode);
                        return true;
                    }
                    var beams = node.GetBeamStatus();
                    var bayStatus = beams[1];
                    var safetyStatus = beams[6];
                    _log.DebugFormat("Bay status: {0} SafetyStatus {1}", bayStatus, safetyStatus);
                    // Either the bay beam or the safety beam being blocked counts as a blockage.
                    var iIsBlocked = bayStatus == BeamStatus.Blocked || safetyStatus == BeamStatus.Blocked;

                    _log.DebugFormat("Product bin is {0}", iIsBlocked ? "blocked" : "unblocked");
                    return iIsBlocked;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failure checking IsBlocked on door: " + ex.Message, ex);
                throw;
            }
        }
        private void WaitOnDoor(Node node, byte flagMask, byte limitValue, int minSeconds, int timeoutSeconds, Func<bool> check = null)
        {
            // We swallow minimum time failures; if we have a timeout, we raise it.
            _log.Debug("Monitoring door operation...");
            var fail = DateTime.Now.AddSeconds(timeoutSeconds);
            var canIgnoreFailure = DateTime.Now.AddSeconds(minSeconds);
            var foundLimit = false;
            var exitTime = fail;
            // With minSeconds of 0, as both callers pass, the loop runs until the timeout expires.
            while (DateTime.Now < canIgnoreFailure || DateTime.Now < fail)
            {
                // The check runs before each poll; a false result stops the wait by throwing.
                if (check != null && !check())
                {
                    throw new Exception("Operation cancelled");
                }
                byte status;
                try
                {
                    lock (_lid)
                    {
                        status = node.PollStatus();
                    }
                }
                catch (Exception ex)
                {
                    // A failed poll is retried after 50 ms and still counts against the timeout.
                    _log.Error("Failed getting status while operating door. Logged and ignored...", ex);
                    Thread.Sleep(50);
                    continue;
                }

                // The first match starts a braking period; the method returns only when a later
                // poll still matches after that period ends. For example, with an 8-second timeout
                // and the limit first reached at 7 s, braking ends at 9 s, so the loop ends first
                // and a TimeoutException follows.
                if ((status & flagMask) == limitValue)
                {
                    if (!foundLimit)
                    {
                        foundLimit = true;
                        exitTime = DateTime.Now.AddMilliseconds(_brakeTime);
                        _log.Debug("Hit limit. Polling sensors during braking.");
                    }
                    else
                    {
                        // Hit limit, and expired braking time. Good to go...
                        if (DateTime.Now > exitTime)
                        {
                            _log.Debug("Braking complete. Returning OK");
                            return;
                        }
                    }
                }
                _log.Debug("Delaying, waiting for door operation progress...");
                Thread.Sleep(200);
            }
            if (DateTime.Now > fail)
                throw new TimeoutException("Door took too long to operate");
        }
        private void SetDeliveryLight(bool turnOn)
        {
            try
            {
                lock (_lid)
                {
                    // The light node is switched by its lock outputs: Unlock turns the light on
                    // and Lock turns it off.
                    var node = GetNode(LightControlNode);
                    if (turnOn)
                        node.Unlock();
                    else
                        node.Lock();
                }
            }
            catch (Exception ex)
            {
                // Light failures are only logged, so they never stop a door operation.
                _log.Error(string.Format("Failed to turn door light {0}", turnOn ? "ON" : "OFF"), ex);
            }
        }
        public void OpenDoor(Node ownerNode = null)
        {
            _log.Debug("Commanding Open of Telnoto door");
            var node = ownerNode ?? GetNode(DeliveryBinControlNode);
            StartOpenDoor(node);
            // Mask 0x30 picks the two door bits that GetDoorState decodes; 0x10 is the Open value.
            // The delivery state is not changed.
            WaitOnDoor(node, 0x30, 0x10, 0,
                            OPEN_DOOR_TIMEOUT);
        }
        public void CloseDoor()
        {
            _log.DebugFormat("TelnotoControl.CloseDoor(), State = {0}", _state);
            if (IsFaulted())
            {
                _log.Debug("Ignoring CloseDoor request; faulted.");
                return;
            }
            Node node = null;
            try
            {
                node = GetNode(DeliveryBinControlNode);
                // In Closing or Braking the motor was already commanded by Close, so this only
                // waits for the door.
                if (_state != DeliveryState.Closing && _state != DeliveryState.Braking)
                    StartCloseDoor(node);
                // 0x20 is the Closed value; the wait is cancelled as soon as a blockage is seen.
                WaitOnDoor(node, 0x30, 0x20, 0,
                           CLOSE_DOOR_TIMEOUT, () => !IsBlockedInternal());
            }
            catch (Exception ex)
            {
                _log.Error("Failed closing door. Attempting to open for safety", ex);
                // Reopens the door before rethrowing, whether the close timed out, was cancelled
                // by a blockage or failed.
                if (node != null)
                    StartOpenDoor(node);
                throw;
            }
            SetDeliveryLight(false);

            // Fault is left in place if it was entered during the wait.
            if (IsFaulted()) return;
            Transition(DeliveryState.Idle);
        }
        public BinDoorState GetDoorState()
        {
            byte door;
            lock (_lid)
            {
                Node deliveryDoorNode = GetNode(DeliveryBinControlNode);

                var b = deliveryDoorNode.PollStatus();
                // Keeps bits 4 and 5 of the status byte: for example, 0x2A shifted right 4 gives
                // 2, and 2 AND 3 is 2, which is Closed.
                door = (byte)((b >> (int)4) & (int)3);
            }

            BinDoorState rval;
            switch (door)
            {
                case 1:
                    rval = BinDoorState.Open;
                    break;
                case 2:
                    rval = BinDoorState.Closed;
                    break;
                case 0:
                case 3:
                default:
                    rval = BinDoorState.Indeterminate;
                    break;
            }

            _log.DebugFormat("GetDoorState() = {0}", rval);
            return rval;
        }

        public void ReleaseDoor()
        {
            _log.Debug("Release Telnoto main door lock");
            lock (_lid)
            {
                var node = GetNode(DoorLockControlNode);
                node.Unlock();
            }
            // Raised after the lock is released on _lid, whatever the lock then reports.
            OnSecuritySensor(new SecuritySensorArgs { SecurityEvent = SecurityEvent.DoorStatusChange, DoorLockState = DoorLockState.Unsecured });
        }

        public void SecureDoor()
        {
            _log.Debug("Secure Telnoto main door lock");
            lock (_lid)
            {
                var node = GetNode(DoorLockControlNode);
                node.Lock();
                // The Secured event is raised only when the lock reads back Enabled, and it is
                // raised while _lid is still locked.
                if (node.GetLockStatus() == LockStatus.Enabled)
                    OnSecuritySensor(new SecuritySensorArgs { SecurityEvent = SecurityEvent.DoorStatusChange, DoorLockState = DoorLockState.Secured });
            }
        }

        /// <summary>
        /// Explicit interface implementation, so it must be called through ISecuritySensors; the
        /// public GetDoorState reports the delivery door instead.
        /// </summary>
        DoorLockState ISecuritySensors.GetDoorState()
        {
            lock (_lid)
            {
                Node doorLockNode = GetNode(DoorLockControlNode);

                DoorLockState rval;

                // Enabled maps to Secured and Disabled maps to Unsecured, as in SecureDoor. Any
                // other status throws.
                switch (doorLockNode.GetLockStatus())
                {
                    case LockStatus.Enabled:
                        rval = DoorLockState.Secured;
                        break;
                    case LockStatus.Disabled:
                        rval = DoorLockState.Unsecured;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                _log.DebugFormat("Door lock state = {0}", rval);
                return rval;
            }
        }
        public TiltState GetTiltState()
        {
            // Always reports Level; no sensor is read.
            return TiltState.Level;
        }

        public event SecuritySensorHandler SecuritySensor;
        private void OnSecuritySensor(SecuritySensorArgs e)
        {
            // With no subscribers, nothing is logged or raised; handlers run on the calling
            // thread.
            if (SecuritySensor == null) return;
            _log.Info("OnSecuritySensor dispatch");
            lock (SecuritySensor)
            {
                SecuritySensor(this, e);
            }
        }
        public void Deliver()
        {
            // Deliver does not wait for the door to finish opening before reading the sensors.
            const bool iAmActuallyBlocked = true;
            _log.DebugFormat("TelnotoControl.Deliver() state = {0}", _state);
            var result = (_state != DeliveryState.Fault);
            // A faulted bin is logged and returned from without an exception.
            if (!result)
            {
                _log.Error("Delivery bin is in fault mode.");
                return;
            }
            try
            {
                // Starts the abandon timer that HandleBlocked and HandleUnblocked check later.
                _waitUntil = DateTime.Now.AddMinutes(_abandonedTimeoutMinutes);
                StartOpenDoor();
                SetDeliveryLight(true);
                result = IsBlockedInternal();
                if (!result)
                {
                    _log.Error("Delivery bin sensors failed to detect product.");
                    // No product seen yet, so HandleUnblocked will either switch to Blocked when
                    // something appears or close after the abandon time.
                    Transition(DeliveryState.Unblocked);
                    return;
                }
                if (result == iAmActuallyBlocked)
                    Transition(DeliveryState.Blocked);
            }
            catch (Exception ex)
            {
                _log.Error("Deliver() failed, entering fault mode", ex);
                SetFaultMode();
                throw;
            }
        }
        public bool IsBinFull()
        {
            // Same test as ConsideredBlocked but without calling Feed, so it reports the last
            // state reached and does not poll the sensors.
            return _state != DeliveryState.Idle;
        }

        /// <summary>
        /// A handler returns the next state, which Feed passes to Transition.
        /// </summary>
        private delegate DeliveryState HandlerDelegate(bool actuallyBlocked, DateTime asOf);
    }
}
