/*
 * Drives an oven controller over a USB HID link. Every request goes through MicrowaveCmd, which
 * sends a short frame, reads one reply and checks its echo and signature bytes before callers read
 * the error, status and countdown bytes. GetStatus returns the switch-status byte and records a
 * latched product drop in a flag that stays set until ClearDropSensorLatch resets it. Door moves,
 * product waits and cook waits all poll GetStatus against deadlines counted in seconds. CookVend
 * chains them into one vend and, if a step fails, opens both doors as far as it can before
 * throwing CookException.
 */
using System;
using System.Threading;
using GARVIDEX.HID;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net;
using log4net.Ext.GARVIDEX;
using log4net.Layout;

namespace GARVIDEX.TSV.HardwareComponents
{
  public class GarvidexHidMicrowave : GARVIDEX.TSV.HardwareInterfaces.IOven
  {
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Sticky: GetStatus only ever sets it and only ClearDropSensorLatch resets it, so
    /// WaitForProduct also counts a drop seen by any status read since the last clear.
    /// </summary>
    private bool _productDropDetected;
    /// <summary>
    /// Chosen once in the constructor, TEST_COLD_COOK when coldCook is true and
    /// SET_MICROWAVE_COOK_TIME otherwise; StartCook always sends this one.
    /// </summary>
    private readonly MicrowaveCommand _cookCommand;

    private enum MicrowaveCommand : byte
    {
      GET_MICROWAVE_SWITCH_STATUS = 0x00,
      SET_MICROWAVE_COOK_TIME = 0x01,
      TOGGLE_POR = 0x02,
      GET_MICROWAVE_PARAMETER = 0x03,
      SET_MICROWAVE_PARAMETER = 0x04,
      EMERGENCY_SHUTDOWN = 0x05,
      EMERGENCY_DOOR_STOP = 0x06,
      CLOSE_UPPER_DOOR = 0x07,
      OPEN_UPPER_DOOR = 0x08,
      CLOSE_LOWER_DOOR = 0x09,
      OPEN_LOWER_DOOR = 0x0A,
      TURN_ON_MICROWAVE = 0x0B,
      TURN_OFF_MICROWAVE = 0x0C,
      TURN_ON_REFRIGERATION = 0x0D,
      TURN_OFF_REFRIGERATION = 0x0E,
      TEST_COLD_COOK = 0x0F
    }

    /// <summary>
    /// Byte positions in a reply; index 0 is read only for the signature error message.
    /// </summary>
    private enum MicrowaveResponseIndex
    {
      CmdEcho = 1,
      Signature,
      Error,
      Aux,
      Property,
      Mode,
    }

    private enum Error : byte
    {
      NoError = 0x00,
      UnknownCommand = 0x01,
      TimeoutNoRetries = 0x02,
      TimeoutMayRetry = 0x03,
      ValueOutOfRange = 0x04,
      UnableToComplete = 0x05,
      BusyMayRetry = 0x06,
      FatalError = 0x07,
    }

    private enum PropertyModes : byte
    {
      Cooking = 0x02,
    }

    /// <summary>
    /// Bits of the status byte returned by GetStatus. Each door uses a two-bit field that
    /// GetDoorState decodes, and OperateDoor waits for a single one of those bits to clear.
    /// </summary>
    [Flags]
    private enum MicrowaveStatusMasks : byte
    {
      // Door State has two bits per door
      // Bit1 = 0  & Bit 0 == 1 ==> Open
      // Bit1 = 1  & Bit 0 == 0 ==> Shut
      // Bit1 = 1  & Bit 0 == 1 ==> Partially Open
      DoorUC = 0x01, // Door Upper Closed [b2]
      DoorUO = 0x02, // Door Upper Open

      DoorLC = 0x04, // Door Lower Closed
      DoorLO = 0x08, // Door Lower Open

      // MW & RG bits are high when the MW / Fridge are ON
      MW = 0x10, 
      RG = 0x20, 

      // DropSensor & Latched Drop Sensor
      // 1 == Product breaking the infrared beam
      DropSensor = 0x40, // Package_In
      LatchedDropSensor = 0x80, // Package_In_Hold
    }

