//  Waferstar MDB Link - wait on UART to convert USB->MDB

namespace GARVIDEX.TSV.HardwareComponents
{
    using System;
    using System.IO.Ports;
    using System.Text;
    using GARVIDEX.TSV.HardwareInterfaces;
    using static GARVIDEX.TSV.HardwareInterfaces.MDBLink.Cashless;
    using GARVIDEX.TSV.BusinessLogicComponents;
    using log4net.Ext.GARVIDEX;
    using System.Collections.Generic;
    using System.Threading;
    using System.Reflection;
    using System.Linq;
    using log4net.Config;

    /// <summary>
    /// MDB link over a USB serial adapter that speaks ASCII hex lines; replies arrive on the serial
    /// event thread, while subscribers are called on a separate dispatch thread.
    /// </summary>
    public class WaferstarMDB : IMDBLink
    {
        /// <summary>
        /// The pause, in milliseconds, after any received line before the next transmit is allowed;
        /// SafeWrite enforces it.
        /// </summary>
        private const int DelayMsec = 1000;
        /// <summary>
        /// The command value used to mark a message as unsolicited or as an ACK rather than as a
        /// reply to _request.
        /// </summary>
        private const byte AckCommand = 2;
        private readonly string _comPort;
        private readonly Dictionary<byte, MessageSubscriber> _subscribers = new Dictionary<byte, MessageSubscriber>();
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A shared transmit buffer that doubles as the lock for Write and WriteSync, so only one
        /// request is in flight at a time.
        /// </summary>
        private readonly byte[] _reqBuf = new byte[256];
        private readonly AutoResetEvent _waitResponse = new AutoResetEvent(false);
        private readonly BlockingQueue<MDBMessage> _dispatchMDBMessages = new BlockingQueue<MDBMessage>();
      
        private EnhancedSerialPort _serialPort;
        private MDBMessage _response;
        private MDBMessage _request;
        private HardwareInterfaces.MDBLink.Cashless.Response[] _waitingFor;
        private Thread _dispatchThread;
        private DateTime _waitUntil;


        /// <summary>
        /// Only starts the dispatch thread; the port is opened later by Activate.
        /// </summary>
        public WaferstarMDB(string comPort)
        {
            XmlConfigurator.Configure();
            _comPort = comPort;
            StartDispatchQueue();
        }


        /// <summary>
        /// Optional for polled model - MUST be supported for event driven
        /// </summary>
        /// <param name="deviceAddress"></param>
        /// <param name="subscriber"></param>
        public void Subscribe(byte deviceAddress, MessageSubscriber subscriber)
        {
            if (!_subscribers.ContainsKey(deviceAddress))
            {
                // The first subscriber for an address is stored directly; later ones are combined
                // into the same multicast delegate.
                _subscribers[deviceAddress] = subscriber;
            }
            else
            {
                // Consider the situation where multiple logical units reside at the same
                // physical bus address. Cashless devices present one logical unit per
                // sub-address, so this situation arises only where notes and coins are
                // contained by the same physical device (CCTalk).
                // Rather than experience the pain that we know this path will lead us down
                // just provide a way to add a handler - we may regret this so often will
                // want to revisit this approach...
                _subscribers[deviceAddress] -= subscriber;
                // Removing before adding means that subscribing the same delegate twice still
                // leaves it invoked only once.
                _subscribers[deviceAddress] += subscriber;
            }
        }


        /// <summary>
        /// Runs on the dispatch thread and calls the address's subscriber; exceptions in the
        /// handler are logged, so one bad handler cannot stop the dispatch loop.
        /// </summary>
        public void OnMDBMessage(MDBMessage msg)
        {
            if (msg == null)
            {
                _log.Error("Null response descriptor!");
                return;
            }

            _log.DebugFormat("OnMDBMessage({0:X2},{1:X2}:{2} {3})",
                msg.DeviceAddress, msg.Command,
                msg.Subcommand == null ? "--" : string.Format("{0:X2}", msg.Subcommand),
                msg.Data == null ? "(NO DATA)" : BitConverter.ToString(msg.Data));

              
            MessageSubscriber handler = null;
            // Messages for an address with no subscriber are logged and then dropped.
            if (_subscribers.ContainsKey(msg.DeviceAddress))
                handler = _subscribers[msg.DeviceAddress];

            try
            {
                if (handler != null) handler(msg);
            }
            catch (Exception e)
            {
                _log.Error("Failed dispatching message " + msg.Command + " " + e.Message, e);
            }
            
        }
        

