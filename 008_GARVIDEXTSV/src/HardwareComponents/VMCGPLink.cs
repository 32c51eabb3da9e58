/*
 * Drives a controller over a serial port with a line-based text protocol: each request is written
 * as one line, and the first reply line is returned. The constructor opens the port, sends "host",
 * waits one second, discards pending input and sends "base 16". Later numeric replies are
 * therefore hex, and Input, GetMode and Mode parse and send values that way. Every command goes
 * through Process, which retries and reconnects on failure.
 */
namespace GARVIDEX.TSV.HardwareComponents
{
    using System;
    using System.Text.RegularExpressions;
    using System.IO.Ports;
    using System.Threading;
    using System.Reflection;
    using System.Text;
    using BusinessLogicComponents;
    using log4net.Ext.GARVIDEX;
    using log4net.Config;

    public class VMCGPLink : IDisposable
    {
        private readonly string _comPort;
        private SerialPort _port;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Regex _errorFilter = new Regex("^Error #(?<errorCode>.+)$", RegexOptions.Multiline);


        public VMCGPLink(string comPort)
        {
            XmlConfigurator.Configure();

            _log.InfoFormat("::VMC96Link, comPort = {0}", comPort);

            _comPort = comPort;
            Connect();
            Process("host");
            Thread.Sleep(1000);
            Flush();
            Process("base 16");


            _log.Info("::VMCGPLink initialization completed.");
        }


        public string Version()
        {
            // Each part comes from its own round trip. A part whose Process call returns null
            // contributes an empty string to the result.
            return Process("info r") + " : " + Process("info c");
        }


        /// <summary>
        /// Errors are only logged, so a failed flush never aborts the caller.
        /// </summary>
        private void Flush()
        {
            try
            {
                if (_port.BytesToRead > 0)
                    _port.ReadExisting();
            }
            catch (Exception e)
            {
                _log.Debug("Failed to flush bytes" + e.Message, e);
            }
        }


        /// <summary>
        /// Any earlier port is closed, with close errors ignored, and then replaced; open failures
        /// are logged and rethrown. The 3000 ms read timeout makes ReadLine in Process throw
        /// instead of blocking forever.
        /// </summary>
        private void Connect()
        {
            // Clean up port if it already exists (reconnect)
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
                // Settings specific to the VMC-96 as per:
                // GARVIDEX07-0005 Rev K 16.07.96 VMC Unit Technical Manual
                _log.Info("Creating serial port object");
                _port = new SerialPort
                {
                    PortName = _comPort,
                    BaudRate = 9600,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Encoding = Encoding.GetEncoding(28591),
                    ReadTimeout = 3000
                };


                _log.Info("Port " + _comPort + " created");
                _port.Open();
                _log.Info("Port " + _comPort + " opened");
            }
            catch (Exception e)
            {
                _log.Error("Failed to open port " + _comPort, e);
                throw;
            }


            Flush();
        }


        /// <summary>
        /// Up to three attempts are made. After each failure the method sleeps two seconds and
        /// reconnects, ignoring reconnect errors, and it returns null once all three attempts fail.
        /// With the 3 s read timeout, an unresponsive controller can block the caller for roughly
        /// 15 s. Input is flushed before each write so that a stale line is not taken as this
        /// reply.
        /// </summary>
        public string Process(string request)
        {
            lock (_port)
            {
                int attempt;
                for (attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        Flush();
                        _port.WriteLine(request);
                        string response = _port.ReadLine();
                        // Throw away the empty line after the response, including any error messages, that
                        // we did not look for...
                        _port.ReadByte();
                        return response;
                    }
                    catch (Exception e)
                    {
                        _log.Error("ERROR. Try re-open port." + e.Message, e);
                        try
                        {
                            Thread.Sleep(2000);
                            Connect();
                        }
                        catch 
                        {
                        }
                    }

                }

            }

            return null;
        }


        public byte Input()
        {
            // If Process returns null after three failed attempts, byte.Parse throws instead of
            // returning a value.
            return byte.Parse(Process("input"), System.Globalization.NumberStyles.HexNumber);
        }


        public byte GetMode()
        {
            string response = Process("mode ?");
            return byte.Parse(response, System.Globalization.NumberStyles.HexNumber);
        }


        /// <summary>
        /// The mode is sent and read back in hex, since the controller is in base 16; for
        /// example, mode 12 is sent as "C" and read back as "C" (12).
        /// </summary>
        public void Mode(int modeId)
        {
            // Retry - sometimes, at power-on, the mode is not
            // correctly set. Retrying 3 times generally overcomes this problem...
            for (int i = 0; i < 3; i++)
            {
                // A modeId above 255 can never equal the byte read back, so it always ends in the
                // exception after three tries. A reply that is not hex makes GetMode throw at
                // once, without retrying.
                Process("mode " + modeId.ToString("X"));
                byte resp = GetMode();
                if (resp == modeId)
                {
                    _log.Debug("Mode set, read back as " + resp);
                    return;
                }
                _log.Debug("Mode set but read back " + resp + " retry...");
            }

            throw new Exception("Failed to set mode to " + modeId);
        }


        public void Dispose()
        {
            _port.Close();
        }
    }
}