    /// <summary>
    /// One expected reply byte per command, indexed by the command value, so it needs an entry for
    /// each of the sixteen values 0x00 to 0x0F.
    /// </summary>
    private readonly byte[] CommandSignature = new byte[]
                                                {
                                                  206, 67, 117, 107, 217, 40, 141, 84, 18, 234, 150, 194, 177, 53, 167, 43
                                                };
    private readonly DeviceHandler _device;

    /// <summary>
    /// Second byte of every request; MicrowaveCmd requires the reply to echo it at CmdEcho.
    /// </summary>
    private const byte MicrowaveDevice = 0x9B;

    /// <summary>
    /// Connects immediately and reads status once. Any failure is logged and rethrown, so a
    /// constructed instance has completed at least one status exchange.
    /// </summary>
    public GarvidexHidMicrowave(bool coldCook = false)
    {
      log4net.Config.XmlConfigurator.Configure();
      _log.Info("GarvidexHidMicrowave()");
      try
      {
        _device = new DeviceHandler();
        if (_device == null)
          throw new Exception("Failed init HID.DeviceHandler()");
      }
      catch (Exception e)
      {
        _log.Error("Failed to initialize HID device handler", e);
        throw;
      }

      if (_device == null)
        throw new Exception("Failed to instantiate HID driver");

      _device.IsReadAsynchronously = false;

      // If your device is a VHID based HID device, you don't need to specify VID PID.
      _device.VendorID = 0x04D8;
      _device.ProductID = 0xf578;

      try
      {
        _device.Connect();
      }
      catch (Exception e)
      {
        _log.Error("Failed HID device handler Connect()", e);
        throw;
      }

      _cookCommand = coldCook ? MicrowaveCommand.TEST_COLD_COOK : MicrowaveCommand.SET_MICROWAVE_COOK_TIME;

      // The microwave, when first powered up and initialized will have the sensor latched...
      // So get it cleared before it gets used...
      try
      {
        ClearDropSensorLatch();
      }
      catch (Exception e)
      {
        _log.Error("Failed to ClearDropSensorLatch()", e);
        throw;
      }
    }

    /// <summary>
    /// Sends [0x00, MicrowaveDevice, command], plus the aux byte when one is given. Only the
    /// connect and send are retried, only on IOException, and with 100 ms between tries; the reply
    /// is read once after the loop. The reply is rejected if its echo byte is not MicrowaveDevice
    /// or its signature differs from the table entry for this command. Its error byte is left for
    /// the caller to check.
    /// </summary>
    private byte[] MicrowaveCmd(MicrowaveCommand subCommand, byte? aux = null, int requestTries = 1)
    {
      byte[] request = aux.HasValue ? new byte[] {0x00, MicrowaveDevice, (byte) subCommand, aux.Value} :
        new byte[] {0x00, MicrowaveDevice, (byte) subCommand};

      for (int i = 0; i < requestTries; ++i)
      {
        if (i > 0)
        {
          _log.DebugFormat("RETRY request #{0}", i);
          Thread.Sleep(100);
        }

        try
        {
          if ( !_device.IsConnected )
          {
            _log.Debug("Microwave controller is disconnected. Connecting...");
            _device.Connect();
            _log .Debug(_device.IsConnected ? "Connected" : "Still not connected");
          }
          _log.DebugFormat("Sending command {0} Attempt #{1}/{2}", subCommand, i + 1, requestTries);
          _device.SendData(request);
        }
        catch (System.IO.IOException e)
        {
          _log.Error("Exception on MicrowaveCmd failed", e);
          // The last failure is rethrown instead of retried; with requestTries 3, failures on
          // attempts 1 and 2 continue and a failure on attempt 3 throws.
          if (i < requestTries - 1)
            continue;

          _log.Error("Out of retries, re-throwing exception");
          throw;
        }
        // A successful send leaves the loop at once, so no further attempts run.
        break;

      }

      var response = _device.ReadData();
      if (response == null)
      {
        throw new NullReferenceException("GARVIDEX.HID No response to ReadData()");
      }

      if (CmdEcho(response) != MicrowaveDevice)
      {
        throw new Exception("Communications error sending " + subCommand + " (" + CmdEcho(response) + ")");
      }

      if (Signature(response) != CommandSignature[(byte) subCommand])
      {
        throw new Exception(string.Format("Command {0} got unexpected reply cmd id: {1}.", subCommand, response[0]));
      }

      return response;
    }

