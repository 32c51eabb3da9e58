/*
 * Drives a coffee vending machine over a serial link with a framed text protocol. Each request is
 * STX, '$', a one-letter command and '#'-separated decimal fields, then ETX and a two-char
 * checksum, and each good reply is answered with ACK or NAK. A background thread polls machine
 * status repeatedly, pausing 250 ms between polls, and turns status changes and reported error
 * codes into VMS events. VendProduct and CanVendProduct send dispense or availability requests and
 * then poll status until the machine settles. The poller, vend and check all hold
 * _lockedForDispense, and each serial exchange also holds the port lock, so one request/reply is
 * in flight at a time.
 */
using System;
using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using System.Collections;
using System.Data.SqlTypes;
using System.IO.Ports;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using log4net.Ext.GARVIDEX;
using System.Linq;
using System.Text.RegularExpressions;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Implements the vending-machine interface for a single machine. Interface members with no
    /// counterpart on this hardware are no-ops, return fixed values or throw NotSupportedException.
    /// </summary>
    public class Coffemar : IVendingMachineInterface
    {
        #region Fields

        protected readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Framing characters: a request body sits between STX and ETX, starts with COMMAND and the
        /// command letter, and separates its numeric fields with SEPARATOR.
        /// </summary>
        private const char STX = (char)0x02;
        private const char ETX = (char)0x03;
        private const char COMMAND = '$';
        private const char SEPARATOR = '#';

        /// <summary>
        /// Command letters sent after COMMAND: availability check, dispense, and status poll.
        /// </summary>
        private const char REQ_CHECK_AVAILABLE = 'A';
        private const char REQ_DISPENSE = 'B';
        private const char REQ_MACHINE_STATUS = 'C';

        /// <summary>
        /// Single-character replies: ACK after a good checksum, NAK to ask for a resend. A NAK
        /// received instead of STX makes Transaction try again.
        /// </summary>
        private const char ACK = (char)0x06;
        private const char NAK = (char)0x15;

        /// <summary>
        /// Error codes as they appear in the status reply's '#'-separated fields. A number with no
        /// member here still casts, and ToString then prints the number. Values 3 to 8 carry two
        /// names each, so ToString on those may yield either name in events and logs.
        /// </summary>
        protected enum Errors
        {
            REFUND_MOTOR_ERROR = 0x01,
            ERROR_IN_COIN_MECH = 0x02,
            MODEM_FAULT = 0x03,
            EEPROM_ERROR = 0x04,
            KEYPAD_FAULT = 0x05,
            DOOR_OPENED_ERROR = 0x06,
            BILL_ACCEPTOR_JAM = 0x07,
            EXT_TUBE_OUT_OF_CHANGE = 0x08,
            BILL_ACCEPTOR_OUT_OF_SERVICE = 0x09,
            BILL_RECYCLER_FULL = 0x0A,
            CUP_CONTAINER_ERROR = 0x0B,
            CUP_DISPENSER_ERROR = 0x0C,
            TEMPERATURE_LOW = 0x0D,
            ERROR_FILLING_WATER = 0x0E,
            ERROR_FILLING_BOILER = 0x0F,
            WASTE_CONTAINER_FULL = 0x10,
            COFFEE_GROUP_FAIL = 0x11,
            COFFEE_GRIND_FAIL = 0x12,
            COFFEE_DOSER_FAIL = 0x13,
            WATER_VOLUME_COUNTER_FAULT = 0x14,
            SPOON_DISPENSER_FAIL = 0x15,
            SUGAR_DISPENSER_FAIL = 0x16,
            POWDER_DISPENSER_FAIL = 0x17,
            VALVE_FAIL = 0x18,
            NO_CUPS = 0x19,
            EXT_CHANGE_TUBE_FAULT = 0x1A,
            EXT_CHANGE_TUBE_EMPTY = 0x1B,
            WATER_DISTRIBUTOR_FAIL = 0x1C,
            CUP_JAM = 0x1D,
            TEMPERATURE_SENSOR_FAIL = 0x1E,
            // The same codes 3 to 8 by number, as ProtShake names them
            Err3 = 0x03,
            Err4 = 0x04,
            Err5 = 0x05,
            Err6 = 0x06,
            Err7 = 0x07,
            Err8 = 0x08
        }

        /// <summary>
        /// First field of the reply to a check or dispense request.
        /// </summary>
        private enum CheckDispenseCodes
        {
            OK_TO_DISPENSE = 0x00,
            INVALID_PRODUCT_NUMBER = 0x01,
            FAIL_OR_REFUSE = 0x02
        }

        private enum DispenseFinishCodes
        {
            SUCCESS = 0x00,
            FAILURE = 0x01
        }

        /// <summary>
        /// First field of a status reply. VendProduct treats IN_SERVICE and DISPENSE_COMPLETE as
        /// the end of a dispense.
        /// </summary>
        private enum MachineStatusCodes
        {
            IN_SERVICE = 0x00,
            OUT_OF_SERVICE = 0x01,
            DISPENSE_IN_PROGRESS = 0x02,
            DISPENSE_COMPLETE = 0x03,
            WATER_HEATING = 0x04,
            DOOR_OPENED_STATUS = 0x05,
            CLEANING_CYCLE = 0x06,
            FREE_VEND_TEST_MODE = 0x07,
            EXTERNAL_COMM_BUSY = 0x08
        }

        /// <summary>
        /// Holds one parsed error code with its optional element number. GetCompletedDescriptor
        /// instead builds a no-error marker whose Error is the default value 0 and whose
        /// DispenseSuccess carries the outcome.
        /// </summary>
        protected class ErrorDescriptor
        {
            public Errors Error { get; private set; }
            public uint? Element { get; private set; }
            public bool DispenseSuccess { get; private set; }

            private ErrorDescriptor()
            {}

            /// <summary>
            /// Descriptors built from an error code always have DispenseSuccess false, so
            /// VendProduct treats any reported error as an unsuccessful dispense.
            /// </summary>
            public ErrorDescriptor(Errors error, uint? element = null)
            {
                Error = error;
                Element = element;
                DispenseSuccess = false;
            }

            public static ErrorDescriptor GetCompletedDescriptor(bool success)
            {
                var result = new ErrorDescriptor { DispenseSuccess = success };
                return result;
            }

            public override string ToString()
            {
                // Example: an error parsed from "16(2)" prints as Dispense Success: False Error:
                // WASTE_CONTAINER_FULL(16) Element: 2.
                return String.Format("Dispense Success: {0} Error: {1}({2}) Element: {3}", DispenseSuccess, Error.ToString(), (int)Error, Element);
            }
        }

        /// <summary>
        /// Subscribers to VmsEvent; OnVmsEvent reads this once per raise.
        /// </summary>
        private GARVIDEX.TSV.HardwareInterfaces.VmsEventDelegate _vmsEvent;
        /// <summary>
        /// Held by the background poller, VendProduct and CanVendProduct, so a status poll never
        /// interleaves with a vend or check sequence. _squelchedErrors, _currentStatus and
        /// _dispenseCheckFence are only touched while it is held.
        /// </summary>
        private readonly object _lockedForDispense = new Object();
        private readonly Thread _asyncErrorPoll;
        /// <summary>
        /// Last status seen. It stays null until the first successful poll, which is then logged as
        /// a change from IDLE.
        /// </summary>
        private MachineStatusCodes? _currentStatus = null;
        private GARVIDEX.TSV.HardwareInterfaces.MapStatusDelegate _mapStatusEvent;
        private readonly Object _mapStatusEventGuard = new Object();
        /// <summary>
        /// Milliseconds AwaitDataOrTimeout waits for each character, unless Transaction is given
        /// another timeout.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 2000;
        /// <summary>
        /// First sleep between status polls while a dispense runs; later sleeps shrink to 500 ms.
        /// </summary>
        private const int DISPENSE_POLL_TIMEOUT = 1000;
        /// <summary>
        /// Error codes already raised as events. Each code is raised at most once until the set is
        /// emptied, which happens at the start of a vend or when the door closes.
        /// </summary>
        private Dictionary<Errors, bool> _squelchedErrors = new Dictionary<Errors, bool>();

        /// <summary>
        /// Sugar level and cup flag are sent as the second and third fields of check and dispense
        /// requests. A set coil replaces the location as the first field. ResetVendProperties sets
        /// these to 3, true and null.
        /// </summary>
        private int _sugarLevel;
        private bool _dispenseCup;
        private int? _vendCoil;

        /// <summary>
        /// No check, dispense or poll is sent before this time. It is set 25 s ahead when the door
        /// closes; starting at construction time means there is no initial wait.
        /// </summary>
        private DateTime _dispenseCheckFence = DateTime.Now;
        private const int WAIT_AFTER_DOOR_SHUT = 25000;
        /// <summary>
        /// Errors that still let a refused check, or a dispense that ended with errors, count as
        /// acceptable; see OnlyNonFatalCodes.
        /// </summary>
        private readonly Dictionary<Errors, bool> _ambientCodes = new Dictionary<Errors, bool> {
                { Errors.SPOON_DISPENSER_FAIL, true },
                { Errors.WASTE_CONTAINER_FULL, true }
        };
                
        private Dictionary<Errors, bool> _outOfServiceOn = new Dictionary<Errors, bool> {
        };

        private readonly EnhancedSerialPort _port;
        /// <summary>
        /// True when settings are absent or bUnmanagedInventory is true; UnmanagedInventory reports
        /// it as-is.
        /// </summary>
        private readonly bool _unmanagedInventory;

        #endregion

        #region Methods

        /// <summary>
        /// ResetVendProperties runs first so the vend fields hold defaults before any request. The
        /// port is opened before the poller starts, because the poller uses the port at once.
        /// </summary>
        public Coffemar(ICustomMachineSettings customMachineSettings, string device)
        {
            log4net.Config.XmlConfigurator.Configure();
            ResetVendProperties(0);
            // 9600 baud, 8 data bits, no parity, one stop bit. Code page 28591 is ISO-8859-1,
            // which maps each byte 0-255 to the char of the same value, so checksum bytes above
            // 0x7F survive the round trip.
            _port = new EnhancedSerialPort(device, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One)
            {
                Encoding = System.Text.Encoding.GetEncoding(28591),
                ReadTimeout = DEFAULT_TIMEOUT,
            };
            _port.Open();
            var bgThreadFunction = new ThreadStart(BackgroundStatusPoller);
            // As a background thread it does not keep the process running; its loop never exits on
            // its own.
            _asyncErrorPoll = new Thread(bgThreadFunction) { IsBackground = true };
            _asyncErrorPoll.SetApartmentState(ApartmentState.STA);
            _asyncErrorPoll.Start();
            // A missing settings object counts as unmanaged. A setting value other than true/false
            // text makes Convert.ToBoolean throw FormatException.
            _unmanagedInventory = (customMachineSettings == null) ? true : Convert.ToBoolean(customMachineSettings.FetchSettingByKey("bUnmanagedInventory", "false"));
            _log.Info("::Coffemar(" + device + ") created.");
        }

        // Polls the machine status in the background, so that errors and door open/close events get reported.
        private void BackgroundStatusPoller()
        {
            // Each pass holds _lockedForDispense for one door wait and one status poll, so a vend
            // or check waits for the current poll to end. The 250 ms sleep outside the lock gives
            // them a chance to take it.
            while (true)
            {
                ErrorDescriptor[] errorDescriptors;

                lock (_lockedForDispense)
                {
                    try
                    {
                        // Sleeps out any post-door-close quiet period while holding the lock, so
                        // vends and checks wait for it as well.
                        WaitForDoor();
                        // The returned status is discarded. The poll matters for its side effects:
                        // door events, status logging and error events through ReportErrors.
                        PollMachineStatus(out errorDescriptors, DEFAULT_TIMEOUT);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failure polling cofemar" + ex.Message, ex);
                        // A failed poll (timeout, exhausted retries or an unparsable reply) pauses
                        // 5 s while still holding the lock before the next try.
                        Thread.Sleep(5000);
                    }
                }
                Thread.Sleep(250);
            }
        }
        
        /// <summary>
        /// Sums the char codes into a 32-bit total and returns bits 8-15, then bits 0-7, as two
        /// chars. Example: "$C" sums 0x24 + 0x43 = 0x67, giving the chars 0x00 and 0x67.
        /// </summary>
        private string Checksum(string msg)
        {
            var result = msg.ToCharArray().Aggregate(0u, (UInt32 accum, Char c) => accum + c);
            return ((char)((result >> 8) & 0xFF)).ToString() + (char)(result & 0xFF);
        }

        /// <summary>
        /// Data values are written in decimal, each preceded by SEPARATOR; null data adds no
        /// fields. The checksum covers COMMAND through the last field, not STX or ETX. Example: cmd
        /// 'B' with {4, 1, 3} gives STX "$B#4#1#3" ETX plus two checksum chars.
        /// </summary>
        private string FormatRequest(char cmd, IEnumerable<int> data)
        {
            string request = "";
            request += COMMAND;
            request += cmd;
            if (data != null)
            {
                foreach (var element in data)
                {
                    request += SEPARATOR;
                    request += element;
                }
            }
            request = STX + request + ETX + Checksum(request);
            return request;
        }

        /// <summary>
        /// Polls BytesToRead every 150 ms for up to the port's current ReadTimeout, which
        /// Transaction sets per call, and throws TimeoutException if nothing arrived. Because of
        /// the sleep step, the real wait can run up to about 150 ms past the timeout.
        /// </summary>
        private void AwaitDataOrTimeout()
        {
            var timeout = _port.ReadTimeout;
            var wayback = DateTime.Now.Ticks;
            while (_port.BytesToRead <= 0 && (new TimeSpan(DateTime.Now.Ticks - wayback)).TotalMilliseconds < timeout)
                Thread.Sleep(150);
            if (_port.BytesToRead <= 0)
                throw new TimeoutException("Timeout waiting for data on serial port");
        }

        /// <summary>
        /// Reads one char at a time, waiting for each, and returns everything before the first
        /// occurrence of c, dropping c itself. Example: incoming A, B, ETX gives "AB". Each char
        /// gets its own full timeout, so a slow trickle can take longer than one timeout in total.
        /// </summary>
        private string ReadToCharOrTimeout(int c)
        {
            string result = "";
            bool isFirst = true;
            int readByte = 0;
            do
            {
                // The char read on the previous pass is appended only once it is known not to be
                // the terminator.
                if (!isFirst) result += Convert.ToChar(readByte);
                AwaitDataOrTimeout();
                readByte = _port.ReadChar();
                isFirst = false;
            } while (readByte != c);
            return result;
        }

        /// <summary>
        /// Sends the request and reads one framed reply: STX, payload up to ETX, then two checksum
        /// chars compared with Checksum(payload). It makes up to maxRetries + 1 attempts; with
        /// maxRetries 1 that is two sends, so a request whose reply was lost or NAKed goes out
        /// again. Returns the payload without STX, ETX or checksum, and throws once every attempt
        /// fails.
        /// </summary>
        private string Transaction(string request, int maxRetries, int timeoutMsec = DEFAULT_TIMEOUT)
        {
            int retryCount = 0;
            string payload = null;
            bool success = false;

            // Locking the port keeps a whole exchange, including the ACK or NAK, from interleaving
            // with another.
            lock (_port)
            {
                do
                {
                    try
                    {
                        _port.ReadTimeout = timeoutMsec;
                        success = false;
                        _port.Write(request);
                        AwaitDataOrTimeout();
                        int readByte;
                        // A continue inside this switch jumps to the do-while condition, so a NAK
                        // or a stray char uses up one attempt. The finally block still restores
                        // the timeout.
                        switch (readByte = _port.ReadChar())
                        {
                            case (int) STX:
                                break;
                            case (int) NAK:
                                _log.Error("Got NAK from Coffemar; likely garbled transmission to controller");
                                continue;
                            default:
                                _log.Error("Unexpected character on serial link to Coffemar: " + readByte);
                                continue;
                        }
                        if (readByte != STX)
                            throw new Exception("Communication failure with Coffemar; retries did not succeed");
                        payload = ReadToCharOrTimeout(Convert.ToInt32(ETX));
                        AwaitDataOrTimeout();
                        string checksum = ((char) _port.ReadChar()) + "";
                        AwaitDataOrTimeout();
                        checksum += (char) _port.ReadChar();
                        string myChecksum = Checksum(payload);
                        if (!checksum.Equals(myChecksum))
                        {
                            _log.Error("::Coffemar: Sending NAK, Failed checksum of response from Coffemar");
                            // A bad checksum is answered with NAK, and the loop then resends the
                            // whole request.
                            _port.Write(new[] {NAK}, 0, 1);
                            continue;
                        }
                        _port.Write(new[] {ACK}, 0, 1);
                        success = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Timeouts and other read errors are logged and count as one attempt.
                        _log.Error("Coffemar communication failure", ex);
                    }
                    finally
                    {
                        // AwaitDataOrTimeout reads ReadTimeout, so restoring the default keeps a
                        // per-call timeout from carrying into later exchanges.
                        _port.ReadTimeout = DEFAULT_TIMEOUT;
                    }
                } while (retryCount++ < maxRetries);
            }
            // This exception is thrown after the port lock is released.
            if (!success) throw new Exception("Communication failed, exhausted retries");
            return payload;
        }

        /// <summary>
        /// Multi-vend has no meaning for this machine; the call does nothing.
        /// </summary>
        public void StartMultiVend(bool isMultiVend)
        {
            return;
        }

        /// <summary>
        /// Each error string must be a decimal code, optionally followed by an element number in
        /// parentheses; strings that do not match are skipped. Example: "16(2)" yields
        /// WASTE_CONTAINER_FULL with element 2, and "7" yields code 7 with no element. A code too
        /// large for int throws OverflowException. The sequence is lazy until ToArray runs in
        /// PollMachineStatus.
        /// </summary>
        protected IEnumerable<ErrorDescriptor> ParseDescriptors(IEnumerable<string> errorStrings)
        {
            var re = new Regex(@"^(?<errorCode>\d+)(\((?<element>\d+)\))?$");
            foreach (var error in errorStrings.Select(error => re.Match(error)))
            {
                var errorCode = error.Groups["errorCode"];
                if (!errorCode.Success)
                    continue;
                var element = error.Groups["element"];
                var errorDescriptor = new ErrorDescriptor((Errors)Convert.ToInt32(errorCode.Value), element.Success ? Convert.ToUInt32(element.Value) : (uint?)null);
                yield return errorDescriptor;
            }
        }

        /// <summary>
        /// Sends a status request with one retry and splits the reply on '#' after its first three
        /// characters. The first field is the status code; the rest are error strings. Entering the
        /// door-open state raises DOOR_OPENED. Leaving it raises DOOR_CLOSED, starts the 25 s quiet
        /// period and clears the squelched errors. Callers hold _lockedForDispense.
        /// </summary>
        private MachineStatusCodes PollMachineStatus(out ErrorDescriptor[] errorDescriptors, int pollTimeout = DEFAULT_TIMEOUT)
        {
            errorDescriptors = null;
            var statusResult = Transaction(FormatRequest(REQ_MACHINE_STATUS, null), 1, pollTimeout);
            // Example: if the text after the first three characters is "5#6", the status is
            // DOOR_OPENED_STATUS and the one error string is "6".
            var payload = statusResult.Substring(3, statusResult.Length - 3);
            var responseData = payload.Split(new[] { SEPARATOR });
            if (!responseData.Any())
            {
                throw new Exception("Cannot have 0 error codes from Coffemar");
            }
            // A non-numeric first field makes Convert.ToInt32 throw, and the exception propagates
            // to the caller.
            var statusCode = (MachineStatusCodes)Convert.ToInt32(responseData[0]);
            string[] errorStrings = new string[responseData.Count() - 1];
            Array.Copy(responseData, 1, errorStrings, 0, errorStrings.Count());
            
            // Events fire only when the status changes, so a door held open raises DOOR_OPENED
            // once.
            if (_currentStatus == null || statusCode != _currentStatus)
            {
                _log.DebugFormat("{0} -> {1}", _currentStatus == null ? "IDLE" : _currentStatus.Value.ToString(), statusCode);
                if (statusCode == MachineStatusCodes.DOOR_OPENED_STATUS) {
                    OnVmsEvent(VMSEventType.DOOR_OPENED, "Door opened");
                }
                // This is checked before _currentStatus is updated, so it detects the move out of
                // the door-open state to any other status.
                if (_currentStatus == MachineStatusCodes.DOOR_OPENED_STATUS) {
                    _log.Debug("Setting door closed quiet period");
                    _dispenseCheckFence = DateTime.Now.AddMilliseconds(WAIT_AFTER_DOOR_SHUT);
                    OnVmsEvent(VMSEventType.DOOR_CLOSED, "Door closed");
                    _squelchedErrors = new Dictionary<Errors, bool>();
                }
                _currentStatus = statusCode;
            }

            // No error fields, or a single "0" field, both mean no error and become one completed
            // descriptor with DispenseSuccess true. Otherwise the fields are parsed, which gives
            // an empty array if none match the pattern.
            switch (errorStrings.Count())
            {
                case 0:
                    errorDescriptors = new[] { ErrorDescriptor.GetCompletedDescriptor(true) };
                    break;
                case 1:
                    errorDescriptors = ((errorStrings[0].Trim() != "0") ? ParseDescriptors(errorStrings).ToArray() : new[] { ErrorDescriptor.GetCompletedDescriptor(true) });
                    break;
                default:
                    errorDescriptors = ParseDescriptors(errorStrings).ToArray();
                    break;
            }
            // Errors are reported unless the status is one of these four normal states and no
            // error fields came back. A single "0" field still counts as a field, so it reaches
            // ReportErrors, where the completed descriptor's code 0 is skipped.
            if (!((_currentStatus == MachineStatusCodes.IN_SERVICE ||
                _currentStatus == MachineStatusCodes.DISPENSE_COMPLETE ||
                _currentStatus == MachineStatusCodes.DISPENSE_IN_PROGRESS ||
                _currentStatus == MachineStatusCodes.DOOR_OPENED_STATUS ) &&
               errorStrings.Count() == 0))
            {
                ReportErrors(errorDescriptors);
            }
            return statusCode;
        }

        /// <summary>
        /// Raises one VMS event per new error code, with event type 1000 plus the code; for
        /// example, WASTE_CONTAINER_FULL (16) becomes 1016. Codes already in _squelchedErrors are
        /// skipped and each raised code is added, so later polls of a fault that persists do not
        /// repeat its event.
        /// </summary>
        private void ReportErrors(IEnumerable<ErrorDescriptor> errorDescriptors)
        {
            foreach(var error in errorDescriptors.Where(error =>
                    {
                        return !_squelchedErrors.ContainsKey(error.Error);
                    }))
            {
                // The Dispense Succcess is 0.  success and error condition here may be a bit confusing.
                if (error.Error == 0) continue;
                _squelchedErrors[error.Error] = true;
                OnVmsEvent((VMSEventType)((int)error.Error) + 1000, error.Error.ToString());
            }
        }

        /// <summary>
        /// Dispense and Check both go through DispenseOrCheck; a check sends REQ_CHECK_AVAILABLE
        /// with the same fields a dispense would.
        /// </summary>
        private void Dispense(string location)
        {
            DispenseOrCheck(location, false);
        }

        private void Check(string location)
        {
            DispenseOrCheck(location, true);
        }

        /// <summary>
        /// Sleeps until _dispenseCheckFence has passed, recomputing the remaining time on each
        /// pass. Example: called 5 s after a door close, it sleeps about 20000 ms once and then
        /// exits. It returns at once when the fence is already in the past.
        /// </summary>
        private void WaitForDoor()
        {
            for (TimeSpan ts = DateTime.Now - _dispenseCheckFence;
                ts.Ticks < 0;
                ts = DateTime.Now - _dispenseCheckFence)
            {
                var waitTime = (int)ts.Negate().TotalMilliseconds;
                _log.InfoFormat("Wait {0} ms post door close [Now={1} Fence={2}] diff {3}", waitTime, 
                                DateTime.Now, _dispenseCheckFence, (int) ts.TotalMilliseconds);
                Thread.Sleep(waitTime);
            }
        }

        /// <summary>
        /// True when every descriptor is an ambient code, and true for an empty list. A completed
        /// descriptor has code 0, which is not ambient, so a list holding one gives false.
        /// </summary>
        protected virtual bool OnlyNonFatalCodes(IEnumerable<ErrorDescriptor> errorDescriptors)
        {
            return errorDescriptors.All(errorDescriptor => _ambientCodes.ContainsKey(errorDescriptor.Error));
        }

        /// <summary>
        /// Waits out the door quiet period, sends a check or dispense for the coil override or else
        /// the numeric location, and reads the first result field. An OK result returns normally
        /// after one more status poll, and an invalid product throws. A refusal polls status and
        /// throws unless every reported error is ambient. Any other code throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void DispenseOrCheck(string location, bool justCheck)
        {
            _log.Info("::Coffemar.DispenseOrCheck()");
            WaitForDoor();
            if (_vendCoil != null)
            {
                _log.DebugFormat("Requested {0} but actually vending from coil {1}", location, _vendCoil);
            }
            char reqType = (justCheck ? REQ_CHECK_AVAILABLE : REQ_DISPENSE);
            // Convert.ToInt32(location) runs only when no coil override is set, and it throws for
            // non-numeric text.
            string result = Transaction(FormatRequest(reqType, new[] {_vendCoil ?? Convert.ToInt32(location), (_dispenseCup ? 1 : 0), _sugarLevel}), 1, DEFAULT_TIMEOUT);
            string opPayload = result.Substring(3, result.Length-3);
            // Every field after the first three characters must be an integer, or int.Parse throws
            // FormatException.
            int[] resultCodes = opPayload.Split(new[] {SEPARATOR}).Select(int.Parse).ToArray();
            switch ((CheckDispenseCodes)resultCodes[0])
            {
                // Check first for the common case!
                case CheckDispenseCodes.OK_TO_DISPENSE:
                    string errorMsg;
                    // HandleErrors sends a second request, a status poll, which can raise door and
                    // error events. Errors it finds are logged but never stop an OK result.
                    var errors = HandleErrors(justCheck, (CheckDispenseCodes)resultCodes[0], out errorMsg).ToList();
                    if (errors.All(a => a.Error == 0)) _log.Debug(errorMsg);
                    else
                    {
                        _log.Error(errorMsg);
                    }
                    break;
                case CheckDispenseCodes.INVALID_PRODUCT_NUMBER:
                    errorMsg = "::Coffemar: attempt to " + (justCheck ? "check" : "dispense") + " invalid product # " + location;
                    throw new Exception(errorMsg);
                case CheckDispenseCodes.FAIL_OR_REFUSE:
                    // Example: a refusal while the status poll reports no errors gives one
                    // completed descriptor with code 0, which is not ambient, so the refusal
                    // throws. A refusal with only WASTE_CONTAINER_FULL is logged and returns.
                    var ecs = HandleErrors(justCheck, (CheckDispenseCodes) resultCodes[0], out errorMsg);
                    _log.Error(errorMsg);
                    // A refusal throws for a dispense or a check with at least one fatal code,
                    // so CanVendProduct reports false.
                    if (!OnlyNonFatalCodes(ecs))
                        throw new Exception(errorMsg);
                    break;
                default:
                    errorMsg = "Unexpected dispense failure code (" + resultCodes[0] + ")";
                    throw new ArgumentOutOfRangeException(errorMsg);
            }
        }

        /// <summary>
        /// Polls status and builds a log message with the check or dispense code, the status, and
        /// each descriptor on its own line, or &lt;NONE&gt; when the array is empty.
        /// </summary>
        private IEnumerable<ErrorDescriptor> HandleErrors(bool justCheck, CheckDispenseCodes dispenseCode, out string errorMsg)
        {
            ErrorDescriptor[] errorDescriptors;
            var machineStatusCode = PollMachineStatus(out errorDescriptors, DEFAULT_TIMEOUT);
            var errorsString = errorDescriptors.Any() ? "" : "<NONE>";
            errorsString = errorDescriptors.Aggregate(errorsString, (current, ec) => current + (ec + "\n"));
            errorMsg = "::Coffemar: " + (justCheck ? "check" : "dispense") + " dispenseCode: " + dispenseCode +
                       " machine status: " + machineStatusCode + " error list: " + errorsString;
            return errorDescriptors;
        }

        /// <summary>
        /// Holds _lockedForDispense for the whole vend, so the background poller waits until it
        /// ends. After sending the dispense, it polls status until IN_SERVICE or DISPENSE_COMPLETE;
        /// out of service, door open, test mode or an unknown status throw. Water heating or
        /// cleaning within 10 s of the dispense marks the vend cancelled, and once the machine is
        /// back in service the dispense is sent again.
        /// </summary>
        public virtual void VendProduct(int machineId, string location)
        {
            lock (_lockedForDispense)
            {
                _log.InfoFormat("Coffemar.VendProduct({0}:{1})", machineId, location);
                // Emptying the squelch set makes every error seen during this vend raise its event
                // again.
                _squelchedErrors.Clear();
                bool wasCancelled = false;
                ErrorDescriptor[] errorDescriptors;
                do
                {
                    if (wasCancelled) _log.Error("Retrying cancelled vend...");
                    wasCancelled = false;
                    Dispense(location);
                    _log.Info("::Coffemar: Waiting for dispense to complete...");
                    int pollTimeout = DISPENSE_POLL_TIMEOUT;
                    const int MIN_POLL_TIMEOUT = 500;
                    const int MAX_VEND_TIME = 3*60*1000;
                    int totalWaitTime = 0;
                    var vendStart = DateTime.Now;
                    // The first poll comes straight after the dispense request, with no sleep.
                    MachineStatusCodes resultCode = PollMachineStatus(out errorDescriptors, DEFAULT_TIMEOUT);
                    while (resultCode != MachineStatusCodes.IN_SERVICE && resultCode != MachineStatusCodes.DISPENSE_COMPLETE)
                    {
                        switch (resultCode)
                        {
                            case MachineStatusCodes.OUT_OF_SERVICE:
                            case MachineStatusCodes.DOOR_OPENED_STATUS:
                            case MachineStatusCodes.FREE_VEND_TEST_MODE:
                                throw new Exception("::Coffemar: machine " + resultCode + ", error " + string.Join(", ", errorDescriptors.Select(e => e.ToString()).ToArray()));
                            case MachineStatusCodes.WATER_HEATING:
                            case MachineStatusCodes.CLEANING_CYCLE:
                                // Only the first 10 s count as a cancellation; later heating or
                                // cleaning is just logged, with a different message past two
                                // minutes. Once set, the flag stays set for the rest of this
                                // polling loop.
                                if (DateTime.Now - vendStart < TimeSpan.FromSeconds(10))
                                {
                                    _log.ErrorFormat("Vend cancelled due to {0}... will retry vend", resultCode);
                                    wasCancelled = true;
                                }
                                else
                                    if (DateTime.Now - vendStart > TimeSpan.FromSeconds(2*60))
                                        _log.InfoFormat("Heating water is taking too long! Broken boiler?");
                                    else
                                        _log.InfoFormat("[{0}]", resultCode);
                                break;
                            case MachineStatusCodes.DISPENSE_IN_PROGRESS:
                                _log.InfoFormat("[{0}]", resultCode);
                                break;
                            default:
                                throw new Exception("::Coffemar: unexpected machine status code " + resultCode);
                        }
                        // totalWaitTime sums only the sleeps, not serial time. With sleeps of 1000
                        // ms and then 500 ms, it first exceeds 180000 at 180500 ms, after 360
                        // sleeps.
                        if (totalWaitTime > MAX_VEND_TIME)
                        {
                            throw new Exception("::Coffemar: vend is taking exceedingly long, aborting.");
                        }
                        Thread.Sleep(pollTimeout);
                        totalWaitTime += pollTimeout;
                        // Backoff is round(log2(pollTimeout / 1000)) * 1000, with a floor of 500.
                        // From 1000, log2(1) = 0 gives 0, so 500; from 500, log2(0.5) = -1 gives
                        // -1000, so 500 again. The sleeps run 1000, 500, 500 and so on.
                        pollTimeout = Math.Max(Convert.ToInt32(Math.Log(pollTimeout/1000.0, 2.0))*DISPENSE_POLL_TIMEOUT, MIN_POLL_TIMEOUT);
                        resultCode = PollMachineStatus(out errorDescriptors, DEFAULT_TIMEOUT);
                    }     
                } while (wasCancelled);
                // Index 0 is the completed descriptor when the last poll had no errors, while
                // parsed errors always have DispenseSuccess false. A vend that ended with only
                // ambient errors is logged and accepted; any other error throws.
                if (!errorDescriptors[0].DispenseSuccess)
                {
                    string errorMsg = "::Coffemar: Dispensed, but with errors: " + string.Join(", ", errorDescriptors.Select(e => e.ToString()).ToArray());
                    if (!OnlyNonFatalCodes(errorDescriptors))
                        throw new Exception(errorMsg);
                    _log.Error(errorMsg);
                }
                _log.Info("::Coffemar: vend completed OK");
            }
        }

        /// <summary>
        /// Completes a sale by letting the vendor know that the customer has picked up the vended product.
        /// Only applicable for JofemarElecSale.
        /// </summary>
        /// <param name="machineId">Physical address of the vending machine to be picked up.</param>
        public void Deliver(int machineId)
        {
            // Do nothing.
        }

        /// <summary>
        /// Not supported; the machine has no drop sensor.
        /// </summary>
        /// <param name="machineId">The physical machine being vended from.</param>
        /// <param name="timeout">Maximum time to wait for item to be picked up, in milliseconds.</param>
        public bool CheckDropSensor(int machineId, int timeout)
        {
            throw new NotSupportedException("There is no drop sensor on Coffemar.");
        }
        
        public IEnumerable<Fault> GetFaults(int machineId)
        {
            throw new NotSupportedException();
        }

        public bool ClearMachineFaults(int machineId)
        {
            throw new NotSupportedException("No facility for clearing faults on Coffemar");
        }

        public bool ClearMachineFaultsAsync(int machineId)
        {
            throw new NotSupportedException("No facility for clearing faults on Coffemar");
        }

        public void SetAbandonToStandby(int machineId, int minutes)
        {
            return;
        }

        public void SetTakenToStandby(int machineId, int seconds)
        {
            return;
        }

        public bool WaitForUnblockedDropSensor(int machineId, uint timeout, Action<int> onBlocked)
        {
            // Always reports the sensor as unblocked, without waiting or calling onBlocked.
            return true;
        }

        public void EndMultiVend() { }

        public void SetLights(int machineId, bool lightOn)
        {
            //This function is not applicable to Coffemar machines.
        }

        public double CheckTemperature(int machineId)
        {
            // No temperature reading is available, so this is always 0.0.
            return 0.0;
        }

        /// <summary>
        /// Write to the display attached to a Jofemar Elec.
        /// </summary>
        /// <param name="line1">First line of the display.</param>
        /// <param name="line2">Second line of the display.</param>
        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            //This function is not applicable to Coffemar machines.
        }

        /// <summary>
        /// Triggered when a message is received from a JofemarElecSale.
        /// </summary>
        public event JofemarMessageReceived KeyPress
        {
            // Subscribing or unsubscribing throws, so no key-press handler can be attached.
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Guards subscription changes to _vmsEvent.
        /// </summary>
        private readonly object _protectVmsEvent = new Object();
        public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        { }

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
        /// Copies the delegate to a local so that an unsubscribe on another thread cannot clear it
        /// between the null check and the call. Handlers run on the polling or vending thread while
        /// _lockedForDispense is held, so a slow handler delays polls and vends. Handler exceptions
        /// are logged and swallowed, so they never reach the poll or vend code.
        /// </summary>
        protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
        {
            try
            {
                var handler = _vmsEvent;
                if (handler != null)
                {
                    handler(this, new VmsEventArgs(eventType, eventMessage));
                }
            }
            catch (Exception ex)
            {
                _log.Error("OnVmsEvent failed: " + ex.Message, ex);
            }
        }


        public void TurnOffPayline()
        {
            return;
        }

        /// <summary>
        /// Converts from a coil number to an integer.
        /// </summary>
        /// <param name="coil">The coil to convert.</param>
        /// <returns>The coil parsed as an integer.</returns>
        /// <exception cref="FormatException">If the parse failed.</exception>
        public int CoilToCoilNumber(String coil)
        {
            // Null, empty or whitespace text gives 0. Anything else goes to int.Parse, which
            // throws for non-numeric text or values outside int range.
            if (coil == null || coil.Trim().Length == 0)
                return 0;

            return int.Parse(coil);
        }

        /// <summary>
        /// Restores the defaults for the next vend: sugar level 3, cup on, no coil override. The
        /// constructor calls it as well.
        /// </summary>
        public virtual void ResetVendProperties(int machineId) {
            _sugarLevel = 3;
            _dispenseCup = true;
            _vendCoil = null;
        }

        /// <summary>
        /// Unrecognised names are ignored. A value that does not convert throws and leaves the
        /// field unchanged. VendCoil stays in effect until ResetVendProperties runs.
        /// </summary>
        public virtual void SetVendProperty(int machineId, string name, string value) {
            _log.DebugFormat("Coffemar.SetVendProperty {0} = {1}", name, value);
            switch (name) {
                case "SugarLevel":
                    _sugarLevel = Convert.ToInt32(value);
                    break;
                case "DispenseCup":
                    _dispenseCup = Convert.ToBoolean(value);
                    break;
                case "VendCoil":
                    _vendCoil = Convert.ToInt32(value);
                    break;
            }
        }

        /// <summary>
        /// Locations outside 1 to 15, non-numeric text and any failure of the availability check
        /// all give false; null converts to 0 and so also gives false. The range applies to
        /// location even when a coil override will be sent instead.
        /// </summary>
        public bool CanVendProduct(int machineId, String location)
        {
            _log.Info("::Coffemar.CanVendProduct()");
            try
            {
                int locationInt = Convert.ToInt32(location);
                if (locationInt < 1 || locationInt > 15)
                {
                    return false;
                }
                // Check runs under the same lock as the poller and vends, so its two serial
                // exchanges, the check and the follow-up status poll, cannot interleave with a
                // poll.
                lock (_lockedForDispense)
                {
                    Check(location);
                }
            } catch (Exception ex) {
                _log.Error("CanVendProduct failed", ex);
                return false;
            }
            return true;
        }

        public bool HasInventorySensor(int machineId, string location)
        {
            _log.Info("::Coffemar.HasInventorySensor(" + machineId + "," + location + ")");
            try
            {
                // int.Parse throws on null or non-numeric text; the catch turns that into false.
                int locationInt = int.Parse(location);
                return (locationInt >= 1 && locationInt <= 15);
            }
            catch (Exception)
            {
                _log.Error("HasInventorySensor failed");
                return false;
            }
        }

        /// <summary>
        /// Closes the port if it is still open. Failures are logged because an exception escaping a
        /// finalizer terminates the process.
        /// </summary>
        ~Coffemar()
        {
            try
            {
                if (_port.IsOpen) { _port.Close(); }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to clean up ~Coffemar()", ex);
            }
        }

        public GARVIDEX.TSV.HardwareInterfaces.IAduRam4000 GetAduRam4000()
        {
            throw new NotSupportedException();
        }

        public GARVIDEX.TSV.HardwareInterfaces.IAduRam5000 GetAduRam5000()
        {
            throw new NotSupportedException();
        }

        public bool UnmanagedInventory(int machineId)
        {
            return _unmanagedInventory;
        }

        public bool CanCook(int machineId) { return false; }

        /// <summary>
        /// Reports one machine, with id 0, the default int value.
        /// </summary>
        public int[] MachineIds() { 
            int[] result = new int[1];
            return result; }

        public string DeviceName(int machineId) { return "Coffemar"; }

        public bool DeliveryBinFull(int machineId) { return false; }

        public IDeliveryBin GetDeliveryControl(int machineId) { return null; }
        public event GARVIDEX.TSV.HardwareInterfaces.MapStatusDelegate MapStatus {
            add { 
                lock (_mapStatusEventGuard) {
                    _mapStatusEvent += value;
                }
            }
            remove {
                lock (_mapStatusEventGuard) {
                    _mapStatusEvent -= value;
                }
            }
        }

        /// <summary>
        /// Cleaning does nothing and reports success.
        /// </summary>
        public virtual bool Clean(int machineId) { return true; }
        public IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
        {
            throw new NotSupportedException();
        }

        public void AutoMap(int machineId, int? onlyLogicalTray = null)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<String> FetchValidTrays(int machineId) {
            throw new NotSupportedException();
        }

        public void SetDeviceName(string deviceName)
        {
            throw new NotSupportedException();
        }

        public virtual void Activate() { }

        public DropSensorInfo GetDropSensorInfo(string device, int machineId) { return null; }


        #endregion
    }
}
