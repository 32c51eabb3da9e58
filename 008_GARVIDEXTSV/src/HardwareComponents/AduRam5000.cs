/*
 * Presses keys on a device by closing relays on two ADU USB relay boards, one opened as the 4-pin
 * handle and one as the 8-pin handle. The constructor fills a table that maps each key code to one
 * relay number per board. Callers first open both boards with an Enable overload, then call
 * RotateCoil, which sends each character of the coil number as a keypress: close one relay on each
 * board, hold, then release. When DoKeyVerificationOnRam5000 is set, each press is repeated until
 * an input read on the 8-pin board reports the key as down. Disable closes both handles.
 */
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.DataTransferObjects;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net.Ext.GARVIDEX;
using System;
using System.Text;
using System.Threading;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// This class simulates a USB device by connecting into RAM-5000 Relay Cards. 
    /// </summary>
    public class AduRam5000 : ADUBase, IAduRam5000
    {
        /// <summary>
        /// The key-to-relay table must be filled before any keypress, because SimulateKeypress
        /// reads it with no fallback.
        /// </summary>
        public AduRam5000()
        {
            Initialize();
        }

        /// <summary>
        /// Close any open connections to USB hardware
        /// </summary>
        public void Disable()
        {
            // Each handle is closed in its own try block, so a failure on the 4-pin board is
            // logged and the 8-pin board is still closed.
            try
            {
                CloseAduDevice(hAdu4Pin);
            }
            catch (Exception ex)
            {
                log.Error("Unable to close connection to 4 pin ADU device", ex);
            }

            try
            {
                CloseAduDevice(hAdu8Pin);
            }
            catch (Exception ex)
            {
                log.Error("Unable to close connection to 8 pin ADU device", ex);
            }
        }

        /// <summary>
        /// Open failures here are logged and not thrown, so the second board is still tried even
        /// when the first one fails.
        /// </summary>
        public void Enable(string adu4PinSerialNumber, string adu8PinSerialNumber)
        {
            try
            {
                hAdu4Pin = OpenAduDeviceBySerialNumber(adu4PinSerialNumber, 500);
            }
            catch (Exception ex)
            {
                log.Error("Can't connect to ADU with serial number: " + adu4PinSerialNumber, ex);
            }

            try
            {
                hAdu8Pin = OpenAduDeviceBySerialNumber(adu8PinSerialNumber, 500);
            }
            catch (Exception ex)
            {
                log.Error("Can't connect to ADU with serial number: " + adu8PinSerialNumber, ex);
            }
        }

        /// <summary>
        /// Unlike the serial-number overload, failures are rethrown wrapped with the product ID. If
        /// the 4-pin board fails to open, the 8-pin board is not tried.
        /// </summary>
        public void Enable(int adu4ProductId, int adu8ProductId)
        {
            try
            {
                hAdu4Pin = OpenAduDeviceByProductId(adu4ProductId, 500);
            }
            catch (Exception ex)
            {
                throw new Exception("Can't connect to ADU with productID: " + adu4ProductId + " [" + ex.Message + "]", ex);
            }

            try
            {
                hAdu8Pin = OpenAduDeviceByProductId(adu8ProductId, 500);
            }
            catch (Exception ex)
            {
                throw new Exception("Can't connect to ADU with productID: " + adu8ProductId + " [" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// Opens both boards by serial number, holds them for 100 ms and closes them. The result is
        /// true unless an exception reaches this method's catch.
        /// </summary>
        public bool IsConnected(string adu4PinSerialNumber, string adu8PinSerialNumber)
        {
            bool bConnected = false;
            try
            {
                log.Info("Checking connection to ADUs: [" + adu4PinSerialNumber + "][" + adu8PinSerialNumber + "]");
                Enable(adu4PinSerialNumber, adu8PinSerialNumber);
                Thread.Sleep(100);
                Disable();
                bConnected = true;
            }
            catch (Exception ex)
            {
                log.Error("Caught Exception checking ADU IsConnected(): ", ex);
            }


            return bConnected;
        }

        /// <summary>
        /// Same probe as the serial-number overload. Here an open failure is rethrown by Enable, so
        /// it lands in the catch below and yields false.
        /// </summary>
        public bool IsConnected(int iAdu4ProductId, int iAdu8ProductId)
        {
            bool bConnected = false;

            #region Test connection over the USB interface
            try
            {
                log.Info("Checking connection to ADUs: [" + iAdu4ProductId + "][" + iAdu8ProductId + "]");
                Enable(iAdu4ProductId, iAdu8ProductId);
                Thread.Sleep(100);
                Disable();
                bConnected = true;
            }
            catch (Exception ex)
            {
                log.Error("Caught Exception checking ADU IsConnected(): ", ex);
            }
            #endregion

            return bConnected;
        }

        public void RotateCoil(string coilNumber)
        {
            SpinCoil(coilNumber);
        }

        /// <summary>
        /// Allows the client code to open or close a relay switch on one of two A/DU devices. 
        /// </summary>
        /// <param name="aduId">The identifier of the A/DU ; that is: 1=ADU8Pin, 2=ADU4Pin</param>
        /// <param name="relayNum">A valid relay switch number on the corresponding A/DU</param>
        /// <param name="close">TRUE to close the relay switch; FALSE to open the relay switch</param>
        public void SetAduRelay(int aduId, int relayNum, bool close)
        {
            // build request for device
            string sRequest = String.Empty;
            // The command is the prefix plus the relay number. For example, relayNum 3 with close
            // true gives "sk3", and with close false gives "rk3". Exactly 3 characters of it are
            // written.
            if (close)
                sRequest += "sk" + relayNum;
            else
                sRequest += "rk" + relayNum;

            // Both counters are reset to the same value. Only uiWritten1 is then filled by the
            // write. An aduId matching neither board writes nothing and is only logged.
            uiWritten1 = uiWritten2 = 0xDEAD;

            // write out to registered hardware
            if (aduId == (int)AduDeviceIDs.ADU8Pin)
                deviceReturnCode = WriteAduDevice(hAdu8Pin, sRequest, 3, out uiWritten1, 500);
            else if (aduId == (int)AduDeviceIDs.ADU4Pin)
                deviceReturnCode = WriteAduDevice(hAdu4Pin, sRequest, 3, out uiWritten1, 500);
            else
                log.Error("Invalid ADUID: " + aduId);
        }

        #region Private Methods

        /// <summary>
        /// Each key maps to a pair: the first character is the relay closed on the 4-pin board, and
        /// the second is the relay on the 8-pin board. For example, H gives '1','6', so "sk1" goes
        /// to the 4-pin board and "sk6" goes to the 8-pin board.
        /// </summary>
        private void Initialize()
        {
            // Initialize mapKeyCode2RelayCoord
            mapKeyCode2RelayCoord.Add((char)KeyCode.A, new char[] { '0', '0' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.B, new char[] { '0', '1' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.C, new char[] { '0', '2' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.D, new char[] { '0', '3' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.E, new char[] { '0', '4' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.F, new char[] { '0', '5' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.G, new char[] { '0', '6' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.H, new char[] { '1', '6' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.I, new char[] { '2', '5' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.J, new char[] { '2', '6' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.One, new char[] { '2', '0' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Two, new char[] { '1', '1' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Three, new char[] { '2', '1' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Four, new char[] { '1', '2' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Five, new char[] { '2', '2' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Six, new char[] { '1', '3' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Seven, new char[] { '2', '3' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Eight, new char[] { '1', '4' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Nine, new char[] { '2', '4' });
            mapKeyCode2RelayCoord.Add((char)KeyCode.Zero, new char[] { '1', '0' });
        }

        /// <summary>
        /// One attempt closes both relays, holds them for 750 ms, optionally checks the key, then
        /// releases and waits 250 ms. The loop runs at most 100 attempts. With verification on and
        /// the key never seen, that is at least 100 × 1.25 s.
        /// </summary>
        private void SimulateKeypress(char keyCode)
        {
            char relay1 = mapKeyCode2RelayCoord[keyCode][0];
            char relay2 = mapKeyCode2RelayCoord[keyCode][1];

            // With verification off, the flag starts true, so the do-while ends after exactly one
            // press.
            bool bKeyDown = !MachineSettingsMgr.DoKeyVerificationOnRam5000;

            uint count = 0;

            do
            {
                deviceReturnCode = WriteAduDevice(hAdu4Pin, "sk" + relay1, 3, out uiWritten1, 500);
                deviceReturnCode = WriteAduDevice(hAdu8Pin, "sk" + relay2, 3, out uiWritten2, 500);

                Thread.Sleep(750);

                if (MachineSettingsMgr.DoKeyVerificationOnRam5000)
                {
                    bKeyDown = IsKeyDown();

                    Thread.Sleep(250);
                }

                // Both relays are released whether or not the key was detected, so every attempt
                // ends with the relays open.
                deviceReturnCode = WriteAduDevice(hAdu4Pin, "rk" + relay1, 3, out uiWritten1, 500);
                deviceReturnCode = WriteAduDevice(hAdu8Pin, "rk" + relay2, 3, out uiWritten2, 500);

                Thread.Sleep(250);
            } while (!bKeyDown && ++count < 100);
        }

        /// <summary>
        /// Any exception from a keypress stops the remaining characters and is only logged, so the
        /// caller is not told of the failure.
        /// </summary>
        private void SpinCoil(string coilNumber)
        {
            try
            {
                uiWritten1 = uiWritten2 = 0xDEAD;

                bool bFirstKeypress = true;

                if (MachineSettingsMgr.DoKeyVerificationOnRam5000)
                {
                    log.Info("Using Keypress Verification");
                }

                // Surrounding whitespace is trimmed, and each remaining character is one keypress,
                // with a 1000 ms gap before every press except the first. For example, " 12 "
                // presses One, waits 1 s, then presses Two.
                foreach (char c in coilNumber.Trim().ToCharArray())
                {
                    if (bFirstKeypress)
                        bFirstKeypress = false;
                    else
                        System.Threading.Thread.Sleep(1000);

                    SimulateKeypress(c);
                }
            }
            catch (Exception ex)
            {
                log.Error("Command to rotate coil " + coilNumber + " failed: ", ex);
            }
        }

        /// <summary>
        /// Polls the 8-pin board up to 100 times, about 10 ms apart plus read time. It stops as
        /// soon as a read returns 1.
        /// </summary>
        private bool IsKeyDown()
        {
            bool bKeyDown = false;
            log.Info("Checking for keypress");

            for (int count = 0; count < 100 && !bKeyDown; count++)
            {
                // Sends the 4-character "RPA1" request, and the reply is read back from the same
                // board.
                deviceReturnCode = WriteAduDevice(hAdu8Pin, "RPA1", 4, out uiWritten1, 500);

                int iNumBytesRead;
                int iBufSize = (int)BufferSize.ADUBufferSizeInitial;
                StringBuilder sbReadResult = new StringBuilder(iBufSize + 1); // initialize to our external buffer size
                deviceReturnCode = ReadAduDevice(hAdu8Pin, sbReadResult, iBufSize, out iNumBytesRead, 500);

                // Convert.ToInt32 throws FormatException on text that isn't an integer. That
                // exception leaves this method and ends up in SpinCoil's catch.
                if (Convert.ToInt32(sbReadResult.ToString()) == 1)
                {
                    bKeyDown = true;
                    log.Info("Got keypress");
                }

                Thread.Sleep(10);
            }

            return bKeyDown;
        }

        #endregion
    }
}
