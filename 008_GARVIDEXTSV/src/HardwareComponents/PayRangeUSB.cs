/*
 * Drives a cashless payment reader over a serial port with a framed, CRC-checked and acknowledged
 * message protocol. DataReceived parses incoming bytes one at a time in a state machine. Each
 * complete frame goes to ProcessMessage, which ACKs it, updates the session state and balance, and
 * queues CashlessEventArgs for a background thread that raises CashlessEvent. Outgoing messages
 * are built by FormatMessage and queued, and a timer resends the head of the queue until it is
 * ACKed or its retries run out, so one request is in flight at a time. VendRequest needs the
 * SessionIdle state that BeginSession sets, and VendSuccess and VendFailure need the Vend state
 * that VendRequest sets.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net.Ext.GARVIDEX;
using Helpers = GARVIDEX.TSV.BusinessLogicComponents.Helpers;

namespace GARVIDEX.TSV.HardwareComponents {
    public class PayRangeUSB : ICashlessDevice {

        /// <summary>
        /// Framing bytes. DataReceived acts on SOM, ESC and ACK in any receive state. Inside a
        /// frame, any byte from 0x90 to 0x93 is sent as ESC followed by the byte minus 0x80.
        /// </summary>
        private enum Frame : byte {
            SOM = 0x90,
            ESC = 0x91,
            EOM = 0x92,
            ACK = 0x93
        }

        /// <summary>
        /// Type byte, written raw at offset 2 of every outgoing frame. ProcessMessage acts on
        /// JustReset, BeginSession and EndSession; other received types are ACKed and otherwise
        /// ignored.
        /// </summary>
        private enum MessageType : byte {
            Reset = 0x01,
            JustReset = 0x02,
            SetConfig = 0x03,
            BeginSession = 0x04,
            EndSession = 0x05,
            SessionCanceled = 0x06,
            StartVend = 0x07,
            VendComplete = 0x08
        }
        /// <summary>
        /// Parser states, one per field of a frame in wire order: ID, type, big-endian length,
        /// payload, big-endian CRC, then EOM. WaitACK instead expects the ID byte that follows an
        /// ACK.
        /// </summary>
        private enum RXState {
            Idle,
            WaitID,
            WaitType,
            WaitLengthMSB,
            WaitLengthLSB,
            Payload,
            WaitCrcMsb = 7,
            WaitCrcLsb,
            WaitEOM,
            WaitACK
        }

        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

        /// <summary>
        /// Events waiting for the dispatch thread, filled from the serial receive thread, the timer
        /// threads and the vend calls.
        /// </summary>
        private readonly BlockingQueue<CashlessEventArgs> _dispatchMessages = new BlockingQueue<CashlessEventArgs>();
        /// <summary>
        /// Outgoing requests awaiting ACK, oldest first; only the head is transmitted. The queue
        /// object is also the lock shared by Request, RetryRequest and the ACK handling in
        /// DataReceived.
        /// </summary>
        private readonly Queue<PendingRequest> _pendingRequests = new Queue<PendingRequest>();
        /// <summary>
        /// Default gap in milliseconds between transmissions of the head request, used as the retry
        /// timer's period.
        /// </summary>
        private const int RetryPeriod = 200;
        private readonly string _comPort;
        private byte _deviceAddress;
        private Thread _dispatchThread;
        private Timer _requestRetryTimer;
        private Timer _initWaitTimer;
        private EnhancedSerialPort _serialPort;
        /// <summary>
        /// Parser fields for the frame in progress; only DataReceived and ProcessMessage touch
        /// them.
        /// </summary>
        private RXState _rxState;
        private bool _waitEscape;
        private byte _msgID;
        private MessageType _msgType;
        private ushort _msgLen;
        private int _msgNdx;
        private byte[] _msgPayload;
        private ushort _msgCRC;
        /// <summary>
        /// Running CRC over the bytes from ID through payload as they arrived, before any
        /// unescaping. Each SOM restarts it at 0xFFFF.
        /// </summary>
        private ushort _accumCRC;
        /// <summary>
        /// ID for the next outgoing frame, kept within 0 to 0x7F.
        /// </summary>
        private byte _nextTxMsgID;
        /// <summary>
        /// ID expected on the next received frame. It is null until the first frame arrives, and
        /// that frame sets it.
        /// </summary>
        private byte? _nextRxMsgID;
        /// <summary>
        /// Funds reported by BeginSession. Each approved vend reduces it, and a vend that fails or
        /// gets no ACK restores it.
        /// </summary>
        private decimal _cashlessBalance;
        /// <summary>
        /// Amount taken from the balance for the vend in progress. VendFailure returns it to the
        /// balance.
        /// </summary>
        private decimal _vendLiability;

        /// <summary>
        /// Hex text of the current frame, built for logging only.
        /// </summary>
        private readonly StringBuilder _dump = new StringBuilder(1024);

        public event CashlessEventHandler CashlessEvent;

        /// <summary>
        /// One queued outgoing frame. Message holds the complete framed bytes, so Message[1] is the
        /// raw ID (never escaped, as it is at most 0x7F) and Message[2] the type. RetriesAllowed is
        /// the total number of transmissions. OnAck runs when the head is acknowledged, and
        /// OnFinalTimeout runs when its transmissions are used up.
        /// </summary>
        class PendingRequest {
            public byte[] Message;

            public Action OnAck;
            public Action OnFinalTimeout;
            public int RetriesAllowed;
            public int Attempts;
            public int TimeoutMsec;
        }

        /// <summary>
        /// Starts the dispatch thread and creates the retry timer in its stopped state. The port is
        /// not opened here, so Activate or Init must be called before any traffic.
        /// </summary>
        public PayRangeUSB (string comPort, byte deviceAddress) {
            log4net.Config.XmlConfigurator.Configure ();
            _log.DebugFormat ("::PayRangeUSB(\"{0}\", {1})", comPort, deviceAddress);
            _comPort = comPort;
            _deviceAddress = deviceAddress;
            StartDispatchQueue ();
            StartRequestRetry ();
        }

        private void StartDispatchQueue () {
            try {
                // This single thread delivers CashlessEvent callbacks in queue order, away from
                // the serial receive and timer threads. An exception from a handler is logged,
                // and the loop carries on.
                _dispatchThread = new Thread (() => {
                    while (true) {
                        var e = _dispatchMessages.Dequeue ();
                        // The handler is copied to a local so it cannot turn null between the
                        // check and the call. An event dequeued while nobody is subscribed is
                        // dropped.
                        var h = CashlessEvent;
                        if (h == null)
                            continue;

                        try {
                                                        _log.DebugFormat ("BluKey dispatch {0:X2}/{1}", e.Command, e.Response);
                            h (this, e);
                        } catch (Exception ex) {
                            _log.Error ("Failed to dispatch cashless event", ex);
                        }
                    }
                });

                _dispatchThread.IsBackground = true;
                // The apartment state can only be set before Start, so it is set here.
                _dispatchThread.SetApartmentState (ApartmentState.STA);
                _dispatchThread.Start ();
            } catch (Exception e) {
                _log.Error ("Failed to start dispatch thread", e);
            }
        }

        private void StartRequestRetry () {
            // The infinite due time keeps the timer idle until Request queues the first frame. The
            // queue is passed as the callback state.
            _requestRetryTimer = new Timer (RetryRequest, _pendingRequests, Timeout.Infinite, 0);
        }

        public void Activate () {
            _log.Debug ("Activate");
            // The port is opened only from Inactive. This method does not change _state itself.
            if (_state != State.Inactive)
                return;

            OpenSerialPort ();
        }

        public void Deactivate () {
            _log.Debug ("Deactivate");
            try {
                if ((_serialPort == null) || (!_serialPort.IsOpen)) {
                    _log.Info ("Deactivate called, but nothing to do");
                    return;
                }

                _serialPort.Close ();
                _serialPort = null;
                // Returning to Inactive lets a later Activate open the port again.
                StateTransition (State.Inactive);
            } catch (Exception e) {
                _log.Error ("Failed to close serial port " + e.Message, e);
                throw;
            }
        }

        private void OpenSerialPort () {
            _log.Info ("openSerialPort(" + _comPort + ")");
            try {
                _serialPort = new EnhancedSerialPort ();
                _serialPort.PortName = _comPort;
                _serialPort.BaudRate = 9600;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                _serialPort.Parity = Parity.None;
                _serialPort.Handshake = Handshake.None;
                _serialPort.RtsEnable = true;
                // The handler is attached before Open, so bytes that arrive right after opening
                // are parsed.
                _serialPort.DataReceived += DataReceived;
                if (_serialPort.IsOpen)
                    _serialPort.Close ();
                _serialPort.Open ();
                // Leftover bytes are discarded so the parser starts on a fresh frame rather than
                // in the middle of a message.
                if (_serialPort.BytesToRead != 0)
                    _serialPort.DiscardInBuffer ();
                _log.Info ("COM Port Opened.");
            } catch (Exception e) {
                // Failures are only logged; the caller sees no exception and _serialPort keeps the
                // port object.
                _log.Error ("Caught Exception in openSerialPort():" + e.Message, e);
            }
        }

        private void Transition (RXState nextState) {
            _log.DebugFormat ("Transition from {0}->{1}", _rxState, nextState);
            _rxState = nextState;
        }

        /// <summary>
        /// Feeds one byte into a 16-bit CRC, least significant bit first, with the bit-reversed
        /// CCITT polynomial 0x8408. Checksum on the sender and the comparison in DataReceived both
        /// start at 0xFFFF and invert the result, so their sums agree.
        /// </summary>
        private ushort AccumCRC (ushort crc, byte data) {
            for (int i = 0; i < 8; i++) {
                if (((crc ^ data) & 1) != 0) {
                    crc = (ushort)((crc >> 1) ^ 0x8408);
                } else {
                    crc >>= 1;
                }

                data >>= 1;
            }
            return crc;
        }

        /// <summary>
        /// Runs on the serial port's event thread and reads until no bytes are left. SOM, ESC and
        /// ACK are handled before the state switch, so a SOM restarts parsing even in the middle of
        /// a frame. Any other byte is added to the CRC when the parser is in a covered state, then
        /// unescaped, then handled by the current state.
        /// </summary>
        private void DataReceived (object sender, SerialDataReceivedEventArgs e) {
            while (_serialPort.BytesToRead > 0) {
                var b = (byte)_serialPort.ReadByte ();
                _log.DebugFormat ("RXCHAR ${0:X2}", b);
                switch (b) {
                    case (byte)Frame.SOM:
                        Transition (RXState.WaitID);
                        // SOM itself is not part of the CRC.
                        _accumCRC = 0xFFFF;
                        _dump.Length = 0;
                        break;

                    case (byte)Frame.ESC:
                        // ESC is not added to the CRC either; it only marks the next byte, whose
                        // 0x80 bit is restored below.
                        _waitEscape = true;
                        break;

                    case (byte)Frame.ACK:
                        // An ACK frame is the ACK byte followed by the ID being acknowledged,
                        // which is the same form ProcessMessage writes.
                        Transition (RXState.WaitACK);
                        _dump.Length = 0;
                        _dump.Append (b.ToString ("X2"));
                        break;
                    default:
                        switch (_rxState) {
                            case RXState.WaitID:
                            case RXState.WaitType:
                            case RXState.WaitLengthMSB:
                            case RXState.WaitLengthLSB:
                            case RXState.Payload:
                                // The CRC takes the byte as it arrived, before 0x80 is restored.
                                // This matches Checksum on the sender, which sums the escaped
                                // bytes.
                                _accumCRC = AccumCRC (_accumCRC, b);
                                break;
                        }
                        if (_waitEscape) {
                            // Example: 0x91 0x12 in the stream gives 0x92 here, which is the EOM
                            // value carried as data.
                            b |= (byte)0x80;
                            _waitEscape = false;
                        }

                        if (_rxState != RXState.Idle)
                            _dump.Append (b.ToString ("X2"));

                        switch (_rxState) {
                            case RXState.Idle:
                                _log.ErrorFormat ("Discard ${0:X2}, no message started", b);
                                break;

                            case RXState.WaitID:
                                _msgID = b;
                                // IDs are 7-bit, as NextMsgID produces them, so a larger value
                                // drops the frame.
                                if (_msgID > 0x7F) {
                                    _log.Error ("Message ID is invalid");
                                    Transition(RXState.Idle);
                                } else
                                    Transition (RXState.WaitType);
                                break;

                            case RXState.WaitType:
                                _msgType = (MessageType)b;
                                Transition (RXState.WaitLengthMSB);
                                break;

                            case RXState.WaitLengthMSB:
                                // The length is big-endian: bytes 0x01 0x02 give 258 payload
                                // bytes.
                                _msgLen = (ushort)(b << 8);
                                Transition (RXState.WaitLengthLSB);
                                break;

                            case RXState.WaitLengthLSB:
                                _msgLen |= b;
                                _msgNdx = 0;
                                _msgPayload = new byte[_msgLen];
                                // A zero length skips the payload state and goes straight to the
                                // CRC.
                                Transition (_msgLen == 0 ? RXState.WaitCrcMsb : RXState.Payload);
                                break;

                            case RXState.Payload:
                                _msgPayload[_msgNdx++] = b;
                                if (_msgNdx >= _msgLen)
                                    Transition (RXState.WaitCrcMsb);
                                break;

                            case RXState.WaitCrcMsb:
                                _msgCRC = (ushort)(b << 8);
                                Transition (RXState.WaitCrcLsb);
                                break;
                            case RXState.WaitCrcLsb:
                                _msgCRC |= b;
                                // The frame's CRC must equal the inverted running sum. On a
                                // mismatch the frame is dropped without an ACK.
                                if (_msgCRC != (ushort)~_accumCRC) {
                                    _log.ErrorFormat ("Bad message. Accumulated CRC ${0:X4} doesn't match Message CRC {1:X4}", _accumCRC, _msgCRC);
                                    Transition (RXState.Idle);
                                }
                                else {
                                    Transition(RXState.WaitEOM);
                                }
                                break;
                            case RXState.WaitEOM:
                                if (b == (byte)Frame.EOM) {
                                    _log.Debug ("RX " + _dump);
                                    Transition (RXState.Idle);
                                    ProcessMessage ();
                                }
                                else {
                                    _log.Debug("Expected EOM, discarding...");
                                    Transition (RXState.Idle);
                                }

                                break;
                            case RXState.WaitACK:
                                _log.DebugFormat ("Message ID {0:X2} ACK received {1}", b, _dump);
                                PendingRequest req = null;
                                lock (_pendingRequests) {
                                    if (_pendingRequests.Count > 0) {
                                        var r = _pendingRequests.Peek ();
                                        // Only the head request can be acknowledged. An ACK
                                        // carrying any other ID leaves the queue unchanged, and
                                        // the head keeps being resent.
                                        if ((r.Message != null) && (r.Message[1] == b)) {
                                            req = _pendingRequests.Dequeue ();
                                            _log.DebugFormat ("RX-ACK ID=${0:X2} [{1}]", b, (MessageType)req.Message[2]);

                                            // The retry timer restarts at once for the next queued
                                            // request, or stops when the queue is empty.
                                            var timeout = (_pendingRequests.Count == 0) ? Timeout.Infinite : 0;
                                            _requestRetryTimer.Change (timeout, req.TimeoutMsec);
                                        }
                                    } else {
                                        _log.Error ("Got ACK too late. May need to tweak retries");
                                    }
                                }

                                try {
                                    // OnAck runs outside the lock on the serial receive thread. A
                                    // handler that throws is logged, and parsing continues.
                                    if (req != null && req.OnAck != null) {
                                        req.OnAck();
                                    }
                                } catch (Exception ex) {
                                    _log.Error("Failed invoking OnAck handler", ex);
                                }

                                Transition (RXState.Idle);
                                break;

                            default:
                                throw new ArgumentOutOfRangeException ();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Wraps after 0x7F, so 0x7F gives 0x00. This keeps every ID below the framing bytes, so an
        /// ID never needs escaping.
        /// </summary>
        private static byte NextMsgID (byte curMsgID) {
            return (byte)((curMsgID + 1) & 0x7F);
        }

        /// <summary>
        /// Returns the current ID and advances it. It is called once per frame built, so a
        /// retransmission reuses the ID already stored in its message.
        /// </summary>
        private byte GetTxMsgID () {
            var id = _nextTxMsgID;
            _nextTxMsgID = NextMsgID (id);

            return id;
        }

        /// <summary>
        /// Checks the frame's ID against the expected sequence, ACKs the frame, then acts on its
        /// type. The first frame received sets the expected ID. A frame with any other ID is not
        /// ACKed, and its ID becomes the expected one: if 5 is expected and 7 arrives, 7 is
        /// dropped, and the next frame carrying 7 is accepted.
        /// </summary>
        private void ProcessMessage () {
            _log.DebugFormat ("Message ${0:X2} [{1}] {2} {3:X4}", _msgID, _msgType, BitConverter.ToString (_msgPayload), _msgCRC);

            if (!_nextRxMsgID.HasValue)
                _nextRxMsgID = _msgID;

            if (_nextRxMsgID == null || _nextRxMsgID != _msgID) {
                _log.ErrorFormat ("Ignoring unexpected message ID ${0:X2}", _msgID);
                _nextRxMsgID = _msgID;
                return;
            }

            _nextRxMsgID = NextMsgID (_nextRxMsgID.Value);
            // The ACK goes out before the type is handled, for every accepted frame, including
            // types this switch ignores.
            Write (new byte[] { (byte)Frame.ACK, _msgID });
            switch (_msgType) {
                case MessageType.JustReset:
                    // 4 bytes, serial number
                    _serialNumber = Helpers.Get32BE (_msgPayload, 0);
                    _log.InfoFormat ("JustReset: State: {0} Serial# {1}", _state, _serialNumber);

                    // issue set config message...
                    try {
                        var jrArgs = new CashlessEventArgs (2, 0) { SerialNumber = _serialNumber.ToString () };

                        // SetConfig carries no payload and is transmitted once, with no ACK or
                        // timeout handler.
                        Request (MessageType.SetConfig, retries: 1);
                        _dispatchMessages.Enqueue (jrArgs);
                    } catch (Exception ex) {
                        _log.Error("Exception on JustReset", ex);
                    }
                    break;

                case MessageType.BeginSession:
                    // This state is what VendRequest requires before it will approve a vend.
                    StateTransition (State.SessionIdle);
                    var beginArgs = new CashlessEventArgs (2, 3) {
                        FundsAvailable = new FundsAvailable (Helpers.Get32BE (_msgPayload, 0), 1, 2),
                        SerialNumber = _serialNumber.ToString ()
                    };

                    // This is the balance that VendRequest checks against the price.
                    _cashlessBalance = beginArgs.FundsAvailable.Funds;
                    _dispatchMessages.Enqueue (beginArgs);
                    break;

                case MessageType.EndSession:
                    // Assume BluKey and us are partners and it's safe to do this...
                    var endArgs = new CashlessEventArgs (2, 4);
                    _dispatchMessages.Enqueue (endArgs);
                    break;

            }
        }

        /// <summary>
        /// Device state, changed by the vend calls and by received messages. BeginSession moves it
        /// to SessionIdle, VendRequest to Vend, VendSuccess and VendFailure back to SessionIdle,
        /// SessionComplete to Enabled, and Deactivate to Inactive.
        /// </summary>
        public enum State {
            Inactive,
            Disabled,
            Enabled,
            SessionIdle,
            Vend,  // <- in prog
        }

        /// <summary>
        /// Serial number from the last JustReset, copied into later event args.
        /// </summary>
        private uint _serialNumber;
        private State _state;

        /// <summary>
        /// Frames a message and queues it. If the queue was empty, the retry timer starts with due
        /// time 0, so the first transmission happens right away on a timer thread. Otherwise the
        /// request waits until the earlier ones are ACKed or given up. With the defaults the frame
        /// is sent at 0, 200 and 400 ms, and OnFinalTimeout runs at 600 ms if no ACK arrives.
        /// </summary>
        private void Request (MessageType type, byte[] payload = null, Action onAck = null, Action onFinalTimeout = null, int retries = 3, int msecTimeout = RetryPeriod) {
            PendingRequest req;
            lock (_pendingRequests) {
                req = new PendingRequest {
                    Message = FormatMessage (type, payload),
                    Attempts = 0,
                    OnAck = onAck,
                    OnFinalTimeout = onFinalTimeout,
                    TimeoutMsec = msecTimeout,
                    RetriesAllowed = retries
                };

                _log.DebugFormat ("TX [{0}].{1:X2}.[{2}]", type, req.Message[1], payload == null ? "NO PAYLOAD" : BitConverter.ToString (payload));

                _pendingRequests.Enqueue (req);
                if (_pendingRequests.Count == 1) {
                    _requestRetryTimer.Change (0, req.TimeoutMsec);
                }
            }
        }

        /// <summary>
        /// Timer callback for the head request. Each tick either sends the head again or, once
        /// Attempts reaches RetriesAllowed, removes it and runs its OnFinalTimeout. With
        /// RetriesAllowed of 1, the frame is written on the first tick and dropped on the second,
        /// one period later.
        /// </summary>
        private void RetryRequest (object req) {
            Action timeoutHandler = null;

            try {
                var pendingQueue = (Queue<PendingRequest>)req;

                lock (pendingQueue) {
                    if (pendingQueue.Count == 0) {
                        _log.Error ("Queue is empty but retries still scheduled");
                        _requestRetryTimer.Change (Timeout.Infinite, RetryPeriod);
                        return;
                    }

                    var request = pendingQueue.Peek ();

                    if (request.Attempts >= request.RetriesAllowed) {
                        request = pendingQueue.Dequeue();
                        _log.ErrorFormat("Last retransmission of [{1}.${0:X2}] exhausted", request.Message[1], (MessageType) request.Message[2]);

                        var nextTime =  pendingQueue.Count == 0 ? Timeout.Infinite : 0;
                        _requestRetryTimer.Change (nextTime, request.TimeoutMsec);
                        // The handler is captured here and called after the lock is released, so
                        // it runs without the queue lock held.
                        timeoutHandler = () => {
                            if (request.OnFinalTimeout != null) {
                                request.OnFinalTimeout ();
                            }
                        };
                    }
                    else {
                        Write (request.Message);
                        request.Attempts++;
                    }
                }
            } catch (Exception ex) {
                _log.Error ("Exception processing tx queue", ex);
            }

            if (timeoutHandler != null)
                timeoutHandler();
        }

        /// <summary>
        /// Escapes one byte into buf. Values 0x90 to 0x93 become ESC plus the value minus 0x80, so
        /// 0x93 becomes 0x91 0x13; any other byte is copied. Returns the offset after what was
        /// written, one or two bytes further on.
        /// </summary>
        private static int AppendEscapedByte (byte[] buf, int ofs, byte val) {
            if (val >= 0x90 && val <= 0x93) {
                buf[ofs++] = 0x91;
                buf[ofs++] = (byte)(val - 0x80);
            } else
                buf[ofs++] = val;

            return ofs;
        }

        /// <summary>
        /// Writes the value big-endian with each byte escaped, so 0x0090 becomes 0x00 0x91 0x10.
        /// Returns the next free offset.
        /// </summary>
        public static int FormatBE16Esc (ushort value, byte[] msg, int offset) {
            offset = AppendEscapedByte (msg, offset, (byte)((value >> 8) & 0xFF));
            offset = AppendEscapedByte (msg, offset, (byte)(value & 0xFF));

            return offset;
        }

        private byte[] FormatMessage (MessageType type, byte[] payload) {
            // Payload bytes that need escaping are counted first so the buffer has room for them.
            var frameEscCount = (payload == null) ? 0 : payload.Count (b => b >= 0x90 && b <= 0x93);
            var payloadLen = payload == null ? 0 : payload.Length;
            // SOM + id + cmd + largest encoded value + checksum + EOM
            var msg = new byte[1 + 1 + 1 + 4 + payloadLen + frameEscCount + 4 + 1];
            // Example: SetConfig with no payload allocates 12 bytes. SOM, ID, type, 00 00, two CRC
            // bytes and EOM use 8 of them, or up to 10 if CRC bytes need escaping. The array is
            // trimmed to the used length at the end.
            msg[0] = (byte)Frame.SOM;
            // The ID goes in unescaped because it never exceeds 0x7F.
            msg[1] = GetTxMsgID ();
            msg[2] = (byte)type;
            // The length field holds the unescaped payload count; on the wire the payload can be
            // longer after escaping.
            var next = FormatBE16Esc ((ushort)payloadLen, msg, 3);

            if (payload != null) {
                foreach (var b in payload) {
                    next = AppendEscapedByte (msg, next, b);
                }
            }

            // The checksum covers the escaped bytes from the ID up to the payload's end, leaving
            // out SOM and the escape bytes. This matches how the receiver accumulates.
            next = FormatBE16Esc (Checksum (msg, 1, next), msg, next);
            msg[next++] = (byte)Frame.EOM;
            Array.Resize (ref msg, next);

            return msg;
        }

        /// <summary>
        /// Sums buf from ndx up to, but not including, the end index len, and skips ESC bytes.
        /// After escaping, 0x91 appears only as a marker, so skipping it leaves out exactly the
        /// escape bytes.
        /// </summary>
        private ushort Checksum (byte[] buf, int ndx, int len) {
            ushort c = 0xFFFF;
            for (var p = ndx; p < len; p++)
                if (buf[p] != (byte)Frame.ESC)
                    c = AccumCRC (c, buf[p]);

            // The inverted value is what the receiver compares against ~_accumCRC.
            c ^= 0xFFFF;
            return c;
        }

        private void Write (byte[] msg) {
            _log.Debug ("TX " + BitConverter.ToString (msg));
            // The retry timer thread and the serial receive thread (for ACKs) both write. The lock
            // keeps each frame's bytes together.
            lock (_serialPort) {
                _serialPort.Write (msg, 0, msg.Length);
            }
        }

        public bool IsActive () {
                      // Any state but Inactive counts as active.
                      return (_state == State.Inactive) ? false : true;
        }

        public bool IsVend () {
            return (_state == State.Vend);
        }

        public bool IsSessionIdle () {
            _log.DebugFormat("IsSessionIdle; State = {0}", _state);
            return (_state == State.SessionIdle);
        }


        /// <summary>
        /// Restarts the device. It closes the port if open, reopens it through Activate, and starts
        /// a timer that first fires after 1000 ms and then every RetryPeriod. If the port is not
        /// open, the timer checks again a second later. While the port is open and the state is
        /// still Inactive, each tick queues another Reset request. The timer stops once the state
        /// has left Inactive.
        /// </summary>
        public void Init () {
            Deactivate();

            _initWaitTimer = new Timer((object o) => {
                if (!_serialPort.IsOpen) {
                    _log.Debug("Open BluKey...");
                    _initWaitTimer.Change(1000, Timeout.Infinite);
                } else if (_state == State.Inactive) {
                    Request(MessageType.Reset);
                }
                else {
                    _initWaitTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

            }, this, 1000, RetryPeriod);

            if (_state == State.Inactive)
                Activate();
        }

        private void StateTransition (State nextState) {
            _log.DebugFormat("State Transition {0}->{1}", _state, nextState);
            _state = nextState;
        }

        public void Enable () {
            StateTransition(State.Enabled);
        }

        public void Disable () {
            StateTransition(State.Disabled);
        }

        /// <summary>
        /// Approves only when the balance is strictly greater than the price, so a balance of 1.00
        /// denies a 1.00 vend. The balance is reduced before the device ACKs. The six-byte payload
        /// holds the two-byte item number, then the price in hundredths, so 1.25 is sent as 125.
        /// </summary>
        public void VendRequest (decimal price, ushort itemNumber) {
            _log.DebugFormat ("VendRequest(itemNumber={0}, price={1}, state={2}, cashlessBalance={3}", itemNumber, price, _state, _cashlessBalance);

            if (_state != State.SessionIdle)
                throw new Exception (string.Format ("Cannot request cashless vend approval in state {0}", _state));

            if (_cashlessBalance > price) {
                _log.Debug ("Sufficient funds. Approving vend.");

                StateTransition (State.Vend);
                _cashlessBalance -= price;
                _vendLiability = price;
                var payload = new byte[6]; // 2 item num + 4 price
                var next = 0;
                next = Helpers.FormatBE16 (itemNumber, payload, next);
                Helpers.FormatBE32 ((UInt32)(price * 100), payload, next);

                Request (MessageType.StartVend, payload,
                    () => {
                        var loArgs = new CashlessEventArgs(2, 5) { VendAmount = price };
                        // Got an ack on approval, dispatch to be handled...
                        _dispatchMessages.Enqueue(loArgs);
                    },
                    () => {
                        // Didn't get ACK, cancel the vend, return $
                        _cashlessBalance += price;
                        _vendLiability -= price;
                        // This lambda runs on the retry timer thread after the last transmission
                        // gets no ACK. Returning to SessionIdle allows another VendRequest.
                        StateTransition (State.SessionIdle);
                        var pdArgs = new CashlessEventArgs (2, 6);
                        _dispatchMessages.Enqueue (pdArgs);
                    });
            }
            else {
                _log.Debug ("Vend denied, insufficient funds.");
                var pdArgs = new CashlessEventArgs (2, 6);
                _dispatchMessages.Enqueue (pdArgs);
            }
        }

        /// <summary>
        /// Sends VendComplete with payload byte 0x00 and closes the vend locally at once, without
        /// waiting for the ACK. itemNumber is not sent.
        /// </summary>
        public void VendSuccess (UInt16 itemNumber) {
            if (_state != State.Vend) {
                throw new Exception ("VendSuccess called but not vending right now!");
            }
            var buf = new byte[] { 0x00 };

            Request (MessageType.VendComplete, buf);

            _vendLiability = 0M;

            // back to idle...
            StateTransition (State.SessionIdle);
        }

        public void VendFailure () {
            if (_state != State.Vend) {
                throw new Exception ("VendFailure called but not vending right now!");
            }
            // Return funds to $ customer...
            _cashlessBalance += _vendLiability;
            _vendLiability = 0;

            // Same message as VendSuccess, but with payload byte 0x02.
            var buf = new byte[] { 0x02 };
            Request (MessageType.VendComplete, buf);

            StateTransition (State.SessionIdle);
        }

        public void VendCancel () {
            throw new NotSupportedException ("Cannot cancel vend on BluKey, starts immediately!");
        }

        /// <summary>
        /// Queues SessionCanceled and moves to Enabled at once. The listener event is raised only
        /// if the device ACKs; if the retries run out, nothing is raised.
        /// </summary>
        public void SessionComplete () {
            Request (MessageType.SessionCanceled,
                onAck: () => {
                    var seArgs = new CashlessEventArgs (2, 7);
                    _dispatchMessages.Enqueue (seArgs);
                });

            StateTransition(State.Enabled);
        }
    }
}
