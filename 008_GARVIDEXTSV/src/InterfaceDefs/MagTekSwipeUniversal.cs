using System;
using System.Text;
using GARVIDEX.HID;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.InterfaceDefs
{
    /// <summary>
    /// A MagTek USB HID swipe reader, read through DeviceHandler. Each swipe arrives as one input
    /// report: after the report ID come the decode status of tracks 1 to 3, their lengths, the
    /// card encode type, then 110 bytes for each track.
    /// </summary>
    public class MagTekSwipeUniversal : IMagStripeReader
    {
        private const int LengthOffset = 4;
        private const int TrackOffset = 8;
        private const int TrackSize = 110;

        private readonly DeviceHandler _device = new DeviceHandler { IsReadAsynchronously = true };

        public MagTekSwipeUniversal(int vendorId, int productId)
        {
            _device.VendorID = vendorId;
            _device.ProductID = productId;
            _device.DataReceived += DeviceDataReceived;
        }

        public event EventHandler CardDataChanged;

        /// <summary>
        /// Swipes are read only while enabled; false from Connect leaves the reader unconnected.
        /// </summary>
        public void Enable()
        {
            _device.Connect();
        }

        public void Disable()
        {
            _device.Disconnect();
        }

        public void Clear()
        {
            Track1 = Track2 = Track3 = null;
        }

        public string ReaderTypeId
        {
            get { return "MagTekSwipeUniversal"; }
        }

        public bool IsConnected
        {
            get { return _device.IsConnected; }
        }

        public bool IsCardPresent
        {
            get { return !string.IsNullOrEmpty(Track1) || !string.IsNullOrEmpty(Track2); }
        }

        public bool DoingAgeVerification { get; set; }

        /// <summary>
        /// Track 2 reads ";number=YYMM...?", so "4111111111111111=2512" gives month 12, year 25.
        /// </summary>
        public string CardNumber
        {
            get { return Track2Part(0, '='); }
        }

        public string CardExpirationMonth
        {
            get { var e = Track2Part(1, '='); return e != null && e.Length >= 4 ? e.Substring(2, 2) : null; }
        }

        public string CardExpirationYear
        {
            get { var e = Track2Part(1, '='); return e != null && e.Length >= 2 ? e.Substring(0, 2) : null; }
        }

        /// <summary>
        /// Track 1 reads "%Bnumber^LAST/FIRST^YYMM...?".
        /// </summary>
        public string CardLastName
        {
            get
            {
                var parts = (Track1 ?? "").Split('^');
                return parts.Length > 1 ? parts[1].Split('/')[0].Trim() : null;
            }
        }

        /// <summary>
        /// The reader does not report the card type.
        /// </summary>
        public string CardType
        {
            get { return null; }
        }

        public string Track1 { get; private set; }

        public string Track2 { get; private set; }

        public string Track3 { get; private set; }

        private string Track2Part(int index, char separator)
        {
            var parts = (Track2 ?? "").Trim(';', '?').Split(separator);
            return parts.Length > index && parts[index].Length > 0 ? parts[index] : null;
        }

        private static string ReadTrack(byte[] report, int track)
        {
            var start = TrackOffset + track * TrackSize;
            var length = Math.Min((int) report[LengthOffset + track], TrackSize);
            return start + length <= report.Length ? Encoding.ASCII.GetString(report, start, length) : "";
        }

        private void DeviceDataReceived(object sender, byte[] data)
        {
            if (data.Length <= LengthOffset + 2)
                return;

            Track1 = ReadTrack(data, 0);
            Track2 = ReadTrack(data, 1);
            Track3 = ReadTrack(data, 2);
            var handler = CardDataChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
