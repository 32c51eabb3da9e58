using System;
using System.Text;
using System.Timers;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;

using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Represents a real AduRam4000
    /// </summary>
    public class AduRam4000 : ADUBase, IAduRam4000
    {
        /// <summary>
        /// When set, this enables the 200 ms timer that polls both the power-save light and the
        /// door switch.
        /// </summary>
        private bool _monitorInRetail = false;
        /// <summary>
        /// Time the light was first seen on. A power-save entry is only reported after it stays on
        /// for more than 5 seconds from this point.
        /// </summary>
        private DateTime _lastInRetailChange = new DateTime();
        private bool _bInRetailStatusChangePending = false;

        private readonly Timer _inRetailPollTimer = new Timer();

        /// <summary>
        /// Set to 1 while a poll is running, so a tick that arrives meanwhile is skipped.
        /// </summary>
        private int _pollInProgress = 0;

        /// <summary>
        /// Starts true, so an off light on the first poll is reported as leaving power-save right
        /// away.
        /// </summary>
        private bool _inRetail = true;

        /// <summary>
        /// event that fires when the machine has exited retail (power saver mode)
        /// </summary>
        public event InRetailStatusChangeDelegate OnInRetailChange;

        /// <summary>
        /// event that fires when the safe door is open/closed
        /// </summary>
        public event DoorStatusChangeDelegate OnDoorStatusChange;

        public bool MonitorInRetail
        {
            get { return _monitorInRetail; }
            set
            {
                _monitorInRetail = value;
                // The timer fires on a thread-pool thread, so polling runs at the same time as
                // keypad and lock commands on the same handle.
                _inRetailPollTimer.Enabled = _monitorInRetail;
            }
        }

        public AduRam4000()
        {
            // Seeds the key map before any keypress can be sent. Calling it twice would throw on
            // duplicate keys.
            Initialize();

            _inRetailPollTimer.Enabled = false;
            // The timer fires every 200 ms while enabled. A tick that arrives while a poll is still
            // running is skipped.
            _inRetailPollTimer.Interval = 200;
            _inRetailPollTimer.Elapsed += inRetailPollTimer_Elapsed;

            _lastInRetailChange = DateTime.Now;
        }

        /// <summary>
        /// Disable connection to ADU interface
        /// </summary>
        public void Disable()
        {
            try
            {
                CloseAduDevice(hAdu8Pin);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to close connection to 8 pin ADU device", e);
            }
        }

        /// <summary>
        /// Set up the open endpoint to adu
        /// </summary>
        public void Enable(string adu8PinSerialNumber)
        {
            hAdu8Pin = OpenAduDeviceBySerialNumber(adu8PinSerialNumber, 500);

            // Both 0 and -1 are rejected, because either can mean the native open found no board.
            if (hAdu8Pin == (IntPtr)0 || hAdu8Pin == (IntPtr)INVALID_HANDLE_VALUE)
                throw new Exception("Invalid pointer/handle returned from OpenAduDeviceBySerialNumber(" + adu8PinSerialNumber + ")");
        }

        /// <summary>
        /// Set up the open endpoint to adu
        /// </summary>
        public void Enable(int iProductId)
        {
            hAdu8Pin = OpenAduDeviceByProductId(iProductId, 500);

            if (hAdu8Pin == (IntPtr)0 || hAdu8Pin == (IntPtr)INVALID_HANDLE_VALUE)
                throw new Exception("Invalid pointer/handle returned from OpenAduDeviceByProductId(" + iProductId + ")");
        }

        /// <summary>
        /// Check connection to ADU
        /// </summary>
        /// <returns>true if connected, else not found</returns>
        public bool IsConnected(string adu8PinSerialNumber)
        {
            bool bIsConnected = false;

            try
            {
                log.Info("Checking connection to ADU: " + adu8PinSerialNumber);

                // The check opens and closes the board itself, which replaces hAdu8Pin. It should
                // not run while an open handle is still in use.
                Enable(adu8PinSerialNumber);
                System.Threading.Thread.Sleep(100);
                Disable();
                bIsConnected = true;
            }
            catch (Exception e)
            {
                log.Error("Caught Exception checking ADU IsConnected(): " + e.Message, e);
            }

            return bIsConnected;
        }

        /// <summary>
        /// Check connection to ADU
        /// </summary>
        /// <returns>true if connected, else not found</returns>
        public bool IsConnected(int iProductId)
        {
            bool bIsConnected = false;

            try
            {
                log.Info("Checking connection to ADU: " + iProductId);

                Enable(iProductId);
                System.Threading.Thread.Sleep(100);
                Disable();
                bIsConnected = true;
            }
            catch (Exception e)
            {
                log.Error("Caught Exception checking ADU IsConnected(): " + e.Message, e);
            }

            return bIsConnected;
        }

        /// <summary>
        /// rotate the coil two revolutions
        /// </summary>
        /// <param name="coilNumber">number of coil</param>
        public void RotateCoil(string coilNumber)
        {
            SpinCoil(coilNumber);
        }

        /// <summary>
        /// Set a Relay on or off
        /// </summary>
        public void SetAduRelay(int relayNum, bool close)
        {
            string writeCmdStr = "";

            if (close)
                writeCmdStr += "sk" + relayNum;
            else
                writeCmdStr += "rk" + relayNum;

            // A marker value that stays visible if a write fails before the out parameter is set.
            uiWritten1 = uiWritten2 = 0xDEAD;

            // Goes to hAdu4Pin, which nothing shown here opens, unlike the other commands, which
            // use hAdu8Pin.
            deviceReturnCode = WriteAduDevice(hAdu4Pin,
                                              writeCmdStr,
                                              3,
                                              out uiWritten1,
                                              500);
        }

        /// <summary>
        /// seeds the dictionary with keypress ids mapped to relay locations (x/y coordinates)
        /// </summary>
        private void Initialize()
        {
            //expandkeys
            mapKeyCode2RelayCoord.Add((char)(1 + '0'), new char[] { '0', '3' });
            // Digits 1 to 9 form a 3x3 grid, with rows on relays 0 to 2 and columns on relays 3 to
            // 5. For example, '5' maps to row 1 and column 4.
            mapKeyCode2RelayCoord.Add((char)(2 + '0'), new char[] { '0', '4' });
            mapKeyCode2RelayCoord.Add((char)(3 + '0'), new char[] { '0', '5' });
            mapKeyCode2RelayCoord.Add((char)(4 + '0'), new char[] { '1', '3' });
            mapKeyCode2RelayCoord.Add((char)(5 + '0'), new char[] { '1', '4' });
            mapKeyCode2RelayCoord.Add((char)(6 + '0'), new char[] { '1', '5' });
            mapKeyCode2RelayCoord.Add((char)(7 + '0'), new char[] { '2', '3' });
            mapKeyCode2RelayCoord.Add((char)(8 + '0'), new char[] { '2', '4' });
            mapKeyCode2RelayCoord.Add((char)(9 + '0'), new char[] { '2', '5' });
            mapKeyCode2RelayCoord.Add((char)(0 + '0'), new char[] { '4', '7' });
            // Carriage return (13) stands for the Enter key.
            mapKeyCode2RelayCoord.Add((char)13, new char[] { '7', '7' });
        }

        /// <summary>
        /// simulates a keypress on the coil keypad
        /// </summary>
        /// <param name="keyCode">key that was pressed</param>
        private void SimulateKeypress(char keyCode)
        {
            // Both relays of the pair are closed together to bridge one key contact. They are held
            // 500 ms, released, and followed by another 500 ms gap so successive keys register
            // separately.
            char writeCol = mapKeyCode2RelayCoord[keyCode][KEY_MATRIX_ROW_NDX];
            char writeRow = mapKeyCode2RelayCoord[keyCode][KEY_MATRIX_COL_NDX];

            deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                              "sk" + writeCol,
                                              3,
                                              out uiWritten1,
                                              500);

            deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                              "sk" + writeRow,
                                              3,
                                              out uiWritten2,
                                              500);

            System.Threading.Thread.Sleep(500);

            deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                              "rk" + writeCol,
                                              3,
                                              out uiWritten1,
                                              500);

            deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                              "rk" + writeRow,
                                              3,
                                              out uiWritten2,
                                              500);

            System.Threading.Thread.Sleep(500);

        }

        /// <summary>
        /// send 2 revolutions to coil
        /// </summary>
        /// <param name="coilNumber">what coil</param>
        private void SpinCoil(string coilNumber)
        {
            try
            {
                uiWritten1 = uiWritten2 = 0xDEAD;

                // Each character of the trimmed code is pressed in order, so "12" presses '1' then
                // '2'. A character outside the map throws, and any earlier presses have already
                // been sent.
                for (int i = 0; i < coilNumber.Trim().ToCharArray().Length; i++)
                {
                    char letter = coilNumber.Trim().ToCharArray()[i];
                    SimulateKeypress(letter);
                }

                if (MachineSettingsMgr.SendEnterKeyOnRam4000)
                {
                    log.Debug("Sending Enter KeyPress");
                    SimulateKeypress((char)13);
                }
                else
                {
                    log.Debug("Not Sending Enter KeyPress");
                }
            }
            catch (Exception e)
            {
                // Only the message is kept and the inner exception is dropped, so the original
                // stack trace is lost.
                throw new Exception("Command to turn " + coilNumber + " failed: [" + e.Message + "]");
            }
        }

        void AfterEvent(IAsyncResult result)
        {
        }

        /// <summary>
        /// Helper method. Change the internal state machine's state
        /// </summary>
        /// <param name="args">new state to change to</param>
        private void HandleInRetailStatusChanged(InRetailEventArgs args)
        {
            log.Info("HandleInRetailStatusChanged()");
            // Runs on a pool thread via BeginInvoke. The event is re-read here without a null
            // check, so it throws if every handler was removed after the caller's check.
            OnInRetailChange(args);
        }

        /// <summary>
        /// Helper method. Change the internal state machine's state
        /// </summary>
        /// <param name="args">new state to change to</param>
        private void HandleDoorStatusChanged(DoorStatusChangeEventArgs args)
        {
            log.Info("HandleDoorStatusChanged()");
            OnDoorStatusChange(args);
        }

        /// <summary>
        /// polls the kniwledge led to see if the machine is in retail (power save mode)
        /// posts an in retail event when the kniwledge led turns on
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void inRetailPollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _pollInProgress, 1, 0) != 0)
                return;

            // reget state of in retail...
            try
            {
                bool inRetail = false;
                bool doorOpen = false;

                string relayCmdStr = "RPA1";

                // send command
                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  relayCmdStr,
                                                  4,
                                                  out uiWritten1,
                                                  500);

                //gets data back from read command
                int lpRNumberOfBytesRead = 7;
                StringBuilder lpRBuffer = new StringBuilder(8);

                deviceReturnCode = ReadAduDevice(hAdu8Pin,
                                  lpRBuffer,
                                  lpRNumberOfBytesRead,
                                  out lpRNumberOfBytesRead,
                                  500);

                // An empty reply is read as "light off" and "door closed" rather than being
                // parsed, which avoids a FormatException on each tick.
                if (lpRBuffer.ToString() != "")
                {
                    if (Convert.ToInt32(lpRBuffer.ToString()) == 1)
                        inRetail = true;
                }

                // Debounce: turning on must last more than 5 seconds across polls before the event
                // fires, for example on at t=0 and reported on the first poll after t=5 s. Turning
                // off is reported on the first poll.
                if (inRetail != _inRetail)
                {
                    log.Info("InRetailLight: " + inRetail);
                    if (inRetail)
                    {
                        if (_bInRetailStatusChangePending)
                        {
                            if (_lastInRetailChange.AddSeconds(5) < DateTime.Now)
                            {
                                log.Info(" Throwing InRetail event");
                                _inRetail = true;
                                if (OnInRetailChange != null)
                                {
                                    InRetailEventArgs args = new InRetailEventArgs(_inRetail);
                                    InRetailStatusChangeDelegate del = HandleInRetailStatusChanged;
                                    //We do this to keep this event from blocking.  
                                    //This way we don't have to worry about anything
                                    //watching this even locking up our delegate.
                                    del.BeginInvoke(args, AfterEvent, "this is state");
                                }
                                _bInRetailStatusChangePending = false;
                            }
                        }
                        else
                        {
                            _bInRetailStatusChangePending = true;
                            _lastInRetailChange = DateTime.Now;
                        }
                    }
                    else
                    {
                        log.Info(" Throwing InRetail event");
                        _inRetail = false;
                        if (OnInRetailChange != null)
                        {
                            InRetailEventArgs args = new InRetailEventArgs(_inRetail);
                            InRetailStatusChangeDelegate del = HandleInRetailStatusChanged;
                            //We do this to keep this event from blocking.  
                            //This way we don't have to worry about anything
                            //watching this even locking up our delegate.
                            del.BeginInvoke(args, AfterEvent, "this is state");
                        }
                    }
                }
                else
                {
                    // A reading that matches the current state cancels a pending on-transition, so
                    // a flicker restarts the 5-second wait.
                    _bInRetailStatusChangePending = false;
                }


                // check the door status
                relayCmdStr = "RPA0";

                // send command
                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  relayCmdStr,
                                                  4,
                                                  out uiWritten1,
                                                  500);

                //gets data back from read command
                lpRNumberOfBytesRead = 7;
                lpRBuffer = new StringBuilder(8);

                deviceReturnCode = ReadAduDevice(hAdu8Pin,
                                  lpRBuffer,
                                  lpRNumberOfBytesRead,
                                  out lpRNumberOfBytesRead,
                                  500);

                if (lpRBuffer.ToString() != "")
                {
                    if (Convert.ToInt32(lpRBuffer.ToString()) == 1)
                        doorOpen = true;
                }

                // Door changes are reported on the first poll that differs, with no debounce.
                if (_lastDoorOpen != doorOpen)
                {
                    _lastDoorOpen = doorOpen;
                    if (OnDoorStatusChange != null)
                    {
                        DoorStatusChangeEventArgs args = new DoorStatusChangeEventArgs(doorOpen);
                        DoorStatusChangeDelegate del = HandleDoorStatusChanged;
                        //We do this to keep this event from blocking.  
                        //This way we don't have to worry about anything
                        //watching this even locking up our delegate.
                        del.BeginInvoke(args, AfterEvent, "this is state");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any device or parse failure skips the rest of this tick, including the door
                // check, and the next tick tries again.
                log.Error("Failed " + ex.Message, ex);
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _pollInProgress, 0);
            }
        }
    }
}