    /// <summary>
    /// Throws unless the error byte is NoError; the returned Aux byte holds the
    /// MicrowaveStatusMasks bits.
    /// </summary>
    private byte GetStatus()
    {
      byte[] response = MicrowaveCmd(MicrowaveCommand.GET_MICROWAVE_SWITCH_STATUS);
      Error e;

      if ((e = ErrorCode(response)) != Error.NoError)
      {
        throw new Exception("Get Microwave Switch Status Error (" + e + ")");
      }

      if ((response[(int) MicrowaveResponseIndex.Aux] & (byte)MicrowaveStatusMasks.LatchedDropSensor ) != 0 )
      {
        _productDropDetected = true;
      }

      return response[(int)MicrowaveResponseIndex.Aux];
    }

    /// <summary>
    /// Takes one status reading and then resets the local flag, so a latched drop reported by that
    /// reading is discarded too.
    /// </summary>
    public void ClearDropSensorLatch()
    {
      GetStatus();
      _productDropDetected = false;
    }

    public bool ProductDropDetected { get { return _productDropDetected; }}

    /// <summary>
    /// Polls every 500 ms for up to maxWaitTime seconds and returns true as soon as the flag is
    /// set, or false once the deadline passes. An exception from GetStatus ends the wait.
    /// </summary>
    public bool WaitForProduct(int maxWaitTime = 20)
    {
      var cutoffTime = DateTime.Now.AddSeconds(maxWaitTime);
      while ( DateTime.Now < cutoffTime )
      {
        GetStatus();
        if ( _productDropDetected )
          return _productDropDetected;
        Thread.Sleep(500);
      }
      return _productDropDetected;
    }

    /// <summary>
    /// Checks the live DropSensor bit rather than the latched one, polling every 100 ms until it
    /// reads 0; throws TimeoutException after maxWaitTime seconds.
    /// </summary>
    public void WaitSensorClear(int maxWaitTime = 20)
    {
      var cutoffTime = DateTime.Now.AddSeconds(maxWaitTime);
      while (DateTime.Now < cutoffTime)
      {
        var status = GetStatus();
        if ((status & (byte) MicrowaveStatusMasks.DropSensor) == 0)
          return;

        Thread.Sleep(100);
      }
      
      throw new TimeoutException("Sensor never cleared... product is stuck on microwave");
    }

    private Error ErrorCode(byte[] resp)
    {
      return (Error)resp[(int)MicrowaveResponseIndex.Error];
    }

    private byte Signature(byte[] resp)
    {
      return resp[(int)MicrowaveResponseIndex.Signature];
    }

    private byte Aux(byte[] resp)
    {
      return resp[(int)MicrowaveResponseIndex.Aux];
    }

    private byte CmdEcho(byte[] resp)
    {
      return resp[(int)MicrowaveResponseIndex.CmdEcho];
    }

    /// <summary>
    /// Sends the door command and, unless timeoutSeconds is 0, polls once a second until the
    /// flagMask bit clears. For example, OpenBottomDoor waits for 0x08 to clear; if 0x04 is still
    /// set, the lower field reads 1, which GetDoorState reports as Open. Status-read failures are
    /// logged and retried after 50 ms until the deadline, but an error byte in the door command's
    /// reply throws.
    /// </summary>
    private void OperateDoor(MicrowaveCommand doorCommand, 
      MicrowaveStatusMasks flagMask,
      int timeoutSeconds)
    {
      var response = MicrowaveCmd(doorCommand);

      // Non blocking...
      if ( timeoutSeconds == 0)
      {
        _log.Debug("Door operation started (non-blocking)");
        return;
      }

      // Blocking...
      Error e;
      if ((e = ErrorCode(response)) != Error.NoError)
      {
        throw new Exception(doorCommand + ", checking " + flagMask + " Error (" + e + ")");
      }

      // The deadline starts after the command's reply has arrived, not when the method was called.
      var cutoffTime = DateTime.Now.AddSeconds(timeoutSeconds);
      while (DateTime.Now < cutoffTime)
      {
        byte status;
        try
        {
          status = GetStatus();
        }
        catch( Exception e1)
        {
          _log.Error("Failed getting status while operating door. Logged and ignored...", e1);
          Thread.Sleep(50);
          continue;
        }

        if ((status & (byte) flagMask) == 0)
        {
          _log.Debug("Door operation complete");
          Thread.Sleep(500);
          return;
        }

        _log.Debug("Waiting for door operation " + doorCommand);
        Thread.Sleep(1000);
      }
      throw new TimeoutException("Door took too long to operate");
    }

