/*
 * Drives a vending machine over a serial link with a framed byte protocol in which the machine
 * polls and this class replies. The constructor opens the named port if the OS lists it; otherwise
 * a 15-second timer keeps retrying. The DataReceived handler gathers received bytes into frames
 * and hands them to ProcessMessage, which parses them and writes acknowledgements. A vend takes
 * two steps: VendProduct records the channel and sets a pending state, the next poll frame sends
 * the vend command, and a later frame reports the result into the same state, on which
 * CheckDropSensor waits.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Timers;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  internal class JofemarNAN : IVendingMachineInterface
  {
    /// <summary>
    /// Start and end markers of a frame as ProcessMessage checks them. Incoming frames begin with
    /// 0x06, which the reader drops, so the 0x01 lands at index 0 and each frame ends with 0x02
    /// plus one trailing byte.
    /// </summary>
    private const byte NAN_STX = 0x01;
    private const byte NAN_ETX = 0x02;

    protected readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public event JofemarMessageReceived KeyPress;

    private readonly EnhancedSerialPort _controlPort;
    private readonly System.Timers.Timer _connectTimer = new System.Timers.Timer();
    private readonly string _comport;

    /// <summary>
    /// Assembly area for one incoming frame, reused for each frame. ProcessMessage copies from it
    /// directly, so it must still hold the frame when ProcessMessage runs, which the synchronous
    /// call in the read loop ensures.
    /// </summary>
    private readonly byte[] _recBuffer = new byte[1024];
    /// <summary>
    /// Set to VEND_PENDING by VendProduct, moved to IN_PROGRESS, SUCCESS or FAILURE by
    /// ProcessMessage on the serial event thread, and read by CheckDropSensor.
    /// </summary>
    private VendStates _vendState;
    private string _vendChannel = "";
    /// <summary>
    /// Static, so shared by all instances; only OpenComPort sets it, and nothing here sets it back
    /// to false.
    /// </summary>
    public static bool IsConnected = false;

    /// <summary>
    /// Separate locks, so adding or removing handlers is serialised per event.
    /// </summary>
    private readonly object _protectVmsEvent = new object();
    private readonly object _protectMapStatusEvent = new object();
    private VmsEventDelegate _vmsEvent;
    private MapStatusDelegate _mapStatusEvent;

    /// <summary>
    /// Builds a port with 9600 baud, 8 data bits, two stop bits and no parity for the given name.
    /// If the port is listed it is opened here, which blocks the caller for the 5-second pause in
    /// OpenComPort; if it is missing or setup throws, the reconnect timer is started instead.
    /// </summary>
    public JofemarNAN(string device)
    {
      _comport = device;

      log4net.Config.XmlConfigurator.Configure();
      try
      {
        _connectTimer.Interval = 15000;
        _connectTimer.Enabled = false;
        _connectTimer.Elapsed += connectTimer_Elapsed;
        _controlPort = new EnhancedSerialPort
                       {
                         PortName = _comport,
                         BaudRate = 9600,
                         DataBits = 8,
                         StopBits = StopBits.Two,
                         Parity = Parity.None
                       };

        _controlPort.DataReceived += ControlPort_DataReceived;
        _vendState = VendStates.UNKNOWN;
        if (CheckComPortExists(_comport))
        {
          OpenComPort();
        }
        else
        {
          _connectTimer.Enabled = true;
        }
      }
      catch (Exception e)
      {
        Log.Error("Caught Exception in ::JofemarNAN():", e);
        _connectTimer.Enabled = true;
      }
    }

    /// <summary>
    /// Runs on the serial port's event thread and may read several frames per event, since the
    /// outer loop repeats while bytes are still waiting. Bytes are read one at a time, so a frame
    /// split across deliveries is completed by waiting inside this handler.
    /// </summary>
    private void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      var count = 0;
      var dataRead = new byte[1];

      do
      {
        //Sit here and wait until we get the full message. We can be delivered the various messages in pieces.
        //if we have E.g. a poll message my message could be 6,1,53,22 and then the rest of the mesage could take 1 or 2 seconds to
        //appear. We must not continue without a full message.
        var recCount = 0;
        count = 0;
        // Stops once more than three bytes are stored and the second-to-last is 0x02, i.e. one
        // byte after the ETX. Example: 06 01 30 30 02 60 arrives, the 06 is dropped, and the loop
        // ends after storing 01 30 30 02 60 with count 5.
        do
        {
          // A frame longer than the 1024-byte buffer is abandoned and the handler returns, leaving
          // any bytes still in the port unread by this call.
          if (count >= _recBuffer.Length)
          {
            Log.Info($"Dumping Message - no ETX within {_recBuffer.Length} bytes");
            return;
          }
          var currentByte = (byte)_controlPort.ReadByte();
          // A 0x06 is kept only at index 3 or later and only right after a 0x02. Elsewhere it is
          // discarded, including the leading 0x06 of every frame, so the stored frame starts at
          // the 0x01.
          if (currentByte == 6)
          {
            //If we have a 6 then this marks the end. We need to check that the byte previous is a 2 though, Some messages contain a 6
            //So we need to check.
            if (count > 2)
            {
              if (_recBuffer[count - 1] == 2)
              {
                _recBuffer[count++] = currentByte;
                recCount++;
              }
            }
          }
          else
          {
            _recBuffer[count++] = currentByte;
            recCount++;
          }

        } while (count <= 3 || (count > 3 && !(_recBuffer[count - 2] == 2)));


        //Now copy out the message
        Array.Resize(ref dataRead, recCount);
        // recCount always equals count here, since both are incremented together, so dataRead
        // holds exactly the stored frame.
        Array.Copy(_recBuffer, dataRead, recCount);
        ProcessMessage(dataRead);
      } while (_controlPort.BytesToRead > 0);
    }

    /// <summary>
    /// Disables the timer first so it cannot fire again during the 5-second open. It is re-enabled
    /// only while the port is absent or opening throws, which gives a retry every 15 seconds.
    /// </summary>
    private void connectTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        _connectTimer.Enabled = false;
        if (CheckComPortExists(_comport))
        {
          OpenComPort();
        }
        else
        {
          _connectTimer.Enabled = true;
        }
      }
      catch (Exception ex)
      {
        Log.Error("Caught Exception in ::connectTimer_Elapsed():", ex);
        _connectTimer.Enabled = true;
      }
    }

    /// <summary>
    /// Compares names exactly, case included, against the OS port list and returns false when none
    /// match.
    /// </summary>
    private bool CheckComPortExists(string comPort)
    {
      var iRetVal = false;
      var Ports = SerialPort.GetPortNames();
      Log.Info("Iterating COM Ports");
      foreach (var myPort in Ports)
      {
        Log.Info($"  Found Serial Port: {myPort} Looking for: {comPort}");
        if (myPort == comPort)
        {
          Log.Info($"  Required port found");
          iRetVal = true;
          break;
        }
        else
        {
          Log.Info($"  Not the port I'm looking for.");

        }

      }
      Log.Info($"Port Itertion Complete");
      return iRetVal;
    }
    /// <summary>
    /// Closes and reopens the port if it is already open, then sleeps 5 seconds on the calling
    /// thread before marking it connected.
    /// </summary>
    private void OpenComPort()
    {
      Log.Info("openComPort()");
      if (_controlPort.IsOpen) _controlPort.Close();
      _controlPort.Open();
      Log.Info("COM Port Opened.");
      Log.Info("...Pausing 5 seconds");

      Thread.Sleep(5000);
      IsConnected = true;
    }


    /// <summary>
    /// The loop rewrites message from _recBuffer up to the byte after the first 0x02 at index 1 or
    /// later, and builds s as a hex dump for logging; e.g. 01 30 30 02 60 gives "1|30|30|2|60|".
    /// Frames are then dispatched on message[1]: 0x30 poll, 0x31 coin mech status, 0x32 bill
    /// acceptor status.
    /// </summary>
    private void ProcessMessage(byte[] message)
    {
      var s = "";
      var bE = false;
      var i = 0;

      do
      {
        message[i] = _recBuffer[i];
        s += $"{_recBuffer[i]:x}|";
        i++;
        if (i > 2)
          if (message[i - 2] == 0x02)
            bE = true;
      } while (!bE);

      if (message[0] == NAN_STX)
      {
        //see if I can find an ETX
        if (Array.IndexOf(message, NAN_ETX) > 0)
        {
          switch (message[1])
          {
            // A poll is the only point where a pending vend is transmitted, so VendProduct takes
            // effect only when the machine next polls.
            case 0x30:
              //Poll Statuys.
              if (_vendState == VendStates.VEND_PENDING)
              {
                var code = GenerateChannelByteAddress(_vendChannel);
                // Layout: 06 01 30 38, channel units digit, channel tens digit, 02, checksum. For
                // channel "25" the digit bytes are 35 32, and SendMessage fills the last byte with
                // 30+38+35+32 = CF.
                var vendMessage = new byte[] { 0x06, 0x01, 0x30, 0x38, 0x00, 0x00, 0x02, 0x00 };
                vendMessage[4] = code[1]; //Calcualted bytes are stored in wrong order
                vendMessage[5] = code[0]; //In teh vend Command
                //Send the Message
                SendMessage(vendMessage);
                Log.Info("Vend Message Sent");
                _vendState = VendStates.VEND_IN_PROGRESS;
              }



              if (message.Length >= 3)
              {
                switch (message[2])
                {
                  case 0x30:
                    break;
                  case 0x37:
                    {
                      Log.Info("Got Channel Status Message");
                      // Channel digits are ASCII, with units at index 4 and tens at index 5; e.g.
                      // 35 32 gives 5 + 2*10 = 25. A byte below 0x30 makes the difference
                      // negative, and Convert.ToByte throws OverflowException.
                      var slotD = Convert.ToByte(message[5] - 0x30);
                      var slotU = Convert.ToByte(message[4] - 0x30);
                      var slot = Convert.ToByte((slotD * 10) + slotU);
                      switch (message[3])
                      {
                        case 0x31:
                          Log.Info($"Channel [{slot}] OK and has product");
                          break;
                        case 0x32:
                          Log.Info($"Channel [{slot}] OK but empty");
                          break;
                        case 0x33:
                          Log.Info($"Channel [{slot}] does not exist");
                          break;
                        case 0x34:
                          Log.Info($"Channel [{slot}] out of service");
                          break;
                        default:
                          Log.Info($"Unknown Channel Status Message[{message[3]}] for channel [{slot}] ");
                          break;
                      }
                    }
                    break;
                  case 0x38:
                    {
                      Log.Info("Got Channel Vend Result");
                      var slotD = Convert.ToByte(message[5] - 0x30);
                      var slotU = Convert.ToByte(message[4] - 0x30);
                      var slot = Convert.ToByte((slotD * 10) + slotU);
                      // Every code other than 0x31 ends the vend as a failure, which also lets
                      // CheckDropSensor stop waiting.
                      switch (message[3])
                      {
                        case 0x31:
                          Log.Info($"Channel [{slot}] Vended correctly");
                          _vendState = VendStates.VEND_SUCCESS;
                          break;
                        case 0x32:
                          Log.Info($"Channel [{slot}] Vend Failed. Channel Empty");
                          _vendState = VendStates.VEND_FAILURE;
                          break;
                        case 0x33:
                          Log.Info($"Channel [{slot}] does not exist");
                          _vendState = VendStates.VEND_FAILURE;
                          break;
                        case 0x34:
                          Log.Info($"Channel [{slot}] out of service");
                          _vendState = VendStates.VEND_FAILURE;
                          break;
                        default:
                          Log.Info($"Unknown Channel Status Message[{message[3]}] for channel [{slot}] ");
                          _vendState = VendStates.VEND_FAILURE;
                          break;
                      }
                    }
                    break;
                  default:
                    Log.Info($"Unknown Poll Message Byte[{s}]");
                    break;
                }
                // Every poll frame, whatever its sub-type, gets this fixed reply, written directly
                // rather than through SendMessage. Its last byte 0x60 is the checksum 0x30 + 0x30
                // of the two bytes between 0x01 and 0x02.
                var retmsg = new byte[] { 0x06, 0x01, 0x30, 0x30, 0x02, 0x60 };
                _controlPort.Write(retmsg, 0, retmsg.Length);
              }
              break;

            //Coin Mech Status
            case 0x31:
              //log the status
              Log.Info("CoinMech Status");
              Log.Info(s);
              // Its checksum is 0x31, the single byte between 0x01 and 0x02.
              var CoinMechret = new byte[] { 0x06, 0x01, 0x31, 0x02, 0x31 };

              _controlPort.Write(CoinMechret, 0, CoinMechret.Length);
              break;

            //Bill Accepter Status
            case 0x32:
              //log the status
              Log.Info("Bill Accepter Status");
              // Same reply form as the coin mech case, with 0x32; unlike that case, the frame
              // itself is not logged.
              var BillAccepterret = new byte[] { 0x06, 0x01, 0x32, 0x02, 0x32 };

              _controlPort.Write(BillAccepterret, 0, BillAccepterret.Length);
              break;


            //Unknown message
            default:
              Log.Info($"Unknown Message Byte[{s}]");
              break;
          }
        }
        else
        {
          Log.Info($"Dumping Message[{s}] - no ETX");
        }
      }
      else
      {
        Log.Info($"Dumping Message[{s}] - no STX");
      }
    }
    /// <summary>
    /// Maps channels "25" to "30" onto their ASCII tens and units digits, tens first. Any other
    /// string yields two zero bytes.
    /// </summary>
    private byte[] GenerateChannelByteAddress(string sChannel)
    {
      var iRetVal = new byte[2];

      if (sChannel == "25")
      {
        iRetVal[0] = 0x32;
        iRetVal[1] = 0x35;
      }
      else if (sChannel == "26")
      {
        iRetVal[0] = 0x32;
        iRetVal[1] = 0x36;
      }
      else if (sChannel == "27")
      {
        iRetVal[0] = 0x32;
        iRetVal[1] = 0x37;
      }
      else if (sChannel == "28")
      {
        iRetVal[0] = 0x32;
        iRetVal[1] = 0x38;
      }
      else if (sChannel == "29")
      {
        iRetVal[0] = 0x32;
        iRetVal[1] = 0x39;
      }
      else if (sChannel == "30")
      {
        iRetVal[0] = 0x33;
        iRetVal[1] = 0x30;
      }

      return iRetVal;
    }
    /// <summary>
    /// Overwrites the last byte of the caller's array with the checksum, so the array must reserve
    /// that slot.
    /// </summary>
    private void SendMessage(byte[] message)
    {
      var checksum = CalculateCheckSum(message);
      message[message.Length - 1] = checksum;
      _controlPort.Write(message, 0, message.Length);
    }

    /// <summary>
    /// Sums bytes from index 2 up to but not including the last two (the 0x02 and the checksum
    /// slot), wrapping modulo 256. Indices 0 and 1 (0x06, 0x01) are left out.
    /// </summary>
    private byte CalculateCheckSum(byte[] message)
    {
      byte iRetVal = 0;

      for (var i = 2; i < message.Length - 2; i++) iRetVal += message[i];

      return iRetVal;
    }

    /// <summary>
    /// Only records the request: location minus 10 becomes the channel, e.g. "35" becomes "25", and
    /// the vend command goes out on the next poll. Convert.ToInt32 throws on a non-numeric
    /// location.
    /// </summary>
    public void VendProduct(int machineId, string location)
    {
      Log.Info("Machine[" + machineId + "] Vending Coil: " + location);

      _vendChannel = (Convert.ToInt32(location) - 10).ToString();
      Log.Info("Mapped Channel: " + _vendChannel);
      _vendState = VendStates.VEND_PENDING;
    }



    #region IVendingMachineInterface
    public void Deliver(int machineId)
    {

    }

    public System.Collections.Generic.IEnumerable<Fault> GetFaults(int machineId)
    {
      throw new NotSupportedException();
    }

    public bool ClearMachineFaults(int machineId)
    {
      throw new NotSupportedException();
    }

    public bool ClearMachineFaultsAsync(int machineId)
    {
      throw new NotSupportedException();
    }

    public void SetAbandonToStandby(int machineId, int minutes)
    {
    }

    public void SetTakenToStandby(int machineId, int seconds)
    {
    }

    /// <summary>
    /// Waits in whole seconds: the timeout in milliseconds is divided by 1000, so 5500 gives up to
    /// 5 one-second sleeps and anything under 1000 gives no wait. Returns true only if the state is
    /// VEND_SUCCESS when the loop ends; the state is not reset here.
    /// </summary>
    public bool CheckDropSensor(int machineId, int timeout)
    {
      Log.Info("CheckDropSensor()");

      var count = 0;

      timeout = timeout / 1000;
      while ((count++ < timeout) && (!(_vendState == VendStates.VEND_SUCCESS || _vendState == VendStates.VEND_FAILURE)))
      {
        Log.Info(" Vend not yet complete. Recheck status");
        Thread.Sleep(1000);
      }

      Log.Info(" Vend check complete");
      Log.Info(" Drop Sensor Result:" + _vendState);
      return _vendState == VendStates.VEND_SUCCESS;
    }

    public void SetLights(int machineId, bool lightOn)
    {
      Log.Error("SetLights() not impemented on JofemarNAN controller");
    }

    public void WriteToDisplay(byte deviceAddress, string line1, string line2)
    {
      Log.Error("WriteToDisplay() not impemented on JofemarNAN controller");
    }

    public double CheckTemperature(int machineId)
    {
      var lastTemp = 0.0;
      Log.Error("CheckTemperature() not impemented on JofemarNAN controller");
      return lastTemp;
    }

    #endregion

    /// <summary>
    /// Raises KeyPress synchronously, and only when a handler is attached.
    /// </summary>
    public void OnKeyPress(JofemarMessageReceivedArgs e)
    {
      if (KeyPress != null) KeyPress(this, e);
    }

    public void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
    {

    }

    public void TurnOffPayline()
    {
    }

    public void StartMultiVend(bool isMultiVend)
    {
    }

    public bool WaitForUnblockedDropSensor(int machineId, uint timeout, System.Action<int> onBlocked)
    {
      return true;
    }

    #region ~~~ Placcholders ~~~
    public void EndMultiVend()
    {
    }

    /// <summary>
    /// Returns the number as given, without the offset of 10 that VendProduct subtracts.
    /// </summary>
    public int CoilToCoilNumber(string coil)
    {
      return Convert.ToInt32(coil);
    }

    public void ResetVendProperties(int machineId)
    {
    }

    public void SetVendProperty(int machineId, string name, string value)
    {
    }

    public bool CanVendProduct(int machineId, string location)
    {
      return true;
    }

    public bool HasInventorySensor(int machineId, string location)
    {
      return false;
    }

    public IAduRam4000 GetAduRam4000()
    {
      throw new NotSupportedException();
    }

    public IAduRam5000 GetAduRam5000()
    {
      throw new NotSupportedException();
    }

    public bool UnmanagedInventory(int machineId)
    {
      return false;
    }

    public bool CanCook(int machineId)
    {
      return false;
    }

    public event VmsEventDelegate VmsEvent
    {
      add
      {
        lock (_protectVmsEvent)
        {
          _vmsEvent += value;
        }
      }
      remove
      {
        lock (_protectVmsEvent)
        {
          _vmsEvent -= value;
        }
      }
    }

    /// <summary>
    /// Copies the delegate before the null check so that a concurrent remove cannot clear it
    /// between check and call. Exceptions from handlers are caught and discarded.
    /// </summary>
    protected virtual void OnVmsEvent(VMSEventType eventType, string eventMessage)
    {
      var handlers = _vmsEvent;
      if (handlers != null)
      {
        var args = new VmsEventArgs(eventType, eventMessage);
        try
        {
          handlers(this, args);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Reports a single machine, with id 0.
    /// </summary>
    public int[] MachineIds()
    {
      var iRetVal = new int[] { 0 };
      return iRetVal;
    }

    public string DeviceName(int machineId)
    {
      return "JofemarNAN";
    }

    public bool DeliveryBinFull(int machineId)
    {
      return false;
    }

    public IDeliveryBin GetDeliveryControl(int machineId)
    {
      return null;
    }

    /// <summary>
    /// Handlers are added and removed under their own lock, independent of VmsEvent.
    /// </summary>
    public event MapStatusDelegate MapStatus
    {
      add
      {
        lock (_protectMapStatusEvent)
        {
          _mapStatusEvent += value;
        }
      }
      remove
      {
        lock (_protectMapStatusEvent)
        {
          _mapStatusEvent -= value;
        }
      }
    }

    public bool Clean(int machineId)
    {
      throw new NotSupportedException();
    }

    public System.Collections.Generic.IEnumerable<JofemarCoil> FetchValidCoils(int machineId)
    {
      throw new NotSupportedException();
    }

    public void AutoMap(int machineID, int? onlyLogicalTray = null)
    {
      throw new NotSupportedException();
    }

    public System.Collections.Generic.IEnumerable<string> FetchValidTrays(int machineId)
    {
      throw new NotSupportedException();
    }

    public void SetDeviceName(string deviceName)
    {
      throw new NotSupportedException();
    }

    public void Activate()
    {
    }
    public DropSensorInfo GetDropSensorInfo(string device, int machineId)
    {
      return null;
    }
    #endregion
  }
}
