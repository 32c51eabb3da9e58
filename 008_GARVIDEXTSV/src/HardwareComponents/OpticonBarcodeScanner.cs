/*
 * Finds the serial port of an attached Opticon USB reader through a WMI query, sets it to 9600
 * baud, 8 data bits, one stop bit and no parity, and raises BarcodeScanned with the raw bytes each
 * time the port reports received data. The constructor only prepares the port; Open must be called
 * afterwards before any data can arrive.
 */
namespace GARVIDEX.TSV.HardwareComponents
{
    using System;
    using System.IO.Ports;
    using System.Management;
    using System.Linq;
    using System.Reflection;
    using log4net.Ext.GARVIDEX;
    using log4net.Config;

    public class OpticonBarcodeScanner
    {
        public delegate void BarcodeScannedHandler(byte[] scannedBytes);

        public event BarcodeScannedHandler BarcodeScanned;

        private readonly EnhancedSerialPort _controlPort;
        private readonly string _comport = "";
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Logging is configured before the first message is written. Any failure during setup is
        /// logged and rethrown, so the caller gets an exception rather than an instance.
        /// </summary>
        public OpticonBarcodeScanner()
        {
            XmlConfigurator.Configure();

            _log.Debug("::OpticonBarcodeScanner()");

            try
            {
                _controlPort = new EnhancedSerialPort();
                _comport = GetComPort();

                _controlPort.PortName = _comport;
                _controlPort.BaudRate = 9600;
                _controlPort.DataBits = 8;
                _controlPort.StopBits = StopBits.One;
                _controlPort.Parity = Parity.None;

                _controlPort.DataReceived += ControlPort_DataReceived;
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ::OpticonBarcodeScanner", e);
                throw e;
            }
        }


        /// <summary>
        /// The 2D reader description is tried first, and the second description is queried only
        /// when the first finds no ports. If several ports match, the last one enumerated wins.
        /// When nothing matches or WMI throws a ManagementException, the empty string is returned
        /// and becomes the port name.
        /// </summary>
        private string GetComPort()
        {
            // see http://social.msdn.microsoft.com/Forums/en-US/fcb1fa7a-36c9-4902-9493-133b05c165bb/getting-usb-port-device-name-from-vidpid-using-c?forum=clr
            var comport = "";
            try
            {
                var searcher = new ManagementObjectSearcher(@"root\CIMV2",
                                                          "SELECT * FROM WIN32_SerialPort WHERE Description = 'Opticon USB Code Reader(2D)'");
                if (searcher.Get().Count == 0)
                    searcher = new ManagementObjectSearcher(@"root\CIMV2",
                                                   "SELECT * FROM WIN32_SerialPort WHERE Description = 'Opticon USB Barcode Reader'");

                foreach (var queryObj in searcher.Get())
                {
                    comport = queryObj["DeviceID"].ToString();
                    _log.Info("COM Port resolved to:" + comport);
                }
            }
            catch (ManagementException e)
            {
                _log.Error("Caught Exception resolving COM Port:" + e.Message);
            }
            return comport;
        }


        /// <summary>
        /// With no subscribers, the received bytes are simply dropped.
        /// </summary>
        protected virtual void OnBarcodeScanned(byte[] scannedBytes)
        {
            if (BarcodeScanned != null)
            {
                BarcodeScanned(scannedBytes);
            }
        }


        public void Open()
        {
            _log.Debug("Opening COM port: " + _comport);
            _controlPort.Open();           
        }


        //generates the event upon arrival of data from the serial port, the data is sent to the redirector
        private void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //Converts string from the serial port to an array of type byte
            int Lengthof = _controlPort.BytesToRead;
            // No framing is applied. Each event forwards whatever happens to be buffered, so a
            // single scan may arrive split across several BarcodeScanned calls.
            var data = new byte[Lengthof];
            _controlPort.Read(data, 0, Lengthof);

            OnBarcodeScanned(data);
        }
    }
}
