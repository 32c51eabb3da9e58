/*
 * Drives a VMC96 controller board over a serial port using framed request/response messages. Each
 * frame is STX, controller id, total length, command, data bytes, and then an XOR checksum of all
 * the bytes before it. The constructor opens the port through Init, which discards stale input.
 * Command builds a frame, writes it, and reads responses through ReadMessage until one from the
 * same controller fits the request, resending after a Nack. Command holds a lock on the port, so
 * concurrent callers send and read their frames one at a time.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using log4net;
using log4net.Ext.GARVIDEX;
using log4net.Config;

namespace GARVIDEX.TSV.HardwareComponents {
    public class VMC96Link : IDisposable {
        public enum ControllerId { GpRelay1 = 0x26, GpRelay2 = 0x27, MotorArray = 0x30 }
        public enum CommandId {
            RelaySetRelay = 0x11,
            MotorStatusRequest = 0x10,
            MotorScanMotorArray = 0x11,
            MotorStopAllMotors = 0x12,
            MotorSetMotorRun = 0x13,
            MotorGivePulse = 0x14,
            MotorOptoLineStatus = 0x15,
            Ack = 0,
            Nack = 0xff,
        }
        const byte STX = 0x35;
        const int StxIndex = 0;
        const int ControllerIdIndex = 1;
        const int LengthIndex = 2;
        const int CommandIndex = 3;
        const int DataIndex = 4;
        const int ResponseWaitTimeMsec = 2000;
        const int MaxRetries = 3;
        const bool Verbose = true;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _comPort;
        private EnhancedSerialPort _port = null;
        
        public VMC96Link(string comPort) {
            // Use log4net.config to specify the log level: typically local-debug / Error
            XmlConfigurator.Configure();

            _log.Info("::VMC96Link");
            _comPort = comPort;
            Init();
            _log.Info("::VMC96Link initialization completed.");
        }

        void Flush() {
            _port.ReadExisting();
        }

        void Init() {
            // Any existing port is closed first, with close errors swallowed, so a rerun of Init
            // always starts from a fresh port object.
            if (_port != null) {
                try {
                    _port.Close();
                } catch (Exception) {
                }
                _port = null;
            }

            try {
                _log.Info("Creating serial port object");
                _port = new EnhancedSerialPort {
                    PortName = _comPort,
                    BaudRate = 19200,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Encoding = System.Text.Encoding.GetEncoding(28591), // ISO-8859-1
                    ReadTimeout = 10000,
                };
                _log.Info("Port " + _comPort + " created");
                _port.Open();
                _log.Info("Port " + _comPort + " opened");
            } catch (Exception e) {
                _log.Error("Failed to open port " + _comPort, e);
                throw;
            }
            // Discards whatever input is already buffered, so the first ReadMessage starts at a
            // frame boundary rather than in stale bytes.
            Flush();
        }

        void LogVmc96Message(string direction, byte[] msg) {
            _log.DebugFormat("{0} STX Controller={1} Command={2} Data={3}", direction, (ControllerId)msg[ControllerIdIndex], (CommandId) msg[CommandIndex], DataBytes(msg) <= 0 ? "<NO DATA>" : BitConverter.ToString(msg, DataIndex, DataBytes(msg)));
        }

        public byte[] Command(ControllerId controller, CommandId requestCommand, params byte[] data) {
            lock (_port) {
                // Length counts the four header bytes, the data and the checksum. For example, one
                // data byte gives a length of 6: the first five bytes are built here and the
                // checksum fills index 5 after the resize.
                int messageLength = data.Length + 5;
                byte[] msg = new byte[messageLength - 1];
                msg[StxIndex] = STX;
                msg[ControllerIdIndex] = (byte)controller;
                msg[LengthIndex] = (byte)messageLength;
                msg[CommandIndex] = (byte)requestCommand;
                data.CopyTo(msg, DataIndex);
                // The checksum is taken before the resize, so it covers STX through the data but
                // not the checksum slot itself.
                byte checksum = Checksum(msg);
                Array.Resize(ref msg, messageLength);
                msg[messageLength - 1] = checksum;

                var sendRequest = true;
                int attempt = 0;
                // The deadline is set once, so resends and skipped messages all share the same
                // 2000 ms budget. It is checked only between reads, so a read that is blocking is
                // not cut short by it.
                var responseWaitUntil = DateTime.Now.AddMilliseconds(ResponseWaitTimeMsec);
                while (true) {
                    if (sendRequest) {
                        attempt++;
                        _port.Write(msg, 0, msg.Length);
                        LogVmc96Message("REQ", msg);
                        sendRequest = false;
                    }

                    if (DateTime.Now > responseWaitUntil) throw new TimeoutException("Waited more than " + ResponseWaitTimeMsec + " milliseconds for VMC96 response");
                    var response = ReadMessage();
                    LogVmc96Message("RSP", response);

                    // Frames from other controllers are dropped without resending and without
                    // resetting the deadline.
                    if (msg[ControllerIdIndex] != response[ControllerIdIndex]) {
                        _log.Info("Skipping message, regards another controller");
                        continue;
                    }

                    var responseCommand = (CommandId)response[CommandIndex];

                    if (responseCommand == CommandId.Nack) {
                        // attempt counts writes, so with MaxRetries at 3 the request goes out at
                        // most three times before the IOException.
                        if (attempt < MaxRetries) {
                            sendRequest = true;
                            continue;
                        }

                        throw new IOException("Exceeded max number of retries: " + MaxRetries);
                    }

                    // A request command with no case here, such as MotorScanMotorArray, leaves the
                    // switch, and the loop keeps reading until the deadline throws
                    // TimeoutException.
                    switch (requestCommand) {
                        // For commands that expect acknowledgment, await that specifically
                        case CommandId.RelaySetRelay:
                        case CommandId.MotorStopAllMotors:
                        case CommandId.MotorSetMotorRun:
                        case CommandId.MotorGivePulse:
                            switch ((CommandId) response[CommandIndex]) {
                                case CommandId.Ack:
                                    return DataOf(response);
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                        // For commands without acknowledgment, just wait for any possible response
                        case CommandId.MotorOptoLineStatus:
                            if (requestCommand != responseCommand) {
                                _log.Info("Discarding unsolicited response command " + responseCommand);
                                // This break leaves only the switch, so the loop reads the next
                                // frame without resending.
                                break;
                            }
                            return DataOf(response);

                        case CommandId.MotorStatusRequest:
                            return DataOf(response);
                    }
                }
            }
        }

        private byte[] DataOf(byte[] msg) {
            var count = DataBytes(msg);
            var data = new byte[count];
            Array.Copy(msg, DataIndex, data, 0, count);
            return data;
        }

        /// <summary>
        /// Read may return fewer bytes than asked for, so the loop advances the offset until
        /// exactly length bytes have arrived.
        /// </summary>
        void BlockingRead(byte[] msg, int offset, int length) {
            var read = 0;
            while (read < length) {
                read += _port.Read(msg, read + offset, length - read);
            }
        }

        /// <summary>
        /// Reads the 4 header bytes first, then grows the array to length minus 1 and fills the
        /// data. For example, a length of 6 gives 5 bytes with one data byte at index 4, and
        /// ReadChar then takes the checksum. A bad STX clears the input buffer and throws
        /// FormatException, which Command does not catch.
        /// </summary>
        byte[] ReadMessage() {
            // Start by reading the STX, controller ID, length, and command
            var msg = new byte[DataIndex];
            BlockingRead(msg, 0, msg.Length);

            if (msg[StxIndex] != STX) {
                _port.ReadExisting();
                throw new FormatException("All messages should start with STX");
            }

            // Read the rest of the message, minus the final checksum
            var remainingBytes = msg[LengthIndex];
            Array.Resize(ref msg, remainingBytes - 1);
            BlockingRead(msg, DataIndex, DataBytes(msg));

            // The final byte to read in the response is a checksum, which we'll verify
            int readChar = _port.ReadChar();
            // Recomputed over every received byte except the checksum, the same span the sender
            // covers.
            var checksum = Checksum(msg);
            if (checksum != readChar) {
                throw new IOException("Checksum on message doesn't match");
            }

            return msg;
        }

        /// <summary>
        /// Length minus the 4 header bytes and the checksum byte. A length of 5 gives 0, the
        /// "&lt;NO DATA&gt;" case in LogVmc96Message.
        /// </summary>
        static int DataBytes(byte[] msg) {
            return msg[LengthIndex] - 5;
        }

        static byte Checksum(System.Collections.Generic.IEnumerable<byte> message) {
            // XOR fold across the bytes. Aggregate needs a non-empty sequence, and every frame
            // here has at least the 4 header bytes.
            return message.Aggregate((last, next) => (byte)((byte)(last) ^ (byte)(next)));
        }

        #region Destructor
        ~VMC96Link() {
            this.Dispose();
        }
        #endregion

        #region Dispose
        /// <summary>
        /// The port is closed and released only when it is still open, so a second call, such as
        /// from the finalizer, does nothing.
        /// </summary>
        public void Dispose() {
            _log.Info("~VMC96Control()");

            if (_port != null && _port.IsOpen) {
                _port.Close();
                _port.Dispose();
                _port = null;
            }
        }
        #endregion
    }
}
