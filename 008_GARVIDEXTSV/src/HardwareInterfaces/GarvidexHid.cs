/*
 * Drives a product extractor and its annunciator board through a shared HID device handler, and
 * watches door and tilt sensors. Most command sequences run inside lock(_device), so callers on
 * different threads do not interleave commands. A timer started in the constructor calls
 * BackgroundTask every 200 ms; it polls door and tilt state and raises SecuritySensor events on
 * changes until Deactivate or Dispose stops it. Payline indicator LEDs combine the automatic state
 * from DeviceEnableEventSink with per-device overrides set through SetVendProperty. UpdatePayline
 * writes the combined byte to node 10.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    public class GarvidexHid : IVendingMachineInterface, ISecuritySensors, ILifeCycle, IDisposable, IClearJam
    {

        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Device handle taken from HIDAddressHandler.Instance. It is also the monitor for the lock
        /// statements, so every method that locks it is serialized with the others.
        /// </summary>
        private readonly HIDAddressHandler _device;
        /// <summary>
        /// Bitmask of indicators enabled by device events, using the bits from GetIndicatorMask: 1
        /// printer, 2 credit, 4 cash.
        /// </summary>
        private byte _ledAutoState;
        /// <summary>
        /// Poll timer for BackgroundTask, also used as the lock object in Dispose.
        /// </summary>
        private readonly Timer _timer;

        private VmsEventDelegate _vmsEvent;
        private MapStatusDelegate _mapStatusEvent;

        /// <summary>
        /// Indicator mode per device. Automatic devices follow _ledAutoState; any other mode
        /// follows _indicatorOverrides.
        /// </summary>
        private readonly Dictionary<DeviceType, ManagementType> _indicatorManagement = new Dictionary<DeviceType, ManagementType>
                                                                          {
                                                                              {DeviceType.Printer, ManagementType.Automatic},
                                                                              {DeviceType.Credit, ManagementType.Automatic},
                                                                              {DeviceType.Cash, ManagementType.Automatic}
                                                                          };

        /// <summary>
        /// Forced on/off state for each indicator, applied only while that device's mode is not
        /// Automatic.
        /// </summary>
        private readonly Dictionary<DeviceType, bool> _indicatorOverrides = new Dictionary<DeviceType, bool>
                                                                          {
                                                                              {DeviceType.Printer, false},
                                                                              {DeviceType.Credit, false},
                                                                              {DeviceType.Cash, false}
                                                                          };


        private SecuritySensorHandler _securitySensor;
        /// <summary>
        /// Last door state known to this object, updated by GetDoorState, ReleaseDoor and
        /// SecureDoor. It starts Unsecured, so the first GetDoorState reading anything else
        /// triggers a relatch.
        /// </summary>
        private DoorLockState _doorLockState = DoorLockState.Unsecured;
        private int _backgroundTaskPollPeriod;
        /// <summary>
        /// Tilt state seen on the previous poll. It starts Level, so an initial non-Level reading
        /// raises an event.
        /// </summary>
        private TiltState oldTiltState = TiltState.Level;

        public GarvidexHid()
        {
            log4net.Config.XmlConfigurator.Configure();
            _log.Info("JofemarExtractor()");
            _device = HIDAddressHandler.Instance;
            // Set before the timer is built because the Timer constructor takes the period value
            // at that moment; changing BgTaskPollPeriod later does not alter the running timer.
            BgTaskPollPeriod = 200;
            // The first BackgroundTask call comes after 500 ms and then every 200 ms on
            // thread-pool threads, whether or not Activate has been called.
            _timer = new Timer(BackgroundTask, this, 500, BgTaskPollPeriod);
        }

        protected int BgTaskPollPeriod
        {
            get
            {
                return _backgroundTaskPollPeriod;
            }
            set
            {
                _backgroundTaskPollPeriod = value;
            }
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
            //not implemented
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
            //not implemented
        }

        /// <summary>
        /// The location text minus 10 gives the extractor node; for example, "11" becomes node 1.
        /// byte.Parse throws for text that is not a number from 0 to 255.
        /// </summary>
        public void VendProduct(int machineId, string location)
        {
            _log.Info("JofemarExtractor::VendProduct (machineID = " + machineId + ", location = " + location + ")");
            _log.Info("Locking HID device to vend");
            byte coil;
            // The whole sequence, including the 4-second wait, holds the device lock. Other
            // locking callers, such as UpdatePayline or the relatch in GetDoorState, block until
            // the vend finishes.
            lock(_device)
            {
                _device.Cmd(Command.LOCK, null);
                coil = (byte)(byte.Parse(location) - 10);
            
                _log.Info("Locked HID device to vend");
                _device.Cmd(Command.SELECT_NODE, (byte)coil);
                var r = _device.Cmd(Command.POLL_STATUS, (byte)coil);
                // Bit 0 of status byte 2 marks the selected extractor as empty. The device is
                // unlocked before throwing, as on the normal path.
                if ((r[2] & 0x01) != 0)
                {
                    _device.Manage(Subcommand.UNLOCK, null);
                    throw new Exception("Attempt to vend from empty extractor detected. Vend aborted.");
                }
                _device.Cmd(Command.ARM_VALIDATE, null);
                Thread.Sleep(4000);
                r = _device.Cmd(Command.RELEASE_PRODUCT, null);
                // The release response is only logged. VendProduct returns no outcome, so success
                // is judged afterwards through CheckDropSensor.
                _log.Info("Vend latched status: " + BitConverter.ToString(r));
                _device.Manage(Subcommand.UNLOCK, null);
                _log.Info("Unlocking HID device to vend");
            
            }
                        
        }
        
        public void Deliver(int machineId)
        {
            // not implemented
        }

        /// <summary>
        /// Polls about every 20 ms until the drop bit appears or timeout milliseconds pass. Each
        /// poll sends LOCK and reads bit 0x80 of response byte 4. A timeout of 0 or less returns
        /// false without polling.
        /// </summary>
        public bool CheckDropSensor(int machineId, int timeout)
        {
            _log.Info("GarvidexHid::CheckDropSensor()");
            bool drop = false;
            var endtime = DateTime.Now.AddMilliseconds(timeout);
            byte[] r;
            while (DateTime.Now < endtime) 
            {
                _log.Info("Waiting for product to drop...");
                lock(_device)
                {
                    r = _device.Cmd(Command.LOCK, null);
                    drop = (r[4] & 0x80) != 0;
                    _log.Info("dropsensor response:" + drop);
                }
                if (drop)
                {
                    break;
                }
                // The sleep is outside the lock, so other threads can use the device between
                // polls.
                Thread.Sleep(20);
            }

            return drop;
        }

        public void SetLights(int machineId, bool lightOn)
        {
            _log.Info("JofemarExtractor::SetLights()");
            throw new NotSupportedException();
        }

        public double CheckTemperature(int machineId)
        {
            _log.Info("JofemarExtractor::CheckTemperature()");
            throw new NotSupportedException();
        }

        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            _log.Info("JofemarExtractor::WriteToDisplay()");
            throw new NotSupportedException();
        }

        public event JofemarMessageReceived KeyPress
        {
            add
            {
                throw new NotSupportedException();
            }
            remove
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The finalizer disconnects the device, then stops the timer through Dispose.
        /// </summary>
        ~GarvidexHid()
        {
            if (_device != null)
            {
                _device.Disconnect();
            }
            Dispose();
        }

        /// <summary>
        /// Only stops the timer, discarding any exception from Deactivate; the device is not
        /// disconnected here.
        /// </summary>
        public void Dispose()
        {
            lock(_timer)
            {
                try
                {
                    Deactivate();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Maps a device to its indicator bit: Printer 1, Credit 2, Cash 4. Any other type is
        /// logged and returns 0, which leaves every bit unchanged in the callers' OR and AND-NOT
        /// operations.
        /// </summary>
        private byte GetIndicatorMask(DeviceType device)
        {
            switch(device)
            {
                case DeviceType.Printer:
                    return 1;
                case DeviceType.Credit:
                    return 2;
                case DeviceType.Cash:
                    return 4;
                default:
                    _log.Info("Device enable event occured for unknown device: " + (byte)device);
                    return 0;
            }
        }
        
        /// <summary>
        /// Sets or clears the device's bit in _ledAutoState. It then applies two extra rules before
        /// pushing the result to the board.
        /// </summary>
        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
            _log.Info("Extractor DeviceEnableEventSink Device: " + e.DeviceType + " State: " + e.DeviceEnableState);
            var mask = GetIndicatorMask(e.DeviceType);
            // save the indicator state to check later
            if (e.DeviceEnableState == DeviceEnableState.Enabled)
            {
                _ledAutoState |= (byte)mask;
            }
            else
            {
                _ledAutoState &= (byte)~mask;
            }
            // Enabling the printer leaves only the printer bit; for example, 0b110 becomes 0b001.
            if (e.DeviceType == DeviceType.Printer &&
                e.DeviceEnableState == DeviceEnableState.Enabled)
            {
                _ledAutoState = (byte)mask;
            }
            // Enabling credit clears the cash bit; for example, 0b101 becomes 0b111 after the OR
            // and then 0b011.
            if (e.DeviceType == DeviceType.Credit &&
                e.DeviceEnableState == DeviceEnableState.Enabled)
            {
                _ledAutoState &= (byte)3;
            }
            UpdatePayline();
        }
        
        /// <summary>
        /// Starts from the automatic bits and, for each device not in Automatic mode, replaces its
        /// bit with the override. For example, auto 0b011 with Cash Unmanaged and override true
        /// gives 0b111; with override false it gives 0b011.
        /// </summary>
        private void UpdatePayline()
        {
            var indicators = _ledAutoState;
            foreach (var kvp in _indicatorManagement)
            {
                var mask = GetIndicatorMask(kvp.Key);
                if (kvp.Value != ManagementType.Automatic)
                {
                    indicators &= (byte)~mask;
                    indicators |= (byte)(mask & (_indicatorOverrides[kvp.Key] ? 0xFF : 0x00));
                }
            }
            _log.Info("Waiting for HID device to update annunciator board");
            lock(_device)
            {
                _log.Info("Locked HID device (annunciator)");
                // Node 10 is the annunciator board and is selected before the LED byte is written.
                _device.Cmd(Command.SELECT_NODE, 10);
                _device.Cmd(Command.ANNUNCIATOR_LEDS, indicators);
                _device.Manage(Subcommand.UNLOCK, null);
                _log.Info("Unlocked HID device (annunciator)");
            }
        }

        /// <summary>
        /// Each change of mode rewrites the board at once through UpdatePayline.
        /// </summary>
        private void SetDeviceIndicatorMode(DeviceType device, ManagementType managementType)
        {
            _indicatorManagement[device] = managementType;
            UpdatePayline();
        }

        /// <summary>
        /// Each change of override rewrites the board at once, though it only shows while the
        /// device is not Automatic.
        /// </summary>
        private void SetIndicatorState(DeviceType device, bool state)
        {
            _indicatorOverrides[device] = state;
            UpdatePayline();
        }

        /// <summary>
        /// Clears the automatic bits and every override but leaves the modes unchanged. The board
        /// is written with all indicators off until later events or properties change them.
        /// </summary>
        public void TurnOffPayline()
        {
            _ledAutoState = 0x00;

            // Keys are copied first so the loop does not modify the dictionary while enumerating
            // its key collection.
            var keys = new DeviceType[_indicatorOverrides.Count];
            _indicatorOverrides.Keys.CopyTo(keys, 0);

            foreach (var key in keys)
            {
                _indicatorOverrides[key] = false;
            }
            UpdatePayline();
        }
        
        /// <summary>
        /// One-element array holding the single machine id 0.
        /// </summary>
        public int[] MachineIds()
        {
            int[] ids = new int[1];
            return ids;
        }

        public void StartMultiVend(bool isMultiVend)
        {
            // not implemented
        }
        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            return true; // not implemented
		}

        public void EndMultiVend()
        {
            // not implemented
        }

        public int CoilToCoilNumber(string coil)
        {
            return Convert.ToInt32(coil);
        }
        /// <summary>
        /// Returns cash to forced off: override false first, then Unmanaged mode, with the board
        /// written after each step.
        /// </summary>
        public void ResetVendProperties(int machineId)
        {
            SetIndicatorState(DeviceType.Cash, false);
            SetDeviceIndicatorMode(DeviceType.Cash, ManagementType.Unmanaged);
        }

        /// <summary>
        /// Acts only on the name "ixneto.indicator.cash" with the values on, off or auto, compared
        /// trimmed and lower-cased. Other names and values are ignored, and value must not be null
        /// for that name.
        /// </summary>
        public void SetVendProperty(int machineId, string name, string value)
        {
            switch (name)
            {
                case "ixneto.indicator.cash":
                    switch (value.Trim().ToLower())
                    {
                        case "on":
                            // The mode is switched before the state, so the board is written twice
                            // and the second write shows the new state.
                            SetDeviceIndicatorMode(DeviceType.Cash, ManagementType.Unmanaged);
                            SetIndicatorState(DeviceType.Cash, true);
                            break;
                        case "off":
                            SetDeviceIndicatorMode(DeviceType.Cash, ManagementType.Unmanaged);
                            SetIndicatorState(DeviceType.Cash, false);
                            break;
                        // auto puts cash back under _ledAutoState without touching the stored
                        // override, which applies again if the mode is later set back.
                        case "auto":
                            SetDeviceIndicatorMode(DeviceType.Cash, ManagementType.Automatic);
                            break;

                    }
                    break;
            }
        }

        /// <summary>
        /// Uses the same node selection and status poll as VendProduct but does not vend. It
        /// returns false when bit 0 of byte 2 shows the extractor empty.
        /// </summary>
        public bool CanVendProduct(int machineId, string location)
        {
            _log.Info("JofemarExtractor::CanVendProduct (machineID = " + machineId + ", location = " + location + ")");
            _log.Info("Locking HID device to check inventory");
            bool empty;
            byte coil;
            byte[] r;
            lock (_device)
            {
                coil = (byte)(byte.Parse(location) - 10);
                _log.Info("Locked HID device to check inventory");
                _device.Cmd(Command.SELECT_NODE, (byte)coil);
                r = _device.Cmd(Command.POLL_STATUS, (byte)coil);
                empty = (r[2] & 0x01) != 0;
                _device.Manage(Subcommand.UNLOCK, null);
            }
            _log.Debug("Extractor is: " + (empty ? "EMPTY" : "NOT EMPTY"));
            return !empty;
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            return true;
        }

        public IAduRam4000 GetAduRam4000()
        {
            throw new NotSupportedException();
        }

        public IAduRam5000 GetAduRam5000()
        {
            throw new NotSupportedException();
        }

        public bool UnmanagedInventory(int machineId)
        {
            return false;
        }

        public bool CanCook(int machineId)
        {
            return false;
        }

        /// <summary>
        /// Reads the annunciator status without locking the device. Any of bits 0x01, 0x02 or 0x08
        /// set gives DoorLockState value 0; none set gives value 1.
        /// </summary>
        private DoorLockState PollDoorState()
        {
            var r = _device.GetAnnunciatorStatus();
            return (DoorLockState)(((r & 0x0B) != 0) ? 0 : 1);
        }

        /// <summary>
        /// Bit 0x10 clear gives TiltState value 0; set gives 1.
        /// </summary>
        private TiltState PollTiltState()
        {
            var r = _device.GetAnnunciatorStatus();
            return (TiltState)(((r & 0x10) == 0) ? 0 : 1);
        }

        /// <summary>
        /// Loads the initial door state under the device lock; GetDoorState may relatch and raise
        /// an event here too. Failures are logged and rethrown to the caller.
        /// </summary>
        public void Activate()
        {
            try
            {
                lock (_device)
                {
                    _doorLockState = GetDoorState();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception opening connection to LID controller:", ex);
                throw;
            }
        }
        
        /// <summary>
        /// Change(-1, -1) stops further BackgroundTask calls; a callback already running can still
        /// finish.
        /// </summary>
        public void Deactivate()
        {
             if (_timer != null)
                _timer.Change(-1, -1);
        }

        /// <summary>
        /// Releases the door lock and opens the door
        /// </summary>
        public void ReleaseDoor()
        {
            try
            {
                lock (_device)
                {
                    // Records Unopened, so GetDoorState raises the change once the door reads
                    // Unsecured. GetDoorState also does not relatch while the door still reads
                    // shut.
                    _device.Manage(Subcommand.UNLATCH_DOOR, null);
                    _doorLockState = DoorLockState.Unopened;
                }
                // The event is raised after the device lock is released.
                OnSecuritySensor(new SecuritySensorArgs
                {
                    SecurityEvent = SecurityEvent.DoorStatusChange,
                    DoorLockState = _doorLockState
                });
            }
            catch (Exception ex)
            {
                _log.Error("Failed to unlock/open door", ex);
                throw;
            }
        }

        /// <summary>
        /// Timer callback. The two polls are caught separately, so a door failure does not skip the
        /// tilt check and no exception escapes to the timer thread.
        /// </summary>
        private void BackgroundTask(object state)
        {
            try
            {
                GetDoorState();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to GetDoorState()", ex);
            }
            try
            {
                GetTiltState();
            }
            catch(Exception ex)
            {
                _log.Error("Failed to GetTiltState()", ex);
            }
        }

        /// <summary>
        /// Raises TiltStatusChange only when the reading differs from the previous one, then stores
        /// it. The returned stored value therefore equals the new reading.
        /// </summary>
        public TiltState GetTiltState()
        {
            TiltState state = PollTiltState();

            if (state != this.oldTiltState)
            {
                OnSecuritySensor(new SecuritySensorArgs
                {
                    SecurityEvent = SecurityEvent.TiltStatusChange,
                    TiltState = state
                });
                oldTiltState = state;
            }
            return this.oldTiltState;
        }

        /// <summary>
        /// Copies the delegate before calling it and locks on that delegate instance, so concurrent
        /// raises with the same handler list run one at a time.
        /// </summary>
        private void OnSecuritySensor(SecuritySensorArgs e)
        {
            var handler = _securitySensor;
            if (handler != null)
            {
                lock(handler)
                {
                    handler(this, e);
                }
            }
        }

        /// <summary>
        /// Trace: with Secured recorded, a door reading Unsecured sets Unsecured and raises an
        /// event. A later reading of anything else while Unsecured is recorded sends RELATCH_DOOR,
        /// records Secured and raises an event. Unchanged readings raise nothing.
        /// </summary>
        public DoorLockState GetDoorState()
        {
            DoorLockState state = PollDoorState();

            if (state == DoorLockState.Unsecured)
            {
                switch (_doorLockState)
                {
                    case DoorLockState.Unsecured:
                        break;
                        
                    case DoorLockState.Secured:
                    case DoorLockState.Unopened:
                        _doorLockState = state;
                        OnSecuritySensor(new SecuritySensorArgs
                        {
                            SecurityEvent = SecurityEvent.DoorStatusChange,
                            DoorLockState = _doorLockState
                        });
                        break;
                }
            }
            else
            {
                if (_doorLockState == DoorLockState.Unsecured)
                {
                    lock (_device)
                    {
                        _device.Manage(Subcommand.RELATCH_DOOR, null);
                        _doorLockState = DoorLockState.Secured;
                    }
                    OnSecuritySensor(new SecuritySensorArgs
                    {
                        SecurityEvent = SecurityEvent.DoorStatusChange,
                        DoorLockState = _doorLockState
                    });
                }
            }
            return _doorLockState;
        }

        /// <summary>
        /// Lock-free subscription: builds the combined delegate and retries with CompareExchange
        /// until no other thread has changed _securitySensor in between.
        /// </summary>
        public event SecuritySensorHandler SecuritySensor
        {
            add
            {
                SecuritySensorHandler handler = _securitySensor;
                SecuritySensorHandler tmp;
                do
                {
                    tmp = handler;
                    var newHandler = (SecuritySensorHandler) Delegate.Combine(tmp, value);
                    handler = Interlocked.CompareExchange(ref _securitySensor, newHandler, tmp);
                } while (handler != tmp);
            }

            remove
            {
                SecuritySensorHandler handler = _securitySensor;
                SecuritySensorHandler tmp;
                do
                {
                    tmp = handler;
                    var newHandler = (SecuritySensorHandler) Delegate.Remove(tmp, value);
                    handler = Interlocked.CompareExchange(ref _securitySensor, newHandler, tmp);
                } while (handler != tmp);
            }
        }

        /// <summary>
        /// Returns quietly when the door is already secured. It relatches when the door reads
        /// Secured but is recorded otherwise, and throws when the door does not read Secured.
        /// </summary>
        public void SecureDoor()
        {
            DoorLockState state = PollDoorState();
            if ((_doorLockState == DoorLockState.Secured) && (state == DoorLockState.Secured))
            {
                return;
            }						
            if ((_doorLockState != DoorLockState.Secured) && (state == DoorLockState.Secured))
            {
                lock (_device)
                {
                    _device.Manage(Subcommand.RELATCH_DOOR, null);
                    _doorLockState = DoorLockState.Secured;
                }
                OnSecuritySensor(new SecuritySensorArgs
                {
                    SecurityEvent = SecurityEvent.DoorStatusChange,
                    DoorLockState = _doorLockState
                });
            }
            else
            {
                throw new Exception("Unable to secure the door because it is still open.");
            }
        }

        /// <summary>
        /// Sends LAMP_TEST to annunciator node 10; this is the whole jam-clearing action.
        /// </summary>
        public void ClearJam()
        {
            _log.Info("JofemarExtractor::ClearJam()");
            lock(_device)
            {
                _log.Info("Locked HID device to clear jam");
                _device.Cmd(Command.SELECT_NODE, (byte)10);
                _device.Cmd(Command.LAMP_TEST, null);
                _device.Manage(Subcommand.UNLOCK, null);
                _log.Info("Unlocking HID device");
            }

        }


        /// <summary>
        /// Lock objects for the VMS and map-status event accessors below.
        /// </summary>
        private readonly object _protectVmsEvent = new object();
        private readonly object _protectMapStatusEvent = new object();
        public event VmsEventDelegate VmsEvent
        {
            add
            {
                lock (_protectVmsEvent)
                {
                    _vmsEvent += value;
                }
            }

            remove
            {
                lock (_protectVmsEvent)
                {
                    _vmsEvent -= value;
                }
            }

        }

        /// <summary>
        /// Copies the delegate before the null check. Exceptions from handlers are caught and
        /// discarded without logging.
        /// </summary>
        protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
        {
            VmsEventDelegate handler = _vmsEvent;
            if (handler != null)
            {
                try
                {				
                    handler(this, new VmsEventArgs(eventType, eventMessage));
                }
                catch
                {
                        
                }
            }
        }
        /// <summary>
        /// Reports the fixed name JofemarExtractor for any machine id.
        /// </summary>
        public string DeviceName(int machineId)
        {
            return "JofemarExtractor";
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
                {
                    _mapStatusEvent += value;
                }
            }

            remove
            {
                lock (_protectMapStatusEvent)
                {
                    _mapStatusEvent -= value;
                }
            }

        }

        public bool Clean(int machineId)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotSupportedException();
        }

        public void AutoMap(int machineID, int? onlyLogicalTray = null)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<String> FetchValidTrays(int machineId)
        {
            throw new NotSupportedException();
        }

        public void SetDeviceName(string deviceName)
        {
            throw new NotSupportedException();
        }


        public IEnumerable<Fault> GetFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId)
        {
            return null;
        }
    }
}
