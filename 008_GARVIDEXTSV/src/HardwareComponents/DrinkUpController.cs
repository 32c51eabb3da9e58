/*
 * Drives a drink dispenser controller over a serial link using framed request and reply packets,
 * and turns the controller's status reply into properties. SendCommand frames a command with a
 * start byte and a checksum, writes it, then spins until the DataReceived handler has built a full
 * reply in _rxbuf or the response timer sets a timeout. The shared _ioState field allows only one
 * exchange at a time. PollStatus decodes that reply into the status properties. VendProduct uses
 * those flags to make each drink: it adds credit, checks readiness, then presses one or more keys
 * in turn, following StartStop through repeated polls. The constructor opens the port and gets a
 * first status, retrying on a timer until a poll succeeds.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Timers;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using Timer = System.Timers.Timer;


namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Every public call blocks its caller. Exchanges spin until a reply or a timeout, and pauses
    /// use WaitFor, so a vend with several steps holds the calling thread for many seconds. Status
    /// properties keep their last decoded values, so HasStatus or the return value of a call shows
    /// whether they are current.
    /// </summary>
    internal class DrinkUpController
    {
        private readonly EnhancedSerialPort _controlPort;                       // com port
        /// <summary>
        /// Next free slot in _rxbuf while a reply is being built. It is reset to 0 when a command
        /// has been written and again once the checksum byte arrives.
        /// </summary>
        private int _rxidx;                                                     // receive index
        /// <summary>
        /// Set on the timer thread by respTimer_Elapsed and polled by the spin loop in SendCommand,
        /// which clears it before each wait.
        /// </summary>
        private bool _respTimeout;                                              // response timeout
        /// <summary>
        /// Set by the receive handler once the checksum byte is stored. SendCommand clears it
        /// before waiting and treats it as the end of the reply.
        /// </summary>
        private bool _msgReceived;                                              // message receieved
        private readonly Timer _respTimer = new Timer();                        // response timeout timer
        /// <summary>
        /// Every received byte restarts the response timer. This value therefore limits the silence
        /// before the first byte and between any two bytes, not the length of the whole reply.
        /// </summary>
        private readonly int _responseWait = 1000;                              // response timeout (ms)
        /// <summary>
        /// AddCreditUnits multiplies the unit count by this, so 2 units are sent as 200.
        /// </summary>
        private readonly int _vendUnitValue = 100;                              // 1 vend unit in cents
        /// <summary>
        /// Raised by the status setters, and by PollStatus when validity changes. It is cleared at
        /// the end of each PollStatus call, so it never carries over from one poll to the next.
        /// </summary>
        private bool _statusHasChanged;                                         // Updated status changed if true
        /// <summary>
        /// Armed only after a failed poll, either in the constructor or on its own tick. Each tick
        /// stops the timer and re-arms it for another 2 s only if the poll fails again.
        /// </summary>
        private readonly Timer _statusTimer = new Timer();                      // Used to get initial status on startup
        protected readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts idle. SendCommand moves it through sending and the wait states and back to idle,
        /// and the receive handler stores bytes only while it is in a wait state.
        /// </summary>
        private sioStates _ioState = sioStates.SioIdle;
        private readonly byte[] _rxbuf = new byte[257];
        /// <summary>
        /// The first byte of each command array equals the array's own length, as with the six-byte
        /// credit command in AddCreditUnits. SendCommand wraps each one in a start byte and a
        /// checksum.
        /// </summary>
        private readonly byte[] _cmdPoll = { 0x04, 0xFD, 0xFF, 0x40 };          // Poll current status; includes both parts of the SETUP STATUS message according to the protocol
        private readonly byte[] _cmdKeyn1 = { 0x05, 0xFD, 0xFF, 0x44, 0x00 };   // Key N pressed
        private readonly byte[] _cmdKeyn2 = { 0x05, 0xFD, 0xFF, 0x44, 0x01 };   // Key N pressed
        private readonly byte[] _cmdKeyn3 = { 0x05, 0xFD, 0xFF, 0x44, 0x02 };   // Key N pressed
        private byte[] _cmdRestart = { 0x06, 0xFD, 0xFF, 0x0B, 0x39, 0xA5 };    // Restart system parameters

        //
        // Constructor
        //
        public DrinkUpController(TSVMgr owner, string ctlPortName)
        {
            // Both start false, so VendProduct refuses until PollStatus has succeeded at least
            // once.
            HasStatus = false;
            SystemReady = false;
 
            // Applies the log4net settings from the application configuration before this
            // constructor writes its log entries.
            XmlConfigurator.Configure();

            // Setup com port
            _controlPort = new EnhancedSerialPort
                                {
                                    BaudRate = 9600,
                                    DataBits = 8,
                                    StopBits = StopBits.One,
                                    Parity = Parity.None,
                                    WriteBufferSize = 1024,
                                    ReadBufferSize = 1024,
                                    ReceivedBytesThreshold = 1
                                };
            // With ReceivedBytesThreshold at 1, DataReceived fires as soon as any byte is waiting.
            // The handler then drains every waiting byte. The link runs at 9600 baud, 8 data bits,
            // no parity, one stop bit.
            _controlPort.DataReceived += ControlPort_DataReceived;
            _controlPort.ErrorReceived += ControlPort_ErrorReceived;
            _controlPort.Handshake = Handshake.None;
            // RtsEnable holds the RTS line asserted while the port is open, alongside the
            // no-handshake setting above.
            _controlPort.RtsEnable = true;

            // Setup vend response timer
            _respTimer.Elapsed += respTimer_Elapsed;            

            // Setup the status timer
            _statusTimer.Elapsed += statusTimer_Elapsed;

            // Open the serial port
            try
            {
                // An exception from a bad name or a failed open is caught below and only logged.
                // The object is still built, but no poll runs and no retry timer starts, so
                // SystemReady stays false and every VendProduct call returns false.
                _controlPort.PortName = ctlPortName;
                _controlPort.Open();
  
                // Busy-waits 2 s after opening, before anything is read or sent.
                WaitFor(2000);   
                
                // These reads happen while _ioState is idle. Any byte that reaches DataReceived
                // instead is logged as unsolicited and dropped, so no stale byte enters the first
                // reply.
                while (_controlPort.BytesToRead > 0)            // Flush any data in the buffer
                    _controlPort.ReadByte();

                // On success the retry timer never starts. On failure it polls again every 2 s
                // until a poll succeeds.
                if (!PollStatus())                              // If not AOK then try again in 2 seconds
                {
                    _statusTimer.Interval = 2000;
                    _statusTimer.Enabled = true;
                }

                Log.Info("DrinkUp control port open");
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ::DrinkUpController()" + ex.Message, ex);
            }
        }

        //
        // Status timer handler - used to get initial status on startup
        //
        private void statusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopping the timer first makes each tick a single shot, so a poll that runs
                // longer than the interval is not joined by a second tick.
                _statusTimer.Enabled = false;
                // After a successful poll the timer stays off for good; only a failed poll re-arms
                // it.
                if (!PollStatus())                              // If not AOK, then try again in 2 seconds
                {
                    _statusTimer.Interval = 2000;
                    _statusTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed " + ex.Message, ex);
            }
        }

        //
        // Response timeout timer
        //
        private void respTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Disabling makes the timer one-shot. SendCommand and the receive handler re-arm
                // it when they need it.
                _respTimer.Enabled = false;
                // Only the wait loop in SendCommand reads this flag, and it is cleared at the
                // start of each wait.
                _respTimeout = true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed", ex);
            }
        }

        //
        // Custom wait routine
        //
        private void WaitFor(int ms)
        {
            // Spins on a Stopwatch rather than sleeping, so the calling thread stays busy for the
            // whole interval. An ms of zero or less returns at once.
            var sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            while (sw.ElapsedMilliseconds < ms)
            {
                // busy wait here
            }
            sw.Stop();
        }

        //
        // Close com port when shutting down
        //
        public void Close()
        {
            // Spins until any SendCommand running on another thread has returned to idle, so the
            // port is not closed in the middle of an exchange. That happens at the reply or after
            // the response timeout.
            while (_ioState != sioStates.SioIdle)
            {
                // busy wait here
            }

            // The IsOpen check lets Close run even after the open in the constructor failed.
            if (_controlPort.IsOpen)
                _controlPort.Close();
        }

        //
        // Data received?
        //
        private void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this event on a worker thread, not the caller's. Each event drains
            // all waiting bytes and feeds them one at a time into the reply state machine kept in
            // _ioState and _rxidx.
            while (_controlPort.BytesToRead > 0)
            {
                var readByte = (byte)_controlPort.ReadByte();

                // Bytes that arrive while idle or still sending are logged and dropped. This
                // includes any byte that comes after SendCommand has returned the state to idle.
                if (_ioState != sioStates.SioIdle && _ioState != sioStates.SioSending)              // If expecting a response
                {
                    // Restarting the timer on each byte means a reply times out only after 1000 ms
                    // of silence, however long the reply is.
                    _respTimer.Enabled = false;                                                     // Reset the timer
                    _respTimer.Interval = _responseWait;
                    _respTimer.Enabled = true;

                    switch (_ioState)
                    {
                        // Start packet
                        case sioStates.SioWaitStart:
                            // Any byte other than 0xFA leaves the state at SioWaitStart, so the
                            // handler skips bytes until the next 0xFA and picks up the frame
                            // there.
                            if (readByte == 0xFA)                   // Valid packet
                            {
                                _rxbuf[0] = readByte;
                                _rxidx = 1;
                                _ioState = sioStates.SioWaitSize;
                            }
                            else
                            {
                                Log.Error(string.Format("DrinkUp: Rxd - Bad start byte received {0:X}", readByte));
                                _ioState = sioStates.SioWaitStart;
                            }
                            break;

                        // Save the response packet length
                        case sioStates.SioWaitSize:
                            _rxbuf[1] = readByte;
                            _rxidx = 2;
                            _ioState = readByte > 1 ? sioStates.SioWaitData : sioStates.SioWaitCheck;
                            break;

                        // Read all of response packet
                        case sioStates.SioWaitData:
                            // Each byte after the length byte is stored in order. A length byte L
                            // means data fills _rxbuf[2]..[L], and the checksum byte follows.
                            // Example: L = 10 puts data in slots 2..10 and the checksum in slot
                            // 11. The buffer is 257 bytes, so the checksum index L+1 stays within
                            // range for any length byte.
                            _rxbuf[_rxidx] = readByte;
                            _rxidx++;
                            // The switch happens once the byte at index L has been stored, so the
                            // next byte read is treated as the checksum. With a length byte of 0
                            // or 1 this state is skipped, and the byte after the length is taken
                            // as the checksum.
                            if (_rxidx == _rxbuf[1] + 1)            // Test for last data byte of packet, not including checksum
                                _ioState = sioStates.SioWaitCheck;
                            break;

                        // Process all of last byte of response packet
                        case sioStates.SioWaitCheck:
                            // The checksum lands at index L+1, after the data, and this byte alone
                            // ends the frame.
                            _rxbuf[_rxidx] = readByte;
                            _rxidx++;
                            // Resetting the index and going back to SioWaitStart readies the
                            // handler for another frame. SendCommand, spinning on _msgReceived,
                            // then returns the port to idle.
                            _rxidx = 0;
                            _msgReceived = true;
                            _ioState = sioStates.SioWaitStart;
                            break;
                    }
                }
                else
                    Log.Error(string.Format("DrinkUp: Unsolicited receive data {0:X}", readByte));
            }
        }

        //
        // Error Received
        // 
        private void ControlPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Port errors are only logged. The exchange in progress is still ended by a full reply
            // or by the response timeout in SendCommand.
            Log.Error("DrinkUp: Port error: " + e.EventType);
        }

        //
        // Wrap command with start and check bytes and send to DrinkUp Controller
        //
        private bool SendCommand(byte[] bytesToSend)
        {
            // Only one exchange may run at a time. A call made while another is in flight returns
            // false at once without sending anything.
            if (_ioState != sioStates.SioIdle)
            {
                Log.Error("DrinkUp: SendCommand - Not idle");
                return false;
            }

            // Setting the sending state before the write keeps the receive handler from storing
            // bytes until the frame has gone out.
            _ioState = sioStates.SioSending;
            bool rv;
            // The frame is 0xFA, then the command bytes, then one checksum byte, so a 4-byte
            // command goes out as 6 bytes.
            var txBuf = new byte[bytesToSend.Length + 2];       // Setup transmit buffer
            txBuf[0] = 0xFA;                                    // Start of packet bit first

            byte tmp = 0;
            for (int i = 0; i < bytesToSend.Length; i++)        // Add the commmand
            {
                txBuf[i + 1] = bytesToSend[i];
                // The sum wraps at 8 bits and leaves out the 0xFA start byte.
                tmp += bytesToSend[i];
            }

            // Example: command bytes that sum to 0x140 wrap to 0x40, giving a checksum of 0xFF -
            // 0x40 = 0xBF.
            txBuf[txBuf.Length - 1] = (byte)(0xFF - tmp);       // Then add the checksum
           
            // A write exception returns the state to idle and skips the wait below, so the call
            // returns false.
            try
            {
                _controlPort.Write(txBuf, 0, txBuf.Length);     // All done; send the stuff
                _ioState = sioStates.SioWaitStart;
                // The wait loop below replaces this value; true here only means the write went
                // out.
                rv = true;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("DrinkUp: SendCommand exception: {0}", ex.Message), ex);
                _ioState = sioStates.SioIdle;
                rv = false;
            }

            if (_ioState == sioStates.SioWaitStart)             // If all sent OK then wait for response
            {
                // Clearing both flags and restarting the timer begins a fresh wait of up to 1000
                // ms for the first reply byte.
                _rxidx = 0;
                _msgReceived = false;
                _respTimeout = false;

                _respTimer.Enabled = false;                     // Setup and start response timer
                _respTimer.Interval = _responseWait;
                _respTimer.Enabled = true;

                // Spins without sleeping until the receive handler or the timer thread sets a
                // flag. If both are set, the finished message is checked first and wins.
                while (true)
                {
                    if (_msgReceived)                           // Done waiting
                    {
                        rv = true;
                        break;
                    }
                   
                    // After a timeout, rv is set false, so callers treat a command with no
                    // reply as a failure and the old _rxbuf contents are not decoded again.
                    if (_respTimeout)                           // Else message timeout
                    {
                        Log.Error("DrinkUp: SendCommand Response timeout");
                        rv = false;
                        break;
                    }
                }

                // Going back to idle turns any later bytes into unsolicited data and lets the next
                // SendCommand or Close go ahead. _rxbuf keeps the reply for the caller to decode.
                _ioState = sioStates.SioIdle;
                _respTimer.Enabled = false;                     // Shutdown response timer
            }

            return rv;                
        }

        //
        // Add credit
        // Pass in number of vend units to add
        //
        public bool AddCreditUnits(ushort units)
        {
            // The amount in cents goes into the last two bytes, low byte first.
            var cmd = new byte[]{ 0x06, 0xFD, 0xFF, 0x41, 0x00, 0x00 };
            
            // Example: 3 units make 300 cents, 0x012C, sent as 0x2C then 0x01. Only totals up to
            // 65535 cents, that is 655 units, fit in these two bytes.
            cmd[4] = (byte)((units * _vendUnitValue) & 0xFF);
            cmd[5] = (byte)((units * _vendUnitValue) >> 8);

            // Success means a full reply frame came back; its content is not examined here.
            if (SendCommand(cmd))
                return true;

            Log.Error("DrinkUp: AddCreditUnits(" + units + ") failed");
            return false;
        }

        //
        // Vend product N1 (H2O alone)
        //
        private bool VendProductN1()
        {
            // Presses the N1 key, then polls once a second to follow the dispense through
            // StartStop. StartStop must first turn true, marking the start, and then false,
            // marking the stop.
            var rv = false;
            var pollingVend = false;

            Log.Info("Vending (H20) N1");

            if (SendCommand(_cmdKeyn1))
            {
                // Before the start is seen, each poll that fails or still shows no start uses one
                // count, so about five polls pass before the vend gives up.
                var n = 5;
                while (n > 0)
                {
                    WaitFor(1000);

                    // A failed poll uses one count in either phase, so five failed polls during a
                    // dispense end it with false.
                    if (PollStatus())
                    {
                        // Once running, a poll that still shows StartStop true does not decrement
                        // n, so the loop lasts as long as the dispense does.
                        if (pollingVend)
                        {
                            // Of the three key routines, only N1 stops on the UV light flag, which
                            // PollStatus takes from bit 0x08 of reply byte 9.
                            if (!UVlight)               // UV light failed?
                            {
                                Log.Error("UV Bulb failed");
                                break;
                            }

                            // A set TimeoutNx ends the vend with false even while StartStop is
                            // still true.
                            if (TimeoutNx)              // Pulse timeout error
                            {
                                Log.Error("Pulse timeout");
                                break;
                            }

                            // Example: a start seen on the third poll resets n from 3 to 5, and a
                            // later poll with StartStop false returns true.
                            if (!StartStop)
                            {
                                Log.Info("Stop");
                                rv = true;
                                break;
                            }

                            Log.Info("Running...");
                        }
                        else
                        {
                            if (StartStop)
                            {
                                Log.Info("Start");
                                pollingVend = true;
                                // Resetting n gives the running phase a fresh allowance of five
                                // failed polls.
                                n = 5;
                            }
                            else
                            {
                                Log.Info("Waiting for start..." + n);
                                n--;
                            }
                        }
                    }
                    else
                    {
                        Log.Error("PollStatus failed " + n);
                        n--;
                    }
                }
            }
            else
                Log.Error("N1 key failed");

            // False covers a key press that got no reply, a start never seen within five polls,
            // and every fault stop above.
            return rv;
        }

        //
        // Vend product N2 (H2O+Boost1)
        //
        private bool VendProductN2()
        {
            // Same start-then-stop polling as VendProductN1, but on the N2 key and without the UV
            // light check. It ends false on TimeoutNx, after five failed polls, or when no start
            // is seen within five polls.
            var rv = false;
            var pollingVend = false;

            Log.Info("Vending (Boost1) N2");
            
            if (SendCommand(_cmdKeyn2))
            {
                var n = 5;
                while (n > 0)
                {
                    WaitFor(1000);

                    if (PollStatus())
                    {
                        if (pollingVend)
                        {
                            if (TimeoutNx)             // Pulse timeout error
                            {
                                Log.Error("Pulse timeout");
                                break;
                            }

                            // StartStop falling to false after the start was seen is the only path
                            // that returns true.
                            if (!StartStop)
                            {
                                Log.Info("Stop");
                                rv = true;
                                break;
                            }

                            Log.Info("Running...");
                        }
                        else
                        {
                            if (StartStop)
                            {
                                Log.Info("Start");
                                pollingVend = true;
                                // A fresh count of five applies once the dispense is running.
                                n = 5;
                            }
                            else
                            {
                                Log.Info("Waiting for start..." + n);
                                n--;
                            }
                        }
                    }
                    else
                    {
                        Log.Error("PollStatus failed " + n);
                        n--;
                    }
                }
            }
            else
                Log.Error("N2 key failed");

            return rv;
        }

        //
        // Vend product N3 (H2O+Electrolytes)
        //
        private bool VendProductN3()
        {
            // Same start-then-stop polling as VendProductN2, but on the N3 key. Like N2, it checks
            // only TimeoutNx, failed polls and StartStop.
            var rv = false;
            var pollingVend = false;

            Log.Info("Vending (Electrolytes) N3");

            if (SendCommand(_cmdKeyn3))
            {
                var n = 5;
                while (n > 0)
                {
                    WaitFor(1000);

                    if (PollStatus())
                    {
                        if (pollingVend)
                        {
                            if (TimeoutNx)             // Pulse timeout error
                            {
                                Log.Error("Pulse timeout");
                                break;
                            }

                            // Returns true only after the start was seen and StartStop has dropped
                            // back to false.
                            if (!StartStop)
                            {
                                Log.Info("Stop");
                                rv = true;
                                break;
                            }

                            Log.Info("Running...");
                        }
                        else
                        {
                            if (StartStop)
                            {
                                Log.Info("Start");
                                pollingVend = true;
                                n = 5;
                            }
                            else
                            {
                                Log.Info("Waiting for start..." + n);
                                n--;
                            }
                        }
                    }
                    else
                    {
                        Log.Error("PollStatus failed " + n);
                        n--;
                    }
                }
            }
            else
                Log.Error("N3 key failed");

            return rv;
        }

        //
        // Vend selected product
        //    0: H20
        //    1: H2O + Boost 1
        //    2: H2O + Electrolytes
        //    3: H2O + Boost 1 + Electrolytes
        //    4: H2O + Boost 1 + Boost 1
        //    5: H2O + Boost 1 + Boost 1 + Electrolytes
        //
		
		 public bool VendProduct(int n)
        {
            // Each case adds credit in proportion to the key presses it makes, 100 cents per
            // press, then runs those presses in order. Any failed step stops the chain and leaves
            // rv false.
            var rv = false;

            Log.Info("DrinkUp: Vending Product ID " + n);

            // SystemReady is set by the first successful PollStatus and never cleared by this
            // class afterwards. After that, this gate passes and the fresh poll below decides.
            if (!SystemReady)
            {
                Log.Error("System not initialized");
                return false;
            }

            // Refreshes every status flag so the pause, water and boost checks below use current
            // values.
            if (!PollStatus())
            {
                Log.Error("PollStatus failed");
                return false;
            }

            if (ModePause)
            {
                Log.Info("DrinkUp: System paused");
                return false;
            }

            if (WaterEmpty)
            {
                Log.Info("DrinkUp: Water is not available");
                return false;
            }

            // Busy-waits 2 s before the credit. The same 2 s pause separates the credit, the
            // status check and every key press below.
            WaitFor(2000);              // Delay
            switch (n)
            {
                case 0:               // H20 only
                    Log.Info("DrinkUp: H20 Request");

                    // One press, N1, gets one unit, which is 100 cents.
                    if (AddCreditUnits(1))                                      // Add 1 vend unit credit
                    {
                        WaitFor(2000);

                        if (PollStatus())                                       // Get latest status
                        {
                            // ModeReady must be set after the credit is added. Without it no key
                            // is pressed, and the credit already sent is not withdrawn by this
                            // method.
                            if (ModeReady)
                            {
                                if (VendProductN1())                            // Selection N1 = H2O only
                                {
                                    rv = true;
                                }
                            }
                            else
                                Log.Error("DrinkUp: No credit-ready indicator");
                        }
                        else
                            Log.Error("PollStatus failed");
                    }
                    break;

                case 1:               // H20 + Boost1
                    Log.Info("DrinkUp: H20+Boost1 Request");

                    // Boost1Empty is checked in every case that presses N2.
                    if (Boost1Empty)
                    {
                        Log.Info("DrinkUp: Boost 1 empty");
                        return false;
                    }

                    // Two units pay for the two presses, N2 then N1, with N1 pressed after the
                    // boost.
                    if (AddCreditUnits(2))                                      // Add 2 vend units credit
                    {
                        WaitFor(2000);

                        if (PollStatus())                                       // Get latest status
                        {
                            if (ModeReady)
                            {
                                if (VendProductN2())                            // Selection N2 = H20+Boost
                                {
                                    WaitFor(2000);
                                    if (VendProductN1())                        // Selection N1 = H2O only
                                        rv = true;
                                }
                            }
                            else
                                Log.Error("DrinkUp: No credit-ready indicator");
                        }
                        else
                            Log.Error("PollStatus failed");
                    }
                    break;

                case 2:               // H20 + Electrolytes
                    Log.Info("DrinkUp: H20+Electrolytes Request");

                    // Boost2Empty is checked in every case that presses N3.
                    if (Boost2Empty)
                    {
                        Log.Info("DrinkUp: Boost 2 empty");
                        return false;
                    }

                    if (AddCreditUnits(2))                                      // Add 2 vend units credit
                    {
                        WaitFor(2000);

                        if (PollStatus())                                       // Get latest status
                        {
                            if (ModeReady)
                            {
                                if (VendProductN3())                            // Selection N3 = H20+Electrolytes
                                {
                                    WaitFor(2000);
                                    if (VendProductN1())                        // Selection N1 = H2O only
                                        rv = true;
                                }
                            }
                            else
                                Log.Error("DrinkUp: No credit-ready indicator");
                        }
                        else
                            Log.Error("PollStatus failed");
                    }
                    break;

                case 3:               // H20 + Boost1 + Electrolytes
                    Log.Info("DrinkUp: H20+Boost1+Electrolytes Request");

                    // Both supplies are checked and logged before returning, so the log shows
                    // every empty one, not only the first.
                    if (Boost1Empty)
                        Log.Info("DrinkUp: Boost 1 empty");
                    if (Boost2Empty)
                        Log.Info("DrinkUp: Boost 2 empty");
                    if (Boost1Empty || Boost2Empty)
                        return false;

                    // Three units pay for N3, N2 and N1 in that order.
                    if (AddCreditUnits(3))                                      // Add 3 vend units credit
                    {
                        WaitFor(2000);

                        if (PollStatus())                                       // Get latest status
                        {
                            if (ModeReady)
                            {
                                if (VendProductN3())                            // Selection N3 = H20+Electrolytes
                                {
                                    WaitFor(2000);
                                    if (VendProductN2())                        // Selection N2 = H20 + Boost
                                    {
                                        WaitFor(2000);
                                        if (VendProductN1())                    // Selection N1 = H2O only
                                            rv = true;
                                    }
                                }
                            }
                            else
                                Log.Error("DrinkUp: No credit-ready indicator");
                        }
                        else
                            Log.Error("PollStatus failed");
                    }
                    break;

                case 4:               // H20 + Boost1 + Boost1
                    Log.Info("DrinkUp: H20+Boost1+Boost1 Request");

                    if (Boost1Empty)
                    {
                        Log.Info("DrinkUp: Boost 1 empty");
                        return false;
                    }

                    // Three units pay for N2 pressed twice, then N1.
                    if (AddCreditUnits(3))                                      // Add 3 vend units credit
                    {
                        WaitFor(2000);

                        if (PollStatus())                                       // Get latest status
                        {
                            if (ModeReady)
                            {
                                if (VendProductN2())                            // Selection N2 = H20+Boost
                                {
                                    WaitFor(2000);
                                    if (VendProductN2())                        // Selection N2 = H20+Boost
                                    {
                                        WaitFor(2000);
                                        if (VendProductN1())                    // Selection N1 = H2O only
                                            rv = true;
                                    }
                                }
                            }
                            else
                                Log.Error("DrinkUp: No credit-ready indicator");
                        }
                        else
                            Log.Error("PollStatus failed");
                    }
                    break;

                case 5:               // H20 + Boost1 + Boost1 + Electrolytes
                    Log.Info("DrinkUp: H20+Boost1+Boost1+Electrolytes Request");

                    if (Boost1Empty)
                        Log.Info("DrinkUp: Boost 1 empty");
                    if (Boost2Empty)
                        Log.Info("DrinkUp: Boost 2 empty");
                    if (Boost1Empty || Boost2Empty)
                        return false;

                    // Four units pay for N3, N2, N2 and N1. This is the longest chain, and with
                    // its pauses and polls it blocks the caller for many seconds.
                    if (AddCreditUnits(4))                                      // Add 4 vend units credit
                    {

                        WaitFor(2000);

                        if (PollStatus())                                       // Get latest status
                        {
                            if (ModeReady)
                            {
                                if (VendProductN3())                            // Selection N3 = H20+Electrolytes
                                {
                                    WaitFor(2000);
                                    if (VendProductN2())                        // Selection N2 = H20+Boost
                                    {
                                        WaitFor(2000);
                                        if (VendProductN2())                    // Selection N2 = H20+Boost
                                        {
                                            WaitFor(2000);
                                            if (VendProductN1())                // Selection N1 = H2O only
                                                rv = true;
                                        }
                                    }
                                }
                            }
                            else
                                Log.Error("DrinkUp: No credit-ready indicator");
                        }
                        else
                            Log.Error("PollStatus failed");
                    }
                    break;

                // An unknown id still goes through the readiness checks and the first 2 s pause,
                // but returns false without sending any credit.
                default:
                    Log.Error("ERROR: unknown Command!");
                    break;

            }

            return rv;
        }

        // Properties
        public bool HasStatus { get; set; }                 // True if valid status exists
        /// <summary>
        /// Set true by each successful PollStatus and false only in the constructor within this
        /// class.
        /// </summary>
        public bool SystemReady { get; set; }               // True when system is initialized/operating        
        /// <summary>
        /// The empty and pause fields start true, so until a first successful poll the status reads
        /// as empty and paused.
        /// </summary>
        private bool _waterEmpty = true;
        public bool WaterEmpty
        {
            get { return _waterEmpty; }
            private set
            {
                // Each status setter follows this rule: a value is logged and flagged when it
                // differs from the stored one, or on every set while HasStatus is false. The first
                // good poll, and the first good poll after a failure, therefore log every such
                // field.
                if (!HasStatus || value != _waterEmpty)
                {
                    Log.Info("WATER: " + value);
                    _statusHasChanged = true;
                }

                _waterEmpty = value;
            }
        }

        private bool _boost1Empty = true;
        public bool Boost1Empty
        {
            get { return _boost1Empty; }
            private set
            {
                if (!HasStatus || value != _boost1Empty)
                {
                    Log.Info("BOOST1: " + value);
                    _statusHasChanged = true;
                }

                _boost1Empty = value;
            }
        }

        private bool _boost2Empty = true;
        public bool Boost2Empty
        {
            get { return _boost2Empty; }
            private set
            {
                if (!HasStatus || value != _boost2Empty)
                {
                    Log.Info("BOOST2: " + value);
                    _statusHasChanged = true;
                }

                _boost2Empty = value;
            }
        }

        /// <summary>
        /// ModeSetup, ModePc, WaterHigh, WaterMid and TamperFlag are plain auto-properties, so
        /// changes to them are neither logged nor flagged.
        /// </summary>
        public bool ModeSetup { get; private set; }         // Controller in setup mode

        private bool _modePause = true;      
        public bool ModePause
        {
            get { return _modePause; }
            private set
            {
                if (!HasStatus || value != _modePause)
                {
                    Log.Info("MODE PAUSE: " + value);
                    _statusHasChanged = true;
                }

                _modePause = value;
            }
        }

        public bool ModePc { get; private set; }            // True (Red??) = idle mode
                                                            // False (Green) = ready mode
        private bool _modeStop;                             // True = Stop mode
        public bool ModeStop
        {
            get { return _modeStop; }
            private set
            {
                if (!HasStatus || value != _modeStop)
                {
                    Log.Info("MODE_STOP: " + value);
                    _statusHasChanged = true;
                }

                _modeStop = value;
            }
        }

        private bool _modeReady;                            // True = Ready mode
        public bool ModeReady
        {
            get { return _modeReady; }
            private set
            {
                if (!HasStatus || value != _modeReady)
                {
                    Log.Info("MODE_READY: " + value);
                    _statusHasChanged = true;
                }

                _modeReady = value;
            }
        }

        private bool _waterLow = true;
        public bool WaterHigh { get; private set; }

        public bool WaterMid { get; private set; }

        public bool WaterLow
        {
            get { return _waterLow; }
            private set
            {
                if (!HasStatus || value != _waterLow)
                {
                    Log.Info("WATER LOW: " + value);
                    _statusHasChanged = true;
                }

                _waterLow = value;
            }
        }

        private bool _timeoutN1;                            // True = Timeout condition
        public bool TimeoutN1
        {
            get { return _timeoutN1; }
            private set
            {
                if (!HasStatus || value != _timeoutN1)
                {
                    Log.Info("TIMEOUTN1: " + value);
                    _statusHasChanged = true;
                }

                _timeoutN1 = value;
            }
        }

        private bool _timeoutNx;                            // True = Timeout condition
        public bool TimeoutNx
        {
            get { return _timeoutNx; }
            private set
            {
                if (!HasStatus || value != _timeoutNx)
                {
                    Log.Info("TIMEOUTNx: " + value);
                    _statusHasChanged = true;
                }

                _timeoutNx = value;
            }
        }

        private bool _timeoutCx;                            // True = Timeout condition
        public bool TimeoutCx
        {
            get { return _timeoutCx; }
            private set
            {
                if (!HasStatus || value != _timeoutCx)
                {
                    Log.Info("TIMEOUTCx: " + value);
                    _statusHasChanged = true;
                }

                _timeoutCx = value;
            }
        }

        public bool TamperFlag { get; private set; }        // True = Malicious event vend

        private bool _uvBulb;
        public bool UVbulb
        {
            get { return _uvBulb; }
            private set
            {
                if (!HasStatus || value != _uvBulb)
                {
                    Log.Info("UVBulb " + value);
                    _statusHasChanged = true;
                }

                _uvBulb = value;
            }
        }

        private bool _uvLight;
        public bool UVlight
        {
            get { return _uvLight; }
            private set
            {
                if (!HasStatus || value != _uvLight)
                {
                    Log.Info("UVlight " + value);
                    _statusHasChanged = true;
                }

                _uvLight = value;
            }
        }

        private bool _startStop;
        public bool StartStop
        {
            get { return _startStop; }
            private set
            {
                if (!HasStatus || value != _startStop)
                {
                    Log.Info("START_STOP: " + value);
                    _statusHasChanged = true;
                }

                _startStop = value;
            }
        }

        private bool _pumpN1;
        public bool PumpN1
        {
            get { return _pumpN1; }
            private set
            {
                if (!HasStatus || value != _pumpN1)
                {
                    Log.Info("PUMPN1: " + value);
                    _statusHasChanged = true;
                }

                _pumpN1 = value;
            }
        }

        private bool _pumpN2;
        public bool PumpN2
        {
            get { return _pumpN2; }
            private set
            {
                if (!HasStatus || value != _pumpN2)
                {
                    Log.Info("PUMPN2: " + value);
                    _statusHasChanged = true;
                }

                _pumpN2 = value;
            }
        }

        private bool _pumpN3;
        public bool PumpN3
        {
            get { return _pumpN3; }
            private set
            {
                if (!HasStatus || value != _pumpN3)
                {
                    Log.Info("PUMPN3: " + value);
                    _statusHasChanged = true;
                }

                _pumpN3 = value;
            }
        }

        /// <summary>
        /// Holds the whole byte at _rxbuf[9] without decoding it, and logs its changes in hex.
        /// </summary>
        private byte _statusByte5;
        public byte Byte5
        {
            get { return _statusByte5; }
            private set
            {
                if (!HasStatus || value != _statusByte5)
                {
                    Log.Info(string.Format("Byte5: {0:X}", value));
                    _statusHasChanged = true;
                }

                _statusByte5 = value;
            }
        }

        //
        // Get the setup status
        //
        public bool PollStatus()
        {
            // Decodes the reply only when SendCommand returns true. Otherwise the properties keep
            // their earlier values and only HasStatus drops to false.
            var rv = false;
            
            // The decode reads _rxbuf indexes 5 to 9, so it relies on a reply whose length byte is
            // at least 9, which puts those indexes inside the data.
            if (SendCommand(_cmdPoll))
            {
                // A set bit here means the supply is present and a clear bit means empty. Example:
                // 0x03 gives water and Boost1 present and Boost2Empty true.
                WaterEmpty = (_rxbuf[5] & 1) == 0;
                Boost1Empty = (_rxbuf[5] & 2) == 0;
                Boost2Empty = (_rxbuf[5] & 4) == 0;
                // Byte 6 packs five mode bits from 0x80 down to 0x08, then the three water-level
                // bits 0x04, 0x02 and 0x01.
                ModeSetup = (_rxbuf[6] & 0x80) != 0;
                ModePause = (_rxbuf[6] & 0x40) != 0;
                ModePc = (_rxbuf[6] & 0x20) != 0;
                ModeStop = (_rxbuf[6] & 0x10) != 0;
                ModeReady = (_rxbuf[6] & 0x08) != 0;
                WaterHigh = (_rxbuf[6] & 0x04) != 0;
                WaterMid = (_rxbuf[6] & 0x02) != 0;
                WaterLow = (_rxbuf[6] & 0x01) != 0;
                // Byte 7 gives three timeout bits, the tamper bit, the UV bulb bit and StartStop
                // in 0x80; bits 0x08 and 0x10 are not decoded.
                TimeoutN1 = (_rxbuf[7] & 0x01) != 0;
                TimeoutNx = (_rxbuf[7] & 0x02) != 0;
                TimeoutCx = (_rxbuf[7] & 0x04) != 0;
                TamperFlag = (_rxbuf[7] & 0x20) != 0;
                UVbulb = (_rxbuf[7] & 0x40) != 0;
                StartStop = (_rxbuf[7] & 0x80) != 0;
                PumpN1 = (_rxbuf[8] & 0x01) != 0;
                PumpN2 = (_rxbuf[8] & 0x02) != 0;
                PumpN3 = (_rxbuf[8] & 0x04) != 0;
                // Byte5 and UVlight both come from index 9; UVlight is bit 0x08 of it.
                Byte5 = _rxbuf[9];
                UVlight = (_rxbuf[9] & 0x08) != 0;

                // HasStatus is still false while the setters above run on the first good poll,
                // which is why every setter logs on that poll.
                if (!HasStatus)
                    _statusHasChanged = true;

                HasStatus = true;
                // Each success also sets SystemReady, which VendProduct requires.
                SystemReady = true;
                rv = true;
            }
            else
            {
                // Losing a valid status counts as a change, just as gaining one does above.
                if (HasStatus)
                    _statusHasChanged = true;

                HasStatus = false;
            }

            if (_statusHasChanged)
                _statusHasChanged = false;

            return rv;
        }

        //
        // Serial I/O states
        //
        private enum sioStates
        {
            /// <summary>
            /// The code only compares these states for equality. A reply moves through WaitStart,
            /// WaitSize, then WaitData or straight to WaitCheck, and back to WaitStart; SendCommand
            /// alone sets Sending and Idle.
            /// </summary>
            SioSending = 0,
            SioWaitStart = 1,
            SioWaitSize = 2,
            SioWaitData = 3,
            SioWaitCheck = 4,
            SioIdle = 5
        }
    }
}