    public void OpenBottomDoor(int timeoutSeconds = 20)
    {
      OperateDoor(MicrowaveCommand.OPEN_LOWER_DOOR, MicrowaveStatusMasks.DoorLO, timeoutSeconds);
    }

    public void CloseBottomDoor(int timeoutSeconds = 20)
    {
      OperateDoor(MicrowaveCommand.CLOSE_LOWER_DOOR, MicrowaveStatusMasks.DoorLC, timeoutSeconds);
    }

    public void OpenTopDoor(int timeoutSeconds = 20)
    {
      OperateDoor(MicrowaveCommand.OPEN_UPPER_DOOR, MicrowaveStatusMasks.DoorUO, timeoutSeconds);
    }

    public void CloseTopDoor(int timeoutSeconds = 20)
    {
      OperateDoor(MicrowaveCommand.CLOSE_UPPER_DOOR, MicrowaveStatusMasks.DoorUC, timeoutSeconds);
    }

    /// <summary>
    /// Decodes a two-bit door field: 1 is Open, 2 Shut, 3 PartiallyOpen and 0 throws. Status 0x0A
    /// gives upper 0x0A &amp; 0x03 = 2 (Shut) and lower (0x0A &amp; 0x0C) &gt;&gt; 2 = 2 (Shut).
    /// Each call makes its own status request.
    /// </summary>
    private DoorState GetDoorState(byte mask, int bitOffset)
    {
      var switchStatus = GetStatus();
      _log.InfoFormat("Door state ${0:X2}", switchStatus);
      var bits = (switchStatus & mask) >> bitOffset;

      switch (bits)
      {
        case 0x0:
          throw new Exception(string.Format("Doors are in an invalid state status = ${0:X2}", switchStatus));
        case 0x1:
          return DoorState.Open;
        case 0x2:
          return DoorState.Shut;
        case 0x3:
          return DoorState.PartiallyOpen;
        // A masked two-bit field can only be 0 to 3, so the two door properties never reach this
        // branch.
        default:
          throw new Exception("Impossible bit");
      }
    }


    public DoorState UpperDoorState
    {
      get { return GetDoorState((byte) (MicrowaveStatusMasks.DoorUO | MicrowaveStatusMasks.DoorUC), 0); }
    }

    public DoorState LowerDoorState
    {
      get { return GetDoorState((byte)(MicrowaveStatusMasks.DoorLO | MicrowaveStatusMasks.DoorLC), 2); }
    }

    /// <summary>
    /// Refuses to start unless both doors read Shut. cookTime is cast to byte, so only 0..255
    /// seconds carry over; 300 becomes 44. A failure to send the cook command is logged and
    /// rethrown.
    /// </summary>
    public void StartCook(int cookTime)
    {
      // Each property makes its own status request, so the two doors are read at slightly
      // different moments.
      var upper = UpperDoorState;
      var lower = LowerDoorState;

      if (upper != DoorState.Shut || lower != DoorState.Shut)
        throw new Exception("Attempt to cook with doors open");

      _log.DebugFormat("Status before cook: {0:X2}", GetStatus());
      try
      {
        MicrowaveCmd(_cookCommand, (byte) cookTime);
        _log.DebugFormat("Sent MicrowaveCmd: {0} for {1} seconds", _cookCommand, (byte)cookTime);
      }
      catch (Exception e)
      {
        _log.Error("Failed to start the microwave", e);
        throw;
      }
    }

    public void CancelCook()
    {
      // MicrowaveCmd still validates the reply's echo and signature, but its error byte is not
      // checked here.
      MicrowaveCmd(MicrowaveCommand.EMERGENCY_SHUTDOWN);
    }

