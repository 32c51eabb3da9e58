/*
 * Acts as the master side of a cashless-reader link over a serial port: replies arrive as text
 * lines of space-separated hex, and commands go out as raw bytes. SendCommand only queues a frame
 * and raises DTR. The CTS pin-change handler then writes the single queued frame and drops DTR.
 * Initialize starts a reset, setup, price-range and enable sequence, and ProcessState advances it
 * one step each time ProcessMdbMessage sees the expected reply. While the state reads
 * INIT_COMPLETE, replies are instead mapped to CashlessEvent notifications, and the public vend
 * methods queue their frames at the reader address plus three.
 */
using System.Linq;
using System.IO.Ports;
using log4net;
using log4net.Ext.GARVIDEX;


namespace GARVIDEX.TSV.HardwareComponents
{
  public class GARVIDEX_MDBMaster
  {
    private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Values passed to CashlessEvent; ProcessMdbMessage raises BEGIN_SESSION, VEND_APPROVED,
    /// VEND_DENIED and END_SESSION from reader replies.
    /// </summary>
    public enum CASHLESS_EVENTTYPES
    {
      BEGIN_SESSION = 0,
      CANCEL_SESSION,
      VEND_APPROVED,
      VEND_DENIED,
      END_SESSION
    }

    /// <summary>
    /// Steps of the start-up sequence in the order ProcessState walks them; POLL_FOR_JUST_RESET
    /// sends nothing and passes straight on to SEND_SETUP_CONFIG.
    /// </summary>
    public enum CASHLESS_READER_INIT_STATES
    {
      RESET = 0,
      POLL_FOR_JUST_RESET,
      SEND_SETUP_CONFIG,
      SEND_MIN_MAX_PRICE,
      READER_ENABLE,
      INIT_COMPLETE
    }

    public enum CASHLESS_READER_STATE
    {
      INACTIVE = 0,
      DISABLED,
      ENABLED,
      SESSION_IDLE,
      VEND
    }

    public delegate void CashlessMDBCallback(object sender, CASHLESS_EVENTTYPES e);

    public event CashlessMDBCallback CashlessEvent;


    private string _comport = "";

    /// <summary>
    /// Base address of the reader, from which every command address is offset: +0 reset, +1 setup
    /// and price range, +3 vend and session commands, +4 enable. With the default 0x60 these are
    /// 0x60, 0x61, 0x63 and 0x64.
    /// </summary>
    private byte _cashlessDeviceAddress = 0x60;

    private CASHLESS_READER_INIT_STATES _initState;

    private EnhancedSerialPort _controlPort;
    /// <summary>
    /// Single-slot outbox: SendCommand overwrites it, so if two frames are queued before the next
    /// CTS change only the later one is written.
    /// </summary>
    private byte[] _mdbMessage;
    /// <summary>
    /// Within RESET and SEND_SETUP_CONFIG, false means the command has not been sent yet and true
    /// means ProcessState is being re-entered because its reply arrived.
    /// </summary>
    private bool _bWaitingForAck;
    private bool _bMessageInQueue;


    /// <summary>
    /// Opens the port at once with the given name; a failure to open is only logged, so the object
    /// is still created.
    /// </summary>
    public GARVIDEX_MDBMaster(string serialPort)
    {
      log4net.Config.XmlConfigurator.Configure();

      Log.Info("::UN_MDBMaster()");

      _comport = serialPort;

      OpenSerialPort();

      // Until Initialize is called, incoming replies are therefore read as session events rather
      // than start-up replies.
      _initState = CASHLESS_READER_INIT_STATES.INIT_COMPLETE;
    }

    public byte CashlessDeviceAddress
    {
      get { return _cashlessDeviceAddress; }
      set { _cashlessDeviceAddress = value; }
    }

    /// <summary>
    /// The setter only changes the stored name; the port opened by the constructor is not reopened.
    /// </summary>
    public string ComPort
    {
      get { return _comport; }
      set { _comport = value; }
    }

    /// <summary>
    /// Restarts the sequence from RESET; this call queues only the reset frame, and every later
    /// step is driven by replies through ProcessMdbMessage.
    /// </summary>
    public void Initialize()
    {
      _initState = CASHLESS_READER_INIT_STATES.RESET;
      ProcessState();
    }

    private void OpenSerialPort()
    {
      Log.Info("openSerialPort(" + _comport + ")");

      try
      {
        // 9600 baud, 8 data bits, no parity, one stop bit; with a one-byte threshold DataReceived
        // can fire on the first byte, and the handler then blocks in ReadLine until the line ends.
        _controlPort = new EnhancedSerialPort
                         {
                           PortName = _comport,
                           BaudRate = 9600,
                           DataBits = 8,
                           StopBits = StopBits.One,
                           Parity = Parity.None,
                           Handshake = Handshake.None,
                           RtsEnable = true,
                           ReceivedBytesThreshold = 1,
                         };

        _controlPort.DataReceived += ControlPort_DataReceived;
        _controlPort.PinChanged += ControlPort_PinChanged;

        if (_controlPort.IsOpen) _controlPort.Close();
        _controlPort.Open();
        Log.Info("COM Port Opened.");
      }
      catch (System.Exception ex)
      {
        Log.Error("Caught Exception in openSerialPort():" + ex.Message);
      }
    }

