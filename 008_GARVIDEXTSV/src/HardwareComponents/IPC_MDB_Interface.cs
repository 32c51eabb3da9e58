/*
 * Drives a controller, opened through FTD2XX.DLL, that fronts a coin changer and a bill acceptor.
 * The constructor opens and configures the device, enables both acceptors, and blocks until both
 * setup replies have been parsed; after that, Enable starts a 500 ms poll timer. Every outgoing
 * frame goes through SendCommand, which appends an XOR checksum. Every read takes whatever bytes
 * are queued and hands the buffer to ProcessIpcResponse, which splits it into frames, verifies
 * checksums and routes each frame by type. Poll replies become cents added to _creditBalance and
 * raise OnCashInserted or OnEscrow, while setup and tube-status replies fill the channel tables
 * Payout uses to choose coins.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;

namespace GARVIDEX.TSV.HardwareComponents
{
    public partial class IPC_MDB_Interface
    {
        #region Variables and Constants

        #region constants
        // These values come from FTDI DLL
        const Int16     FT_OK = 0;
        /// <summary>
        /// Status codes returned by the imports. The code here compares results only against FT_OK,
        /// so any nonzero value counts as a failure.
        /// </summary>
        const Int16     FT_INVALID_HANDLE = 1;
        const Int16     FT_DEVICE_NOT_FOUND = 2;
        const Int16     FT_DEVICE_NOT_OPENED = 3;
        const Int16     FT_IO_ERROR = 4;
        const Int16     FT_INSUFFICIENT_RESOURCES = 5;
        const Int16     FT_INVALID_PARAMETER = 6;
        const Int16     FT_INVALID_BAUD_RATE = 7;

        const Int16     FT_DEVICE_NOT_OPENED_FOR_ERASE = 8;
        const Int16     FT_DEVICE_NOT_OPENED_FOR_WRITE = 9;
        const Int16     FT_FAILED_TO_WRITE_DEVICE = 10;
        const Int16     FT_EEPROM_READ_FAILED = 11;
        const Int16     FT_EEPROM_WRITE_FAILED = 12;
        const Int16     FT_EEPROM_ERASE_FAILED = 13;
        const Int16     FT_EEPROM_NOT_PRESENT = 14;
        const Int16     FT_EEPROM_NOT_PROGRAMMED = 15;
        const Int16     FT_INVALID_ARGS = 16;
        const Int16     FT_NOT_SUPPORTED = 17;
        const Int16     FT_OTHER_ERROR = 18;


        const Int16     FT_BITS_8 = 8;
        const Int16     FT_BITS_7 = 7;
        const Int16     FT_STOP_BITS_1 = 0;
        const Int16     FT_STOP_BITS_1_5 = 1;
        const Int16     FT_STOP_BITS_2 = 2;
        const Int16     FT_PARITY_NONE = 0;
        const Int16     FT_PARITY_ODD = 1;
        const Int16     FT_PARITY_EVEN = 2;
        const Int16     FT_PARITY_MARK = 3;
        const Int16     FT_PARITY_SPACE = 4;
        const Int16     FT_FLOW_NONE = 0;
        const Int16     FT_FLOW_RTS_CTS = 0x100;
        const Int16     FT_FLOW_DTR_DSR = 0x200;
        const Int16     FT_FLOW_XON_XOFF = 0x400;
        const Int16     FT_PURGE_RX = 1;
        const Int16     FT_PURGE_TX = 2;
        const Int16     FT_MODEM_STATUS_CTS = 0x10;
        const Int16     FT_MODEM_STATUS_DSR = 0x20;
        const Int16     FT_MODEM_STATUS_RI = 0x40;
        const Int16     FT_MODEM_STATUS_DCD = 0x80;
        const int       FT_EVENT_RXCHAR = 1;
        const Int16     FT_EVENT_MODEM_STATUS = 2;

        const int       WAIT_ABANDONED = 0x00000080;
        const int       WAIT_FAILD = -1;
        const int       WAIT_OBJECT_0 = 0x00000000;
        const int       WAIT_TIMEOUT = 0x00000102;
        /// <summary>
        /// unchecked is needed because 0x80000000 is above int.MaxValue. The cast keeps the bit
        /// pattern, leaving only bit 31 set in a negative int.
        /// </summary>
        const int       FT_LIST_BY_NUMBER_ONLY = unchecked((int)0x80000000);
        const int       FT_LIST_BY_INDEX = 0x40000000;
        const int       FT_LIST_ALL = 0x20000000;
        /// <summary>
        /// The constructor ORs FT_OPEN_BY_DESCRIPTION with FT_LIST_BY_INDEX when listing, giving
        /// 0x40000002, and passes it alone to FT_OpenEx.
        /// </summary>
        const Int16     FT_OPEN_BY_SERIAL_NUMBER = 1;
        const Int16     FT_OPEN_BY_DESCRIPTION = 2;
        const Int16     FT_OPEN_BY_LOCATION = 4;
        
        //my constants
        const int       IPC_CMD_ACK = 0x00;
        const int       IPC_CMD_NAK = 0xff;
        /// <summary>
        /// Frame layout used throughout: byte 0 is IPC_STX, byte 1 the controller address, byte 2
        /// the total frame length including the trailing checksum, byte 3 the command or message
        /// type, then the payload, then the XOR checksum. ProcessIpcResponse starts a frame only
        /// where it finds this value.
        /// </summary>
        const int       IPC_STX = 0x35;
        const int       IPC_CONTROLLER_0x12=0x12;
        const int       IPC_CMD_GET_KERNEL_VERSION = 0x02;
        /// <summary>
        /// The code treats a reply's type byte as equal to the command it answers:
        /// ProcessIpcResponse switches on these same values for poll, tube-status, setup and
        /// kernel-version replies.
        /// </summary>
        const int       IPC_CMD_BILL_ACCEPTOR_POLL = 0x10;
        const int       IPC_CMD_BILL_ACCEPTOR_ENABLE_CHANNEL = 0x11;
        const int       IPC_CMD_BILL_ACCEPTOR_INHIBIT_DEVICE = 0x13;
        const int       IPC_CMD_BILL_ACCEPTOR_SETUP_REQUEST = 0x15;
        const int       IPC_CMD_COIN_MECH_POLL = 0x20;
        const int       IPC_CMD_COIN_MECH_ENABLE_CHANNEL = 0x21;
        const int       IPC_CMD_COIN_MECH_INHIBIT_DEVICE = 0x23;
        const int       IPC_CMD_COIN_MECH_TUBE_STATUS = 0x24;
        const int       IPC_CMD_COIN_MECH_SETUP_REQUEST = 0x25;
        const int       IPC_CMD_COIN_MECH_DISPENSE_COIN = 0x26;
        /// <summary>
        /// Event codes appear as single bytes in coin poll payloads. Credits (0x20–0x2F) and
        /// payouts (0x30–0x3F) are handled as ranges in ProcessCoinPollResponse rather than through
        /// named constants.
        /// </summary>
        const int       IPC_COIN_MECH_EVENT_IDLE = 0x10;
        const int       IPC_COIN_MECH_EVENT_RESET = 0x11;
        const int       IPC_COIN_MECH_EVENT_INHIBITED = 0x12;
        const int       IPC_COIN_MECH_EVENT_ALL_COIN_DISABLED = 0x13;
        const int       IPC_COIN_MECH_EVENT_COIN_RETURNED = 0x14;
        const int       IPC_COIN_MECH_EVENT_CHEATED = 0x15;
        /// <summary>
        /// Shares the value 0x14 with IPC_COIN_MECH_EVENT_COIN_RETURNED, but it is used only as a
        /// command byte in BillAcceptorAcceptEscrow.
        /// </summary>
        const int       IPC_CMD_BILL_ACCEPTOR_ESCROW_ACCEPT_RETURN = 0x14;

        /// <summary>
        /// Routing values are read from the byte just before a coin credit event. Only
        /// IPC_COIN_MECH_COIN_ROUTED_REJECT keeps the coin from being credited.
        /// </summary>
        const int       IPC_COIN_MECH_COIN_ROUTED_CASHBOX = 0;
        const int       IPC_COIN_MECH_COIN_ROUTED_TUBES = 1;
        const int       IPC_COIN_MECH_COIN_ROUTED_NOT_USED = 2;
        const int       IPC_COIN_MECH_COIN_ROUTED_REJECT = 3;

        const int       IPC_BILL_ACCEPTOR_EVENT_IDLE = 0x10;
        const int       IPC_BILL_ACCEPTOR_EVENT_RESET = 0x11;
        const int       IPC_BILL_ACCEPTOR_EVENT_INHIBITED = 0x12;
        const int       IPC_BILL_ACCEPTOR_EVENT_ALL_BILLS_DISABLED = 0x13;
        const int       IPC_BILL_ACCEPTOR_EVENT_REJECTED = 0x14;
        const int       IPC_BILL_ACCEPTOR_EVENT_CHEATED = 0x15;
        const int       IPC_BILL_ACCEPTOR_EVENT_STACKING = 0x16;
        const int       IPC_BILL_ACCEPTOR_EVENT_REJECTING = 0x17;
        
        
        #endregion

        #region Events

        /// <summary>
        /// Subscribers receive args built from the balance after the credit, the credited amount in
        /// cents, and false for coins or true for bills. Both processors raise it through
        /// BeginInvoke, so handlers run on a thread-pool thread, not on the thread that parsed the
        /// reply.
        /// </summary>
        public delegate void CashInsertedHandler(GARVIDEX.TSV.HardwareInterfaces.CreditBalanceChangedEventArgs e);

        private event CashInsertedHandler _cashInserted = null;	// Defines the event handler

        /// <summary>
        /// Explicit accessors forward to the private field, so the class can test _cashInserted for
        /// null and invoke it directly.
        /// </summary>
        public event CashInsertedHandler OnCashInserted
        {
            add { _cashInserted += value; }
            remove { _cashInserted -= value; }
        }

        /// <summary>
        /// Raised synchronously on the thread parsing a bill poll reply, with the current balance
        /// and the escrowed bill's value in cents.
        /// </summary>
        public delegate void EscrowHandler(EscrowEventArgs e);

        private event EscrowHandler _escrow = null;	// Defines the event handler

        public event EscrowHandler OnEscrow
        {
            add { _escrow += value; }
            remove { _escrow -= value; }
        }
        #endregion Events

        /// <summary>
        /// Holds the last native status written by any caller; each read path checks it right after
        /// its own read.
        /// </summary>
        int                                         _ftStatus;//FTDI ftStatus code
        /// <summary>
        /// Kept in cents. Each coin or bill credit adds to it, only ResetCreditBalance sets it back
        /// to zero, and Payout never subtracts from it.
        /// </summary>
        int                                         _creditBalance;//cash deposited and the amount that remains to be paid out
        int                                         _coinMechScale;//value to multiply a coin type by to get current value. Used in conjunction with number of decimal places
        int                                         _coinMechNumDecimalPlaces;//used with Math.Pow
        int                                         _billAcceptorScale2;//value to multiply a bill type by to get current value. Used in conjunction with number of decimal places
        int                                         _billAcceptorNumDecimalPlaces;//used with Math.Pow
        /// <summary>
        /// All three arrays are indexed by channel 0–15. _coinMechChannels and
        /// _billAcceptorChannels hold the raw per-channel value bytes from the setup replies, and
        /// zero entries are never written. _coinMechChannelCount holds the tube counts from the
        /// latest tube-status reply.
        /// </summary>
        readonly byte[]                             _coinMechChannels = new byte[16];//array of channels for both acceptors. no values set yet
        readonly byte[]                             _coinMechChannelCount = new byte[16];
        readonly byte[]                             _billAcceptorChannels = new byte[16];
        /// <summary>
        /// Compared with byte 4 of each poll reply: any difference means new events. Wraparound at
        /// 256 is handled by byte arithmetic in the processors.
        /// </summary>
        byte                                        _lastCoinMechEventNo=0;//No of last event. Used to determine if we have another cash event
        byte                                        _lastBillAcceptorEventNo=0;//No of last event. Used to determine if we have another cash event
        /// <summary>
        /// Used as the index into _coinMechChannelCount and as the channel byte sent to
        /// DispenseCoin. It stays 0 if the setup reply names no coin of that value.
        /// </summary>
        byte                                        _coinMechNickelChannel = 0;//set when the coin mech setup response is processed
        byte                                        _coinMechDimesChannel = 0;//set when the coin mech setup response is processed
        byte                                        _coinMechQuartersChannel = 0;//set when the coin mech setup response is processed
        byte                                        _coinMechDollarsChannel = 0;//set when the coin mech setup response is processed
        readonly System.Timers.Timer                _pollTimer;
        /// <summary>
        /// Written once by FT_OpenEx in the constructor, where a readonly field may be passed by
        /// ref, and used by every native call afterwards.
        /// </summary>
        readonly Int32                              _ipcHandle;
        bool                                        _bCoinMechSetupComplete;
        bool                                        _bCoinMechHasDollars;//set when the coin mech setup response names a dollar channel
        bool                                        _bBillAcceptorSetupComplete;
        /// <summary>
        /// Shared handshake flag. Command loops clear it, send, and wait; only an ACK frame parsed
        /// by ProcessIpcResponse sets it, on whichever thread performed the read.
        /// </summary>
        bool                                        _bGotAck;

        public readonly log4net.ILog                Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// _sendCommandLock keeps frames from interleaving on the wire. _readIpcLock keeps each
        /// FT_GetStatus/FT_Read_Bytes pair together, so the read size matches the queue just
        /// measured. _processIpcResponseLock lets only one thread at a time parse replies and
        /// update the shared fields.
        /// </summary>
        readonly object _sendCommandLock = new object();
        readonly object _readIpcLock = new object();
        readonly object _processIpcResponseLock = new object();

        #endregion Variables and Constants

        #region Methods
        /// <summary>
        /// Blocks until the device is configured and both setup replies have been parsed. If a
        /// setup reply never parses, the loops below retry every two seconds without limit. The
        /// poll timer is created last and stays stopped until Enable is called.
        /// </summary>
        public IPC_MDB_Interface()
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("IPC MDB Interface Constructor");
            Int32 ipcDeviceCount = 0;
            StringBuilder temp = new StringBuilder(256);

            Log.Info("  Initializing IPC Device");
            // FT_LIST_BY_NUMBER_ONLY makes the call write only the device count. If it fails, the
            // count stays 0 and the listing loop below does nothing.
            if (FT_GetNumDevices(ref ipcDeviceCount, null, FT_LIST_BY_NUMBER_ONLY) != FT_OK)
            {
                Log.Error("   FT_GetNumDevices failed");
            }
            else
            {
                Log.Info("   NumDevices " + ipcDeviceCount);
            }

            // Each iteration overwrites temp, so it ends holding the description from the last
            // index listed successfully. That description selects the device FT_OpenEx opens.
            for (int i = 0; i < ipcDeviceCount; i++)
            {
                if (FT_ListDevices(i, temp, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION) != FT_OK)
                {
                    Log.Error("   ListDevices failed");
                }
                else
                {
                    Log.Info("   Device Description " + temp);
                }
            }


            if (FT_OpenEx(temp, FT_OPEN_BY_DESCRIPTION, ref _ipcHandle) != FT_OK)
            {
                Log.Error("   Failed to open IPC");
            }

            

            //    ' Set baud rate to 19200
            _ftStatus = FT_SetBaudRate(_ipcHandle, 19200);

            // A failed baud-rate call closes the handle; the remaining setup calls still run and
            // log their own results.
            if (_ftStatus != FT_OK)
            {
                Log.Error("   SetBaudRate Failed");
                FT_Close(_ipcHandle);
            }

            //    ' Set for 8 bits, 1 stop bit and no parity"
            if (FT_SetDataCharacteristics(_ipcHandle, (byte)FT_BITS_8, (byte)FT_STOP_BITS_1, (byte)FT_PARITY_NONE) != FT_OK)
            {
                Log.Error("   SetDataCharacteristics Failed");
            }

            //    ' Set No flow control
            if (FT_SetFlowControl(_ipcHandle, (Int16)FT_FLOW_NONE, 0, 0) != FT_OK)
            {
                Log.Error("   SetFlowControl Failed");
            }
            

            // Read timeout is 10000 ms and write timeout 0. The reads below always request exactly
            // the count FT_GetStatus reported as queued.
            if (FT_SetTimeouts(_ipcHandle, 10000, 0) != FT_OK)
            {
                Log.Error("   SetFlowControl Failed");
            }


            Log.Info("  IPC Device Initialized");

            // Sends a frame to controller address 0x00 with command 0x01 and payload 0xFF. The
            // one-second pause follows before any device command is sent.
            SendCommand(new byte[] { IPC_STX, 0x00, 0x06, 0x01, IPC_CMD_NAK });
            Thread.Sleep(1000);

            // setup MDB devices
            Log.Info("  Initialize MDB Devices");

            // Replies to these commands are not read here. They stay queued and are parsed
            // together with the kernel version reply in GetKernelVersion's read.
            EnableCoinChanger();

            EnableBillAcceptor();

            GetKernelVersion();

            // ProcessIpcResponse sets this flag when a 0x25 frame passes its checksum, so the loop
            // runs until such a frame turns up in one of the reads.
            while (!_bCoinMechSetupComplete)
            {
                RetrieveCoinMechSetup();
                Thread.Sleep(2000);
            }

            while (!_bBillAcceptorSetupComplete)
            {
                RetrieveBillAcceptorSetup();
                Thread.Sleep(2000);
            }

            // AutoReset keeps its default, so once Enable starts the timer it fires every 500 ms
            // on a thread-pool thread. The timer does not serialize ticks; the locks are what keep
            // reads and parsing apart.
            _pollTimer = new System.Timers.Timer { Interval = 500 };

            _pollTimer.Elapsed += pollTimer_Elapsed;

            Log.Info("  MDB Devices Initialized");

        }

        /// <summary>
        /// Blocks until some ACK is parsed by another reader, such as the poll tick.
        /// </summary>
        public void AcceptEscrow()
        {
            Log.Info("Accept Escrow on Bill Acceptor");
            BillAcceptorAcceptEscrow();
        }

        /// <summary>
        /// Stops the poll timer only; no command is sent to the devices.
        /// </summary>
        public void Disable()
        {
            Log.Info("Disabling IPC MDB Interface");
            _pollTimer.Enabled = false;
        }

        /// <summary>
        /// Starts polling. The ACK waits in DispenseCoin, BillAcceptorAcceptEscrow and the
        /// Enable/DisableMdbDevices loops rely on another reader, such as this tick, to parse their
        /// ACKs.
        /// </summary>
        public void Enable()
        {
            Log.Info("Enabling IPC MDB Interface");
            _pollTimer.Enabled = true;
        }

        /// <summary>
        /// amount is in cents, as the division by 100.0 in the log line shows. Coins are chosen
        /// greedily: dollars first, then quarters, then dimes, then nickels. Example: 65 with one quarter in the
        /// tube gives 2 quarters capped to 1, balance 40, 4 dimes, balance 0.
        /// </summary>
        public void Payout(int amount)
        {
            Log.Info(String.Format("Paying Out: {0:C}", amount / 100.0));
            int numDimes = 0;
            int numNickles = 0;

            // Refreshes _coinMechChannelCount before any coins are chosen. If the tube-status read
            // fails, the counts from the last successful read are used.
            FetchTubeStatus();

            // Value in cents of everything in the tubes. For example, 4 nickels, 3 dimes, 2
            // quarters and 1 dollar in separate channels give 20 + 30 + 50 + 100 = 200.
            int totalValue = _coinMechChannelCount[_coinMechNickelChannel] * 5
                + _coinMechChannelCount[_coinMechDimesChannel] * 10
                + _coinMechChannelCount[_coinMechQuartersChannel] * 25
                + _coinMechChannelCount[_coinMechDollarsChannel] * 100;
            Log.Info("Total Value = " + totalValue);

            // Only the total is checked here; the greedy split below can still fall short. For
            // example, 30 cents from tubes holding only 2 quarters: the total of 50 passes, 1
            // quarter is chosen, and 5 cents remain with no nickels.
            if (totalValue >= amount)
            {
                // Without a dollar channel the index stays 0, another coin's channel, so no
                // dollars are paid.
                int numDollars = _bCoinMechHasDollars ? amount / 100 : 0;
                if (numDollars > _coinMechChannelCount[_coinMechDollarsChannel])
                {
                    numDollars = _coinMechChannelCount[_coinMechDollarsChannel];
                }
                Log.Info("numDollars: " + numDollars);
                int numQuarters = (amount - numDollars * 100) / 25;
                if (numQuarters > _coinMechChannelCount[_coinMechQuartersChannel])
                {
                    numQuarters = _coinMechChannelCount[_coinMechQuartersChannel];
                }
                Log.Info("numQuarters: " + numQuarters);
                int balance = amount - numDollars * 100 - numQuarters * 25;
                Log.Info("balance: " + balance);

                if (balance > 0)
                {
                    numDimes = balance / 10;
                    if (numDimes > _coinMechChannelCount[_coinMechDimesChannel])
                    {
                        numDimes = _coinMechChannelCount[_coinMechDimesChannel];
                    }
                    Log.Info("numDimes: " + numDimes);
                    balance -= numDimes * 10;
                    Log.Info("balance: " + balance);
                }

                // As with quarters and dimes, the nickel count is capped by the tube count
                // here.
                if (balance > 0)
                {
                    numNickles = balance / 5;
                    if (numNickles > _coinMechChannelCount[_coinMechNickelChannel])
                    {
                        numNickles = _coinMechChannelCount[_coinMechNickelChannel];
                    }
                    Log.Info("numNickles: " + numNickles);
                    balance -= numNickles * 5;
                    Log.Info("balance: " + balance);
                }

                // A remainder is only logged; the coins already chosen are still dispensed below.
                if (balance > 0)
                {
                    Log.Error("Error: Balance remaining:" + balance);
                }

                // Coins go out one DispenseCoin call at a time, largest first. Each call blocks
                // until an ACK, so Payout returns only after every dispense has been answered.
                for (int i = 0; i < numDollars; i++)
                {
                    DispenseCoin(_coinMechDollarsChannel);
                }
                for (int i = 0; i < numQuarters; i++)
                {
                    DispenseCoin(_coinMechQuartersChannel);
                }
                for (int i = 0; i < numDimes; i++)
                {
                    DispenseCoin(_coinMechDimesChannel);
                }
                for (int i = 0; i < numNickles; i++)
                {
                    DispenseCoin(_coinMechNickelChannel);
                }
            }
            else
            {
                Log.Error("Unable to pay out amount: " + amount);
            }
        }

        /// <summary>
        /// Resends a one-coin dispense frame every two seconds until an ACK is parsed by another
        /// reader. Any ACK frame ends the wait, whichever command it answers.
        /// </summary>
        public void DispenseCoin(byte channelNo)
        {
            Log.Info("Dispensing Coin from channel: " + channelNo);
            _bGotAck = false;

            while (!_bGotAck)
            {
                // A frame of length 7: STX, controller, length, command, channel, 0x01, then the
                // checksum added by SendCommand.
                SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x07, IPC_CMD_COIN_MECH_DISPENSE_COIN, channelNo, 0x01 });

                // wait up to 2 seconds for the ACK before resending
                for (int i = 0; i < 200; i++)
                {
                    if (_bGotAck)
                        break;
                    Thread.Sleep(10);
                }
            }
        }

        public void ResetCreditBalance()
        {
            _creditBalance = 0;
            Log.Info(String.Format("Credit Balance Reset to: {0:C}", 0.0));
        }

        /// <summary>
        /// Sends the inhibit command with 0x01 to the coin changer, then to the bill acceptor,
        /// resending each every 300 ms until an ACK is seen. DisableMdbDevices sends the same
        /// frames with 0x00.
        /// </summary>
        public void EnableMdbDevices()
        {
            _bGotAck = false;
            while (!_bGotAck)
            {
                SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_COIN_MECH_INHIBIT_DEVICE, 0x01 });
                Thread.Sleep(300);
            }

            // Clearing the flag again stops the coin changer's ACK from also satisfying the bill
            // acceptor loop.
            _bGotAck = false;
            while (!_bGotAck)
            {
                SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_BILL_ACCEPTOR_INHIBIT_DEVICE, 0x01 });
                Thread.Sleep(300);
            }
        }

        public void DisableMdbDevices()
        {
            _bGotAck = false;
            while (!_bGotAck)
            {
                SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_COIN_MECH_INHIBIT_DEVICE, 0x00 });
                Thread.Sleep(300);
            }

            _bGotAck = false;
            while (!_bGotAck)
            {
                SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_BILL_ACCEPTOR_INHIBIT_DEVICE, 0x00 });
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Only this method sends IPC_CMD_BILL_ACCEPTOR_ESCROW_ACCEPT_RETURN, and always with 0x01.
        /// It waits the same way as the other ACK loops.
        /// </summary>
        void BillAcceptorAcceptEscrow()
        {
            _bGotAck = false;

            while (!_bGotAck)
            {
                SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_BILL_ACCEPTOR_ESCROW_ACCEPT_RETURN, 0x01 });
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Logs the first message[2] bytes in hex without leading zeros, so 0x05 prints as 5. The
        /// length byte, not the array size, bounds the dump.
        /// </summary>
        void DumpIpcMessage(string header, byte[] message)
        {
            byte len = message[2];
            string msg = header + ":";
            for (int i = 0; i < len; i++)
            {
                msg += String.Format(" {0:x}", message[i]);
            }

            Log.Debug(msg);
        }

        // Called from Constructor
        void EnableCoinChanger()
        {
            // Sends the same inhibit frame with 0x01 that EnableMdbDevices uses, then the
            // enable-channel command with both payload bytes 0xff. The replies are neither read
            // nor awaited here.
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_COIN_MECH_INHIBIT_DEVICE, 0x01 });
            Thread.Sleep(200);
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x07, IPC_CMD_COIN_MECH_ENABLE_CHANNEL, 0xff, 0xff });
            Thread.Sleep(200);
        }

        // Called from constructor
        void EnableBillAcceptor()
        {
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x06, IPC_CMD_BILL_ACCEPTOR_INHIBIT_DEVICE, 0x01 });
            Thread.Sleep(200);
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x07, IPC_CMD_BILL_ACCEPTOR_ENABLE_CHANNEL, 0xff, 0xff });
            Thread.Sleep(200);
        }
        //called from Payout
        void FetchTubeStatus()
        {
            Thread.Sleep(200);
            Log.Info("FetchTubeStatus()");

            // A four-byte request; SendCommand appends the checksum, so five bytes go out,
            // matching the length byte 0x05.
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x05, IPC_CMD_COIN_MECH_TUBE_STATUS });
            int ftRxBytes = 0;
            int bytesReceived = 0;
            int ftTxBytes = 0;
            int ftEventDWord = 0;

            var buffer = new byte[1024];
            // Allows one second for the reply. The read then takes every queued byte, so any poll
            // replies still waiting are parsed as well.
            Thread.Sleep(1000);
            lock (_readIpcLock)
            {
                // The FT_GetStatus result is overwritten at once, so only the read's status is
                // checked below.
                _ftStatus = FT_GetStatus(_ipcHandle, ref ftRxBytes, ref ftTxBytes, ref ftEventDWord);
                _ftStatus = FT_Read_Bytes(_ipcHandle, ref buffer[0], ftRxBytes, ref bytesReceived);
            }
            if (_ftStatus == FT_OK)
            {
                ProcessIpcResponse(buffer);
            }
            else
            {
                Log.Error("FetchTubeStatus call failed:" + _ftStatus);
            }
        }

        // Called from Constructor
        void GetKernelVersion()
        {
            var ftRxBytes = 0;
            var bytesReceived = 0;
            var ftTxBytes = 0;
            var ftEventDWord = 0;

            var buffer = new byte[1024];

            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x05, IPC_CMD_GET_KERNEL_VERSION });
            // Waits only 100 ms before reading. This reply and any queued replies to earlier
            // constructor commands are parsed together, and nothing is retried if the version has
            // not arrived yet.
            Thread.Sleep(100);
            lock (_readIpcLock)
            {
                _ftStatus = FT_GetStatus(_ipcHandle, ref ftRxBytes, ref ftTxBytes, ref ftEventDWord);
                _ftStatus = FT_Read_Bytes(_ipcHandle, ref buffer[0], ftRxBytes, ref bytesReceived);
            }
            if (_ftStatus == FT_OK)
            {
                ProcessIpcResponse(buffer);
            }
        }

        // Called from pollTimer() tick event
        void PollBillAcceptor()
        {
            // The reply is not read here; pollTimer_Elapsed reads after sending both polls.
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x05, IPC_CMD_BILL_ACCEPTOR_POLL });
        }

        // Called from pollTimer() tick event
        void PollCoinMech()
        {
            SendCommand(new byte[] { IPC_STX, IPC_CONTROLLER_0x12, 0x05, IPC_CMD_COIN_MECH_POLL });
        }

        /// <summary>
        /// Sends both polls 100 ms apart, waits 100 ms more, then reads everything queued in one
        /// call. The buffer can therefore hold a bill reply and a coin reply back to back, and
        /// ProcessIpcResponse walks both.
        /// </summary>
        void pollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                int ftRxBytes = 0;
                int bytesReceived = 0;
                int ftTxBytes = 0;
                int ftEventDWord = 0;

                // The buffer starts zero-filled, so when nothing is queued byte 0 is not IPC_STX
                // and ProcessIpcResponse parses nothing.
                var buffer = new byte[1024];
                PollBillAcceptor();
                Thread.Sleep(100);
                PollCoinMech();
                Thread.Sleep(100);
                lock (_readIpcLock)
                {
                    _ftStatus = FT_GetStatus(_ipcHandle, ref ftRxBytes, ref ftTxBytes, ref ftEventDWord);
                    _ftStatus = FT_Read_Bytes(_ipcHandle, ref buffer[0], ftRxBytes, ref bytesReceived);
                }
                if (_ftStatus == FT_OK)
                {
                    ProcessIpcResponse(buffer);

                }
                else
                {
                    Log.Error("Error polling MDB Devices [" + _ftStatus + "]");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks frames laid end to end from index 0, each starting with IPC_STX and sized by its
        /// own length byte, until it reaches a byte that is not IPC_STX. A bad checksum, a zero
        /// length, type 0x01 or an unknown type stops the walk and drops the rest of the buffer.
        /// Exceptions, such as an index past the buffer, are logged and end processing.
        /// </summary>
        void ProcessIpcResponse(byte[] messageBuffer)
        {
            try
            {
                lock (_processIpcResponseLock)
                {

                    int bufferIndex = 0;
                    while (messageBuffer[bufferIndex] == IPC_STX)
                    {
                        byte messageLength = messageBuffer[bufferIndex + 2];
                        var messageType = messageBuffer[bufferIndex + 3];

                        //Copy our 1 message into a new array so we can easily process it
                        var message = new byte[1024];//maxLength for single event: per docs
                        // The checksum is the frame's last byte. For example, frame 35 12 05 20 02
                        // has length 5, so the byte at offset 4, 0x02, must equal 0x35 ^ 0x12 ^
                        // 0x05 ^ 0x20.
                        byte receivedChecksum = messageBuffer[bufferIndex + (messageLength - 1)];
                        Array.Copy(messageBuffer, bufferIndex, message, 0, messageLength);
                        if (receivedChecksum != CalculateCheckSum(message))
                        {
                            Log.Error(string.Format("Checksum Failed for Message Type {0:x}", messageType));
                            DumpIpcMessage("  Message Content", message);
                            if (messageType == 0x22)
                            {
                                Log.Error("Ox22 Debug:");
                                Log.Error(string.Format("CMD:{0:x} | Length:{1} | index:{2}", messageType, messageLength, bufferIndex));
                            }
                            return;
                        }

                        // Without this check the index would not advance and the same frame would
                        // be parsed again indefinitely.
                        if (messageLength == 0)
                        {
                            Log.Error("Zero length message. Dumping Buffer");
                            return;
                        }

                        // point to the next message
                        bufferIndex += messageLength;

                        DumpIpcMessage("Processing IPC Message", message);
                        switch (messageType)
                        {
                            case 0x00://ACK
                                Log.Info(
                                    String.Format("Received ACK from Controller {0:x}", message[1])
                                );
                                // Any ACK sets the flag, so the waiting loops cannot tell which
                                // command was acknowledged.
                                _bGotAck = true;
                                break;

                            case IPC_CMD_NAK:
                                Log.Info(
                                    String.Format("Received NAK from Controller {0:x}", message[1])
                                );
                                break;

                            case 0x01:
                                Log.Error(
                                    String.Format("Unknown Message Type {0:x}. Dumping Buffer", messageType)
                                );
                                DumpIpcMessage("  Message Content", message);
                                return;

                            case 0x02:
                                DumpIpcMessage("Kernel Version", message);
                                //Byte 4 thru length-1 is the version string
                                var version = new byte[24];//will be smaller than this, but easier to calculate str len
                                // The text runs from offset 4 up to the checksum, which is length
                                // − 5 bytes. For example, length 10 copies offsets 4–8 and leaves
                                // out the checksum at 9. The unused tail of the 24-byte array
                                // stays zero and is decoded too.
                                Array.Copy(message, 4, version, 0, (messageLength - 5));
                                Log.Info("Kernel Version: " + Encoding.ASCII.GetString(version));
                                break;

                            case 0x10:
                                ProcessBillAcceptorResponse(message);
                                break;

                            case 0x15:
                                // Set before the fields are read, so the constructor's wait ends
                                // once any 0x15 frame passes its checksum.
                                _bBillAcceptorSetupComplete = true;
                                DumpIpcMessage("BAS", message);

                                // Scale is at offset 8 and decimal places at 9, followed by 16
                                // channel value bytes at offsets 15–30. A zero byte leaves the
                                // stored channel value unchanged.
                                _billAcceptorScale2 = message[8];
                                _billAcceptorNumDecimalPlaces = message[9];

                                // now put values into the correct elements of the channelArray
                                for (int i = 0; i < 16; i++)
                                {
                                    if (message[15 + i] > 0)
                                    {
                                        _billAcceptorChannels[i] = message[15 + i];
                                    }
                                }


                                break;

                            case IPC_CMD_COIN_MECH_POLL:
                                ProcessCoinPollResponse(message);
                                break;

                            case IPC_CMD_COIN_MECH_TUBE_STATUS:
                                DumpIpcMessage("Tube Status", message);

                                // Tube counts per channel come from offsets 6–21 and replace all
                                // 16 stored counts, zeros included.
                                for (int i = 0; i < 16; i++)
                                {
                                    _coinMechChannelCount[i] = message[6 + i];
                                }
                                break;

                            case IPC_CMD_COIN_MECH_SETUP_REQUEST:
                                _bCoinMechSetupComplete = true;
                                DumpIpcMessage("Coin Mech Setup", message);

                                // Coin setup uses offset 7 for scale, 8 for decimal places and
                                // 11–26 for channel values, unlike the bill layout.
                                _coinMechScale = message[7];
                                _coinMechNumDecimalPlaces = message[8];

                                // now put values into the correct elements of the channelArray
                                for (byte i = 0; i < 16; i++)
                                {
                                    if (message[11 + i] > 0)
                                    {
                                        _coinMechChannels[i] = message[11 + i];

                                        // Converts the channel value to cents as value × scale ÷
                                        // 10^decimals × 100, in double math because Math.Pow
                                        // returns double. For example, value 1, scale 25, 2
                                        // decimals: 25 ÷ 100 = 0.25, × 100 = 25, so channel i
                                        // becomes the quarters channel. If two channels give the
                                        // same value, the higher index wins because later
                                        // iterations overwrite.
                                        var denom = (int)(message[11 + i] * _coinMechScale / Math.Pow(10, _coinMechNumDecimalPlaces) * 100);
                                        switch (denom)
                                        {
                                            case 5:
                                                _coinMechNickelChannel = i;
                                                Log.Info("Nickles are in channel: " + i);
                                                break;
                                            case 10:
                                                _coinMechDimesChannel = i;
                                                Log.Info("Dimes are in channel: " + i);
                                                break;
                                            case 25:
                                                _coinMechQuartersChannel = i;
                                                Log.Info("Quarters are in channel: " + i);
                                                break;
                                            case 100:
                                                _coinMechDollarsChannel = i;
                                                // Only this case sets the dollars flag that Payout
                                                // checks, and nothing clears it.
                                                _bCoinMechHasDollars = true;
                                                Log.Info("Dollars are in channel: " + i);
                                                break;
                                            default:
                                                Log.Info("Unknown value [" + denom + "] in channel: " + i);
                                                break;
                                        }//switch

                                    }
                                }//for

                                break;

                            default:
                                Log.Error(
                                    String.Format("Unknown Message Type {0:x}. Dumping Buffer", messageType)
                                    );
                                DumpIpcMessage("  Message Content", message);
                                return;


                        }
                    }
                }//outer lock
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ProcessIPCResponse: ", ex);
            }

        }

        /// <summary>
        /// Byte 4 is the controller's running event number, and event bytes start at index 5. Only
        /// the events added since _lastCoinMechEventNo are read, from the highest index down to 5.
        /// Example: last 3, now 5 gives i = 6 then 5. The difference is taken modulo 256, so after
        /// the byte wraps (last 250, now 2) it is 8 and the new events are still read.
        /// </summary>
        void ProcessCoinPollResponse(byte[] message)
        {
            try
            {
                byte eventNo = message[4];
                if (eventNo != _lastCoinMechEventNo)
                {
                    DumpIpcMessage("Coin Mech Poll", message);
                    for (int i = (byte)(eventNo - _lastCoinMechEventNo) + 4; i >= 5; i--)
                    {
                        switch (message[i])
                        {
                            case 0x00:
                                //null
                                break;
                            case IPC_COIN_MECH_EVENT_IDLE:
                                Log.Info("CM:IDLE");
                                break;
                            case IPC_COIN_MECH_EVENT_RESET:
                                Log.Info("CM:RESET");
                                break;
                            case IPC_COIN_MECH_EVENT_INHIBITED:
                                Log.Info("CM:INHIBITED");
                                break;
                            case IPC_COIN_MECH_EVENT_ALL_COIN_DISABLED:
                                Log.Info("CM:ALL COIN DISABLED");
                                break;
                            case IPC_COIN_MECH_EVENT_CHEATED:
                                Log.Info("CM:CHEATED");
                                break;
                            // For a credit event, the channel is code − 0x20
                            // (IPC_CMD_COIN_MECH_POLL supplies the 0x20), and the byte before it,
                            // at i − 1, holds the routing. For example, 0x23 with routing 1 means
                            // channel 3, into the tubes, and is credited.
                            case 0x20:// Channels 1-16 Coin Event
                            case 0x21:
                            case 0x22:
                            case 0x23:
                            case 0x24:
                            case 0x25:
                            case 0x26:
                            case 0x27:
                            case 0x28:
                            case 0x29:
                            case 0x2A:
                            case 0x2B:
                            case 0x2C:
                            case 0x2D:
                            case 0x2E:
                            case 0x2F:
                                // Uses the same cents conversion as the coin setup. Before a setup
                                // reply is parsed, the stored value, scale and decimals are all 0,
                                // so a credit converts to 0 cents.
                                var denom =
                                    (_coinMechChannels[message[i] - IPC_CMD_COIN_MECH_POLL] * _coinMechScale / (Math.Pow(10, _coinMechNumDecimalPlaces))) * 100;
                                Log.Info("CM:Credit received on channel: " + (message[i] - IPC_CMD_COIN_MECH_POLL) + " for: " + denom);
                                // A coin credit event adds to the balance unless its routing
                                // byte says the coin was routed to reject.
                                if (message[i - 1] != IPC_COIN_MECH_COIN_ROUTED_REJECT)
                                    _creditBalance += (int)denom;
                                if (_cashInserted != null && message[i - 1] != IPC_COIN_MECH_COIN_ROUTED_REJECT)
                                {
                                    // The args capture _creditBalance now, so later credits in the
                                    // same reply do not change what these subscribers see.
                                    var args = new GARVIDEX.TSV.HardwareInterfaces.CreditBalanceChangedEventArgs(_creditBalance, (int)denom, false);
                                    var handler = new CashInsertedDelegate(HandleCashInserted);
                                    // BeginInvoke runs HandleCashInserted on a thread-pool thread
                                    // and returns at once. AfterEvent is the completion callback
                                    // and the string is its state object.
                                    handler.BeginInvoke(args, AfterEvent, "this is state");
                                }
                                Log.Info("CM:Credit Balance: " + _creditBalance);
                                switch (message[i - 1])//routing see docs
                                {
                                    case IPC_COIN_MECH_COIN_ROUTED_CASHBOX:
                                        Log.Info("Deposited into Cashbox");
                                        break;
                                    case IPC_COIN_MECH_COIN_ROUTED_TUBES:
                                        Log.Info("Deposited into Tubes");
                                        break;
                                    case IPC_COIN_MECH_COIN_ROUTED_NOT_USED:
                                        Log.Info("Not used");
                                        break;
                                    case IPC_COIN_MECH_COIN_ROUTED_REJECT:
                                        Log.Info("Routed to Reject");
                                        break;
                                    default:
                                        Log.Info("Unknown coin disposition:" + message[i - 1]);
                                        break;
                                }
                                // Skips the routing byte, which the loop would otherwise read next
                                // as an event code.
                                i--;
                                break;
                            // For a payout event, the channel is code − 0x30 and the byte before
                            // it is logged as the number paid out. Like the credit case, it
                            // consumes two bytes.
                            case 0x30:// Channels 1-16 Coin Payout Event
                            case 0x31:
                            case 0x32:
                            case 0x33:
                            case 0x34:
                            case 0x35:
                            case 0x36:
                            case 0x37:
                            case 0x38:
                            case 0x39:
                            case 0x3A:
                            case 0x3B:
                            case 0x3C:
                            case 0x3D:
                            case 0x3E:
                            case 0x3F:
                                Log.Info("CM:Coin paid out on channel: " + (message[i] - 0x30));
                                var coinPaidout = message[i - 1];
                                Log.Info(coinPaidout + " paid out");
                                i--;
                                break;
                            default:
                                Log.Info("CM:Unknown event type: [" + message[i] + "]");
                                break;
                        }
                    }
                    // Updated only after the whole range is read. If an exception escapes the loop
                    // this is skipped, and the same events are read again when the next reply
                    // carries the same counter.
                    _lastCoinMechEventNo = eventNo;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ProcessCoinMechResponse: ", ex);
            }

        }

        /// <summary>
        /// Completion callback for the BeginInvoke calls; it does nothing with the result.
        /// </summary>
        private void AfterEvent(IAsyncResult result)
        {

        }

        /// <summary>
        /// Runs on the thread-pool thread started by BeginInvoke and calls every subscriber of
        /// _cashInserted in turn.
        /// </summary>
        private void HandleCashInserted(GARVIDEX.TSV.HardwareInterfaces.CreditBalanceChangedEventArgs args)
        {
            Log.Info("HandleCashInserted()");
            _cashInserted(args);
        }

        /// <summary>
        /// Uses the same event-number scheme as ProcessCoinPollResponse, except that every bill
        /// event is a single byte, so no byte is skipped. Accepted-bill events (0x20–0x2F) add to
        /// the balance and raise OnCashInserted with true; escrow events (0x30–0x3F) raise OnEscrow
        /// and leave the balance alone.
        /// </summary>
        void ProcessBillAcceptorResponse(byte[] message)
        {
            byte msgLength = message[2];
            // A zero length returns here, before the event number is compared or stored.
            if (msgLength == 0)
                return;
            byte msgCategory = message[3];
            byte eventNo = message[4];

            if ((eventNo != _lastBillAcceptorEventNo) && (msgCategory == 0x10))
            {
                DumpIpcMessage("Bill Acceptor Poll", message);

                // For example, last 7 and now 9 give (byte)2 + 4 = 6, so offsets 6 and 5 are read,
                // newest first.
                for (int i = (byte)(eventNo - _lastBillAcceptorEventNo) + 4; i >= 5; i--)
                {
                    switch (message[i])
                    {
                        case 0x00:
                            //null
                            break;

                        case IPC_BILL_ACCEPTOR_EVENT_IDLE:
                            Log.Info("BA:IDLE");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_RESET:
                            Log.Info("BA:RESET");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_INHIBITED:
                            Log.Info("BA:INHIBITED");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_ALL_BILLS_DISABLED:
                            Log.Info("BA:ALL BILLS DISABLED");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_REJECTED:
                            Log.Info("BA:Rejected");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_CHEATED:
                            Log.Info("BA:CHEATED");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_STACKING:
                            Log.Info("BA:BILL STACKING");
                            break;
                        case IPC_BILL_ACCEPTOR_EVENT_REJECTING:
                            Log.Info("BA:BILL REJECTING");
                            break;
                        case 0x20:// Channels 1-16 Accepted Bill
                        case 0x21:
                        case 0x22:
                        case 0x23:
                        case 0x24:
                        case 0x25:
                        case 0x26:
                        case 0x27:
                        case 0x28:
                        case 0x29:
                        case 0x2A:
                        case 0x2B:
                        case 0x2C:
                        case 0x2D:
                        case 0x2E:
                        case 0x2F:
                            // The channel is code − 0x20, and the value is converted to cents with
                            // the bill scale and decimal places. For example, channel value 5,
                            // scale 100, 2 decimals: 500 ÷ 100 × 100 = 500 cents.
                            var denom = (_billAcceptorChannels[message[i] - IPC_CMD_COIN_MECH_POLL] * _billAcceptorScale2 / (Math.Pow(10, _billAcceptorNumDecimalPlaces))) * 100;
                            Log.Info("BA:Credit accepted on channel: " + (message[i] - IPC_CMD_COIN_MECH_POLL) + " for: " + denom);
                            _creditBalance += (int)denom;
                            if(_cashInserted != null)
                            {
                               var args = new HardwareInterfaces.CreditBalanceChangedEventArgs(_creditBalance, (int)denom, true);
                               var handler = new CashInsertedDelegate(HandleCashInserted);
                               handler.BeginInvoke(args, AfterEvent, "this is state");
                            }
                            Log.Info("BA:Credit Balance: " + _creditBalance);
                            break;

                        case 0x30:// Channels 1-16 Escrowed Bill
                        case 0x31:
                        case 0x32:
                        case 0x33:
                        case 0x34:
                        case 0x35:
                        case 0x36:
                        case 0x37:
                        case 0x38:
                        case 0x39:
                        case 0x3A:
                        case 0x3B:
                        case 0x3C:
                        case 0x3D:
                        case 0x3E:
                        case 0x3F:
                            // Reuses the denom declared in the case above, since all switch
                            // sections share one scope. The channel here is code − 0x30.
                            denom = (_billAcceptorChannels[message[i] - 0x30] * _billAcceptorScale2 / (Math.Pow(10, _billAcceptorNumDecimalPlaces))) * 100;
                            if (_escrow != null)
                            {                                
                                 // Invoked directly on this thread while ProcessIpcResponse holds
                                 // its lock, so the handler finishes before the rest of the reply
                                 // is read.
                                 _escrow(new EscrowEventArgs(_creditBalance, (int)denom, true));                                
                            }
                            Log.Info("BA:Bill Escrowed on channel: " + (message[i] - 0x30) + " for: " + denom);
                            break;
                        default:
                            Log.Info(String.Format("Unknown Bill event type: [{0:x}]", message[i]));
                            break;
                    }
                }
                _lastBillAcceptorEventNo = eventNo;
            }
        }

        /// <summary>
        /// Sends the setup request, waits 200 ms and parses whatever is queued. The constructor
        /// calls this every two seconds until a 0x25 frame has been parsed.
        /// </summary>
        void RetrieveCoinMechSetup()
        {
            Log.Info("RetrieveCoinMechSetup()");

            SendCommand(new byte[] { 
                IPC_STX, IPC_CONTROLLER_0x12, 
                0x05, 
                IPC_CMD_COIN_MECH_SETUP_REQUEST });
            var ftRxBytes = 0;
            var bytesReceived = 0;
            var ftTxBytes = 0;
            var ftEventDWord = 0;

            var buffer = new byte[1024];
            Thread.Sleep(200);
            lock (_readIpcLock)
            {
                _ftStatus = FT_GetStatus(_ipcHandle, ref ftRxBytes, ref ftTxBytes, ref ftEventDWord);
                _ftStatus = FT_Read_Bytes(_ipcHandle, ref buffer[0], ftRxBytes, ref bytesReceived);
            }
            if (_ftStatus == FT_OK)
            {
                ProcessIpcResponse(buffer);
            }
            else
            {
                Log.Error("Failed to read Coin Mech Setup. ftStatus:[" + _ftStatus + "]");
            }
        }

        /// <summary>
        /// Works like RetrieveCoinMechSetup; the constructor repeats it until a 0x15 frame has been
        /// parsed.
        /// </summary>
        void RetrieveBillAcceptorSetup()
        {
            Log.Info("RetrieveBillAcceptorSetup()");

            SendCommand(new byte[] { 
                IPC_STX, IPC_CONTROLLER_0x12, 
                0x05, 
                IPC_CMD_BILL_ACCEPTOR_SETUP_REQUEST });
            Int32 ftRxBytes = 0;
            Int32 bytesReceived = 0;
            Int32 ftTxBytes = 0;
            Int32 ftEventDWord = 0;

            var buffer = new byte[1024];
            Thread.Sleep(200);
            lock (_readIpcLock)
            {
                _ftStatus = FT_GetStatus(_ipcHandle, ref ftRxBytes, ref ftTxBytes, ref ftEventDWord);
                _ftStatus = FT_Read_Bytes(_ipcHandle, ref buffer[0], ftRxBytes, ref bytesReceived);
            }
            if (_ftStatus == FT_OK)
            {
                ProcessIpcResponse(buffer);
            }
            else
            {
                Log.Error("Failed to read Bill Acceptor Setup. ftStatus:[" + _ftStatus + "]");
            }
        }

        /// <summary>
        /// Appends the XOR checksum and writes the frame. The caller's array must hold exactly
        /// length − 1 bytes, where byte 2 is the full length including the checksum: the loop stops
        /// at index length − 2, and the checksum lands in the new last slot made by Array.Resize.
        /// For example, {0x35,0x12,0x05,0x20} XORs to 0x02, so 35 12 05 20 02 is written.
        /// Array.Resize builds a new array, leaving the caller's array unchanged.
        /// </summary>
        void SendCommand(byte[] dataBuffer)
        {
            lock (_sendCommandLock)
            {

                // Calculate Exor Checksum
                int checkSum, length, i;

                checkSum = 0;
                length = 0;
                for (i = 0; i < (dataBuffer[2] - 1); i++)
                {
                    checkSum = checkSum ^ dataBuffer[i];
                }

                // Add the checksum to the end of the data
                Array.Resize(ref dataBuffer, dataBuffer.Length + 1);
                dataBuffer[i] = (byte)checkSum;
                // Writes dataBuffer[2] bytes, which equals the resized array's length. length
                // receives the count the driver reports as sent and is only logged.
                FT_WriteByte(_ipcHandle, ref dataBuffer[0], dataBuffer[2], ref length);
                Log.Debug(String.Format("SendCommand: Command = {0:x} | Message Length = {1} | Bytes Sent = {2}",
                    dataBuffer[3], dataBuffer.Length, length)
                );
            }
        }

        /// <summary>
        /// Applies the same XOR as SendCommand over the first message[2] − 1 bytes, so an incoming
        /// frame checks out when its last byte equals the result. A length byte of 0 or 1 XORs
        /// nothing and returns 0.
        /// </summary>
        byte CalculateCheckSum(byte[] message)
        {
            int i;
            int checkSum = 0;

            for (i = 0; i < message[2] - 1; i++)
            {
                checkSum ^= message[i];
            }

            return (byte)checkSum;
        }

        #endregion Methods
    }
}
