using System;
using System.IO;
using System.Threading;
using HidSharp;

namespace GARVIDEX.HID
{
    /// <summary>
    /// One USB HID device, found by VendorID and ProductID. HidSharp does the I/O (hidraw on Linux,
    /// the HID API on Windows). Byte 0 of every report sent or read is the report ID.
    /// </summary>
    public class DeviceHandler
    {
        public delegate void DeviceArrivedEventHandler( object sender, EventArgs e );
        public delegate void DeviceRemovedEventHandler( object sender, EventArgs e );
        public delegate void DataReceivedEventHandler( object sender, byte[] data );

        public event DeviceArrivedEventHandler DeviceArrived;
        public event DeviceRemovedEventHandler DeviceRemoved;

        /// <summary>
        /// Raised with each report read by the background reader, which Connect starts only when
        /// IsReadAsynchronously is set.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        private HidDevice _hid;
        private HidStream _stream;
        private bool _present;
        private bool _watching;

        public int VendorID { get; set; }

        public int ProductID { get; set; }

        public bool IsReadAsynchronously { get; set; }

        public bool IsConnected
        {
            get { return _stream != null; }
        }

        /// <summary>
        /// Opens the device; false when it is not attached or cannot be opened.
        /// </summary>
        public bool Connect()
        {
            if ( IsConnected )
                return true;
            if ( !_watching )
            {
                DeviceList.Local.Changed += DeviceListChanged;
                _watching = true;
            }

            var hid = DeviceList.Local.GetHidDeviceOrNull( VendorID, ProductID );
            _present = hid != null;
            HidStream stream;
            if ( hid == null || !hid.TryOpen( out stream ) )
                return false;

            _hid = hid;
            _stream = stream;
            if ( IsReadAsynchronously )
                new Thread( ReadLoop ) { IsBackground = true }.Start( stream );
            return true;
        }

        public void Disconnect()
        {
            var stream = _stream;
            _stream = null;
            if ( stream != null )
                stream.Dispose();
        }

        /// <summary>
        /// Sends one output report, zero-padded to the device's report length. An I/O failure
        /// disconnects and is rethrown, so the caller can connect again and retry.
        /// </summary>
        public void SendData( byte[] data )
        {
            var stream = _stream;
            if ( stream == null )
                throw new IOException( "HID device not connected" );

            var report = new byte[Math.Max( data.Length, _hid.GetMaxOutputReportLength() )];
            Array.Copy( data, report, data.Length );
            try
            {
                stream.Write( report );
            }
            catch ( IOException )
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Reads one input report; null when nothing arrives within the read timeout or the device
        /// is gone.
        /// </summary>
        public byte[] ReadData()
        {
            var stream = _stream;
            if ( stream == null )
                return null;
            try
            {
                return stream.Read();
            }
            catch ( TimeoutException )
            {
                return null;
            }
            catch ( IOException )
            {
                Disconnect();
                return null;
            }
        }

        private void ReadLoop( object stream )
        {
            while ( _stream == stream )
            {
                var data = ReadData();
                if ( data != null && DataReceived != null )
                    DataReceived( this, data );
            }
        }

        private void DeviceListChanged( object sender, DeviceListChangedEventArgs e )
        {
            var present = DeviceList.Local.GetHidDeviceOrNull( VendorID, ProductID ) != null;
            if ( present == _present )
                return;

            _present = present;
            if ( present )
            {
                if ( DeviceArrived != null )
                    DeviceArrived( this, EventArgs.Empty );
            }
            else
            {
                Disconnect();
                if ( DeviceRemoved != null )
                    DeviceRemoved( this, EventArgs.Empty );
            }
        }
    }
}