    /// <summary>
    /// Advances start-up by one step per reply, recursing through states that wait for nothing.
    /// RESET queues the reset frame; its 0x00 reply re-enters RESET and moves through
    /// POLL_FOR_JUST_RESET to SEND_SETUP_CONFIG, which queues the setup frame. The 0x10 0x01 reply
    /// moves to SEND_MIN_MAX_PRICE, which queues the price frame and leaves READER_ENABLE. The next
    /// 0x00 reply queues the enable frame and sets INIT_COMPLETE.
    /// </summary>
    private void ProcessState()
    {
      if (_initState != CASHLESS_READER_INIT_STATES.INIT_COMPLETE)
      {
        switch (_initState)
        {
          case CASHLESS_READER_INIT_STATES.RESET:
            {
              if (!_bWaitingForAck)
              {
                _bWaitingForAck = true;
                // Each frame is queued after a 250 ms pause; after the first step this runs on the
                // thread handling the received line.
                System.Threading.Thread.Sleep(250);
                ResetCashlessDevice();
              }
              else
              {
                _bWaitingForAck = false;
                _initState = CASHLESS_READER_INIT_STATES.POLL_FOR_JUST_RESET;
                ProcessState();
              }
            }
            break;
          case CASHLESS_READER_INIT_STATES.POLL_FOR_JUST_RESET:
            _bWaitingForAck = false;
            _initState = CASHLESS_READER_INIT_STATES.SEND_SETUP_CONFIG;
            ProcessState();
            break;
          case CASHLESS_READER_INIT_STATES.SEND_SETUP_CONFIG:
            {
              if (!_bWaitingForAck)
              {
                _bWaitingForAck = true;
                System.Threading.Thread.Sleep(250);
                SendVmcSetup();
              }
              else
              {
                _bWaitingForAck = false;
                _initState = CASHLESS_READER_INIT_STATES.SEND_MIN_MAX_PRICE;
                ProcessState();
              }
            }
            break;
          // This state and READER_ENABLE set the next state before sending, so the following 0x00
          // reply advances without a second pass through the same state.
          case CASHLESS_READER_INIT_STATES.SEND_MIN_MAX_PRICE:
            _initState = CASHLESS_READER_INIT_STATES.READER_ENABLE;
            _bWaitingForAck = true;
            System.Threading.Thread.Sleep(250);
            SendMaxMinPrices();
            break;
          case CASHLESS_READER_INIT_STATES.READER_ENABLE:
            // The enable frame's 0x00 reply arrives with INIT_COMPLETE set and matches none of the
            // session tests, so it has no effect.
            _initState = CASHLESS_READER_INIT_STATES.INIT_COMPLETE;
            _bWaitingForAck = true;
            System.Threading.Thread.Sleep(250);
            EnableCashlessDevice();
            break;
        }
      }
    }

    private void ControlPort_PinChanged(object sender, SerialPinChangedEventArgs e)
    {
      switch (e.EventType)
      {
        case SerialPinChange.Break:
          Log.Debug("Break");
          break;
        case SerialPinChange.CDChanged:
          Log.Debug("CD Changed");
          break;
        case SerialPinChange.CtsChanged:
          Log.Debug("CTS Changed");
          // The queued frame is written only on this pin change, and only once.
          if (_bMessageInQueue)
          {
            _bMessageInQueue = false;
            Log.Info("Send Data");
            System.Threading.Thread.Sleep(150);
            _controlPort.Write(_mdbMessage, 0, _mdbMessage.Length);
            // Each byte is logged in lowercase hex without padding and followed by a colon; the
            // enable frame 64 01 logs as "64:1:".
            var outgoingMessage = _mdbMessage.Aggregate("", (current, x) => current + string.Format("{0:x}:", x));
            Log.Info("Sending Message: " + outgoingMessage);
            System.Threading.Thread.Sleep(150);
          }
          // DTR is dropped on every CTS change, whether or not a frame was waiting.
          _controlPort.DtrEnable = false;
          break;
        case SerialPinChange.DsrChanged:
          Log.Debug("DSR Changed");
          Log.Debug(_controlPort.DsrHolding ? "DSR Holding" : "DSR Not Holding");
          break;
      }
    }

