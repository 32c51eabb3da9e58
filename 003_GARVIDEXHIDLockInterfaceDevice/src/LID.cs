using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.HID.LockInterfaceDevice
{
    public class LID : Component
    {
        #region Declarations

        /// <summary>
        /// One logger is shared by all instances and records every frame sent and received at debug
        /// level.
        /// </summary>
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

        private readonly DeviceHandler _device = new DeviceHandler();
        private readonly List<Node> _listNodes = new List<Node>();
        private ushort _noOfNodes;
        private IContainer components = null;

        // ReSharper disable MemberCanBePrivate.Global
        public enum ControlState
        {
            // Control is pressed
            Pressed = 0,
            // Control is not pressed
            NotPressed = 1
        }

        /// <summary>
        /// Vendor ID of our device, in hex.
        /// </summary>
        public string VendorID
        {
            get { return GetHexString( _device.VendorID ); }
            set { _device.VendorID = GetHexValue( value ); }
        }

        /// <summary>
        /// Product ID of our device, in hex.
        /// </summary>
        public string ProductID
        {
            get { return GetHexString( _device.ProductID ); }
            set { _device.ProductID = GetHexValue( value ); }
        }

        /// <summary>
        /// If True, device has been connected.
        /// </summary>
        public Boolean IsConnected
        {
            get { return _device.IsConnected; }
        }

        /// <summary>
        /// Number of node addresses.
        /// </summary>
        public ushort NoOfNodes
        {
            get
            {
                return _noOfNodes;
            }
            set
            {
                _noOfNodes = value;
                InitializeNodes( _noOfNodes );
            }
        }

        /// <summary>
        /// Contains all the nodes
        /// </summary>
        public List<Node> Bays
        {
            get { return _listNodes; }
        }

        /// <summary>
        /// Event to be raised when a device is arrived thru DeviceHandler.
        /// </summary>
        public event DeviceHandler.DeviceArrivedEventHandler DeviceArrived
        {
            add
            {
                _device.DeviceArrived += value;
            }
            remove
            {
                _device.DeviceArrived -= value;
            }
        }

        /// <summary>
        /// Event to be raised when a device is removed thru DeviceHandler.
        /// </summary>
        public event DeviceHandler.DeviceRemovedEventHandler DeviceRemoved
        {
            add
            {
                _device.DeviceRemoved += value;
            }
            remove
            {
                _device.DeviceRemoved -= value;
            }
        }

        /// <summary>
        /// Event to be raised when data is received thru DeviceHandler.
        /// </summary>
        public event DeviceHandler.DataReceivedEventHandler DataReceived
        {
            add
            {
                _device.DataReceived += value;
            }
            remove
            {
                _device.DataReceived -= value;
            }
        }

        #endregion

        #region Constructors

        public LID()
        {
            InitializeComponent();

            // Reads are synchronous, so each command blocks until its reply arrives and the reply
            // can be checked straight away.
            _device.IsReadAsynchronously = false;
        }

        public LID( IContainer container )
        {
            container.Add( this );

            InitializeComponent();

            _device.IsReadAsynchronously = false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Converts string to hex.
        /// </summary>
        private int GetHexValue( String pValue )
        {
            return Int32.Parse( pValue, NumberStyles.HexNumber );
        }

        /// <summary>
        /// Converts integer to hex.
        /// </summary>
        private string GetHexString( int pValue )
        {
            return pValue.ToString( "x4" );
        }

        /// <summary>
        /// Connects to the device
        /// </summary>
        public Boolean Connect()
        {
            return _device.Connect();
        }

        /// <summary>
        /// Sends data to the lock interface device.
        /// </summary>
        /// <param name="pData">Data to be sent.</param>
        /// <param name="pAddress">Address where data to be sent.</param>
        public void SendData( Byte[] pData, int? pAddress )
        {
            // This check runs before any byte is changed, so a failed send leaves the caller's
            // buffer untouched.
            if ( !_device.IsConnected )
                throw new Exception( "Device not Found" );

            // When an address is given it overwrites the last byte of the buffer, so each frame
            // must be sized to leave that byte free. A value above 255 is truncated by the cast.
            if ( pAddress != null )
                pData[pData.Length - 1] = ( Byte )pAddress;

            Log.Debug( "TX: " + BitConverter.ToString( pData ));
            _device.SendData( pData );
        }

        /// <summary>
        /// Reads data from the lock interface device.
        /// </summary>
        /// <param name="pCommand">Command previously sent.</param>
        /// <param name="pSendData">Data sent.</param>
        /// <param name="pAddress">Address where data was sent.</param>
        /// <returns>Data from the lock interface device that was sent to it.</returns>
        public Byte[] ReadData( Byte pCommand, Byte[] pSendData, int? pAddress )
        {
            var data = _device.ReadData();
            if ( data == null )
                return null;

            Log.Debug( "RX: " + BitConverter.ToString( data ));

            // A reply counts as valid only when byte 1 echoes the command. Any other reply gives
            // null, which every caller treats as failure. pSendData and pAddress are not checked
            // here.
            if ( data[1] != pCommand )
                return null;

            return data;
        }

        /// <summary>
        /// Instantiate nodes.
        /// </summary>
        /// <param name="noOfNodes">Indicate how many nodes will be instantiate.</param>
        private void InitializeNodes( ushort noOfNodes )
        {
            // Zero nodes is rejected before the list is cleared, so a failed assignment keeps the
            // old bays.
            if ( noOfNodes < 1 )
                throw new Exception( "No of Nodes should be greater than 0" );
            if ( _listNodes.Count > 0 )
                _listNodes.RemoveRange( 0, _listNodes.Count );

            // Addresses run from 1 to the count, so bay index i has address i + 1. For example, a
            // count of 3 gives addresses 1, 2 and 3.
            for ( var x = 1; x <= noOfNodes; x++ )
                _listNodes.Add( GetNode( x ) );
        }

        /// <summary>
        /// Initializes node.
        /// </summary>
        /// <param name="nodeAddress">The address of the node.</param>
        private Node GetNode( int nodeAddress )
        {
            return new Node( this, nodeAddress );
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unlocks all nodes.
        /// </summary>
        public void GlobalUnlock()
        {
            // Header + Command + Length
            var data = new Byte[3];
            data[1] = 0x80; // Command
            data[2] = 0x01; // Length

            // Send the data
            SendData( data, null );

            // Read the data
            if ( ReadData( 0x80, data, null ) == null )
                throw new Exception( "Error occurred: Failed to send GlobalUnlock" );
        }

        /// <summary>
        /// Locks all nodes.
        /// </summary>
        public void GlobalLock()
        {
            // Header + Command + Length
            var data = new Byte[3];
            data[1] = 0x80; // Command
            data[2] = 0x06; // Length

            SendData( data, null );

            // Read the data
            if ( ReadData( 0x80, data, null ) == null )
                throw new Exception( "Error occurred: Failed to send GlobalLock" );
        }

        /// <summary>
        /// Global release all nodes
        /// </summary>
        public void GlobalRelease()
        {
            // Header + Command + Length
            var data = new Byte[3];
            data[1] = 0x80; // Command
            data[2] = 0x04; // Length

            SendData( data, null );

            // Read the data
            if ( ReadData( 0x80, data, null ) == null )
                throw new Exception( "Error occurred: Failed to send GlobalRelease" );
        }

        /// <summary>
        /// Sets the node address.
        /// </summary>
        /// <param name="pAddress">Node Address</param>
        public void SetNodeAddress( int pAddress )
        {
            // The frame has four bytes, so the address lands in byte 3 and leaves byte 2 as the
            // sub-command.
            var data = new Byte[4];
            data[0] = 0x00; // Header
            data[1] = 0x80; // Command
            data[2] = 0x02; // Length
            SendData( data, pAddress );

            if ( ReadData( 0x80, data, pAddress ) == null )
                throw new Exception( "Error occurred: Failed to set node address" );
        }

        /// <summary>
        /// Select a node to perform operation to
        /// </summary>
        /// <param name="pAddress">Node Address</param>
        internal void SelectNode( int pAddress )
        {
            const byte cmd = 0x85;

            // The frame has three bytes, so the address takes byte 2.
            var data = new Byte[3];
            data[0] = 0x00; // Header
            data[1] = cmd;  // Command
            Byte[] result = null;

            // The node is tried up to five times with 50 ms between attempts, so a node that never
            // answers delays the caller by at least 200 ms before the exception.
            for ( var x = 0; x < 5 && result == null; x++ )
            {
                if ( x > 0 )
                {
                    Log.DebugFormat( "Error on cmd {0}... retry", cmd );
                    Thread.Sleep( 50 );
                }

                SendData( data, pAddress );
                result = ReadData( cmd, data, pAddress );
            }

            if ( result == null )
            {
                Log.Error( "Failed to select node " + pAddress );
                // The exception is built without a message, so the failing address is carried only
                // in Address.
                var exception = new SelectNodeException { Address = pAddress };
                throw exception;
            }
        }

        /// <summary>
        /// Resets all nodes to addres 0
        /// </summary>
        public void ResetAllNodes()
        {
            var data = new Byte[3];
            data[0] = 0x00; // Header
            data[1] = 0x80; // Command
            data[2] = 0x03; // Length

            SendData( data, null );

            if ( ReadData( 0x80, data, null ) == null )
                throw new Exception( "Error occurred: Failed to reset all nodes" );
        }

        /// <summary>
        /// Resets a node back to its address.
        /// </summary>
        internal void ResetNode()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x88; // Command

            SendData( data, null );

            if ( ReadData( 0x88, data, null ) == null )
                throw new Exception( "Error occurred: Failed to reset node" );
        }

        /// <summary>
        /// Gets the control state.
        /// </summary>
        /// <exception cref="Exception"></exception>
        public ControlState GetControlState()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x81; // Command

            SendData( data, null );

            var result = ReadData( 0x81, data, null );

            if ( result == null ) 
                throw new Exception( "Error occurred: Failed to get control state" );

            // Only the exact value 0x01 means not pressed. Every other byte value reads as
            // pressed.
            return result[2] == 0x01 ? ControlState.NotPressed : ControlState.Pressed;
        }

        /// <summary>
        /// Locks the selected node.
        /// </summary>
        internal void Lock()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x82; // Command

            SendData( data, null );

            if ( ReadData( 0x82, data, null ) == null )
                throw new Exception( "Error occurred: Failed to lock" );
        }

        /// <summary>
        /// Unlocks the selected node.
        /// </summary>
        internal void Unlock()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x83; // Command

            SendData( data, null );

            if ( ReadData( 0x83, data, null ) == null )
                throw new Exception( "Error occurred: Failed to unlock" );
        }

        /// <summary>
        /// Gets the lock status of the selected node.
        /// </summary>
        internal LockStatus GetLockStatus()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x84; // Command

            SendData( data, null );

            var result = ReadData( 0x84, data, null );

            if ( result == null )
                throw new Exception( "Error occurred: Failed to get lock status" );

            // Only bit 0x10 of byte 2 decides the result: set means open, clear means closed.
            return Convert.ToBoolean( result[2] & 0x10 ) ? LockStatus.Open : LockStatus.Closed;
        }

        /// <summary>
        /// Gets the beam status of the selected node.
        /// </summary>
        internal List<BeamStatus> GetBeamStatus()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x84; // Command

            SendData( data, null );

            var result = ReadData( 0x84, data, null );

            if ( result == null )
                throw new Exception( "Error occurred: Failed to get beam status" );

            // Each of the 8 bits of byte 2 maps to one list entry, in order from least significant
            // to most significant. A set bit means blocked. For example, 0x05 gives entries 0 and
            // 2 as blocked.
            var statusList = new List<BeamStatus>();
            for ( var x = 0; x < 8; x++ )
            {
                var bit = 1 << x;

                statusList.Add( Convert.ToBoolean( result[2] & bit ) ? BeamStatus.Blocked : BeamStatus.Open );
            }

            return statusList;
        }

        /// <summary>
        /// Gets the poll status of the selected node.
        /// </summary>
        internal byte PollStatus()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x84; // Command

            SendData( data, null );

            var result = ReadData( 0x84, data, null );

            if ( result == null )
                throw new Exception( "Error occurred: Failed to get limit switches" );

            return result[2];
        }

        internal List<BeamStatus> GetLatchedBeamStatus()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x84; // Command

            SendData( data, null );

            var result = ReadData( 0x84, data, null );

            if ( result == null )
                throw new Exception( "Error occurred: Failed to get latched beam status" );

            var statusList = new List<BeamStatus>();
            // Only the low 4 bits of byte 3 are used, so the list always has four entries.
            for ( double x = 0; x < 4; x++ )
            {
                const byte position = 0;
                var bit = ( int )Math.Pow( 2, x );

                statusList.Add( Convert.ToBoolean( result[position + 3] & bit ) ? BeamStatus.Blocked : BeamStatus.Open );
            }

            return statusList;
        }

        /// <summary>
        /// Gets the firmware info.
        /// </summary>
        /// <exception cref="Exception"></exception>
        internal FirmwareInfo GetFirmwareInfo()
        {
            var data = new Byte[2];
            data[0] = 0x00; // Header
            data[1] = 0x84; // Command

            SendData( data, null );

            var result = ReadData( 0x84, data, null );

            if ( result == null )
                throw new Exception( "Error occurred: Failed to get firmware info" );

            // This reads the same 0x84 reply as the status calls and looks in it for text in the
            // form "C/S <checksum>\0".
            var endIndex = 0;
            var checksum = GetChecksum( result, out endIndex );

            if ( !String.IsNullOrEmpty( checksum ))
            {

                return new FirmwareInfo {
                    Checksum = checksum, 
                    Revision = GetRevision( result, endIndex + 0x06 )
                };
            }

            // If no checksum marker or terminator is found, the result is null rather than an
            // exception.
            return null;
        }

        private string GetChecksum( Byte[] pData, out int pEndIndex )
        {
            pEndIndex = 0;
            var checksumIndex = GetChecksumIndex( pData );

            if ( checksumIndex != null )
            {
                var returnIndex = GetReturnIndex( pData, ( int )checksumIndex );

                if ( returnIndex != null )
                {
                    // The end index is inclusive and stops just before the zero byte.
                    pEndIndex = ( int )returnIndex - 1;
                    return GetString( pData, ( int )checksumIndex, pEndIndex );
                }
            }

            return null;
        }

        private string GetRevision( Byte[] pData, int pStartIndex )
        {
            var revIndex = GetReturnIndex( pData, pStartIndex );

            return revIndex != null ? GetString( pData, pStartIndex, ( int )revIndex - 1 ) : null;
        }

        private int? GetChecksumIndex( Byte[] pData )
        {
            // The search starts at byte 3, past the header, command and status bytes. It returns
            // the index just after the four-character marker.
            var c = 0x03;
            while ( c + 3 < pData.Length )
            {
                var part1 = Char.ConvertFromUtf32( pData[c] );
                var part2 = Char.ConvertFromUtf32( pData[c + 1] );
                var part3 = Char.ConvertFromUtf32( pData[c + 2] );
                var part4 = Char.ConvertFromUtf32( pData[c + 3] );

                if ( part1.Equals( "C" ) && part2.Equals( "/" ) && part3.Equals( "S" ) && part4.Equals( " " ) )
                {
                    return c + 4;
                }

                c++;
            }

            return null;
        }

        /// <summary>
        /// The result is the index of the first zero byte at or after the start, or null if there
        /// is none.
        /// </summary>
        private int? GetReturnIndex( Byte[] pData, int pStartIndex )
        {
            var c = pStartIndex;
            while ( c < pData.Length )
            {
                if ( Char.ConvertFromUtf32( pData[c] ).Equals( "\0" ) )
                    return c;

                c++;
            }

            return null;
        }

        /// <summary>
        /// Both indexes are inclusive. Each byte is turned into the character with the same code
        /// point.
        /// </summary>
        private string GetString( Byte[] pData, int pStartIndex, int pEndIndex )
        {
            var sb = new StringBuilder();
            for ( var c = pStartIndex; c <= pEndIndex; c++ )
                sb.Append( Char.ConvertFromUtf32( pData[c] ) );

            return sb.ToString();
        }

        /// <summary>
        /// Locks every node in turn, waiting between nodes.
        /// </summary>
        /// <param name="delayMS">Delay between nodes, 25 to 500 ms.</param>
        public void LockAll( int delayMS )
        {
            // The delay is checked before any node is touched.
            if ( delayMS < 25 || delayMS > 500 )
                throw new Exception( "Lock all delay range 25 to 500ms" );

            // A node that fails does not stop the loop, so the nodes after it are still tried,
            // and the first error is thrown to the caller at the end.
            Exception firstError = null;
            foreach ( var node in Bays )
            {
                try
                {
                    node.Lock();
                    // The delay follows every successful node, including the last one.
                    Thread.Sleep( delayMS );
                }
                catch ( Exception ex )
                {
                    if ( firstError == null )
                        firstError = ex;
                }
            }

            if ( firstError != null )
                throw new Exception( "Error occurred: Failed to lock all nodes", firstError );
        }

        /// <summary>
        /// Unlocks every node in turn, waiting between nodes.
        /// </summary>
        /// <param name="delayMS">Delay between nodes, 25 to 500 ms.</param>
        public void UnlockAll( int delayMS )
        {
            if ( delayMS < 25 || delayMS > 500 )
                throw new Exception( "Unlock all delay range 25 to 500ms" );

            Exception firstError = null;
            foreach ( var node in Bays )
            {
                try
                {
                    node.Unlock();
                    Thread.Sleep( delayMS );
                }
                catch ( Exception ex )
                {
                    if ( firstError == null )
                        firstError = ex;
                }
            }

            if ( firstError != null )
                throw new Exception( "Error occurred: Failed to unlock all nodes", firstError );
        }

        #endregion

        #region Component

        protected override void Dispose( bool disposing )
        {
            // This disposes only the components container. The device handler is not disposed
            // here.
            if ( disposing && components != null )
                components.Dispose();

            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}
