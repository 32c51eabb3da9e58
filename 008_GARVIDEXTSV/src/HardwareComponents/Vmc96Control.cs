/*
 * Implements the vending-machine interface over a VMC96Link serial connection, supporting coil
 * vending and drop-sensor checks; other members are no-ops, return fixed values or throw
 * NotSupportedException. A timer calls BackgroundTask every 400 ms, and once polling is enabled it
 * reads the motor array's opto lines into _dropSensorTriggered, _productDropped and _blockedNow.
 * VendProduct turns a decimal location into a BCD motor id, resets the drop-sensor state through
 * RefreshDropTrigger, spins the coil and re-enables polling. CheckDropSensor and
 * WaitForUnblockedDropSensor only read the flags that polling leaves behind. _guardDropSensor
 * keeps the timer poll and RefreshDropTrigger from reading the sensor at the same time, and the
 * lock on _timer orders ticks against Dispose.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    class Vmc96Control : IVendingMachineInterface, IDisposable
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int SpinPollDelay = 200;
        private const int DropSensorTimeout = 10000;

        private const int DropSensorPollDelay = 100;

        /// <summary>
        /// 100 ms times 4 gives a 400 ms timer period.
        /// </summary>
        private const int BgTaskPollPeriod = DropSensorPollDelay*4;

        private const int SensorPollHistory = 1280;
        /// <summary>
        /// 1280 / 32 gives 40.
        /// </summary>
        private const int OptoSamplePeriod = SensorPollHistory/32;

        private VmsEventDelegate _vmsEvent;
        private readonly object _protectVmsEvent = new object();
        private MapStatusDelegate _mapStatusEvent;
        private readonly object _protectMapStatusEvent = new object();
        private readonly object _guardDropSensor = new object();
        private readonly VMC96Link _link;
        private bool _dropSensorTriggered;
        /// <summary>
        /// Taken from the last opto byte only, while _dropSensorTriggered looks at any byte.
        /// </summary>
        private bool _blockedNow;

        private bool _pollDropSensor;
        /// <summary>
        /// Latched true by PollDropSensor and cleared only by VendProduct and RefreshDropTrigger,
        /// so a drop seen at any poll after the refresh is kept until CheckDropSensor reads it.
        /// </summary>
        private bool _productDropped;

        private readonly Timer _timer;

        public Vmc96Control(string comPort)
        {
            XmlConfigurator.Configure();
            _log.Info("::VMC96Control");

            _link = new VMC96Link(comPort);
            // The first tick comes after 500 ms, then every 400 ms, on a thread-pool thread with
            // this instance as state.
            _timer = new Timer(BackgroundTask, this, 500, Vmc96Control.BgTaskPollPeriod);

            _log.Info("::VMC96Control initialization completed.");
        }

        private void BackgroundTask(object state)
        {
            _log.Debug("BackgroundTask()");
            // Holding the _timer lock means a tick that is already running finishes before Dispose
            // stops the timer.
            lock (_timer)
            {
                // Once triggered, polling stops while the sensor reads unblocked; RefreshDropTrigger
                // clears the flag before the next vend.
                if (_dropSensorTriggered && !_blockedNow)
                    return;

                if (!_pollDropSensor)
                    return;
                // Prevents a timer poll from running between RefreshDropTrigger's two reads and
                // their resets.
                lock (_guardDropSensor)
                {
                    try
                    {
                        // After PollDropSensor's own retries, a timeout only costs this tick and
                        // the next tick tries again.
                        PollDropSensor();
                    }
                    catch (TimeoutException e)
                    {
                        _log.Error("Drop sensor poll failed; retrying on next timer tick.", e);
                    }
                }
            }
        }

        private void PollDropSensor()
        {
            byte[] lines;
            // The counter starts at 4 and is decremented before each read, so the fourth timeout
            // finds it at 0 and is rethrown, giving four attempts 10 ms apart.
            for (var tmpSensorRetry = 4;;)
            {
                try
                {
                    --tmpSensorRetry;

                    lines = _link.Command(VMC96Link.ControllerId.MotorArray,
                                          VMC96Link.CommandId.MotorOptoLineStatus);
                    break;
                }
                catch (TimeoutException e)
                {
                    _log.Error("Failed to read status from the drop sensor.", e);
                    if (tmpSensorRetry <= 0)
                        throw;
                }

                _log.Info("Retry drop sensor poll...");
                Thread.Sleep(10);
            }

            // Any non-zero opto byte counts as a trigger; {0,0,1} and {1,0,0} both trigger, and an
            // empty reply does not.
            if ((_dropSensorTriggered = lines.Where(b => b != 0).Any()) == true) _log.Info("Drop sensor triggered");

            if (_dropSensorTriggered)
            {
                _productDropped = true;
            }
            // Only the last byte sets the blocked state: {0,0,1} is blocked, {1,0,0} is triggered
            // but not blocked, and an empty reply is unblocked.
            _blockedNow = lines.Length > 0 && lines[lines.Length-1] != 0;
        }

        public bool ClearMachineFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public bool ClearMachineFaultsAsync(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
            
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
        }

        public void StartMultiVend(bool isMultiVend)
        {
            _log.Debug("StartMultiVend()");
        }

        public void ResetVendProperties(int machineId)
        {
            _log.Debug("ResetVendProperties()");
        }

        public void SetVendProperty(int machineId, string name, string value)
        {
            _log.DebugFormat("SetVendProperty({0}, {1})", name, value);
            _log.Info("Ignored unsupported vend property " + name + ":" + value);
        }

        private void SpinCoil(int motorId, int maxWait = 0)
        {
            _log.DebugFormat("SpinCoil(0x{0:x}, {1})", motorId, maxWait);
            // The motor id byte is sent as the run command's only argument, before the polling
            // loop starts.
            _link.Command(VMC96Link.ControllerId.MotorArray, VMC96Link.CommandId.MotorSetMotorRun, new[]{(byte)motorId});
            // With maxWait 0 the deadline is never checked and the loop ends only when the motor
            // status reply is empty or reads keep failing.
            var waitEnd = DateTime.Now.AddMilliseconds(maxWait);
            var errCnt = 0;
            for (;;)
            {
                // At the deadline all motors are stopped before the TimeoutException is thrown.
                if (maxWait != 0 && DateTime.Now >= waitEnd)
                {
                    _link.Command(VMC96Link.ControllerId.MotorArray, VMC96Link.CommandId.MotorStopAllMotors);
                    throw new TimeoutException("Coil spinning for too long.");
                }
                byte[] motorStatus;
                try
                {
                    motorStatus = _link.Command(VMC96Link.ControllerId.MotorArray,
                                                VMC96Link.CommandId.MotorStatusRequest);
                }
                catch (TimeoutException e)
                {
                    // Counts consecutive timeouts only, because a successful read resets the
                    // count; the fifth in a row is rethrown.
                    ++errCnt;
                    if (errCnt < 5)
                    {
                        _log.Error("Got timeout waiting for motor status. Retry(" + errCnt + ")...", e);
                        Thread.Sleep(Vmc96Control.SpinPollDelay);
                        continue;
                    }
                    _log.Error("No more status request retries. Failing coil spin operation with timeout", e);
                    throw;
                }
                errCnt = 0;
                // An empty motor status reply is the only signal that ends the spin normally.
                if (motorStatus.Length == 0)
                    return;

                // Wait 200 millisec and re-check
                Thread.Sleep(Vmc96Control.SpinPollDelay);
            }
        }

        public void VendProduct(int machineId, string location)
        {
            _log.DebugFormat("VendProduct(machineID = {0}, location = {1})", machineId, location);

            try
            {
                _productDropped = false;
                // TSV and c# use base 10 coils numbers and firmware uses BIN coded decimals
                var productCoil = int.Parse(location);
                // Packs the tens digit into the high nibble and the units into the low one:
                // location "23" gives 2 << 4 | 3 = 0x23, and "7" gives 0x07; a non-numeric
                // location throws FormatException, which is logged and rethrown.
                var motorId = (productCoil/10) << 4 | (productCoil%10);

                // Resets the sensor state before the motor starts, so only a drop seen after this
                // point counts for this vend.
                RefreshDropTrigger();
                try
                {
                    SpinCoil(motorId, 6000);
                }
                catch (TimeoutException e)
                {
                    // A coil that runs past 6 s does not fail the vend; CheckDropSensor decides
                    // whether a product fell.
                    _log.Error("Ignoring coil timeout (rely on drop sensor to verify vend)", e);
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to vend product", e);
                throw;
            }
            finally
            {
                // Runs on every path, including a parse failure or a timeout in RefreshDropTrigger
                // that left polling disabled.
                PollDropSensorEnabled(true);
            }
        }

        public void Deliver(int machineId)
        {
        }

        private void PollDropSensorEnabled(bool enable)
        {
            _pollDropSensor = enable;
        }

        private void RefreshDropTrigger()
        {
            _log.Debug("RefreshDropTrigger()");
            lock (_guardDropSensor)
            {
                // Disables timer polling during the refresh, on top of the lock that already keeps
                // ticks out.
                PollDropSensorEnabled(false);

                PollDropSensor();
                // The first read brings the state up to date and its trigger is then discarded;
                // after 50 ms a second read refreshes _blockedNow and may set the trigger again if
                // the sensor still reads non-zero.
                _dropSensorTriggered = false;

                Thread.Sleep(50);

                PollDropSensor();
                // The latch is cleared after both reads, so neither read's result counts as a drop
                // for the coming vend.
                _productDropped = false;

                PollDropSensorEnabled(true);
            }
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            // do not have this sensor
            return false;
        }

        public bool CanVendProduct(int machineId, string location)
        {
            return true;
        }

        public bool CheckDropSensor(int machineId, int timeout)
        {
            _log.Info("Vmc96Control::CheckDropSensor()");
            bool have_drop = false;
            // Checks the latch every 500 ms until the deadline, so the call may last up to 500 ms
            // past the timeout; with timeout 0 it returns false without checking.
            var exitTime = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < exitTime)
            {
                _log.Info("Waiting for product to drop...");
                if (_productDropped)
                {
                    have_drop = true;
                    break;
                }
                Thread.Sleep(500);
            }
            return have_drop;
        }

        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            bool firstCall = true;
            _log.InfoFormat("WaitForUnblockedDropSensor(machineID: {0}, timeout: {1})", machineId, timeout);
            // poll for blocking
            var exitTime = DateTime.Now.AddMilliseconds(timeout);
            // _blockedNow changes only when the timer polls, so this loop follows the sensor with
            // up to a 400 ms delay plus its own 500 ms sleep.
            while (DateTime.Now < exitTime && _blockedNow)
            {
                if (firstCall)
                {
                    // HACK: fire vend postfailed to remove confusion dialog
                    try
                    {
                        // Called at most once, and only if the sensor is blocked at the first
                        // check; exceptions from the callback are discarded.
                        onBlocked(machineId);
                    }
                    catch
                    {
                    }
                    firstCall = false;
                }
                Thread.Sleep(500);
            }
            _log.Info("Vend WaitForUnblockedDropSensor() complete");
            // True if the sensor was unblocked at the last check, false if the timeout ran out
            // while it was still blocked.
            return (!_blockedNow);
        }

        public void EndMultiVend()
        {
        }

        public void SetLights(int machineId, bool lightOn)
        {
        }

        public double CheckTemperature(int machineId)
        {
            throw new NotSupportedException();
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            throw new NotSupportedException();
        }

        public event JofemarMessageReceived KeyPress
        {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
        }

        public void TurnOffPayline()
        {
        }

        public IAduRam4000 GetAduRam4000()
        {
            return null;
        }

        public IAduRam5000 GetAduRam5000()
        {
            return null;
        }

        public int CoilToCoilNumber(string coil)
        {
            return int.Parse(coil);
        }

        public bool CanCook(int machineId)
        {
            return true;
        }

        public bool UnmanagedInventory(int machineId)
        {
            return false;
        }

        ~Vmc96Control()
        {
            // Runs only if Dispose was never called, since Dispose suppresses finalisation.
            Dispose();
        }

        public void Dispose()
        {
            lock (_timer)
            {
                // Timeout.Infinite for both the due time and the period stops further callbacks;
                // taking the _timer lock waits for a running tick to finish first.
                _timer.Change(-1, -1);
            }

            _pollDropSensor = false;
            _link.Dispose();
            GC.SuppressFinalize(this);
        }

        public event VmsEventDelegate VmsEvent
        {
            add
            {
                lock(_protectVmsEvent)
                    _vmsEvent += value;
            }
            remove
            {
                lock (_protectVmsEvent)
                    _vmsEvent -= value;
            }
        }

        protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
        {
            // Make a temporary copy of the event to avoid possibility of
            // a race condition if the last subscriber unsubscribes
            // immediately after the null check and before the event is raised.
            var handler = _vmsEvent;

            if (handler != null)
            {
                try
                {
                    // Exceptions thrown by subscribers are discarded, so event delivery never
                    // fails the caller.
                    handler(this, new VmsEventArgs(eventType, eventMessage));
                }
                catch
                {
                }
            }
        }

        public int[] MachineIds()
        {
            // A new array holds one element whose value is 0, the default, so a single machine
            // with id 0 is reported.
            var ids = new int[1];

            return ids;
        }

        public string DeviceName(int machineId)
        {
            return "RAM5000_VMC96";
        }

        public bool DeliveryBinFull(int machineId)
        {
            return false;
        }

        public IDeliveryBin GetDeliveryControl(int machineId)
        {
            return null;
        }

        public event MapStatusDelegate MapStatus
        {
            add
            {
                lock (_protectMapStatusEvent)
                    _mapStatusEvent += value;
            }
            remove
            {
                lock (_protectMapStatusEvent)
                    _mapStatusEvent -= value;
            }
        }

        public bool Clean(int machineId)
        {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotSupportedException();
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.IEnumerable<string> FetchValidTrays(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetDeviceName(string deviceName)
        {
            throw new NotSupportedException();
        }

        public void Activate()
        {
        }

        public System.Collections.Generic.IEnumerable<Fault> GetFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            return null;
        }
    }
}