    /// <summary>
    /// Carriage returns and question marks are stripped, and each space-separated token is parsed
    /// as hex. For example, "10 05\r" gives {0x10, 0x05}, which ProcessMdbMessage reports as
    /// VEND_APPROVED. A token that fails to parse discards the whole line, and a line with no
    /// tokens is dropped.
    /// </summary>
    private void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      var message = _controlPort.ReadLine();
      Log.Info("Rec:" + message);
      message = message.Replace("\r", "");
      message = message.Replace("?", "");
      var hexNums = message.Split(' ');

      var cashlessMessage = new byte[1];
      var i = 0;
      foreach (var s in hexNums)
      {
        if (s != " " && s.Length > 0)
        {
          // The array grows by one per token, so its final length equals the number of tokens
          // parsed.
          System.Array.Resize(ref cashlessMessage, i + 1);
          try
          {
            cashlessMessage[i++] = HexToByte(s);
          }
          catch (System.FormatException)
          {
            Log.Error("Message hex is not valid:" + s);
            return;
          }
        }
      }
      if (i == 0) return;
      ProcessMdbMessage(cashlessMessage);
    }

    /// <summary>
    /// During start-up, SEND_SETUP_CONFIG advances only on a 0x10 0x01 reply, and every other state
    /// advances only on a reply whose first byte is 0x00. Any other reply is ignored and the
    /// sequence waits. After start-up, 0x10 followed by 0x03 to 0x07 selects the action, and other
    /// replies are ignored.
    /// </summary>
    private void ProcessMdbMessage(byte[] message)
    {
      Log.Info("ProcessMDBMessage()");
      if (_initState != CASHLESS_READER_INIT_STATES.INIT_COMPLETE)
      {
        switch (_initState)
        {
          case CASHLESS_READER_INIT_STATES.SEND_SETUP_CONFIG:
            if ((message[0] == 0x10) && (message[1] == 0x01))
            {
              decodeCashlessDeviceSetup(message);
              ProcessState();
            }
            break;
          default:
            if (message[0] == 0x00)
            {
              ProcessState();
            }
            break;
        }
      }
      else //init is complete so start applications
      {
        if ((message[0] == 0x10) && (message[1] == 0x03))  //session started..then tell app
        {
          Log.Debug("Received Begin Session");
          OnCashlessEvent(CASHLESS_EVENTTYPES.BEGIN_SESSION);
        }
        else if ((message[0] == 0x10) && (message[1] == 0x04))
        {
          // A cancel request raises no event; the session-complete frame is queued straight away.
          Log.Debug("Received Cancel Session Request");
          SendSessionComplete();
        }
        else if ((message[0] == 0x10) && (message[1] == 0x05))
        {
          Log.Debug("Received Vend Approved");
          OnCashlessEvent(CASHLESS_EVENTTYPES.VEND_APPROVED);
        }
        else if ((message[0] == 0x10) && (message[1] == 0x06))
        {
          Log.Debug("Received Vend Denied");
          OnCashlessEvent(CASHLESS_EVENTTYPES.VEND_DENIED);
        }
        else if ((message[0] == 0x10) && (message[1] == 0x07))
        {
          Log.Debug("Received End Session");
          OnCashlessEvent(CASHLESS_EVENTTYPES.END_SESSION);
        }
      }
    }

    /// <summary>
    /// Handlers run synchronously on the thread that is handling the received line.
    /// </summary>
    protected virtual void OnCashlessEvent(CASHLESS_EVENTTYPES e)
    {
      if (CashlessEvent != null)
        CashlessEvent(this, e);
    }

    /// <summary>
    /// A token longer than two characters is logged and becomes 0 instead of failing. A one- or
    /// two-character token that is not hex throws FormatException, which the caller catches.
    /// </summary>
    private byte HexToByte(string hex)
    {
      if (hex.Length > 2 || hex.Length <= 0)
      {
        Log.Error("Message hex must be 1 or 2 characters in length:" + hex);
        return 0;
      }
      var newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
      return newByte;
    }

    /// <summary>
    /// Only logs the reader's setup reply, which must be exactly nine bytes; bytes 2 to 8 are
    /// printed in decimal and nothing is stored.
    /// </summary>
    private void decodeCashlessDeviceSetup(byte[] message)
    {
      Log.Info("decodeCashlessDeviceSetup()");
      if (message.Length != 9)
      {
        Log.Error("Invalid Setup Message");
        return;
      }

      Log.Info(string.Format("Reader Feature Level[{0}]", message[2]));
      Log.Info(string.Format("Reader Country Code[{0}:{1}]", message[3], message[4]));
      Log.Info(string.Format("Reader Scale Factor[{0}]", message[5]));
      Log.Info(string.Format("Reader Decimal Places[{0}]", message[6]));
      Log.Info(string.Format("Reader Maximum Response Time[{0}]", message[7]));
      Log.Info(string.Format("Reader Misc Options[{0}]", message[8]));
    }

