using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace TSV.Tests
{
    /// <summary>The kiosk's devices, played as they hand their input on.</summary>
    internal static class Devices
    {
        private static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        /// <summary>
        /// One swipe on the DynaMag reader (CCReaderType MAGTEKSWIPEDYNAMAG): its HID input report,
        /// handed on as DeviceHandler's read loop does (report ID, decode status and length of
        /// tracks 1 to 3, encode type, then 110 bytes a track).
        /// </summary>
        internal static void Swipe(TSVMgr tsv, string track1, string track2)
        {
            var report = new byte[8 + 3 * 110];
            report[4] = (byte)track1.Length;
            report[5] = (byte)track2.Length;
            Encoding.ASCII.GetBytes(track1, 0, track1.Length, report, 8);
            Encoding.ASCII.GetBytes(track2, 0, track2.Length, report, 8 + 110);
            var device = Field(Field(tsv.CreditCard, "_iMagStripeReader"), "_device");
            ((Delegate)Field(device, "DataReceived")).DynamicInvoke(device, report);
        }

        /// <summary>Waits up to 10 s for what a device's thread brings about.</summary>
        internal static bool Until(Func<bool> done)
        {
            for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            return done();
        }
    }

    /// <summary>
    /// A socat pty pair: the kiosk opens Port, the device is played on Device (ignoreeof keeps the
    /// pair when a side closes its end).
    /// </summary>
    internal class Pty : IDisposable
    {
        private readonly Process _socat;
        public readonly string Device, Port;

        public Pty()
        {
            var name = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
            (Device, Port) = (name + "A", name + "B");
            _socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,ignoreeof,link={0} pty,raw,echo=0,ignoreeof,link={1}", Device, Port)) { UseShellExecute = false });
            Devices.Until(() => File.Exists(Device) && File.Exists(Port));
        }

        public virtual void Dispose()
        {
            _socat.Kill();
            File.Delete(Device);
            File.Delete(Port);
        }
    }

    /// <summary>
    /// The Opticon barcode scanner (setting OpticonBarcodePort) on a pty: it keeps each command the
    /// kiosk sends (ESC, the command, CR), answers Z3 with its settings, ended by END, and sends a
    /// scanned code followed by CR.
    /// </summary>
    internal sealed class OpticonScanner : Pty
    {
        private readonly FileStream _in, _out;
        private readonly List<string> _commands = new List<string>();

        public OpticonScanner()
        {
            _in = new FileStream(Device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _out = new FileStream(Device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string[] Commands
        {
            get { lock (_commands) return _commands.ToArray(); }
        }

        public void Scan(string code) => Send(code + "\r");

        private void Send(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            _out.Write(bytes, 0, bytes.Length);
            _out.Flush();
        }

        private void Listen()
        {
            var command = new StringBuilder();
            try
            {
                for (int b; (b = _in.ReadByte()) >= 0; )
                {
                    if (b != '\r')
                    {
                        if (b != 0x1b) command.Append((char)b);
                        continue;
                    }
                    var text = command.ToString();
                    command.Clear();
                    lock (_commands) _commands.Add(text);
                    if (text == "Z3") Send("\rMODEL = NLV-3101\rEND\r");
                }
            }
            catch (Exception)
            {
                // the pair is gone
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _in.Dispose();
            _out.Dispose();
        }
    }

    /// <summary>
    /// A Waferstar MDB adapter (setting MDBCOMPort) with a level-2 cashless reader at 0x10 on a
    /// pty. The kiosk writes each request as bytes (address plus command, sub-command, data); the
    /// adapter answers it with the reader's reply, and hands on what the reader says when polled
    /// after that as a line led by its address; lines are hex, ended by CR LF. The reader approves
    /// a vend whose price its card's funds cover, and takes the price off them.
    /// </summary>
    internal sealed class MdbReader : Pty
    {
        private readonly FileStream _in, _out;
        private readonly List<string> _requests = new List<string>();
        private int _funds;

        /// <summary>False: the reader never reports its reset.</summary>
        public bool Resets = true;

        public MdbReader()
        {
            _in = new FileStream(Device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _out = new FileStream(Device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>The requests so far, in hex ("10", "14-01", ...).</summary>
        public string[] Requests
        {
            get { lock (_requests) return _requests.ToArray(); }
        }

        /// <summary>A card holding cents begins a session.</summary>
        public void Card(int cents)
        {
            _funds = cents;
            Polled(0x03, (byte)(cents >> 8), (byte)cents);
        }

        private void Send(params byte[] line)
        {
            var bytes = Encoding.ASCII.GetBytes(BitConverter.ToString(line).Replace('-', ' ') + "\r\n");
            _out.Write(bytes, 0, bytes.Length);
            _out.Flush();
        }

        private void Polled(params byte[] answer)
        {
            Thread.Sleep(200);
            Send(new byte[] { 0x10 }.Concat(answer).ToArray());
        }

        private void Listen()
        {
            var buffer = new byte[64];
            try
            {
                for (int n; (n = _in.Read(buffer, 0, buffer.Length)) > 0; )
                {
                    var request = BitConverter.ToString(buffer, 0, n);
                    lock (_requests) _requests.Add(request);
                    if (request.StartsWith("11-00"))
                    {
                        Send(0x01, 2, 0x18, 0x40, 1, 2, 5, 0x02); // config: level 2, US dollars, scale 1, 2 decimals, 5 s, multivend
                        continue;
                    }
                    Send(0x00);
                    if (request == "10" && Resets) Polled(0x00); // just reset
                    else if (request == "13-04") Polled(0x07); // end session
                    else if (request.StartsWith("13-00"))
                    {
                        var price = buffer[2] << 8 | buffer[3];
                        if (price > _funds) Polled(0x06); // vend denied
                        else
                        {
                            _funds -= price;
                            Polled(0x05, buffer[2], buffer[3]); // vend approved
                        }
                    }
                }
            }
            catch (Exception)
            {
                // the pair is gone
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _in.Dispose();
            _out.Dispose();
        }
    }
}
