/*
 * Talks to a vending unit over a serial port. It builds fixed ten-byte command frames, fills in
 * the device address and arguments, writes a two-byte checksum into each frame and sends it.
 * Replies arrive through the port's DataReceived handler, which turns each reply byte into a
 * description, raises Received and updates two flags that track a pending vend. A vend starts with
 * RotateCoil, which looks up the tray and channel in a PDCConnection added earlier by
 * OpenConnection, or with VendXy directly. WaitForDropSensor then polls status until the handler
 * clears the pending flag or the time runs out.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class RAM4000Tools
    {
        /// <summary>
        /// Carries one reply to Received subscribers. Response is the raw reply byte, or 250 for a
        /// key frame and 251 for any other frame starting with 0x02.
        /// </summary>
        public class MessageReceivedArgs : EventArgs
        {
            public byte Response;
            public String Description;

            public MessageReceivedArgs(byte response, String description)
            {
                Response = response;
                Description = description;
            }
        }
        
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// When false, exceptions in the receive handler are dropped without any log entry.
        /// </summary>
        public bool BDebug = false;

        /// <summary>
        /// Holds one PDCConnection per device address, added by OpenConnection. RotateCoil and
        /// ReadMap throw KeyNotFoundException for an address never opened.
        /// </summary>
        private readonly Dictionary<byte, PDCConnection> _connections = new Dictionary<byte, PDCConnection>();

        private readonly EnhancedSerialPort _controlPort;
        private readonly string _comport;
        public event MessageReceived Received;
        private delegate void EmptyDelegate();
        /// <summary>
        /// _bVendPending is set by RotateCoil and cleared by the receive handler on a ready reply
        /// or on a tray, channel, empty or motor fault reply. _bDropSensorFired becomes true only
        /// when a ready reply arrives while a vend is pending. The receive handler writes both
        /// fields and WaitForDropSensor's loop reads them.
        /// </summary>
        private bool _bDropSensorFired;
        private bool _bVendPending;

        protected virtual void OnReceived(MessageReceivedArgs e)
        {
            if (Received != null) Received(this, e);
        }

        public RAM4000Tools(string comPort)
        {
            // load and make connection
            try
            {
                log4net.Config.XmlConfigurator.Configure();
                _log.Debug("::RAM4000Tools()");
                _comport = comPort;

                // Uses 9600 baud, 8 data bits, no parity and one stop bit.
                _controlPort = new EnhancedSerialPort {PortName = _comport,
                                                       BaudRate = 9600,
                                                       DataBits = 8,
                                                       StopBits = StopBits.One,
                                                       Parity = Parity.None };
                _controlPort.DataReceived += ControlPort_DataReceived;
                if(_controlPort.IsOpen) _controlPort.Close();
                // If Open throws, the catch only logs it and the object is still built, so later
                // writes through the port fail.
                _controlPort.Open();
            }
            catch (Exception exception)
            {
                _log.Error("Caught Exception in ::RAM4000Tools[" + exception.Message + "]", exception);
            }
        }

        public void OpenConnection(byte deviceAddress)
        {
       
            // Dictionary.Add throws ArgumentException if the address was already opened. Building
            // the PDCConnection loads the coil map file.
            _connections.Add(deviceAddress, new PDCConnection(deviceAddress));
        }

        public byte[] ReadMap(byte deviceAddress, int coil)
        {
            // A coil past the end of the map yields a new two-byte zero array. A coil in range
            // returns the map's own array, which is null for a slot never filled, and a negative
            // coil throws.
            return coil >= _connections[deviceAddress].Map.GetLength(0)
                       ? new byte[2]
                       : _connections[deviceAddress].Map[coil];

        }

        private byte[] StrToByteArray(string str)
        {
            var encoding = new ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        private string ByteArrayToString(byte[] bytes)
        {
            return System.Text.Encoding.ASCII.GetString(bytes);
        }
   

        public void RequestStatus(byte deviceAddress)
        {
            // Status Request message
            byte[] messageBuffer = { 0x02, 0x30, 0x30, 0x00, 0x53, 0xff, 0xff, 0x00, 0x00, 0x03 };
            // Byte 3 of every frame carries the device address.
            messageBuffer[3] = deviceAddress;
            SendMessage(messageBuffer);
        }

        public void SetLight(byte deviceAddress, bool lightOn)
        {
            // Calibrate light message 
            byte[] messageBuffer = { 0x02, 0x30, 0x30, 0x00, 0x4c, 0x00, 0xff, 0x00, 0x00, 0x03 };
            messageBuffer[3] = deviceAddress;
            // Byte 5 selects on (0x81) or off (0x80).
            messageBuffer[5] = lightOn ? (byte) 0x81 : (byte) 0x80;
            SendMessage(messageBuffer);
        }

        public int RotateCoil(byte deviceAddress, int coil)
        {
            // Clears the drop flag and marks a vend pending before sending, so WaitForDropSensor
            // reports only a drop seen after this call.
            _bDropSensorFired = false;
            _bVendPending = true;
            // Throws IndexOutOfRangeException for a coil past the map's end, and
            // NullReferenceException on the next line if the slot was never filled.
            byte[] vendXy = _connections[deviceAddress].Map[coil];
            return VendXy(deviceAddress, vendXy[0], vendXy[1]);
        }

        /// <summary>
        /// Exposed function to dispense a product by specifying a particular tray and chanel position.
        /// Replaces the RotateCoil function because of SPICE programming issues.
        /// </summary>
        /// <param name="deviceAddress">RAM4000 address, default 0 if only on device</param>
        /// <param name="tray">Tray address, default 0 if only on device</param>
        /// <param name="channel">Channel address, default 0 if only on device</param>
        public int VendXy(byte deviceAddress, byte tray, byte channel)
        {
            _log.Info("VendXy()");
            // Byte 3 takes the address, and bytes 5 and 6 take tray and channel, each offset by
            // 128; for example, tray 3 goes out as 131 (0x83). A value above 127 makes
            // Convert.ToByte throw OverflowException, which this method does not catch.
            byte[] rotateMessage = { 0x02, 0x30, 0x30, 0x00, 0x56, 0x00, 0x00, 0x00, 0x00, 0x03 };  

			rotateMessage[3] = deviceAddress;

            // RAM4000 uses a cartesian grid layout
            // The rotate message basically pointes to a x and y
            // Tray is x
            rotateMessage[5] = Convert.ToByte(128 + tray);

            // Channel is y
            rotateMessage[6] = Convert.ToByte(128 + channel);

            // This will dispense an item
            _log.Info(string.Format("  deviceAddress: {0:x}", deviceAddress));
            // Logs the offset values, so tray 3 shows as 131.
            _log.Info("  tray: " + rotateMessage[5]);
            _log.Info("  channel: " + rotateMessage[6]);
            
            SendMessage(rotateMessage);

            // Returns -999 in every case; the outcome arrives later through Received and the vend
            // flags. Called directly rather than through RotateCoil, this method leaves both vend
            // flags as they are.
            return -999;
        }

        /// <summary>
        /// Writes the checksum bytes into the caller's array in place before sending it.
        /// </summary>
        private void SendMessage(byte[] m)
        {
            // Byte is a standard .NET type used mainly for low-level byte streams.
            // Its primary role is to be fast and space usage-friendly, at the expense of an easy-to-use interface

            var modifiedMsg = new byte[m.Length - 3];

            // The checksum covers every byte except the last three, which are the two checksum
            // slots and the closing 0x03. For a ten-byte frame that is bytes 0 to 6.
            for (int i = 0; i < modifiedMsg.Length; i++) modifiedMsg[i] = m[i];

            // The sum wraps modulo 256. For example, RequestStatus to address 1 adds its seven
            // bytes to 692, which wraps to 0xB4.
            byte checkSum = CalculateCheckSum(modifiedMsg);

            // Each half forces one nibble to all ones and keeps the other. A checksum of 0xB4
            // gives 0xF4 and then 0xBF, stored in bytes 7 and 8, while the final 0x03 stays.
            byte checkSumPt1 = (byte) (checkSum | Convert.ToByte(0xf0));
            byte checkSumPt2 = (byte) (checkSum | Convert.ToByte(0x0f));

            m[m.Length - 3] = checkSumPt1;
            m[m.Length - 2] = checkSumPt2;

            _log.Info("Sending message to 4000");
            DumpMessage(m);
            _controlPort.Write(m, 0, m.Length);
        }

        private void DumpMessage(IEnumerable<byte> message)
        {
            // Builds a space-separated hex string; for example, {0x02, 0x30} becomes " 2 30".
            string msg = message.Aggregate("", (current, t) => current + String.Format(" {0:x}", t));
            _log.Debug(msg);
        }

        private byte CalculateCheckSum(IEnumerable<byte> message)
        {
            // Casts back to byte after each addition, so the total wraps instead of growing past
            // 255.
            return message.Aggregate<byte, byte>(0, (current, t) => (byte) (current + t));
        }

        private void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads every byte waiting when the event fires. More than 128 bytes throws
            // IndexOutOfRangeException, which the catch below swallows unless BDebug is set, and
            // no Received event is raised for that batch.
            var messageBuffer = new byte[128];
            int totalBytes = _controlPort.BytesToRead;

            try
            {
                for (int i = 0; i < totalBytes; i++)
                {
                    messageBuffer[i] = (byte) _controlPort.ReadByte();
                }

                // A batch starting with 0x02 is treated as one frame: if byte 2 is 0x54, the key
                // in byte 3 is reported with code 250, and anything else gets code 251. Any other
                // batch is read as a run of single status bytes, each reported on its own, so the
                // bytes 0x06 0x30 raise Received twice.
                if (messageBuffer[0] == 0x02)
                {
                    if (messageBuffer[2] == 0x54)
                    {
                        // Have a key hit
                        byte keystroke = messageBuffer[3];
                        var arg = new MessageReceivedArgs(250, String.Format("[{0}] Key Hit", keystroke));
                        OnReceived(arg);
                    }
                    else
                    {
                        var arg = new MessageReceivedArgs(251, String.Format("Unknown Message[{0}]", messageBuffer));
                        OnReceived(arg);
                    }
                }
                else
                {
                    for (int i = 0; i < totalBytes; i++)
                    {
                        var arg = new MessageReceivedArgs(messageBuffer[i],
                                                         GetResponseByResponseCode(messageBuffer[i]));
                        OnReceived(arg);
                    }
                }
            }
            catch (Exception exception)
            {
                if (BDebug)
                {
                    _log.Error("Caught Exception in ControlPort_DataReceived(): " + exception.Message, exception);
                }
            }
        }


        /// <summary>
        /// Besides naming the code, updates the vend flags. 0x30 while a vend is pending sets
        /// _bDropSensorFired and ends the vend, and 0x32 to 0x35 end the vend without setting it.
        /// Every other code leaves both flags unchanged, so a busy reply (0x31) keeps
        /// WaitForDropSensor polling.
        /// </summary>
        private string GetResponseByResponseCode(byte code)
        {
            string description;
            switch (code)
            {
                case 0x06:
                    description = "ACK";
                    break;
                case 0x15:
                    description = "NACK";
                    break;
                case 0x30:
                    description = "READY (NOTHING TO REPORT)";
                    if (_bVendPending)
                    {
                        _bDropSensorFired = true;
                        _bVendPending = false;
                    }
                    break;
                case 0x31:
                    description = "IN PROCESS – BUSY";
                    break;
                case 0x32:
                    description = "INVALID TRAY REQUESTED";
                    _bVendPending = false;
                    break;
                case 0x33:
                    description = "INVALID CHANNEL REQUESTED";
                    _bVendPending = false;
                    break;
                case 0x34:
                    description = "EMPTY CHANNEL";
                    _bVendPending = false;
                    break;
                case 0x35:
                    description = "FAULT IN ELEVATOR MOTOR (POSSIBLE JAM)";
                    _bVendPending = false;
                    break;
                case 0x36:
                    description = "FAULT IN ELEVATOR BELT OR PHOTO SENSORS";
                    break;
                case 0x37:
                    description = "FAULT IN ANY OF THE CABINET’S PHOTOTRANSISTORS";
                    break;
                case 0x38:
                    description = "NO CHANNEL DETECTED";
                    break;
                case 0x39:
                    description = "FAULT IN PRODUCT DETECTOR";
                    break;
                case 0x41:
                    description = "FAULT IN 485 BUS";
                    break;
                case 0x42:
                    description = "PRODUCT UNDER THE ELEVATOR ALARM";
                    break;
                case 0x43:
                    description = "ELEVATOR SET AT 24V FAULT";
                    break;
                case 0x44:
                    description = "FAULT IN KEYBOARD";
                    break;
                case 0x45:
                    description = "EEPROM WRITING ERROR";
                    break;
                case 0x46:
                    description = "FAULT COMMUNICATING WITH TEMPERATURE CONTROL";
                    break;
                case 0x47:
                    description = "THERMOMETER DISCONNECTED";
                    break;
                case 0x48:
                    description = "THERMOMETER PROGRAMMING LOST";
                    break;
                case 0x49:
                    description = "THERMOMETER FAULTY";
                    break;
                default:
                    description = "Unknown error code";
                    break;
            }
            _log.Info("Received Message From 4000: " + description);
            return description;
        }

        public bool WaitForDropSensor(byte deviceAddress, int timeout)
        {
            _log.Info("WaitForDropSensor()");
            const long startValue = 0;
            // Integer division drops the remainder. For example, 5500 becomes 5, allowing at most
            // five status requests one second apart. Anything under 1000 becomes 0, so no request
            // is sent and the current flag is returned at once.
            timeout /= 1000;                    // Convert timeout from milliseconds to seconds
            long count = startValue;
            // Ends early once the receive handler clears _bVendPending, which happens on a ready
            // reply or a listed fault reply.
            while (count++ < timeout && _bVendPending)
            {
                _log.Info(" Vend not yet complete. Recheck status");
                RequestStatus(deviceAddress);

                // Loop for 1 seconds, waiting for the drop sensor
                Thread.Sleep(1000);
            }

            // True only if a ready reply arrived while the vend was pending. A fault reply or
            // running out of time gives false.
            return (_bDropSensorFired);

        }

        public static void DoEvents()
        {
            // Queues an empty delegate at Background priority on the calling thread's dispatcher
            // and blocks until it runs, so work queued at higher priority is processed first.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, (EmptyDelegate)(() => { }));
        }
    }
}
