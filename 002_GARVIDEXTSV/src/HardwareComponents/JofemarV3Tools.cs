/*
 * Drives up to four vending machines, addressed 0x81 to 0x84, over one serial port. SendMessage
 * frames each command with a checksum, sends it under a lock on the port and blocks until
 * ControlPort_DataReceived and ProcessNextByte complete the reply into _response. Those two run on
 * the port's event thread and are steered by the shared request state. Unsolicited frames are
 * queued for a background thread that raises Received. A per-machine DispenseState, advanced by
 * status polling and Deliver, tracks each vend, and a 60-second timer re-polls machines marked
 * Down. AutoMap builds the coil map VendItem uses; OpenConnection must run first for each address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using System.IO.Ports;
using System.Runtime.CompilerServices; 

namespace GARVIDEX.TSV.HardwareComponents
{
    // Imported here, not above, so that Tuple<,> binds to BusinessLogicComponents.Tuple before System.Tuple.
    using GARVIDEX.TSV.BusinessLogicComponents;
    /// <summary>
    /// Communication abstraction to the Jofemar TOOLS machines
    /// </summary>
    public class JofemarV3Tools
    {
        /// <summary>
        /// Default wait, in milliseconds, for the reply to a single request. A reply that does not
        /// arrive in time raises TimeoutException at once; SendMessage does not retry on timeout.
        /// </summary>
        private const int DefaultRequestTimeout = 1500;
        /// <summary>
        /// Command bytes placed at request index 4 (RequestIndex.Type). The receive path compares
        /// this byte with an incoming packet's type byte to tell a reply from an unsolicited frame,
        /// and SendMessage casts it for its log line.
        /// </summary>
        private enum REQUEST : byte
        {
            VEND = (byte)'V', //VendXY
            STATUS = (byte)'S', //Status
            RESET = (byte)'R', //Reset
            LIGHT = (byte)'L', //Light
            PROGRAM = (byte)'P', //Program
            CHECK = (byte)'C', //CheckChannel
            DISPLAY = (byte)'D', //Write to display
            PROGRAM_VOLTAGE = (byte)'G', //Program voltage
            PROGRAM_PRODUCTS_TO_PUSH_OVER = (byte)'O',//Program the number of products that the machine will wait for the customer to remove before dropping the product
            PROGRAM_EXTRACTION_ADJUSTMENT_TIME = (byte)'E', //Program product extraction adjustment time
            MULTIPLE_DISPENSE = (byte)'M', //Multiple dispense cycle
            REDELIVER = (byte)'N', //Redeliver product
        }

        /// <summary>
        /// Result of DetectChannel, decoded from the reply's Param2 byte: 'D' gives UNKNOWN, 'C'
        /// gives CONNECTED and 'A' gives EMPTY. AutoMap counts both CONNECTED and EMPTY as a
        /// present channel.
        /// </summary>
        public enum CHANNEL_STATUS
        {
            UNKNOWN = 0,
            CONNECTED = 1,
            EMPTY = 2,
        }

        /// <summary>
        /// Setting letters sent in Param1 of a 'P' request. Program converts the caller's value
        /// into the Param2 byte differently for each member, so a new member also needs a case
        /// there, or Program throws ArgumentOutOfRangeException.
        /// </summary>
        public enum ProgramSetting : byte
        {
            AbandonToStandby = (byte)'H', //PROGRAM_ABANDON_TO_STANDBY
            TakenToStandby = (byte)'F' //PROGRAM_TAKEN_TO_STANDBY
        }

        /// <summary>
        /// Status bytes as the machine sends them, ASCII '0' to '9' and 'A' to 'Q', plus two
        /// internal values, 1 and 2. Those lie below '0', so they never clash with a received code,
        /// and they are only passed to OnVmsEvent to select the communication-down and
        /// reset-complete events. RequestStatus returns these bytes, and ReadFaultCodes yields the
        /// same characters.
        /// </summary>
        public enum STATUS : byte
        {
            /*Normal Responses*/
            READY = (byte)'0',
            IN_PROCESS = (byte)'1',

            /*Errors*/
            INVALID_TRAY_REQUESTED = (byte)'2',
            INVALID_CHANNEL_REQUESTED = (byte)'3',
            EMPTY_CHANNEL = (byte)'4',
            FAULT_IN_ELEVATOR_MOTOR = (byte)'5',
            FAULT_IN_ELEVATOR_BELT = (byte)'6',
            FAULT_IN_PHOTOTRANSISTORS = (byte)'7',
            NO_CHANNEL_DETECTED = (byte)'8',
            FAULT_IN_PRODUCT_DETECTOR = (byte)'9',
            FAULT_IN_485_BUS = (byte)'A',
            PRODUCT_UNDER_ELEVATOR_ALARM = (byte)'B',
            ERROR_ELEVATOR_APPROACHING_POSITION = (byte)'C',
            FAULT_IN_KEYBOARD = (byte)'D',
            EEPROM_WRITING_ERROR = (byte)'E',
            TEMP_CONTROL_COMM_FAULT = (byte)'F',
            THERMOMETER_DISCONNECTED = (byte)'G',
            THERMOMETER_PROGRAMMING_LOST = (byte)'H',
            THERMOMETER_FAULTY = (byte)'I',
            CHANNEL_POWER_CONSUMPTION_DETECTOR_FAULTY = (byte)'J',
            ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY = (byte)'K',
            ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION = (byte)'L',
            ELEVATOR_INTERIOR_BLOCKED = (byte)'M',
            ERROR_IN_TESTER_OF_PRODUCT_DETECTOR = (byte)'N',
            WAITING_FOR_PRODUCT_REMOVAL = (byte)'O',
            PRODUCT_EXPIRED_DUE_TO_TEMPERATURE = (byte)'P',
            AUTOMATIC_DOOR_FAULTY = (byte)'Q',
            GARVIDEX_COMMUNICATION_DOWN = 1,
            GARVIDEX_RESET_COMPLETE = 2
        }

        /// <summary>
        /// Translates a status to the event type raised to listeners. A status with no entry in the
        /// table, such as READY, FAULT_IN_KEYBOARD or WAITING_FOR_PRODUCT_REMOVAL, yields
        /// TLS_UNKWNOWN_ERROR. OnVmsEvent and CheckChannelByVend do the same lookup inline.
        /// </summary>
        public VMSEventType MapStatusCode(STATUS statusCode)
        {
            return (VMSEventType)(_mapStatusCode.ContainsKey(statusCode) ? (int)_mapStatusCode[statusCode] : (int)VMSEventType.TLS_UNKWNOWN_ERROR);
        }

        /// <summary>
        /// Status-to-event table shared by MapStatusCode, OnVmsEvent and CheckChannelByVend. READY,
        /// IN_PROCESS, FAULT_IN_KEYBOARD, EEPROM_WRITING_ERROR, TEMP_CONTROL_COMM_FAULT,
        /// THERMOMETER_PROGRAMMING_LOST and WAITING_FOR_PRODUCT_REMOVAL have no entry.
        /// FAULT_IN_485_BUS is reported as TLS_KEYPAD_DISCONNECTED.
        /// </summary>
        private readonly Dictionary<STATUS, VMSEventType> _mapStatusCode = new Dictionary<STATUS, VMSEventType>
            {
                {STATUS.INVALID_TRAY_REQUESTED, VMSEventType.TLS_INVALID_TRAY_REQUESTED},
                {STATUS.INVALID_CHANNEL_REQUESTED, VMSEventType.TLS_INVALID_CHANNEL_REQUESTED},
                {STATUS.EMPTY_CHANNEL, VMSEventType.TLS_EMPTY_CHANNEL},
                {STATUS.FAULT_IN_ELEVATOR_MOTOR, VMSEventType.TLS_FAULT_IN_ELEVATOR_MOTOR},
                {STATUS.FAULT_IN_ELEVATOR_BELT, VMSEventType.TLS_FAULT_IN_ELEVATOR_BELT},
                {STATUS.FAULT_IN_PHOTOTRANSISTORS, VMSEventType.TLS_FAULT_IN_PHOTOTRANSISTORS},
                {STATUS.NO_CHANNEL_DETECTED, VMSEventType.TLS_NO_CHANNEL_DETECTED},
                {STATUS.FAULT_IN_PRODUCT_DETECTOR, VMSEventType.TLS_FAULT_IN_PRODUCT_DETECTOR},
                {STATUS.PRODUCT_UNDER_ELEVATOR_ALARM, VMSEventType.TLS_PRODUCT_UNDER_ELEVATOR_ALARM},
                {STATUS.ERROR_ELEVATOR_APPROACHING_POSITION, VMSEventType.TLS_ERROR_ELEVATOR_APPROACHING_POSITION},
                {STATUS.ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY, VMSEventType.TLS_ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY},
                {STATUS.ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION, VMSEventType.TLS_ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION},
                {STATUS.ELEVATOR_INTERIOR_BLOCKED, VMSEventType.TLS_ELEVATOR_INTERIOR_BLOCKED},
                {STATUS.ERROR_IN_TESTER_OF_PRODUCT_DETECTOR, VMSEventType.TLS_ERROR_IN_TESTER_OF_PRODUCT_DETECTOR},
                {STATUS.AUTOMATIC_DOOR_FAULTY, VMSEventType.TLS_AUTOMATIC_DOOR_FAULTY},
                {STATUS.GARVIDEX_COMMUNICATION_DOWN, VMSEventType.CM_UNRESPONSIVE},
                {STATUS.FAULT_IN_485_BUS, VMSEventType.TLS_KEYPAD_DISCONNECTED},
                {STATUS.THERMOMETER_DISCONNECTED, VMSEventType.TLS_THERMOMETER_DISCONNECTED},
                {STATUS.THERMOMETER_FAULTY, VMSEventType.TLS_THERMOMETER_FAULTY},
                {STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE, VMSEventType.TLS_PRODUCT_EXPIRED_BECAUSE_TEMPERATURE},
                {STATUS.CHANNEL_POWER_CONSUMPTION_DETECTOR_FAULTY, VMSEventType.TLS_CHANNELS_POWER_CONSUMPTION_DETECTOR_FAULTY},
                {STATUS.GARVIDEX_RESET_COMPLETE, VMSEventType.TLS_RESET_COMPLETE}
            };

        /// <summary>
        /// Receive-side state for the one outstanding request; SendMessage sets it before writing
        /// and ProcessNextByte reads it. WAIT_ACK completes on ACK or NAK, except for a status
        /// request, which moves to WAIT_STATUS and completes on the next byte. WAIT_PACKET
        /// completes on the frame's ETX, or on a NAK arriving as the first byte. CompleteRequest
        /// returns to IDLE.
        /// </summary>
        private enum REQ_STATE
        {
            IDLE,
            WAIT_ACK,
            WAIT_STATUS,
            WAIT_PACKET
        }

        /// <summary>
        /// Locks guarding add and remove on the two custom events; invoking the events does not
        /// take them.
        /// </summary>
        private readonly object _protectMapStatusEvent = new object();
        private MapStatusDelegate _mapStatusEvent;
        private readonly object _protectVmsEvent = new object();
        private VmsEventDelegate _vmsErrorEvents;
        /// <summary>
        /// Byte positions in a received frame, which runs STX, address, type, Param1, Param2. An
        /// ACK-plus-status reply has no STX, so the ACK sits at index 0 and the status byte at
        /// index 1, the Addr slot, which is why RequestStatus reads Addr.
        /// </summary>
        private enum ResponseIndex
        {
            Stx = 0,
            Addr,
            Type,
            Param1,
            Param2
        } 

        /// <summary>
        /// Byte positions in an outgoing frame. Two '0' filler bytes follow STX, so the type byte
        /// is at index 4 here but at index 2 in a response.
        /// </summary>
        private enum RequestIndex
        {
            Stx = 0,
            Filler1,
            Filler2,
            Addr,
            Type,
            Param1,
            Param2
        } 

        /// <summary>
        /// Tells SendMessage which receive state to prime. ACK_NAK_ONLY is for commands answered by
        /// a bare ACK or NAK (plus one status byte for the status request). PACKET is for the 'C'
        /// queries, which are answered with a full STX…ETX frame.
        /// </summary>
        private enum RESPONSE_TYPE
        {
            ACK_NAK_ONLY,
            PACKET
        }

        /// <summary>
        /// Framing and handshake characters. ControlPort_DataReceived restarts its buffer on STX
        /// and hands a frame over on ETX, and SendMessage resends while the first reply byte is
        /// NAK.
        /// </summary>
        private const char STX = '\x02';
        private const char ETX = '\x03';
        private const char ACK = '\x06';
        private const char NAK = '\x15';
        /// <summary>
        /// 500 ms, used for several things: the gap check in SendMessage, the status reply timeout
        /// in WaitTillReady, the pause after SetLight, and the sleep between status polls in the
        /// Yield methods.
        /// </summary>
        private const int MESSAGE_SEND_DELAY = 500;
        /// <summary>
        /// Attempt count used by ConfirmCommunication and CheckChannel, and the value
        /// CheckChannelByVend restores retryCount to.
        /// </summary>
        private const int MAP_CHANNEL_MAX_RETRIES = 3;
        /// <summary>
        /// The single port shared by every machine address. SendMessage locks on it, so only one
        /// request is in flight across all machines.
        /// </summary>
        private readonly EnhancedSerialPort _controlPort;

        /// <summary>
        /// Buffer for the characters received so far
        /// </summary>
        private readonly byte[] _messageBuffer = new byte[0x80];
        /// <summary>
        /// Next write position in _messageBuffer. STX, CompleteRequest and ProcessAsyncEvent reset
        /// it to 0, and DiscardGarbage steps it back by one.
        /// </summary>
        private int _messageIndex;
        /// <summary>
        /// Per-address connection objects holding each machine's coil map, filled by
        /// OpenConnection. The map readers, AutoMap and VendItem index it directly, so an address
        /// that was never opened throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<byte, JofemarPDCConnection> _connections = new Dictionary<byte, JofemarPDCConnection>();
        /// <summary>
        /// DateTime ticks of the last write. The constructor and SendMessage set it, and
        /// SendMessage uses it to space transmissions.
        /// </summary>
        private long _lastMessageSent;

        private readonly byte[] _pendingConnections = new byte[]{0xff, 0xff}; 
        /// <summary>
        /// log4net logger for this type; the constructor's XmlConfigurator.Configure call loads the
        /// logging configuration from the application config.
        /// </summary>
        protected readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Optional. When present, the constructor opens its doors, and VendItem routes vends with
        /// a non-zero CookTime through it.
        /// </summary>
        private readonly IOven _oven;
        /// <summary>
        /// Multi-dispense flag of the latest VendItem or Redeliver call, one field for all
        /// addresses. HandleReady reads it to choose Dropped over InProgress, and EndDispense reads
        /// it to decide whether to send the end-of-multi-dispense command.
        /// </summary>
        private bool _multiDispense;
        private int _cookTime;
        /// <summary>
        /// Byte count of the last completed reply in _response, set by CompleteRequest. The packet
        /// readers check it, and ReadFaultCodes bounds its loop with it.
        /// </summary>
        private int _responseLength;
        private Thread _asyncMessageProcessor;

        /// <summary>
        /// Sets up the port at 9600 baud, 8 data bits, no parity and one stop bit, with code page
        /// 28591 (ISO-8859-1), which maps each byte 0–255 to the char of the same value. It then
        /// opens the port, starts the notice dispatcher and starts the 60 s down-machine poll. Any
        /// exception is logged and swallowed, so the steps after the failing one are skipped and a
        /// partly set-up object is still returned.
        /// </summary>
        public JofemarV3Tools(string comPort, IOven oven = null)
        {
            _oven = oven;
            // Logging setup
            XmlConfigurator.Configure();
            try
            {
                _controlPort = new EnhancedSerialPort
                {
                    PortName = comPort,
                    BaudRate = 9600,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Parity = Parity.None,
                    Encoding = Encoding.GetEncoding(28591)
                };
                _controlPort.DataReceived += ControlPort_DataReceived;
                if (!_controlPort.IsOpen) _controlPort.Open();
                // Seeds the send-spacing clock, so the first SendMessage measures the time elapsed
                // since construction.
                _lastMessageSent = DateTime.Now.Ticks;
                if (_oven != null)
                {
                    _oven.OpenTopDoor(20);
                    _oven.OpenBottomDoor(20);
                }
                StartAsyncMessageDispatcher();
                // Elapsed runs PollDownMachines on a thread-pool thread every 60 s. It can
                // therefore overlap requests from other threads, which SendMessage serializes
                // through its lock on the port.
                _aTimer = new System.Timers.Timer(60000);
                _aTimer.Elapsed += PollDownMachines;
                _aTimer.Enabled = true;

            }
            catch (Exception e)
            {
                Log.Error("Caught Exception in ::JofemarV3Tools():", e);
            }
        }

        /// <summary>
        /// Unsolicited notices waiting for the dispatcher thread. OnReceived enqueues them under a
        /// lock on the queue, and the dispatcher drains the queue while holding that same lock.
        /// </summary>
        readonly Queue<JofemarMessageReceivedArgs> _eventQueue = new Queue<JofemarMessageReceivedArgs>();
        /// <summary>
        /// Set by OnReceived to wake the dispatcher. Several sets before it wakes count as one,
        /// which is why the dispatcher empties the whole queue on each wake-up.
        /// </summary>
        readonly AutoResetEvent _autoEvent = new AutoResetEvent(false);

        /// <summary>
        /// Periodically polls machines that are down
        /// </summary>
        private readonly System.Timers.Timer _aTimer;

        /// <summary>
        /// Per-machine vend lifecycle. When the machine first reports ready, a vend goes from
        /// Vending to InProgress (single) or Dropped (multi); Deliver and status polls then move it
        /// through Dropped and DroppedLast. WAITING_FOR_PRODUCT_REMOVAL moves it to WaitRemove, and
        /// the next ready status brings it back to Idle. Resetting ends in Idle, vending faults
        /// lead to Error, and Down marks a machine out of service or unreachable.
        /// </summary>
        private enum DispenseState
        {
            Idle,
            InProgress,
            Vending,
            Dropped,
            DroppedLast,
            Resetting,
            WaitRemove,
            Error,
            Down
        }
        /// <summary>
        /// Indexed by deviceAddress − 0x81, so only addresses 0x81 to 0x84 are valid; any other
        /// address makes every state accessor throw IndexOutOfRangeException. All four entries
        /// start as Idle.
        /// </summary>
        private readonly DispenseState[] _dispenseState = new DispenseState[4];

        /// <summary>
        /// True in every state except Down. For example, address 0x83 reads element 2.
        /// </summary>
        public bool IsUp(byte deviceAddress)
        {
            return _dispenseState[deviceAddress - 0x81] != DispenseState.Down;
        }
        /// <summary>
        /// Poll down machines to determine if we should put them back in service
        /// </summary>
        private void PollDownMachines(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Declared outside the loop so the timeout handler below can name the machine that did
            // not answer.
            byte deviceAddress = 0;
            try
            {
                // Checks each Down machine in turn: a status request, then a fault-code read. The
                // fault query is only sent when the foreach enumerates ReadFaultCodes, because
                // that method is an iterator. Any code IsBadFault accepts, such as '5'
                // (FAULT_IN_ELEVATOR_MOTOR), keeps the machine down. Otherwise communication is
                // confirmed again, the state is set to Idle and an InService notice is queued.
                for (var nextDownMachine = 0; nextDownMachine < _dispenseState.Length; nextDownMachine++)
                {
                    if (_dispenseState[nextDownMachine] != DispenseState.Down) continue;
                    deviceAddress = (byte)(nextDownMachine + 0x81);
                    Log.DebugFormat("PollDownMachines: ${0:X2}", deviceAddress);
                    RequestStatus(deviceAddress, DefaultRequestTimeout);
                    //Check for any remaining critical status codes
                    var outOfService = false;
                    foreach (STATUS faultCode in ReadFaultCodes(deviceAddress).Select(a => (STATUS)a).Where(IsBadFault))
                    {
                        Log.ErrorFormat("Critical fault {0}. Leaving machine ${1:X2} down.", faultCode, deviceAddress);
                        outOfService = true;
                    }
                    if (outOfService) continue;
                    ConfirmCommunication(deviceAddress);
                    DispenseTransition(deviceAddress, DispenseState.Idle);
                    OnReceived(new JofemarMessageReceivedArgs(JofemarAsyncEvent.InService, deviceAddress,
                                                              string.Format("Down machine back in service ${0:X2}", deviceAddress)));
                }
            }
            catch (TimeoutException)
            {
                // A timeout ends the whole pass, so down machines later in the array are only
                // checked on the next tick.
                Log.ErrorFormat("Polled device ${0:X2}... still down!", deviceAddress);
            }
            catch (Exception ex)
            {
                Log.Error("Failed polling machine " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Start an async thread to service event queue
        /// </summary>
        private void StartAsyncMessageDispatcher()
        {
            // The loop never exits, and the thread is a background thread, so it does not keep the
            // process alive. Received handlers run on this thread while the queue lock is held, so
            // OnReceived callers on other threads wait until the handlers return.
            ThreadStart start = () =>
            {
                while (true)
                {
                    _autoEvent.WaitOne();
                    lock (_eventQueue)
                    {
                        while (_eventQueue.Any())
                        {
                            var args = _eventQueue.Dequeue();
                            if (Received != null)
                            {
                                Received(this, args);
                            }
                        }
                    }
                }
            };
            _asyncMessageProcessor = new Thread(start) {IsBackground = true};
            _asyncMessageProcessor.SetApartmentState(ApartmentState.STA);
            _asyncMessageProcessor.Start();
        }
        public string DeviceName { get; set; }

        /// <summary>
        /// Held in milliseconds: VendItem divides it by 1000 before passing it to the oven. A value
        /// of zero, or having no oven, makes VendItem vend directly.
        /// </summary>
        public int CookTime
        {
            get
            {
                Log.DebugFormat("Getting CookTime {0}", _cookTime);
                return _cookTime;
            }
            set
            {
                Log.DebugFormat("Changing cookTime from {0} to {1}", _cookTime, value);
                _cookTime = value;
            }
        }

        /// <summary>
        /// Also in milliseconds; VendItem divides it by 1000 with integer division, so 2500 becomes
        /// 2.
        /// </summary>
        public int CoolDownTime { get; set; }

        /// <summary>
        /// Fired when an asynchronous machine message is received
        /// </summary>
        public event JofemarMessageReceived Received;

        /// <summary>
        /// Open a connection to a Jofemar TOOLS V3 vending machine
        /// </summary>
        /// <param name="deviceAddress">Device address (must start at 0x81)</param>
        /// <param name="platformName">The platform the VM is associated with</param>
        public void OpenConnection(byte deviceAddress, string platformName = null)
        {
            // Does nothing when the port is not open, for example after a failed constructor.
            // Otherwise it replaces any earlier connection for this address, confirms the machine
            // answers (marking it Down if it does not) and caches its program version, which
            // AutoMap reads.
            if (_controlPort.IsOpen)
            {
                Log.Debug("Com port " + _controlPort.PortName + " opened. Initiating connection to [" + deviceAddress + "]");
                _connections[deviceAddress] = new JofemarPDCConnection(deviceAddress, platformName);
                ConfirmCommunication(deviceAddress);

                RefreshVersion(deviceAddress);
            }
        }

        public void RefreshVersion(byte deviceAddress)
        {
            // If the read fails, "UNDETERMINED" is stored instead, so GetProgramVersion and
            // AutoMap still find an entry for every opened address.
            string version = "UNDETERMINED";
            try
            {
                version = ReadVersion(deviceAddress);
            }
            catch(Exception ex)
            {
                Log.ErrorFormat(string.Format("Failed to read Jofemar version Device 0x{0:x}", deviceAddress), ex);
            }
            _programVersion[deviceAddress] = version; 
        }

        /// <summary>
        /// Makes up to three status requests with a 2 s timeout each. The first answer turns the
        /// vend light on and returns. Only timeouts are retried; a ProtocolViolationException from
        /// the status request propagates. If all three time out, the machine is marked Down and a
        /// communication-down event is raised; the 60 s timer then keeps retrying it.
        /// </summary>
        private void ConfirmCommunication(byte deviceAddress)
        {
            var deviceUp = false;
            for (var retry = 0; retry < MAP_CHANNEL_MAX_RETRIES; retry++)
            {
                try
                {
                    RequestStatus(deviceAddress, 2000);
                    deviceUp = true;
                    Thread.Sleep(200); //Allow status response to settle down before setting light
                    SetLight(deviceAddress, true);
                    break;
                }
                catch (TimeoutException)
                {
                    Log.InfoFormat("No device ${0:X2} appears to be connected, checking again...", deviceAddress);
                }
            }
            if (deviceUp) return;
            Log.ErrorFormat("Communication with Jofemar TOOLS device 0x{0:x} is DOWN.", deviceAddress);
            DispenseTransition(deviceAddress, DispenseState.Down);
            ReportMachineCommsDown(deviceAddress);
        }

        /// <summary>
        /// Uses the internal communication-down status, which the table maps to CM_UNRESPONSIVE,
        /// and a message naming the port and address.
        /// </summary>
        private void ReportMachineCommsDown(byte deviceAddress)
        {
            OnVmsEvent(deviceAddress, STATUS.GARVIDEX_COMMUNICATION_DOWN, string.Format("No comms {0} ${1:X2}", _controlPort.PortName, deviceAddress));
        }

        /// <summary>
        /// Unsubscribes the receive handler and closes the port, ignoring any exception. The poll
        /// timer and dispatcher thread are not stopped.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                _controlPort.DataReceived -= ControlPort_DataReceived;
                _controlPort.Close();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Program versions keyed by device address, filled by RefreshVersion. GetProgramVersion
        /// throws KeyNotFoundException for an address that was never refreshed.
        /// </summary>
        readonly Dictionary<int, string> _programVersion = new Dictionary<int, string>();

        public string GetProgramVersion(int deviceAddress)
        {
            return _programVersion[deviceAddress];
        }

        public event VmsEventDelegate VmsErrorEvents
        {
            add
            {
                lock (_protectVmsEvent)
                {
                    _vmsErrorEvents += value;
                }
            }
            remove
            {
                lock (_protectVmsEvent)
                {
                    _vmsErrorEvents -= value;
                }
            }
        }

        /// <summary>
        /// Builds the system-wide coil number. The coil is reduced modulo 100, then 100 × (address
        /// − 0x81) is added; for example, address 0x82 with coil 205 gives 5 + 100 = "105".
        /// </summary>
        private string LocalCoil2CoilNumber(byte deviceAddress, int coilNumber)
        {
            coilNumber %= 100;
            return (100 * (deviceAddress - 0x81) + coilNumber).ToString();
        }

        /// <summary>
        /// Copies the delegate before the null check, so a concurrent unsubscribe cannot clear it
        /// between the check and the call. The event type comes from _mapStatusCode (defaulting to
        /// TLS_UNKWNOWN_ERROR) and the text defaults to the status name. Channel and CoilNumber
        /// always come from the last VendItem call. Exceptions from building the arguments or from
        /// handlers are swallowed, so callers such as ProcessStatus are never interrupted.
        /// </summary>
        private void OnVmsEvent(byte deviceAddress, STATUS errorStatus, string message = null)
        {
            var local = _vmsErrorEvents;
            if (local == null) return;
            try
            {
                var e = new VmsEventArgs(_mapStatusCode.ContainsKey(errorStatus) ? _mapStatusCode[errorStatus] : VMSEventType.TLS_UNKWNOWN_ERROR, message ?? errorStatus.ToString()) 
                {
                    Channel = _vendingChannel, CoilNumber = LocalCoil2CoilNumber(deviceAddress, _vendingCoil), DeviceAddress = deviceAddress
                };
                local(this, e);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Obtain the status of a tray/channel 
        /// </summary>
        /// <param name="deviceAddress">Address of the machine to read</param>
        /// <param name="coil">Coil number to check</param>
        /// <returns>Status byte and channel</returns>
        public byte[] ReadMap(byte deviceAddress, int coil)
        {
            // A coil at or beyond the map length returns a new two-byte zero array instead of
            // throwing.
            return coil >= _connections[deviceAddress].Map.GetLength(0) ? new byte[2] : _connections[deviceAddress].Map[coil];
        }

        /// <summary>
        /// Write text to the user display
        /// </summary>
        /// <param name="deviceAddress">Address of the machine to write to</param>
        /// <param name="line1">Line 1 text</param>
        /// <param name="line2">Line 2 text</param>
        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'D', 0x00, (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', (byte)' ', 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            message[5] = 0xff; //Display for 25 seconds if no more text
            var strLine = StrToByteArray(line1);

            for (var i = 0; i < strLine.GetLength(0) && i < 16; i++)
            {
                message[i + 6] = strLine[i];
            }
            var strLine2 = StrToByteArray(line2);
            for (var i = 0; i < strLine2.GetLength(0) && i < 16; i++)
            {
                message[i + 22] = strLine2[i];
            }
            Log.Info("Sending WriteToDisplay message");
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        private byte[] StrToByteArray(string str)
        {
            // ASCIIEncoding writes one byte per character and replaces any character outside 0–127
            // with '?', so the 16-byte cut counts characters. A null string throws
            // ArgumentNullException.
            var encoding = new ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Complete detailed status of the machine
        /// </summary>
        /// <param name="deviceAddress">Address of machine</param>
        /// <param name="msecTimeout">How long to wait for status</param>
        public byte RequestStatus(byte deviceAddress, int msecTimeout)
        {
            // The reply is ACK followed by one status byte with no framing, so after SendMessage
            // the status byte sits at _response[1]. Callers cast it to STATUS. A TimeoutException
            // propagates to the caller.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'S', 0xff, 0xff, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.DebugFormat("Sending RequestStatus message (deviceAddress: {0}, msecTimeout: {1}", deviceAddress, msecTimeout);
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, msecTimeout);
            return _response[(int)ResponseIndex.Addr];
        }

        /// <summary>
        /// Update the map entry for the specified coil
        /// </summary>
        /// <param name="deviceAddress">Target device address</param>
        /// <param name="index">Coil position to update</param>
        /// <param name="tray">Tray of the updated coil</param>
        /// <param name="channel">Channel of the updated coil</param>
        public void UpdateControlMap(byte deviceAddress, int index, byte tray, byte channel)
        {
            // Throws KeyNotFoundException for an address OpenConnection never registered.
            _connections[deviceAddress].UpdateControlMap(index, tray, channel);
        }

        /// <summary>
        /// Set motor output voltage
        /// </summary>
        /// <param name="deviceAddress">Machine address to program</param>
        /// <param name="channelNo">Coil to program motor for</param>
        /// <param name="voltage">Target output voltage</param>
        public void SetMotorVoltage(byte deviceAddress, byte channelNo, byte voltage)
        {
            // Channel and voltage are written into Param1 and Param2 as raw bytes, with none of
            // the offsets VendXy applies.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)REQUEST.PROGRAM_VOLTAGE, 0x00, 0x00, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            message[5] = channelNo;
            message[6] = voltage;
            Log.Info("Sending SetMotorVoltage message");
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Statuses counted as ready for a new command: READY plus INVALID_CHANNEL_REQUESTED,
        /// FAULT_IN_485_BUS, FAULT_IN_PRODUCT_DETECTOR, THERMOMETER_DISCONNECTED,
        /// WAITING_FOR_PRODUCT_REMOVAL and PRODUCT_EXPIRED_DUE_TO_TEMPERATURE.
        /// </summary>
        private bool IsReady(STATUS status)
        {
            return status == STATUS.READY | status == STATUS.FAULT_IN_485_BUS | status == STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE | 
                   status == STATUS.FAULT_IN_PRODUCT_DETECTOR | status == STATUS.THERMOMETER_DISCONNECTED | status == STATUS.WAITING_FOR_PRODUCT_REMOVAL | 
                   status == STATUS.INVALID_CHANNEL_REQUESTED ;
        }

        /// <summary>
        /// Polls status with a 500 ms reply timeout until the deadline. IN_PROCESS sleeps 100 ms
        /// and polls again; any other status, fault codes included, returns at once, and a timeout
        /// simply polls again. Protocol violations are tolerated three times: retryCount is tested
        /// before it is decremented, so the fourth violation, seeing 0, rethrows. Reaching the
        /// deadline throws TimeoutException.
        /// </summary>
        private void WaitTillReady(byte deviceAddress, int timeout)
        {
            var timeoutTime = DateTime.Now.AddMilliseconds(timeout);
            var retryCount = 3;
            while (DateTime.Now < timeoutTime)
            {
                try
                {
                    var status = RequestStatus(deviceAddress, MESSAGE_SEND_DELAY);
                    if (status == (byte)JofemarV3Tools.STATUS.IN_PROCESS)
                    {
                        Log.Debug("IN_PROCESS, continuing to WaitTillReady");
                        Thread.Sleep(100);
                        continue;
                    }
                    Log.Info("Ready for command");
                }
                catch (ProtocolViolationException error)
                {
                    Log.Error("Error, protocol violation", error);
                    if (retryCount-- <= 0) throw;
                    Log.Error("Retry status request...");
                    continue;
                }
                catch (TimeoutException)
                {
                    Log.Debug("Timeout waiting for status... may be busy");
                    continue;
                }
                return;
            }
            throw new TimeoutException("Timed out waiting for machine to become responsive");
        }

        /// <summary>
        /// Toggle the power to 220VAC to the 3 external cabinet teperature controllers and compressor of the machine.
        /// The internal elaboration card has a R.C. Low-pass filter therefore it has to wait some seconds to reset the magnetic contailners. 
        /// </summary>
        /// <param name="deviceAddress">Address of the machine to reset</param>
        public void Reset(byte deviceAddress)
        {
            // Blocking form of StartReset. It joins the background wait thread StartReset started,
            // then rethrows any exception that thread recorded, clearing the field first so a
            // later call does not see it again. The background wait does not throw on timeout, so
            // this returns normally after 60 s without Idle.
            StartReset(deviceAddress);
            _waitCommandThread.Join();
            var ex = _commandWaitException;
            _commandWaitException = null;
            if (ex != null)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Waits up to 60 s for the machine to stop reporting IN_PROCESS, sends 'R' and sets
        /// Resetting. It then returns while a background thread polls status for up to 60 s.
        /// HandleReady or HandleVendingFault turns Resetting into Idle and raises reset-complete,
        /// which ends that poll.
        /// </summary>
        public void StartReset(byte deviceAddress)
        {
            Log.Debug("StartReset");
            WaitTillReady(deviceAddress, 60000);
            //Reset it
            TriggerReset(deviceAddress);
            DispenseTransition(deviceAddress, DispenseState.Resetting);
            YieldTillIdleOrTimeoutAsync(deviceAddress, 60000);
        }

        /// <summary>
        /// send reset to JofemarV3
        /// </summary>
        /// <param name="deviceAddress">Machine address</param>
        private void TriggerReset(byte deviceAddress)
        {
            // No readiness wait happens here. StartReset waits before calling it; DownMachine does
            // not.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'R', 0xff, 0xff, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.InfoFormat("Sending Reset message to device {0:X2}", deviceAddress);
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }


        /// <summary>
        /// Re-deliver last vended product
        /// </summary> 
        /// <param name="deviceAddress">Target machine</param>
        public void Redeliver(byte deviceAddress)
        {
            // Once the machine is ready (up to 60 s), the state is set to Vending with
            // _multiDispense true before the command goes out, so the next ready status moves to
            // Dropped rather than InProgress. If the send throws, the state stays Vending.
            WaitTillReady(deviceAddress, 60000);
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)REQUEST.REDELIVER, 0xff, 0xff, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.InfoFormat("Sending Redeliver message to device {0:X2}", deviceAddress);
            _multiDispense = true;
            DispenseTransition(deviceAddress, DispenseState.Vending);
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Program a global setting
        /// </summary>
        /// <param name="deviceAddress">The device to program</param>
        /// <param name="setting">Global program setting</param>
        /// <param name="value">Number relevant to the setting requested</param>
        public void Program(byte deviceAddress, ProgramSetting setting, int value)
        {
            // Waits at most 5 s for the machine to leave IN_PROCESS; if it does not,
            // TimeoutException propagates before anything is sent.
            WaitTillReady(deviceAddress, 5000);

            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'P', 0x00, 0x80, 0x00, 0x00, (byte)ETX };
            message[5] = (byte)setting;
            message[3] = deviceAddress;


            // Param2 is an offset byte. AbandonToStandby sends value − 1 + 0x81, so 1 minute gives
            // 0x81 and 5 minutes give 0x85. TakenToStandby sends value − 15 + 0x8F, so 15 seconds
            // give 0x8F and 30 seconds give 0x9E. Under default unchecked arithmetic, results
            // outside the byte range wrap.
            byte adjustedValue;
            switch (setting)
            {
                case ProgramSetting.AbandonToStandby:
                    adjustedValue = (byte)(value - 1 + 0x81);
                    message[6] = adjustedValue;
                    Log.InfoFormat("Programming setting '{0}' to ${1:X2} [{2} minutes]", setting, adjustedValue, value);
                    break;
                case ProgramSetting.TakenToStandby:
                    adjustedValue = (byte)(value - 15 + 0x8f);
                    message[6] = adjustedValue;
                    Log.InfoFormat("Programming setting '{0}' to ${1:X2} [{2} seconds]", setting, adjustedValue, value);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("setting");
            }
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Turn off the compressor for all of the cabinet temperature lop controllers.
        /// </summary>
        /// <param name="deviceAddress">Machine address</param>
        public void CutChiller(byte deviceAddress)
        {
            // Same 'P' request as Program, with Param1 'T' and the 0x80 Param2 left as it is.
            // Unlike Program, it does not wait for the machine to be ready.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'P', (byte)'T', 0x80, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.Info("Sending CutChiller message");
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Return the temperature of the thermometer °C
        /// </summary>
        /// <param name="deviceAddress">Machine address</param>
        public double ReadTemp(byte deviceAddress)
        {
            // A 'C' query with Param1 't'. The reply must have type 'C' and Param1 't', otherwise
            // ProtocolViolationException is thrown with the received bytes. The five ASCII
            // characters from index 4 are parsed by double.Parse under the current culture, which
            // throws FormatException on text it cannot parse.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'C', (byte)'t', 0xff, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.Info("Sending ReadTemp message");
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'t')
            {
                var error = "Unexpected response to Check Temp" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }
            return double.Parse(Encoding.ASCII.GetString(_response, (int)ResponseIndex.Param2, 5));
        }

        /// <summary>
        /// Read version of the program
        /// </summary>
        /// <param name="deviceAddress">Machine address to program</param>
        public string ReadVersion(byte deviceAddress)
        {
            // Same query pattern with Param1 'P'. The version is the eight characters from index
            // 4, with trailing whitespace trimmed.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'C', (byte)'P', 0xff, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.Info("Sending Check Program Version");
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'P')
            {
                var error = "Unexpected response to Check Program Version" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }
            return Encoding.ASCII.GetString(_response, (int)ResponseIndex.Param2, 8).TrimEnd();
        }

        #region Automap methods

        /// <summary>
        /// See if a given channel is present
        /// </summary>
        /// <param name="deviceAddress">Machine address to test</param>
        /// <param name="channel">Tray+channel to test tray = X0-X9</param>
        /// <returns>The status of the channel</returns>
        public CHANNEL_STATUS DetectChannel(byte deviceAddress, byte channel)
        {
            // Param2 carries the tray/channel code built by CheckChannel. The packet reply gets a
            // 5 s wait instead of the default.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)REQUEST.CHECK, (byte)'C', 0x00, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            message[6] = channel;
            Log.InfoFormat("Sending detect channel device = ${0:X2} channel = {1}", deviceAddress, channel);
            SendMessage(message, RESPONSE_TYPE.PACKET, 5000);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'C')
            {
                var error = "Unexpected response to Check Channel Presence" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }

            var result = _response[(int)ResponseIndex.Param2];
            // Any letter other than 'D', 'C' or 'A' throws ProtocolViolationException, which
            // CheckChannel treats as one failed attempt.
            switch (result)
            {
                case (byte) 'D':
                    return CHANNEL_STATUS.UNKNOWN;
                case (byte)'C':
                    return CHANNEL_STATUS.CONNECTED;
                case (byte)'A':
                    return CHANNEL_STATUS.EMPTY;
                default:
                    throw new ProtocolViolationException("Unknown channel status = " + (char)result);
            }
        }

        /// <summary>
        /// Read detailed fault status codes
        /// </summary>
        /// <param name="deviceAddress">Machine address</param>
        public IEnumerable<char> ReadFaultCodes(byte deviceAddress)
        {
            // An iterator: the query is sent only when enumeration starts, and again on every new
            // enumeration. It yields each byte from index 4 as a character, stopping at the first
            // '0' or three bytes before the end of the reply. For example, a reply carrying '5',
            // '7', '0' yields '5' and '7'.
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'C', (byte)'S', 0xff, 0x00, 0x00, (byte)ETX };
            message[3] = deviceAddress;
            Log.InfoFormat("Sending Check: ReadFaultCodes device=${0:X2}", deviceAddress);
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'S')
            {
                var error = "Unexpected response to Check fault codes" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }
            for (var readIndex = (int)ResponseIndex.Param2; readIndex < _responseLength - 3; readIndex++)
            {
                //Stop at '0'
                if (_response[readIndex] == 0x30) break;
                yield return (char)_response[readIndex];
            }
        }

        /// <summary>
        /// Set the vending light on/off
        /// </summary>
        /// <param name="deviceAddress">Machine address to progam</param>
        /// <param name="lightOn">true=on, false=off</param>
        public void SetLight(byte deviceAddress, bool lightOn)
        {
            // Waits up to 5 s for the machine to leave IN_PROCESS; if that fails, the method
            // returns quietly without sending. Param1 is 0x81 for on and 0x80 for off. Send
            // failures are logged, not thrown, and the 500 ms pause follows any send attempt.
            // Callers such as ConfirmCommunication and DownMachine therefore never get an
            // exception from here.
            try
            {
                WaitTillReady(deviceAddress, 5000);
            }
            catch (Exception ex)
            {
                Log.Info("Failed waiting for machine to become responsive. Can't turn on light", ex);
                return;
            }
            try
            {
                byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0x00, (byte)'L', 0x00, 0xff, 0x00, 0x00, (byte)ETX };
                message[3] = deviceAddress;
                message[5] = lightOn ? (byte)0x81 : (byte)0x80;
                Log.Info("Sending SetLight message");
                SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            }
            catch(Exception e)
            {
                Log.Error("Failed to set the light", e);
            }
            Thread.Sleep(MESSAGE_SEND_DELAY);
        }

        /// <summary>
        /// Fired when a map status event occurs
        /// </summary>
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

        /// <summary>
        /// Handler exceptions are logged and dropped, so a failing listener cannot stop AutoMap
        /// partway through.
        /// </summary>
        private void OnMapEvent(MapStatus mapStatus, MapInfo mapInfo)
        {
            if (_mapStatusEvent != null)
            {
                var e = new MapStatusArgs(mapStatus, mapInfo);
                try
                {
                    _mapStatusEvent(this, e);
                }
                catch(Exception err)
                {
                    Log.Error("Ignoring exception thrown in mapeventstatus handler", err);
                }
            }
        }

        /// <summary>
        /// Obtain actual physical coil from logical map (if already mapped)
        /// </summary>
        /// <param name="deviceAddress">Machine address to get coil for</param>
        /// <param name="logicalTray">Logical tray to get coil for</param>
        /// <returns>null if not yet mapped</returns>
        public byte? PhysicalTray(byte deviceAddress, byte? logicalTray)
        {
            // Reads the tray byte of a logical tray's first coil, logicalTray × 10 + 1; for
            // example, logical tray 2 reads coil 21. A null input gives null, which AutoMap takes
            // to mean scan every tray.
            if (!logicalTray.HasValue) return null;
            return _connections[deviceAddress].Map[(logicalTray.Value * 10) + 1][0]; //Pick up first mapped coil for tray pair
        }

        /// <summary>
        /// Trays below 20 count as real. AutoMap writes 20 into both bytes of every coil it could
        /// not map, so that marker fails this check.
        /// </summary>
        private bool ValidJofemarTray(int jofemarTrayNumber)
        {
            return jofemarTrayNumber < ValidJofemarTrayNumber;
        }

        /// <summary>
        /// Fetch the valid coils
        /// </summary>
        /// <param name="deviceAddress">Machine address</param>
        /// <returns> Coils and their channels in string format</returns>
        public IDictionary<string, string> FetchValidCoils(byte deviceAddress)
        {
            // Returns coil index → channel byte, both as decimal strings, for every coil from 1
            // upward whose tray byte is below 20; row 0 is never read. currentTray is computed
            // only for the log line.
            Log.InfoFormat("::FetchValidCoils(deviceAddress = 0x{0:x}", deviceAddress);
            var coilList = new Dictionary<string, string>();
            byte[][] pdcMap = _connections[deviceAddress].Map;
            int mapLength = pdcMap.GetLength(0);
            Log.Debug("tray length:(" + mapLength + ")");
            for (var idx = MIN_COIL_INDEX; idx < mapLength; idx++)
            {
                var currentTray = ((idx - 1) / DENOMINATOR_TRAY).ToString();
                var tray = pdcMap[idx][0];
                var machMap = pdcMap[idx][1];
                if (!ValidJofemarTray(tray))
                {
                    continue;
                }

                Log.Debug("Current Tray:" + currentTray + "->Add coil " + idx + " and channel " + machMap + " to dictionary");
                coilList.Add(idx.ToString(), machMap.ToString());
            }
            return coilList;
        }

        private const int MIN_COIL_INDEX = 1;
        private const int VALID_JOFEMAR_TRAY = 20;
        private const int ValidJofemarTrayNumber = VALID_JOFEMAR_TRAY;
        private const int DENOMINATOR_TRAY = 10;

        /// <summary>
        /// Lazy iterator: nothing is logged or read until it is enumerated. Each mapped coil yields
        /// its system coil number, its logical tray (idx − 1) / 10, and its machine tray and
        /// channel. For example, coil 15 on address 0x82 becomes "115" in logical tray "1".
        /// </summary>
        public IEnumerable<JofemarCoil> FetchCoils(byte deviceAddress)
        {
            Log.InfoFormat("::FetchCoils(deviceAddress = 0x{0:x}", deviceAddress);
            byte[][] pdcMap = _connections[deviceAddress].Map;
            int mapLength = pdcMap.GetLength(0);
            Log.Debug("tray length:(" + mapLength + ")");
            for (var idx = MIN_COIL_INDEX; idx < mapLength; idx++)
            {
                var currentTray = ((idx - 1)/ DENOMINATOR_TRAY).ToString();
                var tray = pdcMap[idx][0];
                var machMap = pdcMap[idx][1];
                if (!ValidJofemarTray(tray))
                {
                    continue;
                }
                Log.Debug("Current Tray:" + currentTray + "->Add coil " + idx + " and channel " + machMap + " to dictionary");
                yield return new JofemarCoil
                    {
                        CoilNumber = this.LocalCoil2CoilNumber(deviceAddress, idx), 
                        TrayID = currentTray,
                        DeviceAddress = deviceAddress,
                        JofemarChannel = machMap,
                        JofemarTray = tray,
                    };
            }
        }

        /// <summary>
        /// Fetch the valid trays
        /// </summary>
        /// <param name="deviceAddress">Machine address</param>
        /// <returns> List of trays in string format</returns>
        public IEnumerable<string> FetchValidTrays(byte deviceAddress)
        {
            // Collects distinct logical tray numbers as strings for coils whose tray byte is below
            // 20. The tray is idx / 10 by integer division, so coil 9 counts as tray "0" and coils
            // 10 to 19 as tray "1".
            Log.InfoFormat("::FetchValidTrays(deviceAddress = 0x{0:x}", deviceAddress);
            var trayList = new List<string>();
            byte[][] pdcMap = _connections[deviceAddress].Map;
            int mapLength = pdcMap.GetLength(0);
            Log.Debug("Coils in map:(" + mapLength + ")");
            for (var idx = MIN_COIL_INDEX; idx < mapLength; idx++)
            {
                var currentTray = Convert.ToString(Math.Floor(Convert.ToDecimal(idx / DENOMINATOR_TRAY)), CultureInfo.CurrentCulture);
                var jofemarTrayNumber = pdcMap[idx][0]; 
                if (!ValidJofemarTray(jofemarTrayNumber) || (trayList.Contains(currentTray)))
                {
                    continue;
                }
                Log.Debug("idx:" + idx + " jofemartray:" + pdcMap[idx][0] + " motor:" + pdcMap[idx][1] + ")");
                Log.Debug("Add Tray:floor(" + idx + "/" + DENOMINATOR_TRAY + ")=(" + currentTray +") to list");
                trayList.Add(currentTray);
            }
            return trayList;
        }

        /// <summary>
        /// Perform an 'automatic' mapping
        /// </summary>
        /// <param name="deviceAddress">Jofemar device address</param>
        /// <param name="logicalTray">[optional] Map a single specific logical tray (-1 = all)</param>
        public void AutoMap(byte deviceAddress, int? logicalTray = null)
        {
            const int MAX_TRAYS = 12;
            const int MAX_CHANNELS = 10; //7 Rotomo, 5 Siemens, 10 Jofemar
            const int MAX_COILS = 100;
            // Null or −1 means all trays. Any other value selects one logical tray, which
            // PhysicalTray translates through the current map, so mapping a single tray needs an
            // existing map.
            byte? requestedTray = (logicalTray.HasValue && logicalTray.Value != -1) ? (byte?)logicalTray.Value : null;
            Log.InfoFormat("::Automap(deviceAddress = 0x{0:X2})", deviceAddress);
            // One list of (tray, channel) pairs for each tray that answered, newest tray first.
            var existingChannels = new List<List<Tuple<byte, byte>>>();
            var mapInfo = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81,
            };
            // A single mapInfo instance is mutated and raised again for each Checking event, so
            // handlers that keep the reference see later values.
            OnMapEvent(HardwareInterfaces.MapStatus.Begin, mapInfo);
            var totalValidTraysTrayMapped = 0;
            var totalChannelsMapped = 0;
            byte? physicalTray = PhysicalTray(deviceAddress, requestedTray);
            bool retry;
            const int RETRY_TIME = 3;
            // Scans physical trays 1 to 12, or only the one physical tray when a single tray is
            // requested.
            for (var tray = physicalTray ?? (byte)1; tray <= (physicalTray ?? MAX_TRAYS); tray++)
            {
                var detectedChannels = new List<Tuple<byte, byte>>();
                bool skipTray = false;
                int retryCount = RETRY_TIME;
                // Scans channels 0–9. When CheckChannel returns false the same channel is probed
                // again; true advances to the next. skipTray, set by the checker, ends the tray
                // early.
                for (byte channel = 0; channel < MAX_CHANNELS & !skipTray;)
                {
                    mapInfo.EventID = VMSEventType.UNKNOWN_EVENT;
                    mapInfo.EventName = "";
                    mapInfo.Coil = "";

                    mapInfo.Tray = tray;
                    mapInfo.Channel = channel;

                    Log.InfoFormat("Automap checking TRAY={0} CHANNEL={1}", tray, channel);
                    OnMapEvent(HardwareInterfaces.MapStatus.Checking, mapInfo);

                    retry = !CheckChannel(deviceAddress, tray, channel, detectedChannels, ref skipTray, ref retryCount);
                    if (retry) continue;

                    ++channel;
                }
                if (detectedChannels.Count == 0) continue;

                // Inserting at 0 reverses the order: after trays 1, 2 and 3 answer, the list is
                // [3, 2, 1], so logical tray 1 (coils 11–20) is filled from the highest physical
                // tray found. Trays with no channel are left out, so if only trays 2 and 5 answer,
                // the list is [5, 2].
                existingChannels.Insert(0, detectedChannels); //Rebuild list with last content first
                ++totalValidTraysTrayMapped;
                totalChannelsMapped += detectedChannels.Count;
            }
            // All-tray mode starts a new 100-row table, leaving row 0 null. Single-tray mode edits
            // the current map in place, so coils of other trays keep their old entries.
            var controlMap = (requestedTray == null) 
                ? new byte[MAX_COILS][] 
                : _connections[deviceAddress].Map;
            mapInfo = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81
            };
            // Coil n belongs to logical tray (n − 1) / 10 and channel slot (n − 1) % 10 + 1: coil
            // 11 is tray 1 slot 1, coil 20 is tray 1 slot 10, and coil 10 is tray 0 slot 10. Slot
            // k takes the k-th detected channel of that tray, so gaps in the physical channels
            // close up. Coils 1–10 in all-tray mode, and slots beyond the channels found, get {20,
            // 20}.
            for (var coilNumber = 1; coilNumber < MAX_COILS; coilNumber++)
            {
                var thisTray = (coilNumber - 1) / 10;
                var thisChannel = (coilNumber - 1) % 10 + 1;
                List<Tuple<byte, byte>> trayChannels = null;
                if (requestedTray != null)
                {
                    //Just map a specific tray
                    if (thisTray != requestedTray.Value) continue;
                    trayChannels = existingChannels.Count > 0 ? existingChannels[0] : null;
                }
                else if ((thisTray > 0) & (thisTray <= existingChannels.Count))
                {
                    trayChannels = existingChannels[thisTray - 1];
                }
                if (trayChannels != null && thisChannel != 0 &&
                    thisChannel <= trayChannels.Count)
                {
                    var trayChannel = trayChannels[thisChannel - 1];
                    controlMap[coilNumber] = new[] {trayChannel.Item1, trayChannel.Item2};
                    mapInfo.Tray = controlMap[coilNumber][0];
                    mapInfo.Channel = controlMap[coilNumber][1];
                    mapInfo.Coil = coilNumber.ToString();
                    OnMapEvent(HardwareInterfaces.MapStatus.Map, mapInfo);
                }
                else
                {
                    controlMap[coilNumber] = new byte[] {20, 20};
                }
            }
            // The new map is stored before the write, so it stays in memory even when
            // WriteControlMap fails; the failure is only reported through the WriteMapError event.
            _connections[deviceAddress].Map = controlMap;
            var success = false;
            try
            {
                _connections[deviceAddress].WriteControlMap();
                success = true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to write map", ex);
            }
            mapInfo = new MapInfo
                                 {
                                     MachineVersion = _programVersion[deviceAddress],
                                     MachineNumber = deviceAddress - 0x81,
                                     TotalTraysMapped = totalValidTraysTrayMapped,
                                     TotalChannelsMapped = totalChannelsMapped
                                 };
            // WriteMap or WriteMapError, then End, both carrying the tray and channel totals
            // counted during the scan.
            OnMapEvent(success ? HardwareInterfaces.MapStatus.WriteMap : HardwareInterfaces.MapStatus.WriteMapError, mapInfo);
            OnMapEvent(HardwareInterfaces.MapStatus.End, mapInfo);
        }

        /// <summary>
        /// Check a single channel and update map/trigger events
        /// </summary>
        private bool CheckChannel(byte deviceAddress, byte tray, byte channel, List<Tuple<byte, byte>> detectedChannels, ref bool skipTray, ref int retryCount)
        {
            var channelStatus = CHANNEL_STATUS.UNKNOWN;
            // Each of the MAP_CHANNEL_MAX_RETRIES attempts can wait up to 5 s. If all of them
            // time out, the timeout is thrown. Other failures leave the status UNKNOWN, and it is
            // reported as an invalid channel.
            for (var retry = 0; retry < MAP_CHANNEL_MAX_RETRIES; retry++)
            {
                try
                {
                    // The channel code is (tray + 10) × 10 + channel; for example, tray 1 channel
                    // 0 gives 110 and tray 12 channel 9 gives 229.
                    channelStatus = DetectChannel(deviceAddress, (byte)((tray + 10) * 10 + channel));
                    break;
                }
                catch (Exception ex)
                {
                    Log.Debug("Fail/retry DetectChannel " + ex.Message, ex);
                    if (ex is TimeoutException && retry == MAP_CHANNEL_MAX_RETRIES - 1) throw;
                }
            }

            // skipTray is cleared and the method returns true on every path that does not throw,
            // so with this checker AutoMap probes each channel once. retryCount is not used here.
            skipTray = false; //Default;
            MapInfo mapInfo = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81,
                EventID = VMSEventType.UNKNOWN_EVENT,
                EventName = "",
                Coil = "",
                Tray = tray,
                Channel = channel
            };
            switch (channelStatus)
            {
                case CHANNEL_STATUS.UNKNOWN:
                    // An unreadable channel is reported but not added, so later channels on the
                    // same tray shift into lower slots of the map.
                    OnMapEvent(HardwareInterfaces.MapStatus.InvalidChannel, mapInfo);
                    break; //Keep detecting
                case CHANNEL_STATUS.CONNECTED:
                case CHANNEL_STATUS.EMPTY:
                    detectedChannels.Add(new Tuple<byte, byte>(tray, channel));
                    OnMapEvent(HardwareInterfaces.MapStatus.ValidTrayChannel, mapInfo);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unknown channel status " + channelStatus);
            }
            return true;
        }

        /// <summary>
        /// Check if vend pipette for a given channel is present via non-vending vendxy for 2d.13
        /// </summary>
        private bool CheckChannelByVend(byte deviceAddress, byte tray, byte channel, List<Tuple<byte, byte>> detectedChannels, ref bool skipTray, ref int retryCount)
        {
            var mapInfo = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81,
                EventID = VMSEventType.UNKNOWN_EVENT,
                EventName = "",
                Coil = "",
                Tray = tray,
                Channel = channel
            };
            // Issues a single vend, not a multi-dispense, to the tray and channel; the status the
            // machine then reports decides the outcome below.
            VendXy(deviceAddress, tray, channel, false);
            //Poll vendxy for non-busy staus
            STATUS? vendStatus = null;
            // Polls status with a 1 s timeout. Each timeout uses up one of 50 attempts: the first
            // 49 raise Spinning and poll again, and the 50th raises ErrorAbort and throws. Any
            // status reply, IN_PROCESS included, ends the loop.
            var retryBusyCount = 50;
            while (!vendStatus.HasValue) 
            { 
                try
                {
                    vendStatus = (STATUS)RequestStatus(deviceAddress, 1000);
                }
                catch (TimeoutException)
                {
                    retryBusyCount--;
                    if (retryBusyCount > 0) 
                    {
                        OnMapEvent(HardwareInterfaces.MapStatus.Spinning, mapInfo);
                        //Busy, watch status again
                        Log.Info("Tools busy... poll status again");
                        continue;
                    }
                    OnMapEvent(HardwareInterfaces.MapStatus.ErrorAbort, mapInfo); 
                    throw new Exception("Jofemar communication down"); 
                }
            }
            Log.Info("VendXy Status: " + vendStatus);
            // The event ID comes from the table, or is the raw status byte cast to the event type
            // when the status has no entry.
            if (_mapStatusCode.ContainsKey(vendStatus.Value))
            {
                mapInfo.EventID = _mapStatusCode[vendStatus.Value];
                mapInfo.EventName = vendStatus.ToString();
            }
            else
            {
                mapInfo.EventID = (VMSEventType)vendStatus.Value;
                mapInfo.EventName = vendStatus.ToString();
            }
            // READY, EMPTY_CHANNEL, FAULT_IN_485_BUS and PRODUCT_EXPIRED_DUE_TO_TEMPERATURE accept
            // the channel. INVALID_TRAY_REQUESTED sets skipTray, so AutoMap leaves the tray.
            // INVALID_CHANNEL_REQUESTED and NO_CHANNEL_DETECTED reject only this channel.
            switch (vendStatus)
            {
                case STATUS.READY:
                case STATUS.EMPTY_CHANNEL:
                case STATUS.FAULT_IN_485_BUS:
                case STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE:
                    Log.InfoFormat("Adding valid chanTRAY={0} CHANNEL={1}", tray, channel);
                    detectedChannels.Add(new Tuple<byte, byte>(tray, channel));
                    OnMapEvent(HardwareInterfaces.MapStatus.ValidTrayChannel, mapInfo); //System passed this test
                    break; //continue to next channel
                case STATUS.INVALID_TRAY_REQUESTED:
                    if (detectedChannels != null) Log.ErrorFormat("Discarding already detected channels on missing tray!");
                    Log.InfoFormat("Invalid tray #{0}, skipping", tray);
                    skipTray = true; 
                    OnMapEvent(HardwareInterfaces.MapStatus.InvalidTray, mapInfo);
                    break;
                case STATUS.INVALID_CHANNEL_REQUESTED: 
                case STATUS.NO_CHANNEL_DETECTED:
                    Log.Info("No channel " + channel + " on tray " + tray);
                    OnMapEvent(HardwareInterfaces.MapStatus.InvalidChannel, mapInfo);
                    break;
                case STATUS.IN_PROCESS:
                case STATUS.FAULT_IN_ELEVATOR_MOTOR:
                case STATUS.FAULT_IN_ELEVATOR_BELT:
                case STATUS.FAULT_IN_PHOTOTRANSISTORS:
                default:
                    // Any other status retries through the shared retryCount. While it is above
                    // zero, the method waits 3 s, raises ErrorWillRetry, waits 3 s more,
                    // decrements the count and returns false, so AutoMap probes the same channel
                    // again. At zero it raises ErrorFailed, restores the count to 3 for later
                    // channels and returns true. With AutoMap's starting value of 3, a channel
                    // gets four probes.
                    if (retryCount <= 0)
                    {
                        Log.Info("Exceeded retries; No channel " + channel + " on tray " + tray);
                        Log.Info("Skipping ");
                        OnMapEvent(HardwareInterfaces.MapStatus.ErrorFailed, mapInfo);
                        retryCount = MAP_CHANNEL_MAX_RETRIES;
                    }
                    else
                    {
                        Log.Error("Ignoring status " + vendStatus + " detected during automap process. Retrying.");
                        Thread.Sleep(3000);
                        OnMapEvent(HardwareInterfaces.MapStatus.ErrorWillRetry, mapInfo);
                        Thread.Sleep(3000);
                        --retryCount;
                        return false;
                    }
                    break;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Vend an item as specified by the coil/tray mapped
        /// </summary>
        /// <param name="deviceAddress">Jofemar device address</param>
        /// <param name="coil">Coil number to vend</param>
        /// <param name="multiDispense">True = multiple dispense cycle</param>
        public void VendItem(byte deviceAddress, int coil, bool multiDispense)
        {
            // The unreduced coil goes into _vendingCoil for event texts. The map row is chosen by
            // coil % 100, so coil 215 reads row 15.
            _vendingCoil = coil;
            _multiDispense = multiDispense;
            coil %= 100;
            Log.Debug("Retrieving map config for MachineID: " + deviceAddress + " And coil " + coil);
            var items = _connections[deviceAddress].Map[coil];

            _vendingTray = items[0];
            _vendingChannel = items[1];
            Log.Debug(string.Format("VendXY deviceAddress: ${0:X2} coil: {1} tray: {2} channel: {3}", deviceAddress, coil, _vendingTray, _vendingChannel));
            // If the machine is not responsive within 5 s, it is marked Down, a communication-down
            // event is raised and the exception is rethrown. The state becomes Vending only after
            // the machine is ready.
            try
            {
                WaitTillReady(deviceAddress, 5000);
            }
            catch (Exception)
            {
                DispenseTransition(deviceAddress, DispenseState.Down);
                ReportMachineCommsDown(deviceAddress);
                throw;
            }
            DispenseTransition(deviceAddress, DispenseState.Vending);
            try
            {
                // With an oven and a non-zero CookTime, the vend runs inside the oven's CookVend.
                // That call receives whole seconds (CookTime / 1000 by integer division) and a
                // callback that issues VendXy; otherwise VendXy is sent directly.
                if (_oven == null || CookTime == 0)
                {
                    VendXy(deviceAddress, _vendingTray, _vendingChannel, multiDispense);
                }
                else
                {
                    _oven.CookVend(CookTime/1000, CoolDownTime/1000, deviceAddress, coil.ToString(CultureInfo.InvariantCulture),
                                   (address, location) => VendXy(deviceAddress, _vendingTray, _vendingChannel, multiDispense), address => { }); 
                }
            }
            catch(ProtocolViolationException ex)
            {
                // Only ProtocolViolationException is caught here, and it moves the machine to
                // Error. A TimeoutException from VendXy propagates and leaves the state at
                // Vending.
                Log.Error("Protocol exception during VendXY " + ex.Message, ex);
                DispenseTransition(deviceAddress, DispenseState.Error);
            }
        }

        /// <summary>
        /// Issue a low level vend command (this must respect the wait ready state machine)
        /// May be used by automap subprocess
        /// </summary>
        /// <param name="deviceAddress">Jofemar device address</param>
        /// <param name="tray">Tray to vend from</param>
        /// <param name="channel">Channel to vend from</param>
        /// <param name="multiDispense">True = multiple dispense cycle</param>
        public int VendXy(byte deviceAddress, byte tray, byte channel, bool multiDispense)
        {
			// Tray goes into Param1 as 0x8A + tray and channel into Param2 as 0x80 + channel; for
			// example, tray 1 channel 3 sends 0x8B, 0x83. Convert.ToByte throws OverflowException
			// when a sum exceeds 255. Code page 28591 turns each char below 256 into the byte of
			// the same value. There is no readiness wait or state change here; callers handle
			// both.
			char[] message = { STX, '0', '0', (char)0x00, (multiDispense ? (char)'M' : (char)'V'), (char)0x00, (char)0x00, (char)0x00, (char)0x00, ETX };
			var messageBytes = Encoding.GetEncoding(28591).GetBytes(message);
            messageBytes[3] = deviceAddress;
            messageBytes[5] = Convert.ToByte(0x8a + tray);
            messageBytes[6] = Convert.ToByte(0x80 + channel);
            Log.Info("Sending VendXY message");
            SendMessage(messageBytes, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            return -999;
        }


        /// <summary>
        /// End dispense of multidispense vending cycle
        /// </summary>
        /// <param name="deviceAddress">Jofemar device address</param>
        public int EndMultiDispense(byte deviceAddress)
        {
            // 'M' with 0x80 in both parameters. The same one-to-one char-to-byte encoding as
            // VendXy turns the address char back into the address byte.
            char[] message = { STX, '0', '0', (char)0x00, (char)'M', (char)0x80, (char)0x80, (char)0x00, (char)0x00, ETX };
            message[3] = (char)deviceAddress;
            Log.Info("Sending Multiple-Dispense-End message");
            SendMessage(Encoding.GetEncoding(28591).GetBytes(message), RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            return -999;
        }

        //Response buffering
        /// <summary>
        /// Outstanding request wait
        /// </summary>
        private readonly AutoResetEvent _waitResponse = new AutoResetEvent(false);
        /// <summary>
        /// Response to outgoing request
        /// </summary>
        private readonly byte[] _response = new byte[0x80];
        /// <summary>
        /// Outstanding request
        /// </summary>
        private byte[] _request;

        /// <summary>
        /// Background command wait thread
        /// </summary>
        private Thread _waitCommandThread;
        /// <summary>
        /// Exception thrown by background request thread
        /// </summary>
        private Exception _commandWaitException;

        /// <summary>
        /// Transmit a message to the Jofemar and wait for the requested response
        /// </summary>
        /// <param name="message">Complete message to send</param>
        /// <param name="responseType">Type of response expected</param>
        /// <param name="msecTimeout">Timeout in milliseconds</param>
        /// <param name="maxRetries">Maximum number of retries if send issues occur</param>
        private void SendMessage(byte[] message, RESPONSE_TYPE responseType, int msecTimeout, int maxRetries =3)
        {
            // The port lock serializes requests from every thread and machine, because the receive
            // path holds only one pending request, one state and one _response. Stale input is
            // discarded once, before the first attempt.
            lock (_controlPort)
            {
                _controlPort.DiscardInBuffer();  //flush responses
                for (var retry = 0; retry < maxRetries; retry++)
                {
                    // _request is the frame without its two checksum bytes and ETX. The receive
                    // path compares its type byte with the type byte of an incoming packet.
                    _request = new byte[message.Length - 3];
                    Array.Copy(message, _request, _request.Length);
                    // The 8-bit sum of _request, STX included, is sent as two bytes, each with one
                    // nibble forced high. sum | 0xF0 keeps the low nibble and sum | 0x0F keeps the
                    // high nibble, so a sum of 0x3A goes out as 0xFA, 0x3F.
                    var calculatedChecksum = CalculateCheckSum(_request);
                    var check1 = (byte)(calculatedChecksum | Convert.ToByte(0xf0));
                    var check2 = (byte)(calculatedChecksum | Convert.ToByte(0x0f));
                    message[message.Length - 3] = check1;
                    message[message.Length - 2] = check2;
                    
                    // When less than 500 ms have passed since the last write, the send sleeps for
                    // the elapsed time it measured; for example, 120 ms elapsed gives a 120 ms
                    // pause.
                    var msTimeSinceLastTx = (int)((DateTime.Now.Ticks - _lastMessageSent)/TimeSpan.TicksPerMillisecond);
                    if ((msTimeSinceLastTx > 0) && (msTimeSinceLastTx < MESSAGE_SEND_DELAY))
                    {
                        Log.Info(string.Format("Pausing Send for [{0}]ms", msTimeSinceLastTx));
                        Thread.Sleep(msTimeSinceLastTx);
                    }
                    // A closed port is reopened on each attempt. A failed reopen is only logged,
                    // and the Write below then throws.
                    if (!_controlPort.IsOpen)
                    {
                        Log.Error("COM Port Closed. Attempting to Reopen");
                        try
                        {
                            _controlPort.Open();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Caught Exception in SendMessage attempting to reopen COM Port:", ex);
                        }
                    }
                    //Prime wait before sending, since response might race ahead (shotstop/remote)
                    switch (responseType)
                    {
                        case RESPONSE_TYPE.ACK_NAK_ONLY:
                            RequestTransition(REQ_STATE.WAIT_ACK);
                            break;
                        case RESPONSE_TYPE.PACKET:
                            RequestTransition(REQ_STATE.WAIT_PACKET);
                            break;                       
                        default:
                            throw new ArgumentOutOfRangeException("Unknown responseType" + responseType);
                    }
                    Log.DebugFormat("TX[{0}] {1} {2}", (REQUEST)_request[(int)RequestIndex.Type], Encoding.ASCII.GetString(message), BitConverter.ToString(message));
                    // Clears any signal left by a late reply to an earlier request, so the wait
                    // below ends only on a completion that follows this write.
                    _waitResponse.Reset();
                    _controlPort.Write(message, 0, message.Length);
                    _lastMessageSent = DateTime.Now.Ticks;
                    // A missing reply throws TimeoutException at once, without another attempt.
                    // For ACK_NAK_ONLY the first byte must be ACK or NAK, or
                    // ProtocolViolationException is thrown.
                    if(!_waitResponse.WaitOne(msecTimeout)) throw new TimeoutException("No response to request"); 
                    if (responseType == RESPONSE_TYPE.ACK_NAK_ONLY && _response[0] != ACK && _response[0] != NAK) throw new ProtocolViolationException("Vend failure... garbage response from Jofemar, RX:" + BitConverter.ToString(_response, 0, _responseLength)); 
                    
                    //Jofemar will reply with NAK when a communications issue is detected (mostly on long/slow runs of copyMap)
                    //In this special case, we want to see if NAK repeats, and re-issue the request a reasonable number of times before
                    //bailing out.
                    var responseToLog = responseType == RESPONSE_TYPE.ACK_NAK_ONLY ? 
                                            _response[0] == ACK ? "ACK" : "NAK"
                                        :   ((REQUEST)_response[(int)ResponseIndex.Type]).ToString();

                    Log.DebugFormat("RX[{0}] {1} {2}",
                                    responseToLog,
                                    Encoding.ASCII.GetString(_response, 0, _responseLength), 
                                    BitConverter.ToString(_response, 0, _responseLength));
                    // Any first byte other than NAK ends successfully. A NAK sends the frame
                    // again, and after maxRetries NAKs (3 by default) ProtocolViolationException
                    // is thrown.
                    if (_response[0] != NAK) 
                        return;
                    Log.Error("Retrying message " + BitConverter.ToString(_request, 0, _request.Length));
                }
                throw new ProtocolViolationException("All retransmissions failed with NAK");
            }
        }

        /// <summary>
        /// Add up the bytes in an address
        /// </summary>
        /// <param name="message">Message int bytes</param>
        /// <returns>Sum of all bytes excluding STX, ETX and checksum</returns>
        private static byte CalculateCheckSum(IEnumerable<byte> message)
        {
            // Byte addition wraps modulo 256; for example, 0xF0 + 0x20 gives 0x10.
            return message.Aggregate((byte)0, (current, t) => (byte)(current + t));
        }

        /// <summary>
        /// Copies the assembled bytes into _response, clears the assembly buffer, returns to IDLE
        /// and wakes SendMessage. It runs on the receive thread inside the buffer lock. Callers
        /// read _response after SendMessage returns, and the next completed reply overwrites it.
        /// </summary>
        private void CompleteRequest()
        {
            _responseLength = _messageIndex;
            Array.Copy(_messageBuffer, _response, _responseLength);
            Array.Clear(_messageBuffer, 0, _messageBuffer.Length);
            _messageIndex = 0;
            RequestTransition(REQ_STATE.IDLE);
            _waitResponse.Set();
        }

        /// <summary>
        /// Drops the byte just appended, by stepping the index back and zeroing the slot, so it
        /// does not become part of the reply.
        /// </summary>
        private void DiscardGarbage(string waitingFor)
        {
            Log.Error("Discarding unexpected data " + BitConverter.ToString(_messageBuffer, _messageIndex) + " waiting for " + waitingFor);
            _messageBuffer[--_messageIndex] = 0;
        }

        private void RequestTransition(REQ_STATE nextState)
        {
            if (_reqState == nextState) return;
            Log.DebugFormat("Request old state: {0} New state: {1}", _reqState, nextState);
            _reqState = nextState;
        }

        /// <summary>
        /// Takes an int so callers can pass byte addresses; the index is address − 0x81. The log
        /// line is written even when the state does not change.
        /// </summary>
        private void DispenseTransition(int deviceAddress, DispenseState nextState)
        {
            var machineNumber = deviceAddress - 0x81;
            Log.DebugFormat("${0:X2} Dispense state old: {1} new: {2}", deviceAddress, _dispenseState[machineNumber], nextState);
            if (_dispenseState[machineNumber] == nextState) return;
            _dispenseState[machineNumber] = nextState;
        }

        /// <summary>
        /// Written by SendMessage on the caller's thread and read by the receive thread. It starts
        /// as IDLE, the enum default.
        /// </summary>
        private REQ_STATE _reqState;

        /// <summary>
        /// Coil, tray and channel of the last VendItem call, one set for all machines. OnVmsEvent
        /// and ProcessStatus put them into event details.
        /// </summary>
        private int _vendingCoil;
        private byte _vendingTray;
        private byte _vendingChannel;

        /// <summary>
        /// get messages (serial port)
        /// </summary>
        private void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            // Runs on the serial port's event thread and holds the _messageBuffer lock, inside
            // which ProcessNextByte, CompleteRequest and ProcessAsyncEvent also run. It reads byte
            // by byte while the driver reports bytes waiting.
            lock (_messageBuffer)
            {
                while (_controlPort.BytesToRead > 0)
                {
                    var buffer = _controlPort.ReadByte();
                    // ReadByte returns −1 at end of stream, and the rest of this event is then
                    // skipped.
                    if (buffer < 0)
                    {
                        Log.Info("Read past end of data");
                        return;
                    }

                    var nextByte = (byte)buffer;

                    //Packet start resets buffer index
                    if (nextByte == STX)
                    {
                        // STX always starts a new frame at index 0, discarding anything partly
                        // assembled. The STX itself is not passed to ProcessNextByte.
                        _messageIndex = 0;
                        _messageBuffer[_messageIndex++] = nextByte;
                        Log.Debug("Processing STX to reset message buffer");
                    }
                    else 
                    {
                        _messageBuffer[_messageIndex++] = nextByte;

                        // An ETX closes a frame. It finishes the pending request only while in
                        // WAIT_PACKET and when the frame's type byte (index 2) equals the
                        // request's (index 4); any other ETX-terminated frame is handled as an
                        // unsolicited notice. Outside WAIT_PACKET the || short-circuits, so
                        // _request is not read before the first send.
                        if (nextByte == ETX)
                        {
                            //Spurious ETX in response to STATUS
                            if (_reqState != REQ_STATE.WAIT_PACKET ||
                                _messageBuffer[(int)ResponseIndex.Type] != _request[(int)RequestIndex.Type])
                            {
                                ProcessAsyncEvent();
                                continue;
                            }
                        }
                        
                        // Every other byte, including an ETX that matches the pending packet
                        // request, goes to the receive state machine.
                        ProcessNextByte(nextByte);
                    }
                }
            }
        }

        /// <summary>
        /// Decides from the receive state whether the byte just appended completes the pending
        /// request. In IDLE the byte stays in the buffer until an STX resets it or an ETX passes
        /// the frame to ProcessAsyncEvent.
        /// </summary>
        private void ProcessNextByte(byte nextByte)
        {
            switch (_reqState)
            {
                case REQ_STATE.IDLE:
                    if (_messageIndex >= 1) return; //Leftover ETX
                    Log.ErrorFormat("Unexpected header byte ${0:X2}", nextByte);
                    break;
                case REQ_STATE.WAIT_ACK:
                    if (nextByte != ACK && nextByte != NAK)
                    {
                        DiscardGarbage("ACK or NAK");
                        break;
                    }
                    // For a status request, either ACK or NAK moves on to WAIT_STATUS, and the
                    // next byte completes the reply; every other command completes on this byte.
                    if (_request[(int)RequestIndex.Type] != (byte)REQUEST.STATUS)
                        CompleteRequest();
                    else RequestTransition(REQ_STATE.WAIT_STATUS);
                    break;
                case REQ_STATE.WAIT_STATUS:
                    // Any byte completes the status reply. A byte that is not a STATUS value is
                    // only logged, and RequestStatus returns it unchanged.
                    if (Enum.IsDefined(typeof(STATUS), nextByte) == false)
                        Log.ErrorFormat("Unknown status code ${0:X2}", nextByte);
                    CompleteRequest();
                    break;
                case REQ_STATE.WAIT_PACKET:
                    // A packet completes on its ETX, or at once when the very first byte is NAK,
                    // so SendMessage finds the NAK in _response[0] and sends again.
                    if (nextByte == ETX || (_messageIndex == 1 && nextByte == NAK))
                        CompleteRequest();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown state {0}", _reqState));
            }
        }

        /// <summary>
        /// Queues the notice and wakes the dispatcher; since it is virtual, a subclass can override
        /// it. It is called from the receive thread, the poll timer and DownMachine.
        /// </summary>
        protected virtual void OnReceived(JofemarMessageReceivedArgs e)
        {
            lock (_eventQueue)
            {
                _eventQueue.Enqueue(e);
            }
            _autoEvent.Set();
        }

        /// <summary>
        /// Interprets an unsolicited frame by its type byte. 'P' reports the door from Param1 ('O'
        /// open, 'C' closed, anything else an error), and 'T' reports a key press whose code is
        /// Param1. Any other type is queued as OtherEvent and also completed as the pending reply,
        /// which wakes a waiting SendMessage with this frame. The index is reset in every case, and
        /// exceptions are logged instead of escaping the serial event.
        /// </summary>
        private void ProcessAsyncEvent()
        {
            try
            {
                var type = (char)_messageBuffer[(int)ResponseIndex.Type];
                JofemarMessageReceivedArgs message;
                switch (type)
                {
                    case 'P':
                        switch ((char)_messageBuffer[(int)ResponseIndex.Param1])
                        {
                            case 'O':
                                message = new JofemarMessageReceivedArgs(JofemarAsyncEvent.DoorOpened, "Door State[Open]");
                                OnReceived(message);
                                break;
                            case 'C':
                                message = new JofemarMessageReceivedArgs(JofemarAsyncEvent.DoorClosed, "Door State[Closed]");
                                OnReceived(message);
                                break;
                            default:
                                message = new JofemarMessageReceivedArgs(JofemarAsyncEvent.DoorError, "Door State[Error]");
                                OnReceived(message);
                                break;
                        }
                        break;
                    case 'T':
                        var keyPressed = (byte)_messageBuffer[(int)ResponseIndex.Param1];
                        message = new JofemarMessageReceivedArgs(JofemarAsyncEvent.Keypress, keyPressed, string.Format("[{0}] Key Hit", keyPressed));
                        OnReceived(message);
                        break;
                    default:
                        message = new JofemarMessageReceivedArgs(JofemarAsyncEvent.OtherEvent, string.Format("Unknown Message[{0}]", _messageBuffer));
                        OnReceived(message);
                        CompleteRequest();
                        break;
                }
            }
            catch (Exception err)
            {
                Log.Error("Error processing async notification", err);
            }
            finally
            {
                _messageIndex = 0;
            }
        }

        /// <summary>
        /// Machine came from remove (just vended prepare for next) or failure back to ready state. Do necessary cleanup
        /// </summary>
        /// <param name="deviceAddress">Target device</param>
        /// <param name="status">Jofemar status code from the machine</param>
        private void HandleReady(byte deviceAddress, STATUS status)
        {
            // READY, and the other statuses ProcessStatus routes here, advance a vend. Vending
            // becomes Dropped for multi-dispense, otherwise InProgress, and Dropped becomes
            // InProgress. DroppedLast sends the multi-dispense end and returns to Dropped;
            // Resetting raises reset-complete and becomes Idle; WaitRemove becomes Idle. Idle,
            // InProgress, Error and Down stay unchanged.
            var machineNumber = deviceAddress - 0x81;
            Log.DebugFormat("HandleReady in state: '{0}' status: '{1}'", _dispenseState[machineNumber], status);
            switch (_dispenseState[machineNumber])
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.InProgress:
                    break;
                case DispenseState.Vending:
                    DispenseTransition(deviceAddress, _multiDispense ? DispenseState.Dropped : DispenseState.InProgress);
                    break;
                case DispenseState.Dropped:
                    DispenseTransition(deviceAddress, DispenseState.InProgress);
                    break;
                case DispenseState.DroppedLast:
                    EndDispense(deviceAddress);
                    DispenseTransition(deviceAddress, DispenseState.Dropped); //move to droppped (not Normal), this is so that the next check shows vend complete (don't wait till machine removal)
                    break;
                case DispenseState.Resetting:
                    OnVmsEvent(deviceAddress, STATUS.GARVIDEX_RESET_COMPLETE, "Reset completed");
                    DispenseTransition(deviceAddress, DispenseState.Idle);
                    break;
                case DispenseState.WaitRemove:
                    DispenseTransition(deviceAddress, DispenseState.Idle);
                    break;
                case DispenseState.Down:
                    //Ignore READY
                    break;
                case DispenseState.Error:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sends the end command only for multi-dispense, judged by the shared _multiDispense flag.
        /// </summary>
        private void EndDispense(byte deviceAddress)
        {
            if (_multiDispense) EndMultiDispense(deviceAddress);
        }

        /// <summary>
        /// Machine came from dropped product state back to standby (user removed product). Do necessary updates to state
        /// </summary>
        /// <param name="deviceAddress">Target device</param>
        /// <param name="status">Jofemar code from the machine</param>
        private void HandleRemove(byte deviceAddress, STATUS status)
        {
            // WAITING_FOR_PRODUCT_REMOVAL moves any active vend state (InProgress, Vending,
            // Dropped, DroppedLast) to WaitRemove. IsVendComplete counts WaitRemove as complete
            // and IsDropSensorBlocked counts it as blocked; the next ready status returns the
            // machine to Idle.
            var machineNumber = deviceAddress - 0x81;
            Log.DebugFormat("HandleRemove ${0:X2} in state: '{1}', status: '{2}'", deviceAddress, _dispenseState[machineNumber], status);
            switch (_dispenseState[machineNumber])
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.InProgress:
                    DispenseTransition(deviceAddress, DispenseState.WaitRemove); //this is so that the next check shows vend complete (don't wait till machine removal)
                    break;
                case DispenseState.Vending:
                case DispenseState.Dropped:
                    DispenseTransition(deviceAddress, DispenseState.WaitRemove); //this is so that the next check shows vend complete (don't wait till machine removal)
                    break;
                case DispenseState.DroppedLast:
                    DispenseTransition(deviceAddress, DispenseState.WaitRemove); //this is so that the next check shows vend complete (don't wait till machine removal)
                    break;
                case DispenseState.WaitRemove:
                    break;
                case DispenseState.Resetting:
                    break;
                case DispenseState.Error:
                    break;
                case DispenseState.Down:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Machine had some other fault. Log and ignore
        /// </summary>
        /// <param name="status">Jofemar status code from the machine</param>
        private void HandleNonVendingStatus(STATUS status)
        {
            // Only logs; no state changes.
            Log.DebugFormat("HandleNonVendingStatus in state: '{0}', status: '{1}' ignored", _dispenseState, status);
        }

        /// <summary>
        /// Machine had a critical fault in the vend mechanism. Record and shutdown
        /// </summary>
        /// <param name="deviceAddress">Target device</param>
        /// <param name="status">Jofemar code from the machine</param>
        private void HandleVendingFault(byte deviceAddress, STATUS status)
        {
            // Vending, Dropped and WaitRemove become Error, and DroppedLast first sends the
            // multi-dispense end and then becomes Error. Resetting counts as finished:
            // reset-complete is raised and the state becomes Idle. Idle, InProgress, Error and
            // Down are unchanged, so a fault reported between vends does not set Error.
            var machineNumber = deviceAddress - 0x81;
            Log.DebugFormat("HandleVendingFault ${0:X2} in state: '{1}', status: '{2}'", deviceAddress, _dispenseState[machineNumber], status);
            switch (_dispenseState[machineNumber])
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.InProgress:
                    break;
                case DispenseState.Vending:
                case DispenseState.Dropped:
                    DispenseTransition(deviceAddress, DispenseState.Error);
                    break;
                case DispenseState.DroppedLast:
                    EndDispense(deviceAddress);
                    DispenseTransition(deviceAddress, DispenseState.Error);
                    break;
                case DispenseState.Resetting:
                    OnVmsEvent(deviceAddress, STATUS.GARVIDEX_RESET_COMPLETE, "Reset completed");
                    DispenseTransition(deviceAddress, DispenseState.Idle);
                    break;
                case DispenseState.WaitRemove:
                    DispenseTransition(deviceAddress, DispenseState.Error);
                    break;
                case DispenseState.Error:
                    break;
                case DispenseState.Down:
                    Log.Debug("Vending fault occurred in Down state. Ignoring");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// True for Idle, InProgress, Dropped, DroppedLast and WaitRemove; false for Vending,
        /// Resetting, Error and Down. YieldTillIdleOrTimeout stops on it, so a vend counts as
        /// complete once the machine first reports ready after the command.
        /// </summary>
        public bool IsVendComplete(byte deviceAddress)
        {
            var machineNumber = deviceAddress - 0x81;
            return !((_dispenseState[machineNumber] != DispenseState.Idle) && (_dispenseState[machineNumber] != DispenseState.InProgress) &&
                   (_dispenseState[machineNumber] != DispenseState.Dropped) && (_dispenseState[machineNumber] != DispenseState.DroppedLast)) ||
                   (_dispenseState[machineNumber] == DispenseState.WaitRemove);
        }

        /// <summary>
        /// Derived purely from the state, true in Dropped, DroppedLast and WaitRemove; no sensor is
        /// queried.
        /// </summary>
        public bool IsDropSensorBlocked(byte deviceAddress)
        {
            var machineNumber = deviceAddress - 0x81;
            Log.DebugFormat("IsDropSensorBlocked state = {0}", _dispenseState[machineNumber]);
            return ((_dispenseState[machineNumber] == DispenseState.WaitRemove) | (_dispenseState[machineNumber] == DispenseState.Dropped)) ||
                   (_dispenseState[machineNumber] == DispenseState.DroppedLast);
        }

        public bool IsDeviceError(byte deviceAddress)
        {
            var machineNumber = deviceAddress - 0x81;
            return (_dispenseState[machineNumber] == DispenseState.Error);
        }
        /// <summary>
        /// Yield until machine returns to Ready state or timeout
        /// </summary>
        /// <param name="deviceAddress">Address of the machine</param>
        /// <param name="timeout">How long to wait</param>
        public void YieldTillIdleOrTimeout(byte deviceAddress, int timeout)
        {
            // Polls status every 500 ms, on top of the up to 250 ms status wait, until the vend is
            // complete, the device is in Error or the deadline passes. Reaching the deadline is
            // not reported; callers check IsVendComplete or IsDeviceError afterwards. A Down
            // machine is neither complete nor in Error, so the loop runs to the deadline.
            Log.InfoFormat("YieldTillIdleOrTimeout(deviceAddress: ${0:X2}, timeout: {1})", deviceAddress, timeout);
            var timeoutTime = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < timeoutTime && !IsVendComplete(deviceAddress) && !IsDeviceError(deviceAddress))
            {
                ProcessStatus(deviceAddress);
                Thread.Sleep(MESSAGE_SEND_DELAY);
            }
            Log.Info("Vend YieldTillIdleOrTimeout() complete");
        }

        /// <summary>
        /// Wait for device state to change from wait remove or dropped to ready. 
        /// This allows a caller that might trigger a delivery to also wait for it to come back there (in which case, this would return immediately)
        /// </summary>
        /// <param name="deviceAddress">Address of device to check</param>
        /// <param name="timeout">How long to wait before giving up</param>
        public void YieldTillIdleOrTimeoutAsync(byte deviceAddress, int timeout)
        {
            Log.Info("YieldTillIldeOrTimeoutAsync");
            // Runs the wait on a new background thread and returns at once. An exception is stored
            // in _commandWaitException, which Reset rethrows after joining; the thread clears the
            // field when it starts. _waitCommandThread holds only the newest thread.
            ThreadStart start = () => 
            {
                _commandWaitException = null;
                try
                {
                    YieldTillIdleOrTimeout(deviceAddress, timeout);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed waiting for background command " + ex.Message, ex);
                    _commandWaitException = ex;
                }
            };
            _waitCommandThread = new Thread(start) {IsBackground = true};
            _waitCommandThread.SetApartmentState(ApartmentState.STA);
            _waitCommandThread.Start();

        }

        /// <summary>
        /// Wait for the dispense device to be unblocked or a timeout to occur
        /// This applies to 2D.13/12D methods only.
        /// </summary>
        /// <param name="deviceAddress">Address of device to check</param>
        /// <param name="timeout">How long to wait before giving up</param>
        /// <param name="onBlocked">Called once if the drop sensor is still blocked</param>
        /// <returns>True if unblocked DroppedLast (possible), False if got a timeout while waiting.</returns>
        public bool YieldTillUnblockedOrTimeout(byte deviceAddress, int timeout, Action<int> onBlocked)
        {
            // Polls while the state says the drop sensor is blocked. After the first poll, if it
            // is still blocked, onBlocked is called once with the address, and its exceptions are
            // logged. Returns true once unblocked, false if the deadline passes while still
            // blocked, and true on any other exception. A machine already unblocked returns true
            // without polling.
            try
            {
                var isFirstATtempt = true;
                Log.InfoFormat("YieldTillUnblockedOrTimeout(deviceAddress: ${0:X2}, timeout: {1})", deviceAddress,
                               timeout);
                var timeoutTime = DateTime.Now.AddMilliseconds(timeout);
                while (DateTime.Now < timeoutTime && IsDropSensorBlocked(deviceAddress))
                {
                    ProcessStatus(deviceAddress);
                    if (isFirstATtempt && IsDropSensorBlocked(deviceAddress))
                    {
                        try
                        {
                            if (onBlocked != null) onBlocked((int) deviceAddress);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error calling OnBlocked Action " + ex.Message, ex);
                        }
                        isFirstATtempt = false;
                    }
                    System.Threading.Thread.Sleep(MESSAGE_SEND_DELAY);
                }
                Log.Info("Vend YieldTillUnblockedOrTimeout() complete");

                return !IsDropSensorBlocked(deviceAddress);
            }
            catch(Exception ex)
            {
                Log.Error("Failed waiting for device unblocked " + ex.Message, ex);
                return true;
            }
        }

        /// <summary>
        /// Decides which fault codes keep a down machine out of service in PollDownMachines: the
        /// elevator, phototransistor, product-detector, door and blocked-interior codes. Every
        /// other code, including codes not listed, returns false.
        /// </summary>
        private bool IsBadFault(STATUS faultCode)
        {
            switch (faultCode)
            {
                case STATUS.NO_CHANNEL_DETECTED:
                case STATUS.WAITING_FOR_PRODUCT_REMOVAL:
                case STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE:
                    return false;
                case STATUS.FAULT_IN_ELEVATOR_MOTOR:
                case STATUS.FAULT_IN_ELEVATOR_BELT:
                case STATUS.FAULT_IN_PHOTOTRANSISTORS:
                case STATUS.FAULT_IN_PRODUCT_DETECTOR:
                case STATUS.PRODUCT_UNDER_ELEVATOR_ALARM:
                case STATUS.ERROR_ELEVATOR_APPROACHING_POSITION:
                case STATUS.ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION:
                case STATUS.ELEVATOR_INTERIOR_BLOCKED:
                case STATUS.ERROR_IN_TESTER_OF_PRODUCT_DETECTOR:
                case STATUS.AUTOMATIC_DOOR_FAULTY:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Polls status once with a 250 ms wait and routes it. READY and FAULT_IN_485_BUS go to
        /// HandleReady, and WAITING_FOR_PRODUCT_REMOVAL goes to HandleRemove. IN_PROCESS and the
        /// non-vending faults raise an event and then advance the vend like READY. Tray and channel
        /// errors raise an event with coil details and go to HandleVendingFault, while mechanical
        /// faults raise an event and take the machine down. No events are raised while Resetting. A
        /// timeout is ignored; other exceptions propagate.
        /// </summary>
        private void ProcessStatus(byte deviceAddress)
        {
            try
            {
                var machineNumber = deviceAddress - 0x81;
                var status = (STATUS)RequestStatus(deviceAddress, 250);
                switch (status)
                {
                    case STATUS.READY:
                    case STATUS.FAULT_IN_485_BUS:
                        HandleReady(deviceAddress, status);
                        break;
                    case STATUS.WAITING_FOR_PRODUCT_REMOVAL:
                        HandleRemove(deviceAddress, status);
                        break;
                    case STATUS.IN_PROCESS:
                    case STATUS.FAULT_IN_KEYBOARD:
                    case STATUS.EEPROM_WRITING_ERROR:
                    case STATUS.TEMP_CONTROL_COMM_FAULT:
                    case STATUS.THERMOMETER_DISCONNECTED:
                    case STATUS.THERMOMETER_PROGRAMMING_LOST:
                    case STATUS.THERMOMETER_FAULTY:
                    case STATUS.CHANNEL_POWER_CONSUMPTION_DETECTOR_FAULTY:
                    case STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE:
                        if (_dispenseState[machineNumber] != DispenseState.Resetting)
                        {
                            OnVmsEvent(deviceAddress, status, "Non-vending issue");
                        }
                        HandleReady(deviceAddress, status);
                        break;
                    case STATUS.INVALID_TRAY_REQUESTED:
                    case STATUS.INVALID_CHANNEL_REQUESTED:
                    case STATUS.EMPTY_CHANNEL:
                    case STATUS.NO_CHANNEL_DETECTED:
                    case STATUS.ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY:
                        if (_dispenseState[machineNumber] != DispenseState.Resetting)
                        {
                            // The text names the address, the system coil and the tray and channel
                            // of the last VendItem call; for example, address 0x82, coil 15, tray
                            // 11, channel 3 gives "$82 115/11:3".
                            OnVmsEvent(deviceAddress, status, string.Format("${0:X2} {1}/{2}:{3}", deviceAddress, LocalCoil2CoilNumber(deviceAddress, _vendingCoil), _vendingTray, _vendingChannel));
                        }
                        HandleVendingFault(deviceAddress, status);
                        break;
                    case STATUS.FAULT_IN_ELEVATOR_MOTOR:
                    case STATUS.FAULT_IN_ELEVATOR_BELT:
                    case STATUS.FAULT_IN_PHOTOTRANSISTORS:
                    case STATUS.FAULT_IN_PRODUCT_DETECTOR:
                    case STATUS.PRODUCT_UNDER_ELEVATOR_ALARM:
                    case STATUS.ERROR_ELEVATOR_APPROACHING_POSITION:
                    case STATUS.ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION:
                    case STATUS.ELEVATOR_INTERIOR_BLOCKED:
                    case STATUS.ERROR_IN_TESTER_OF_PRODUCT_DETECTOR:
                    case STATUS.AUTOMATIC_DOOR_FAULTY:
                        if (_dispenseState[machineNumber] != DispenseState.Resetting)
                        {
                            OnVmsEvent(deviceAddress, status);
                        }
                        // DownMachine leaves the state at Down, so the HandleVendingFault call
                        // that follows takes its Down branch and only logs.
                        DownMachine(deviceAddress);
                        HandleVendingFault(deviceAddress, status);
                        break;
                    default:
                        Log.ErrorFormat("Unknown status code {0:X2}", (byte)status);
                        break;
                }
            }
            catch (TimeoutException)
            {
                Log.Debug("Timed out waiting for status response");
            }
        }

        /// <summary>
        /// Take out of service (start reset)
        /// </summary>
        private void DownMachine(byte deviceAddress)
        {
            // Queues an OutOfService notice, turns the light off (waiting up to 5 s for readiness)
            // and sends a reset, logging any failure. The finally block sets Down in every case,
            // and the 60 s timer then decides when the machine returns to service.
            try
            {
                OnReceived(new JofemarMessageReceivedArgs(JofemarAsyncEvent.OutOfService, deviceAddress, string.Format("Putting device ${0:X2} out of service", deviceAddress)));
                SetLight(deviceAddress, false);
                TriggerReset(deviceAddress);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to start reset " + ex.Message, ex);
            }
            finally
            {
                DispenseTransition(deviceAddress, DispenseState.Down);
            }
        }

        /// <summary>
        /// Advance the dispense state machine towards delivery of the product
        /// </summary>
        /// <param name="deviceAddress">Target device</param>
        public void Deliver(byte deviceAddress)
        {
            // A caller-driven step after a vend. InProgress becomes Dropped and ends a
            // multi-dispense. Dropped becomes DroppedLast, after which the next ready status ends
            // the multi-dispense and goes back to Dropped. Error is handled like InProgress.
            // Vending and Down are refused with a log line, and Idle, DroppedLast, Resetting and
            // WaitRemove are unchanged.
            var machineNumber = deviceAddress - 0x81;
            Log.DebugFormat("Deliver state: '{0}'", _dispenseState[machineNumber]);
            switch (_dispenseState[machineNumber])
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.InProgress:
                    DispenseTransition(deviceAddress, DispenseState.Dropped);
                    EndDispense(deviceAddress);
                    break;
                case DispenseState.Vending:
                    Log.Error("Attempt to force delivery when vend is not complete. Ignoring.");
                    break;
                case DispenseState.Dropped:
                    DispenseTransition(deviceAddress, DispenseState.DroppedLast); //Wait additional period for sensor to clear (last thing we can do internally)
                    break;
                case DispenseState.DroppedLast:
                    break;
                case DispenseState.Resetting:
                    break;
                case DispenseState.WaitRemove:
                    break;
                case DispenseState.Error:
                    DispenseTransition(deviceAddress, DispenseState.Dropped);
                    EndDispense(deviceAddress);
                    break;
                case DispenseState.Down:
                    Log.Error("Attempt to deliver when we're actually down!");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
