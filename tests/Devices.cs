using System;
using System.Reflection;
using System.Text;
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
    }
}
