/*
 * Drives a serial-attached barcode scanner and turns each scan into a SimpleInputArgs event for
 * InputEvent subscribers. The constructor picks the record terminator from the sensor data type,
 * opens the port, sends setup commands, reads the device's settings report into a name/value table
 * and rejects any device whose MODEL entry does not give the expected name. Serial DataReceived
 * callbacks then read one record, discard it while scanning is disabled, and either pass the raw
 * text on as "Barcode" or parse it as an AAMVA driver licence header plus selected fields. Enable
 * and Disable send command pairs and toggle the flag the callback checks, and Dispose unhooks the
 * callback, disables and closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class OpticonNLV3101 : ISimpleInput, IDisposable
    {
        protected readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly string _comPort;
        /// <summary>
        /// Replaced on each InitializeReader call and set to null by Dispose, which checks for null
        /// before touching it.
        /// </summary>
        private EnhancedSerialPort _port;

        private string _settings;
        /// <summary>
        /// Filled from the settings report with keys and values upper-cased; a repeated name
        /// overwrites the earlier value. DeviceName reads the MODEL entry.
        /// </summary>
        private readonly Dictionary<string, string> _deviceInfo = new Dictionary<string, string>();


        private SimpleInputHandler _simpleInput;
        private readonly object _simpleInputEventLock = new object();
        /// <summary>
        /// Serializes Enable and Disable so their two-command sequences and the flag change are not
        /// interleaved.
        /// </summary>
        private readonly object _enablementLock = new object();

        /// <summary>
        /// Starts false, so any data arriving before Enable is flushed by the callback.
        /// </summary>
        private bool _scanningEnabled = false;

        /// <summary>
        /// Used as the port's NewLine, so ReadLine returns one record and every command sent
        /// through WriteLine also ends with this terminator.
        /// </summary>
        private readonly string _recordSeparator;


        private readonly SensorDataType _sensorDataType;

        /// <summary>
        /// Only data elements whose first three characters match a key here are copied out, under
        /// the mapped name.
        /// </summary>
        private readonly Dictionary<string, string> _dlFields = new Dictionary<string, string>
            {
                {"DBB", "DateOfBirth"},
                {"DBA", "DocumentExpirationDate"}
            };

        /// <summary>
        /// Consumed in order from the start of the record; the lengths add up to 31 characters, so
        /// shorter data is rejected before any element is split.
        /// </summary>
        private readonly DlHeaderDescriptor[] _dlHeaderDescriptors = new[]
                                                                     {
                                                                         new DlHeaderDescriptor {Name = "ComplianceIndicator", Length = 1},
                                                                         new DlHeaderDescriptor {Name = "DataElementSeparator", Length = 1},
                                                                         new DlHeaderDescriptor {Name = "RecordSeparator", Length = 1},
                                                                         new DlHeaderDescriptor {Name = "SegmentTerminator", Length = 1},
                                                                         new DlHeaderDescriptor {Name = "FileType", Length = 5},
                                                                         new DlHeaderDescriptor {Name = "IssuerIdentificationNumber", Length = 6},
                                                                         new DlHeaderDescriptor {Name = "AamvaVersionNumber", Length = 2},
                                                                         new DlHeaderDescriptor {Name = "JurisdictionVersionNumber", Length = 2},
                                                                         new DlHeaderDescriptor {Name = "NumberOfEntries", Length = 2},
                                                                         new DlHeaderDescriptor {Name = "SubfileType", Length = 2},
                                                                         new DlHeaderDescriptor {Name = "Offset", Length = 4},
                                                                         new DlHeaderDescriptor {Name = "Length", Length = 4}
                                                                     };

        /// <summary>
        /// An unsupported data type throws before any port is opened; port or settings failures
        /// from InitializeReader propagate to the caller.
        /// </summary>
        public OpticonNLV3101(string comPort, SensorDataType sensorDataType)
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("::OpticonNLV3101");

            _comPort = comPort;
            // A simple barcode record ends at one carriage return, a licence record only at two in
            // a row.
            switch (sensorDataType)
            {
                case SensorDataType.SimpleBarcode:
                    _recordSeparator = "\r";
                    break;

                case SensorDataType.DlBarcode:
                    _recordSeparator = "\r\r";
                    break;

                default:
                    throw new NotSupportedException("OpticonNLV3101 does not support sensor type:" + sensorDataType);
            }

            _sensorDataType = sensorDataType;
            InitializeReader();
            // The name is "OPTICON " plus the upper-cased MODEL value, so a report line "model =
            // nlv-3101" passes this check.
            if (!DeviceName.Equals("OPTICON NLV-3101"))
                throw new NotSupportedException("Device found is not supported by the Opticon NLV-3101 driver");

            Log.Info("::OpticonNLV3101 initialization completed.");
        }

        /// <summary>
        /// Prefixes ESC; WriteLine appends the record separator chosen in the constructor.
        /// </summary>
        private void Command(string command)
        {
            _port.WriteLine("\x1b" + command);
        }

        private void Flush()
        {
            // Discards everything currently buffered without waiting.
            _port.ReadExisting();
        }

        /// <summary>
        /// Blocks until the marker arrives or the 5000 ms read timeout throws TimeoutException.
        /// </summary>
        private string ReadTo(string marker)
        {
            return _port.ReadTo(marker);
        }


        /// <summary>
        /// Order matters: open, send setup commands, flush their replies, request and parse the
        /// settings, flush again, and only then subscribe the data callback so the settings reply
        /// never reaches DataReceivedHandler.
        /// </summary>
        private void InitializeReader()
        {
            // A previous port is closed and any close error ignored so re-initialisation can go
            // on.
            if (_port != null)
            {
                try
                {
                    _port.Close();
                }
                catch (Exception)
                {
                }
                _port = null;
            }

            try
            {
                Log.Info("Creating serial port object");
                _port = new EnhancedSerialPort
                {
                    PortName = _comPort,
                    BaudRate = 9600,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Encoding = Encoding.ASCII,
                    NewLine = _recordSeparator,
                    ReadTimeout = 5000
                };
                Log.Info("Port " + _comPort + " created");
                _port.Open();
                Log.Info("Port " + _comPort + " opened");
            }
            catch (Exception exception)
            {
                Log.Error("Failed to open port " + _comPort, exception);
                throw;
            }

            Command("C01");
            Command("+F");
            Command("D5");
            Command("C1");
            Command("Z2");

            //Since the settings for the optocon cannot be fully controlled, we attempt to control them manually. 
            Command("[D1Z"); //By sending "[" this "do not decode's" are added to the existing barcode list 



            // Drops replies to the setup commands so the settings read starts with fresh data.
            Flush();

            try
            {
                Command("Z3");
                // The reply to Z3 is read up to the \rEND\r marker; the marker itself is not part
                // of the returned text.
                _settings = ReadTo("\rEND\r");
                Log.Debug("Settings: " + _settings);
            }
            catch (Exception exception)
            {
                Log.Error("Failed enumerating device settings", exception);
                throw;
            }

            // Multiline $ matches only before \n, so the carriage returns are turned into line
            // feeds for the regex below.
            _settings = _settings.Replace("\r", "\n");

            // Captures a non-whitespace name, whitespace around '=', and a non-whitespace value
            // that must end the line; "MODEL = NLV-3101" yields MODEL and NLV-3101.
            var regex = new Regex("(?<name>[^\\s]+)\\s+=\\s+(?<value>[^\\s]+)$",
                                  RegexOptions.IgnoreCase | RegexOptions.Multiline);
            foreach (Match match in regex.Matches(_settings))
            {
                _deviceInfo[match.Groups["name"].Value.ToUpper()] = match.Groups["value"].Value.ToUpper();
            }

            foreach (var pair in _deviceInfo)
            {
                Log.Info(pair.Key + " = " + pair.Value);
            }

            // Discards anything that followed the END marker.
            Flush();

            _port.DataReceived += DataReceivedHandler;
        }

        #region ISimpleInput Members

        /// <summary>
        /// Custom accessors take the same lock that OnSimpleInputEvent uses to copy the delegate.
        /// </summary>
        public event SimpleInputHandler InputEvent
        {
            add
            {
                lock (_simpleInputEventLock)
                {
                    _simpleInput += value;
                }
            }
            remove
            {
                lock (_simpleInputEventLock)
                {
                    if (_simpleInput != null)
                    {
                        _simpleInput -= value;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// The delegate is copied under the lock and invoked outside it, so handlers can subscribe
        /// or unsubscribe without blocking; handler exceptions reach the caller.
        /// </summary>
        protected virtual void OnSimpleInputEvent(SimpleInputArgs e)
        {
            SimpleInputHandler eventHandler;
            lock (_simpleInputEventLock)
            {
                eventHandler = _simpleInput;
            }

            if (eventHandler != null)
            {
                eventHandler(this, e);
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread, not the thread that created the object.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            Log.Info("DataReceivedHandler invoked (" + e + ")");

            // Wait for scan to stop
            Thread.Sleep(50);

            // Data arriving while disabled is discarded, so the next enabled read starts with new
            // scan data.
            if (!_scanningEnabled)
            {
                Log.Info("Received serial data event when scanning was disabled");
                Flush();
                return;
            }

            // The event can fire after an earlier ReadLine has already consumed the bytes, leaving
            // nothing to read.
            if (_port.BytesToRead == 0)
            {
                Log.Info("DataReceived event, but no data was present. Ignoring");
                return;
            }

            var data = "";
            try
            {
                // Returns text up to the record separator, without the separator; a missing
                // terminator ends in TimeoutException after 5000 ms.
                data = _port.ReadLine();
            }
            catch (TimeoutException)
            {
                Log.Info("DataReceivedHandler: Timeout reading barcode");
                return;
            }
            catch (Exception exception)
            {
                Log.Error("Failed when reading scan data", exception);
                return;
            }

            SimpleInputArgs simpleInputArgs;
            switch (_sensorDataType)
            {
                case SensorDataType.SimpleBarcode:
                    simpleInputArgs = new SimpleInputArgs(SensorDataType.SimpleBarcode);
                    simpleInputArgs.SetValue("Barcode", data);
                    break;
                case SensorDataType.DlBarcode:
                    try
                    {
                        simpleInputArgs = ParseDlData(data);
                    }
                    catch (InvalidDataException exception)
                    {
                        Log.Info("Invalid data: " + exception.Message);
                        return;
                    }
                    catch (Exception exception)
                    {
                        Log.Error("Unexpected error parsing the driver license data", exception);
                        return;
                    }
                    break;
                default:
                    // The constructor accepts only the two types above, so this branch is not
                    // reached.
                    throw new ArgumentOutOfRangeException();
            }

            try
            {
                OnSimpleInputEvent(simpleInputArgs);
            }
            catch (Exception exception)
            {
                Log.Error("Unexpected error processing simple input", exception);
            }
        }

        /// <summary>
        /// Cuts off anything before the first '@', reads the fixed-length header fields, checks the
        /// compliance indicator, then splits the rest on the separator character taken from the
        /// header.
        /// </summary>
        private SimpleInputArgs ParseDlData(string data)
        {
            var simpleInputArgs = new SimpleInputArgs(SensorDataType.DlBarcode);

            var atOffset = data.IndexOf('@');
            // Without any '@', the data is parsed as is and fails the compliance check below.
            if (atOffset != -1)
            {
                data = data.Substring(atOffset);
            }

            var offset = 0;
            foreach (var descriptor in _dlHeaderDescriptors)
            {
                // Data shorter than 31 characters from the '@' fails here; the callback logs it at
                // Info level and drops the scan.
                if (offset + descriptor.Length > data.Length)
                {
                    Log.Info("Scanned barcode does not match the AAMVA format");
                    throw new InvalidDataException("Invalid barcode");
                }

                var value = data.Substring(offset, descriptor.Length);
                simpleInputArgs.SetValue(descriptor.Name, value);
                Log.DebugFormat("AAMVA dl header field, {0}={1} @ offset {2}", descriptor.Name, value, offset);

                offset += descriptor.Length;
            }

            if (!simpleInputArgs.ContainsKey("ComplianceIndicator") ||
                !simpleInputArgs.GetValue("ComplianceIndicator").Equals("@"))
                throw new InvalidDataException("Compliance indicator is unknown -->" + data + "<--");

            // The separator is the second character of the trimmed data; everything after the
            // 31-character header is split at each occurrence of it.
            var tokens = data.Substring(offset, data.Length - offset).Split(simpleInputArgs.GetValue("DataElementSeparator")[0]);
            foreach (var token in tokens)
            {
                // A token shorter than three characters gives a shorter key that cannot match any
                // entry.
                var key = token.Substring(0, Math.Min(3, token.Length));

                if (!_dlFields.ContainsKey(key)) continue;

                // The key was taken before trimming, so a matching token starts with its ID; Trim
                // only drops trailing whitespace here, e.g. "DBA" plus value plus a space yields
                // just the value.
                var value = token.Trim().Substring(3);
                simpleInputArgs.SetValue(_dlFields[key], value);
            }

            return simpleInputArgs;
        }

        #region Nested type: DlHeaderDescriptor

        /// <summary>
        /// Name becomes the SimpleInputArgs key and Length is the number of characters consumed for
        /// that field.
        /// </summary>
        public class DlHeaderDescriptor
        {
            public string Name { get; set; }
            public int Length { get; set; }
        }

        #endregion

        #region ISimpleInput Members

        public SensorDataType SensorDataType
        {
            get { return _sensorDataType; }
        }

        /// <summary>
        /// Commands are sent before the flag is set, under the lock shared with Disable.
        /// </summary>
        public void Enable()
        {
            lock (_enablementLock)
            {
                Command("S1");
                Command("S7");
                _scanningEnabled = true;
                Log.Info("Opticon enabled");
            }
        }

        public void Disable()
        {
            lock (_enablementLock)
            {
                // The flag is cleared before the commands, so data arriving meanwhile is flushed
                // by the callback.
                _scanningEnabled = false;
                Command("S8");
                Command("Y");
                Log.Info("Opticon disabled");
            }
        }
        #endregion

        public string DeviceName
        {
            get
            {
                // Throws KeyNotFoundException if the settings report had no MODEL line.
                return "OPTICON " + _deviceInfo["MODEL"];
            }
        }

        ~OpticonNLV3101()
        {
            // The finalizer calls the same Dispose, which logs and may write Disable commands to
            // the port. Any exception is caught so it cannot escape the finalizer thread.
            try
            {
                Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing when the port is null or closed; because _port is set to null, a second
        /// call is a no-op.
        /// </summary>
        public void Dispose()
        {
            Log.Info("~OpticonNLV3101()");

            if (_port != null && _port.IsOpen)
            {
                // The callback is unhooked first so no read runs while the port is disabled and
                // closed.
                _port.DataReceived -= DataReceivedHandler;
                Disable();
                _port.Close();
                _port.Dispose();
                _port = null;
            }
        }

        /// <summary>
        /// Always true for this device.
        /// </summary>
        public bool SupportsAgeVerification { get { return true; } }
    }
}