    /// <summary>
    /// Nothing is written here; ControlPort_PinChanged writes the frame on a later CTS change, and
    /// raising DTR is the only signal this method sends.
    /// </summary>
    private void SendCommand(byte[] message)
    {
      _mdbMessage = message;
      _bMessageInQueue = true;
      _controlPort.DtrEnable = true;
    }

    private void ResetCashlessDevice()
    {
      try
      {
        Log.Info("ResetCashlessDevice()");
        var mdbAddress = _cashlessDeviceAddress;
        // The reset frame is the bare base address, one byte long.
        SendCommand(new[] { mdbAddress });
      }
      catch (System.Exception ex)
      {
        Log.Info("Caught Exception in ::ResetCashlessDevice():" + ex.Message);
      }

    }

    private void SendVmcSetup()
    {

      Log.Info("SendVMCSetup()");
      byte mdbAddress = (byte)(_cashlessDeviceAddress + 1);

      // Six bytes at address+1 with 0x01 in byte 2 and the rest zero, giving 61 00 01 00 00 00 at
      // the default address.
      var setupCommand = new byte[6];
      setupCommand[0] = mdbAddress;
      setupCommand[2] = 0x01;

      SendCommand(setupCommand);
    }

    private void SendMaxMinPrices()
    {

      Log.Info("SendMaxMinPrices()");
      var mdbAddress = (byte)(_cashlessDeviceAddress + 1);
      var sendMaxMinCommand = new byte[] { 0x00, 0x01, 0xff, 0xff, 0x00, 0x00 };
      // Byte 0 is replaced with address+1, giving 61 01 FF FF 00 00 at the default address.
      sendMaxMinCommand[0] = mdbAddress;
      SendCommand(sendMaxMinCommand);
    }

    private void EnableCashlessDevice()
    {
      Log.Info("EnableCashlessDevice()");
      // At the default address the frame is 64 01.
      var mdbAddress = (byte)(_cashlessDeviceAddress + 4);
      SendCommand(new byte[] { mdbAddress, 0x01 });
    }


    /// <summary>
    /// The amount is truncated to whole cents, and only its two low bytes are sent, high byte
    /// first, in bytes 2 and 3 of a six-byte frame at address+3 that ends in FF FF. For example,
    /// 2.50 gives 250 = 0x00FA and the frame 63 00 00 FA FF FF. For 700.00, which gives 70000 =
    /// 0x11170, only 0x1170 is sent. column is only logged.
    /// </summary>
    public void VendRequest(decimal amount, string column)
    {
      Log.Info("VendRequest()");
      Log.Info(string.Format("  Amount {0}::Column {1}", amount, column));
      var price = (int)(amount * 100);
      // On a little-endian host BitConverter puts the low byte at index 0, which is why value[0]
      // is logged as LSB and placed after value[1].
      var value = System.BitConverter.GetBytes(price);

      Log.Info(string.Format("  Price LSB:{0}", value[0]));
      Log.Info(string.Format("  Price MSB:{0}", value[1]));
      var mdbAddress = (byte)(_cashlessDeviceAddress + 3);
      var vendCommand = new byte[6];
      vendCommand[0] = mdbAddress;
      vendCommand[2] = value[1];
      vendCommand[3] = value[0];
      vendCommand[4] = 0xff;
      vendCommand[5] = 0xff;
      SendCommand(vendCommand);
    }

    /// <summary>
    /// The second byte selects the action at address+3: 01 here, 02 in VendSuccess, 03 in
    /// VendFailure and 04 in SendSessionComplete.
    /// </summary>
    public void VendCancel()
    {
      Log.Info("VendCancel()");
      var mdbAddress = (byte)(_cashlessDeviceAddress + 3);
      SendCommand(new byte[] { mdbAddress, 0x01 });
    }

    public void VendSuccess()
    {
      Log.Info("VendSuccess()");
      var mdbAddress = (byte)(_cashlessDeviceAddress + 3);
      var vendSuccessCommand = new byte[] { 0x00, 0x02, 0xff, 0xff };
      vendSuccessCommand[0] = mdbAddress;
      SendCommand(vendSuccessCommand);
    }

    public void VendFailure()
    {
      Log.Info("VendFailure()");
      var mdbAddress = (byte)(_cashlessDeviceAddress + 3);
      SendCommand(new byte[] { mdbAddress, 0x03 });
    }

    /// <summary>
    /// Also queued automatically by ProcessMdbMessage when the reader sends a cancel request.
    /// </summary>
    public void SendSessionComplete()
    {
      Log.Info("SendSessionComplete()");
      var mdbAddress = (byte)(_cashlessDeviceAddress + 3);
      SendCommand(new byte[] { mdbAddress, 0x04 });
    }





  }
}
