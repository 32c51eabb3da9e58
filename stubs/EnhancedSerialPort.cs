// Replacement for EnhancedSerialPort, the outside SerialPort subclass that the kiosk's serial
// devices use; written from those callers. Mono's SerialPort never raises DataReceived, so under
// Mono a background reader polls BytesToRead while the port is open and raises it whenever new
// bytes (at least ReceivedBytesThreshold, which Mono doesn't implement) have arrived, and
// ReadExisting returns at once what is buffered. Elsewhere it is SerialPort. Mono's Open also
// sets DTR and RTS, which a pseudo-terminal refuses; then the port is opened as Mono's
// SerialPortStream opens it, without those signals.
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class EnhancedSerialPort : SerialPort
    {
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        private Thread _reader;
        private int _threshold = 1;

        public EnhancedSerialPort()
        {
        }

        public EnhancedSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }

        /// <summary>
        /// Mono's SerialPort throws NotImplementedException here, so under Mono the value is kept here.
        /// </summary>
        public new int ReceivedBytesThreshold
        {
            get { return IsMono ? _threshold : base.ReceivedBytesThreshold; }
            set
            {
                if (IsMono) _threshold = value;
                else base.ReceivedBytesThreshold = value;
            }
        }

        /// <summary>
        /// Mono's SerialPort waits ReadTimeout on an empty buffer and throws TimeoutException; under
        /// Mono this returns the bytes buffered now, "" when there are none, as SerialPort does elsewhere.
        /// </summary>
        public new string ReadExisting()
        {
            return IsMono && BytesToRead == 0 ? "" : base.ReadExisting();
        }

        public new void Open()
        {
            try
            {
                base.Open();
            }
            catch (IOException) when (IsMono && !IsOpen)
            {
                const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
                var type = typeof(SerialPort).Assembly.GetType("System.IO.Ports.SerialPortStream");
                var fd = (int)type.GetMethod("open_serial", any).Invoke(null, new object[] { PortName });
                if (fd == -1 || !(bool)type.GetMethod("set_attributes", any).Invoke(null, new object[] { fd, BaudRate, Parity, DataBits, StopBits, Handshake }))
                    throw;
                // Made only now: its finalizer closes its fd, which is 0 until set.
                var stream = FormatterServices.GetUninitializedObject(type);
                type.GetField("fd", any).SetValue(stream, fd);
                type.GetField("read_timeout", any).SetValue(stream, ReadTimeout);
                type.GetField("write_timeout", any).SetValue(stream, WriteTimeout);
                typeof(SerialPort).GetField("stream", any).SetValue(this, stream);
                typeof(SerialPort).GetField("is_open", any).SetValue(this, true);
            }
            if (!IsMono) return;
            _reader = new Thread(Poll) { IsBackground = true, Name = "EnhancedSerialPort " + PortName };
            _reader.Start();
        }

        /// <summary>
        /// Raises DataReceived through Mono's own OnDataReceived, on this thread, as SerialPort's
        /// event thread does elsewhere. Bytes the handlers leave unread raise it again only once more arrive.
        /// </summary>
        private void Poll()
        {
            var raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            var args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { SerialData.Chars }, null);
            int seen = 0, count;
            while (_reader == Thread.CurrentThread)
            {
                try
                {
                    count = BytesToRead;
                }
                catch (Exception)
                {
                    return; // closed or gone
                }
                if (count > seen && count >= ReceivedBytesThreshold)
                {
                    raise.Invoke(this, new[] { args });
                    seen = IsOpen ? BytesToRead : 0;
                }
                else
                {
                    seen = Math.Min(seen, count);
                    Thread.Sleep(5);
                }
            }
        }
    }
}