        public void Activate()
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                OpenSerialPort();
        }


        /// <summary>
        /// A background thread, so it does not keep the process alive; it drains the queue forever
        /// and calls handlers one message at a time in arrival order.
        /// </summary>
        private void StartDispatchQueue()
        {
            try
            {
                _dispatchThread = new Thread(() =>
                    {
                        while(true) 
                        {
                            var m = _dispatchMDBMessages.Dequeue();
                            OnMDBMessage(m);
                        }
                    }) {IsBackground = true};

                _dispatchThread.SetApartmentState(ApartmentState.STA);
                _dispatchThread.Start();
            }
            catch (Exception e)
            {
                _log.Error("Failed to start dispatch thread", e);
            }
        }

        
        public void Deactivate()
        {
            try
            {
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    _log.Info("Deactivate called, but nothing to do");
                    return;
                }

                _serialPort.Close();
                _serialPort = null;
            }
            catch (Exception se)
            {
                _log.Error("Failed to close serial port " + se.Message, se);
                throw;
            }
        }


        private void OpenSerialPort()
        {
            _log.Info("openSerialPort(" + _comPort + ")");

            try
            {
                _serialPort = new EnhancedSerialPort
                {
                    PortName = _comPort,
                    BaudRate = 9600,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Parity = Parity.None,
                    Handshake = Handshake.None,
                    RtsEnable = true, // Required for operation at 3.3v
                    ReadTimeout = 2000
                };


                _serialPort.DataReceived += DataReceived;

                // The port was created just above, so it cannot be open yet; this only guards
                // against a future change.
                if (_serialPort.IsOpen)
                    _serialPort.Close();

                _serialPort.Open();

                if (_serialPort.BytesToRead > 0)
                    _serialPort.DiscardInBuffer();

                _log.Info("COM Port Opened.");
            }
            catch (Exception e)
            {
                // Open failures are only logged, so after a failed Activate, _serialPort may exist
                // but be closed.
                _log.Error("Caught Exception in openSerialPort():" + e.Message, e);
            }
        }


        private string DisplayASCIIHex(string raw)
        {
            var sb = new StringBuilder();

            foreach (var c in raw)
            {
                // Backslash each non printable character
                if (c < 0x20 || c > 0x7f)
                {
                    // Shows control and high chars as [$XX]; a carriage return appears as [$0D].
                    sb.Append("[$" + Convert.ToInt32(c).ToString("X2") + "]");
                    continue;
                }

                sb.Append(c);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Polls every 150 ms until at least one byte arrives or ReadTimeout (2 s) has passed, and
        /// then throws TimeoutException.
        /// </summary>
        private void AwaitDataOrTimeout()
        {
            int timeout = _serialPort.ReadTimeout;
            long start = DateTime.Now.Ticks;
            while (_serialPort.BytesToRead <= 0
                && new TimeSpan(DateTime.Now.Ticks - start).TotalMilliseconds < timeout)
            {
                Thread.Sleep(150);
            }

            if (_serialPort.BytesToRead <= 0)
                throw new TimeoutException("Timeout waiting for data on serial port");
        }


        /// <summary>
        /// Returns the chars before the terminator c, without the terminator itself; the do/while
        /// skips appending on the first pass, when no char has been read yet.
        /// </summary>
        private string ReadToCharOrTimeout(int c)
        {
            string s = "";
            bool first = true;
            int ch = 0;
            do
            {
                if (!first) s = s + Convert.ToChar(ch);
                AwaitDataOrTimeout();
                ch = _serialPort.ReadChar();
                first = false;
            } while (ch != c);
            return s;
        }


        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (_serialPort.BytesToRead != 0)
            {
                try
                {
                _log.Debug("Entering ReadLine in DataReceived handler");
                // Reads up to the LF (10) and lowercases the line so the hex parsing only has to
                // handle a-f; the CR before the LF stays in the line and is skipped as a non-hex
                // char.
                string ascii = ReadToCharOrTimeout(10).ToLower();
                // Each received line pushes back the earliest next transmit by DelayMsec.
                _waitUntil = DateTime.Now.AddMilliseconds(DelayMsec);

                _log.Debug("RX " + DisplayASCIIHex(ascii));


                // This banner means the adapter has reset, so every subscribed address gets an
                // AdapterInit message instead of a decoded frame.
                if (ascii.Contains("rs 2-line"))
                {
                    // Signal all devies to restart init
                    var requests = _subscribers.Keys.Select(deviceAddress
                        => new MDBMessage(deviceAddress, SpecialInfo.AdapterInit));
                    foreach(var req in requests) _dispatchMDBMessages.Enqueue(req);

                    continue;
                }


                // Need to raise interrupt and dispatch decoded message bytes
                var bytes = new byte[ascii.Length / 2];
                // Packs hex digits two at a time, high nibble first; "0a 1?" decodes to 0A 10,
                // because '?' counts as a zero nibble and spaces are skipped.
                int nibbles = 0;
                foreach (char ch in ascii.ToCharArray())
                {
                    byte nibble;
                    if (ch >= '0' && ch <= '9')
                        nibble = (byte) (ch - '0');
                    else if (ch >= 'a' && ch <= 'f')
                        nibble = (byte) (ch - 'a' + 10);
                    else if (ch == '?')
                        nibble = 0;
                    else continue;

                    if ((nibbles & 1) == 0) bytes[nibbles / 2] = (byte) (nibble << 4);
                    else bytes[nibbles / 2] |= nibble;

                    nibbles++;
                }

                // Truncate - it is unbelievable that a serial port returns a buffer to you
                // that is full of nulls at the end! so cut those off...
                Array.Resize(ref bytes, nibbles / 2);

                _log.Debug("[ " + BitConverter.ToString(bytes) + "]");

                ProcessMessage(bytes);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to read or decode received line " + ex.Message, ex);
                }
            }
        }


        /// <summary>
        /// True only while a WriteSync is waiting and the first byte is one of the response codes
        /// it expects.
        /// </summary>
        private bool WaitingFor(byte responseCode)
        {
            return _waitingFor != null && _waitingFor.Any(rc => (byte) rc == responseCode);
        }


        /// <summary>
        /// A frame is taken as the reply to the pending request when it is one byte long or starts
        /// with an expected code; otherwise the first byte is read as a device address and the
        /// frame is treated as an unsolicited ACK.
        /// </summary>
        public void ProcessMessage(byte[] msg)
        {
            int ofs = 0; // Next byte of data to be accessed from msg

            byte deviceAddress, command;
            byte? subcommand;

            if (_request != null && (msg.Length == 1 || WaitingFor(msg[0])))
            {
                //  we have a response but did not see the request?
                deviceAddress = _request.DeviceAddress;
                command = _request.Command;
                subcommand = _request.Subcommand;
            }
            else
            {
                deviceAddress = msg[ofs++];
                command = AckCommand;
                subcommand = null;
            }


            // An empty frame, or a one-byte frame with no pending request, throws IndexOutOfRange
            // here.
            byte? response = msg[ofs++];

            byte[] data = null;
            // Data is copied for any bytes that follow the response code.
            if (msg.Length > ofs)
            {
                int dataLen = msg.Length - ofs;
                data = new byte[dataLen];
                Array.Copy(msg, ofs, data, 0, dataLen);
            }


            // Wake up the calling thread with the next response from the slave                    
            var mdbMessage = new MDBMessage(deviceAddress, command, 0, subcommand, data) {Response = response};
            _response = mdbMessage;

            // Unblock the caller waiting for a response... 
            if (_response.Command != AckCommand)
                _waitResponse.Set();

            // Dispatch the message in an asynchronous task
            _dispatchMDBMessages.Enqueue(mdbMessage);
        }


        /// <summary>
        /// Format packet for serial transmission
        /// </summary>
        /// <param name="command"></param>
        /// <param name="subCommand"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        private byte FormatRequest(byte command, byte? subCommand, byte[] payload)
        {
            // The length is a byte, so a command plus a sub-command plus a payload must stay
            // within 255 bytes; longer payloads wrap the length around.
            byte len = 0;
            _reqBuf[len++] = command;

            if (subCommand != null)
                _reqBuf[len++] = subCommand.Value;

            if (payload != null)
            {
                Array.Copy(payload, 0, _reqBuf, len, payload.Length);
                len += (byte) payload.Length;
            }


            if (len > 1)
                _log.Debug("TX " + BitConverter.ToString(_reqBuf, 0, len));
            else
                _log.DebugFormat("TX {0:X2}", command);

            return len;
        }


        public void Write(byte deviceAddress, byte command, byte? subCommand = null, byte[] payload = null)
        {
            lock (_reqBuf)
            {
                _waitResponse.Reset();
                // The address and the command are added into one byte, for example 0x10 + 0x03 =
                // 0x13; the sum wraps past 0xFF.
                byte len = FormatRequest(Cmd(deviceAddress, command), subCommand, payload);

                _request = new MDBMessage(deviceAddress, command, 0, subCommand, payload);
                SafeWrite(_reqBuf, 0, len);
            }
        }


        private byte Cmd(byte deviceAddress, byte command)
        {
            return (byte) (deviceAddress + command);
        }


        private void SafeWrite(byte[] buffer, int offset, int len)
        {
            // was *REALLY* baffled as to why I was getting comms errors with a working 
            // reader - until I added this bizarre TX error checking to the RX direction
            // then it impelled me with a powerful urge to investigate clock timing. 
            // The synchronous adapter is inserting 10mS between the NL and CR after 
            // transmitting a request packet, whereas in polled mode it never exceeds 
            // around 0.1 -0.2 mSec - clearly it uses an RTOS within the adapter and
            // this anomalous behaviour is probably a symptom of task scheduling within 
            // the RTOS...

            DateTime now = DateTime.Now;
            // Sleeps out any remaining part of the gap since the last received line before
            // writing.
            if (now < _waitUntil)
                Thread.Sleep(_waitUntil - now);

            _serialPort.Write(buffer, offset, len);
        }


        public MDBMessage WriteSync(
            byte deviceAddress, byte command, HardwareInterfaces.MDBLink.Cashless.Response[] expect, 
            byte? subCommand = null, byte[] payload = null, int timeoutMsec = 3000)
        {
            lock (_reqBuf)
            {
                // Anything already waiting is drained and logged so that it cannot be mistaken for
                // this request's reply.
                if (_serialPort.BytesToRead != 0)
                    _log.Error("Found garbage on link " 
                        + BitConverter.ToString(Encoding.ASCII.GetBytes(_serialPort.ReadExisting())));

                _waitResponse.Reset();

                // This has to be set before the write so that DataReceived can recognise the reply
                // as soon as it arrives.
                _waitingFor = expect;

                byte len = FormatRequest(Cmd(deviceAddress, command), subCommand, payload);

                _request = new MDBMessage(deviceAddress, command, 0, subCommand, payload);
                SafeWrite(_reqBuf, 0, len);

                _log.DebugFormat("Sync wait for {0}...", 
                    string.Join("; ", _waitingFor.Select(rc => 
                        (byte) rc != 0 ? rc.ToString()
                        : (command == AckCommand ? "ACK" : rc.ToString()))
                    .ToArray()));

                // Wait for a reply - will be picked up by a subsequent call to DataReceived
                // on the MDB thread - or by a timeout...
                if (!_waitResponse.WaitOne(timeoutMsec))
                {
                    _response = null;
                    // On timeout, _request and _waitingFor are cleared, so a later frame is not
                    // matched to this stale request.
                    _request = null;
                    _waitingFor = null;
                    throw new TimeoutException(string.Format("Never received response to ${0:X2}", command));
                }

                // NAK or something not expected is handled by the polled or autonomous 
                // dispatch handling, so we can return the response irrespective of its
                // code
                MDBMessage response = _response;

                _response = null;
                _request = null;
                _waitingFor = null;
                return response;
            }
        }


        public void Expect(MDBMessage msg, byte response)
        {
            // Passes only when the response code equals the expected one.
            if (!(msg.Response == response && (response != 0 || msg.Response != 1)))
                throw new System.Net.ProtocolViolationException(
                    string.Format("Expected response {0} but got {1}", response, msg.Response));
        }
    }
}