    // Return true if the cook completes in the alloted time
    public bool WaitCook(int seconds)
    {
      // Await cook completion, indicated by
      // property element 0x05 (cook time countdown) equal to zero
      // and mode element 0x06 != 0x02 (cooking)
      int waitInterval = seconds;
      // The first status request is made at once; each later one follows a sleep lasting as many
      // seconds as the previous reply's countdown.
      bool first = true;
      // For example, WaitCook(30) whose first reply shows 30 sleeps 30 s, polls again and is then
      // past the deadline. That second reply must show zero seconds and a non-cooking mode, or the
      // method returns false.
      var cutoffTime = DateTime.Now.AddSeconds(seconds);
      do
      {
        if ( !first )
        {
          int ms = waitInterval*1000;
          _log.DebugFormat("Waiting {0} milliseconds for cook", ms);
          Thread.Sleep(ms);
        }
        // Up to three send attempts per status request.
        var resp = MicrowaveCmd(MicrowaveCommand.GET_MICROWAVE_SWITCH_STATUS, null, 3);
        _log.DebugFormat("Response to {0}: {1}", MicrowaveCommand.GET_MICROWAVE_SWITCH_STATUS, BitConverter.ToString(resp));
        
        waitInterval = resp[(int) MicrowaveResponseIndex.Property];
        _log.InfoFormat("Cook seconds remaining: {0}", waitInterval);

        byte retryAttempts = 10;
        // With zero seconds left, any mode other than Cooking means the cook is done. While the
        // mode reads Cooking, this loop re-tests the same reply ten times, 100 ms apart, before
        // the outer loop asks for status again.
        while ( waitInterval == 0 && retryAttempts > 0 )
        {
          if (resp[(int) MicrowaveResponseIndex.Mode] == (byte) PropertyModes.Cooking)
          {
            retryAttempts--;
            _log.DebugFormat("Waiting for cook to complete [tries left: {0}]", retryAttempts);
            Thread.Sleep(100);
          }
          else
          {
            _log.Info("Cook complete.");
            return true;
          }
        }

        first = false;
      } while (cutoffTime > DateTime.Now);

      _log.InfoFormat("Cook did not complete in alloted time {0}", seconds);
      return false;
    }

    /// <summary>
    /// Failures before the try, such as a null dropProduct, a blocked sensor, a failed bottom-door
    /// close or an exception from dropProduct, propagate unchanged with no door recovery. Any
    /// failure inside the try opens both doors as far as possible and is rethrown wrapped in
    /// CookException.
    /// </summary>
    public void CookVend(int cookTime, int coolDownTime, int machineId, string location,
                         Action<int, string> dropProduct, Action<int> cancel)
    {
      _log.DebugFormat("CookVend({0}, {1}, {2} cookTime, {3} coolDownTime)", machineId, location, cookTime, coolDownTime); 
      if (dropProduct == null)
      {
        throw new NullReferenceException("Must provide a dropProduct handler");
      }

      // A drop that is latched again right after clearing stops the vend before any product is
      // released.
      ClearDropSensorLatch();
      GetStatus();
      if ( ProductDropDetected )
      {
        throw new Exception("The microwave sensor is blocked");
      }

      // The bottom door is closed, with the default 20 s wait, before dropProduct is called.
      CloseBottomDoor();

      dropProduct(machineId, location);
      try
      {
        if (!WaitForProduct())
        {
          throw new Exception("Product never dropped into the microwave");
        }

        // The live beam must clear before the top door closes.
        WaitSensorClear();
        CloseTopDoor();
        StartCook(cookTime);

        // cookTime is both the cook length and the WaitCook deadline.
        if (!WaitCook(cookTime))
        {
          throw new Exception(string.Format("Cook didn't complete in the allotted time {0} seconds", cookTime));
        }

        OpenTopDoor();
        // coolDownTime is in seconds; the top door stays open during this pause and the bottom
        // door opens after it.
        Thread.Sleep(coolDownTime * 1000);
        OpenBottomDoor();
      }
      catch( Exception e )
      {
        // Try to clear the product out of the microwave... Worst case, the user will have to clear
        // the microwave...
        try { OpenTopDoor(); } catch { }
        // Both openings use the default 20 s wait and any failure is discarded, so the exception
        // that gets wrapped is the original one.
        try { OpenBottomDoor(); } catch { }

        _log.Error("Cook vend failed", e);
        throw new CookException("Cook vend failed", e);
      }
    }
  }
}
