using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
}
