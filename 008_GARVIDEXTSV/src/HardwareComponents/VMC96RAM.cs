/*
 * Drives a vending controller over a USB serial link through the FTD2XX library. The constructor
 * finds and opens the device, sets 19200 baud, 8 data bits, 1 stop bit, no parity and no flow
 * control, and keeps the handle that every later call uses. Each command is a byte frame of
 * header, slave code, length, command and optional data, which SendCommand completes with an XOR
 * checksum and writes. RotateCoil and CheckDropSensor then wait briefly, read whatever bytes are
 * queued and pass them to ProcessIpcResponse. That method walks the replies and stores the drop
 * sensor result in _bDropSensorFired, which CheckDropSensor and WaitForDropSensor return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
	public class VMC96RAM
	{
		// Import DLL Functions
		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_GetStatus(Int32 lngHandle, ref Int32 lngRxBytes, 
				ref Int32 lngTxBytes, ref Int32 lngEventsDWord);
		/// <summary>
		/// FT_Read is bound with a ref to a single byte, so passing ref comBuffer[0] hands the
		/// native call the start of the array's storage; lngBufferSize is how many bytes to read.
		/// </summary>
		[DllImport("FTD2XX.DLL", EntryPoint = "FT_Read", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_Read_Bytes(Int32 lngHandle, ref byte lpvBuffer, 
				Int32 lngBufferSize, ref Int32 lngBytesReturned);

		/// <summary>
		/// FT_Write is bound the same way as the read, and SendCommand passes the frame's length
		/// byte as the count to write.
		/// </summary>
		[DllImport("FTD2XX.DLL", EntryPoint = "FT_Write", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_WriteByte(Int32 lngHandle, ref byte lpszBuffer, 
				int lngBufferSize, ref int lngBytesWritten);

		/// <summary>
		/// This is a second signature for FT_ListDevices: with FT_LIST_BY_NUMBER_ONLY, the first
		/// argument receives the number of attached devices.
		/// </summary>
		[DllImport("FTD2XX.DLL", EntryPoint = "FT_ListDevices", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_GetNumDevices(ref Int32 arg1, string arg2, int dwFlags);

		/// <summary>
		/// With FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION, arg1 is the device index and arg2
		/// receives that device's description string.
		/// </summary>
		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_ListDevices(int arg1, StringBuilder arg2, int dwFlags);

		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_OpenEx(StringBuilder arg1, int arg2, ref int lngHandle);

		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_SetBaudRate(int lngHandle, Int32 lngBaudRate);

		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_Close(int lngHandle);

		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_SetDataCharacteristics(int lngHandle, byte byWordLength, 
				byte byStopBits, byte byParity);

		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_SetFlowControl(int lngHandle, 
				short intFlowControl, byte byXonChar, byte byXoffChar);

		[DllImport("FTD2XX.DLL", CharSet = CharSet.Ansi, SetLastError = true)]
		static extern int FT_SetTimeouts(int lngHandle, 
				Int32 lngReadTimeout, Int32 lngWriteTimeout);

		protected readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Serializes ProcessIpcResponse so that only one reply buffer is parsed at a time and
		/// _bDropSensorFired has one writer at a time.
		/// </summary>
		private readonly object _processIpcResponseLock = new Object();

		//Defines
		private const short FT_OPEN_BY_SERIAL_NUMBER = 1;
		private const short FT_OPEN_BY_DESCRIPTION = 2;
		private const short FT_OPEN_BY_LOCATION = 4;
		private const short FT_OK = 0;
		private const short FT_INVALID_HANDLE = 1;
		private const short FT_DEVICE_NOT_FOUND = 2;
		private const short FT_DEVICE_NOT_OPENED = 3;
		private const short FT_IO_ERROR = 4;
		private const short FT_INSUFFICIENT_RESOURCES = 5;
		private const short FT_INVALID_PARAMETER = 6;
		private const short FT_INVALID_BAUD_RATE = 7;
		private const short FT_DEVICE_NOT_OPENED_FOR_ERASE = 8;
		private const short FT_DEVICE_NOT_OPENED_FOR_WRITE = 9;
		private const short FT_FAILED_TO_WRITE_DEVICE = 10;
		private const short FT_EEPROM_READ_FAILED = 11;
		private const short FT_EEPROM_WRITE_FAILED = 12;
		private const short FT_EEPROM_ERASE_FAILED = 13;
		private const short FT_EEPROM_NOT_PRESENT = 14;
		private const short FT_EEPROM_NOT_PROGRAMMED = 15;
		private const short FT_INVALID_ARGS = 16;
		private const short FT_NOT_SUPPORTED = 17;
		private const short FT_OTHER_ERROR = 18;
		/// <summary>
		/// These list flags are bit flags; the constructor combines them with OR.
		/// </summary>
		private const Int32 FT_LIST_BY_NUMBER_ONLY = -2147483648;
		private const Int32 FT_LIST_BY_INDEX = 0x40000000;
		private const Int32 FT_LIST_ALL = 536870912;

		private const short FT_BITS_8 = 8;
		private const short FT_BITS_7 = 7;
		private const short FT_STOP_BITS_1 = 0;
		private const short FT_STOP_BITS_1_5 = 1;
		private const short FT_STOP_BITS_2 = 2;
		private const short FT_PARITY_NONE = 0;
		private const short FT_PARITY_ODD = 1;
		private const short FT_PARITY_EVEN = 2;
		private const short FT_PARITY_MARK = 3;
		private const short FT_PARITY_SPACE = 4;
		private const short FT_FLOW_NONE = 0;
		private const short FT_FLOW_RTS_CTS = 0x100;
		private const short FT_FLOW_DTR_DSR = 0x200;
		private const short FT_FLOW_XON_XOFF = 0x400;

		// Local Variables
		readonly int _ipcHandle;
        /// <summary>
        /// Holds the result of the last drop sensor reply that was parsed. Only a 0x15 reply
        /// changes it, so after any other reply it keeps its previous value.
        /// </summary>
        bool _bDropSensorFired = false;
		Int32 _ftStatus = 0;

		public VMC96RAM() 
		{
            XmlConfigurator.Configure();
            
            Int32 devCount = 0;
            // The same 256-character buffer is reused by every FT_ListDevices call, so after the
            // loop it holds the description of the last device listed, and that is the device
            // FT_OpenEx opens.
            var description = new StringBuilder(256);
            
            // Open IPC port
            // List available ports
            try
            {
                // A failed step is only logged; the steps after it still run.
                if (FT_GetNumDevices(ref devCount, null, FT_LIST_BY_NUMBER_ONLY) != FT_OK)
                {
                    Log.Error("FT_GetNumDevices failed");
                }
                else
                {
                    Log.Info("NumDevices " + devCount);
                }

                // If the count call fails, devCount stays 0 and no device is listed.
                for (int i = 0; i < devCount; ++i)
                {
                    if (FT_ListDevices(i, description, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION) != FT_OK)
                    {
                        Log.Error("ListDevices failed");
                    }
                    else
                    {
                        Log.Info("Device Description " + description);
                    }
                }

                // Open device
                if (FT_OpenEx(description, FT_OPEN_BY_DESCRIPTION, ref _ipcHandle) != FT_OK)
                {
                    Log.Error("Failed to open IPC");
                }

                // If the baud rate cannot be set, the handle is closed.
                _ftStatus = FT_SetBaudRate(_ipcHandle, 19200);
                if (_ftStatus != FT_OK)
                {
                    Log.Error("SetBaudRate Failed");
                    FT_Close(_ipcHandle);
                }
                if (FT_SetDataCharacteristics(_ipcHandle, (byte)FT_BITS_8, (byte)FT_STOP_BITS_1, (byte)FT_PARITY_NONE) != FT_OK)
                {
                    Log.Error("SetDataCharacteristics Failed");
                }
                if (FT_SetFlowControl(_ipcHandle, FT_FLOW_NONE, 0, 0) != FT_OK)
                {
                    Log.Error("SetFlowControl Failed");
                }
                // Sets a read timeout of 1000 ms and a write timeout of 0.
                if (FT_SetTimeouts(_ipcHandle, 1000, 0) != FT_OK)
                {
                    Log.Error("SetFlowControl Failed");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ::VMC96RAM()" + ex.Message, ex);
            }

            Log.Info("Startup Complete");
		}
        //key: is a string that allows the coil selection 
        // of the operation panel of the Dispenser
        // to be rotated down 1 in value, 
        // so the math works out.  For examle,
        // wen you enterr "11" on the operation
        // panel to select the 11th elevator coil,
        // it rotates to the 10th...  But the
        // value being passed back in this method
        // works correctly (since it was generated
        // form the logical selection done in the
        // RAMController GUI.  Right clear?
        public void RotateCoil(string coilString)
        {
            Log.Info("RotateCoil()");
            Log.Info("  Rotate by String: " + coilString);
            // Only the first two characters are read, as decimal digits. A string shorter than two
            // characters makes Substring throw, and a non-digit makes Convert.ToByte throw;
            // neither exception is caught here.
            byte bTens = Convert.ToByte(coilString.Substring(0, 1));
            byte bOnes = Convert.ToByte(coilString.Substring(1, 1));

            // A ones digit of 0 counts as position 10 of the previous tens group, so "20" becomes
            // tens 1 and ones 10.
            if (bOnes == 0)
            {
                bOnes = 10;
                bTens = (byte)(bTens - 1);
            }

            // Tens go into the high nibble and ones into the low nibble: "11" gives 1*16+1 = 0x11
            // and "20" gives 1*16+10 = 0x1A. For "00", bTens wraps to 255 and Convert.ToByte
            // throws OverflowException.
            byte selectionByte = Convert.ToByte((bTens * 16) + bOnes);

            RotateCoil(selectionByte);

        }

		public void RotateCoil(byte coil)
		{
			byte slaveCode = 0x30;	// Code for Elevator
			Int32 lngTxBytes = 0;
			Int32 lngRxBytes = 0;
			Int32 ipcBytesRead = 0;
			Int32 ipcBytesWritten = 0;
			byte[] comBuffer = new byte[256];

			Log.Info(string.Format("Spinning Coil: {0:x}", coil));

			// Send Rotate Command
			byte[] spinBuffer = { 0x35, 0x00, 0x06, 0x13, 0x00 }; // checksum is appended by SendCommand
			spinBuffer[1] = slaveCode;
			spinBuffer[4] = coil;
			SendCommand(spinBuffer);

            // put a delay in to allow the VMC to return a response.
            Thread.Sleep(50);

			// Read Response
			// Scan IPC buffer to see if any data is available.
			_ftStatus = FT_GetStatus(_ipcHandle, ref lngRxBytes, ref lngTxBytes, ref ipcBytesRead);
			// Get data from buffer.
			_ftStatus = FT_Read_Bytes(_ipcHandle, ref comBuffer[0], lngRxBytes, ref ipcBytesWritten);
			// Only the read status is checked, so a read that returns no bytes still reaches
			// ProcessIpcResponse; there, the zero first byte stops parsing at once.
			if (_ftStatus == FT_OK)
			{
				ProcessIpcResponse(comBuffer);
			}
			else
			{
				Log.Error("Spin Motor Failed");
			}
		}

        public bool WaitForDropSensor(int timeout)
        {
            Log.Info("WaitForDropSensor()");
            bool bDropSensorFired;

            // The sensor is checked before each 200 ms sleep and once more when i reaches timeout.
            // With timeout 1000 it is checked at i = 0, 200, ..., 1000, which is six checks and
            // five sleeps; with timeout 0 it is checked once. Each check also waits 50 ms inside
            // CheckDropSensor.
            for (int i = 0; !(bDropSensorFired = CheckDropSensor()) && i < timeout; i += 200)
            {
                Thread.Sleep(200);
            }
            return bDropSensorFired;
        }

		private bool CheckDropSensor()
		{
			Log.Info("CheckDropSensor()");
			byte slaveCode = 0x30;	// controller index
			Int32 lngTxBytes = 0;
			Int32 lngRxBytes = 0;
			Int32 ipcBytesRead = 0;
			Int32 ipcBytesWritten = 0;
			byte[] comBuffer = new byte[256];


			Log.Info("CheckDropSensor()");

			// The length byte 5 covers header, slave, length, command 0x15 and the checksum that
			// SendCommand appends.
			byte[] ipcMessage = { 0x35, 0x00, 0x05, 0x15 };
			ipcMessage[1] = slaveCode;
			SendCommand(ipcMessage);
			Thread.Sleep(50);
			_ftStatus = FT_GetStatus(_ipcHandle, ref lngRxBytes, ref lngTxBytes, ref ipcBytesRead);
			_ftStatus = FT_Read_Bytes(_ipcHandle, ref comBuffer[0], lngRxBytes, ref ipcBytesWritten);
			if (_ftStatus == FT_OK)
			{
				ProcessIpcResponse(comBuffer);
			}
			else
			{
				Log.Info("Drop Sensor Scan Failed");
			}

			// Returns the flag as ProcessIpcResponse left it. If the read failed or no 0x15 reply
			// was parsed, this is the result of an earlier check.
			return _bDropSensorFired;
		}

		public void EnableDropSensor(bool bEnabled)
		{
			// This command goes to a different slave code from the coil and sensor queries.
			byte slaveCode = 0x26;	// controller index
			Int32 lngTxBytes = 0;
			Int32 lngRxBytes = 0;
			Int32 ipcBytesRead = 0;
			Int32 ipcBytesWritten = 0;
			byte[] comBuffer = new byte[256];
			byte[] ipcMessage;

			if (bEnabled == true)
			{
				Log.Info("  Turn Drop Sensor on: ");
				// The data byte is 0xFF to switch on and 0x00 to switch off.
				ipcMessage = new byte[] { 0x35, 0x00, 0x06, 0x11, 0xFF };
				ipcMessage[1] = slaveCode;
                SendCommand(ipcMessage);
				Thread.Sleep(500);			// Wait a few secs for all the associated operations 
											// for the relay command to finish.
			}
			else
			{

				Log.Info("  Turn Drop Sensor off: ");
				Thread.Sleep(100);			// Wait a few secs for all the associated operations 
											// for the relay command to finish.
				ipcMessage = new byte[] { 0x35, 0x00, 0x06, 0x11, 0x00 };
				ipcMessage[1] = slaveCode;
				SendCommand(ipcMessage);
				Thread.Sleep(100);			// Wait a few secs for all the associated operations 
											// for the relay command to finish.

			}
			
			// The reply here is only checked for read status and is not parsed, so it never
			// changes _bDropSensorFired.
			_ftStatus = FT_GetStatus(_ipcHandle, ref lngRxBytes, ref lngTxBytes, ref ipcBytesRead);
			_ftStatus = FT_Read_Bytes(_ipcHandle, ref comBuffer[0], lngRxBytes, ref ipcBytesWritten);
			Log.Info(_ftStatus == FT_OK ? "Got a response" : "Set Relay Failed");
		}

		private void ProcessIpcResponse(byte[] messageBuffer)
		{
			try
			{
				lock (_processIpcResponseLock)
				{
					// index is the offset where the current frame starts inside messageBuffer.
					int index = 0;
					// start by reading first "Master Command Header" starting at byte 0
					// Each comand must have at least:
					//  - Master Command Header (1 byte) 0x35 always
					//  - Slave Address (1 byte)
					//  - Length
					//  - Remoted Command
					//  - Checksum (1 byte)
					while (messageBuffer[index] == 0x35)
					{
						// The length byte counts every byte of the frame, including header and
						// checksum, so the checksum sits at index+length-1 and the next frame
						// starts at index+length.
						var ipcMsgLength = messageBuffer[index + 2];
						var ipcMsgType = messageBuffer[index + 3];
						// The frame is copied to offset 0 so that CalculateCheckSum and
						// DumpIpcMessage can read its length at fixed position 2.
						var message = new byte[1024];
						var ipcMsgCheckSum = messageBuffer[index + ipcMsgLength - 1];

						// Copy Data to new buffer for length of length
						Array.Copy(messageBuffer, index, message, 0, ipcMsgLength);

						// A checksum mismatch abandons everything left in the buffer, including
						// any frames after this one.
						if (ipcMsgCheckSum != CalculateCheckSum(message))
						{
							Log.Info(string.Format("Checksum Failed for Message Type {0:x}", ipcMsgType));
							DumpIpcMessage("  Message Content", message);

							if(ipcMsgType == 0x22)
							{
								Log.Info("Ox22 Debug:");
								Log.Info(string.Format("CMD:{0:x} | Length:{1} | index:{2}", ipcMsgType, ipcMsgLength, index));
							}
							return;
						}
						else if (ipcMsgLength == 0)
						{
							Log.Info("Zero length message. Dumping Buffer");
							return;
						}
						else
						{
							// index moves past this frame before it is dispatched, so the next
							// loop pass reads the frame that follows.
							index += ipcMsgLength;

							switch (ipcMsgType)
							{
								case 0x00:  // Ack
									Log.Info(string.Format("Received ACK from Controller {0:x}", message[1]));
									break;
								case 0x15://drop sensor new firmware
									Log.Info(string.Format("Received Drop Sensor result from Controller {0:x}", message[1]));
									DumpIpcMessage("  Message Content", message);

									_bDropSensorFired = false;
									// Bytes 4 through 7 follow header, slave, length and type; if
									// any of them is nonzero the sensor counts as fired. For
									// example, data 00 00 01 00 sets the flag.
									for (int i = 4; i < 8; i++)
									{
										if(message[i] > 0x00)
										{
											_bDropSensorFired = true;
											break;
										}
									}

									Log.Info((_bDropSensorFired == true) ? "Drop Sensor fired!" : "Nada");
									break;
								// An unknown type stops parsing, and any frames after it are not
								// read.
								default:
									Log.Info(string.Format("Unknown Message Type {0:x}. Dumping Buffer", ipcMsgType));
									DumpIpcMessage("  Message Content", message);
									return;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Caught Exception in ProcessIPCResponse: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// XORs bytes 0 through message[2]-2, that is, every byte before the checksum, matching
		/// SendCommand. For the frame 35 30 05 15: 0x35^0x30 = 0x05, 0x05^0x05 = 0x00, and
		/// 0x00^0x15 gives checksum 0x15.
		/// </summary>
		private byte CalculateCheckSum(byte[] message)
		{
			int checkSum = 0;
			int i;

			for (i = 0; i < (message[2] - 1); i++)
			{
				checkSum = checkSum ^ message[i];
			}
			return (byte)(checkSum);
		}

		private void DumpIpcMessage(string header, byte[] message)
		{
			// Prints as many bytes as the frame's own length byte says, in hex.
			byte messageLength = message[2];
			string error = header + ":";
			for (int i = 0; i < messageLength; i++)
			{
				error += string.Format(" {0:x}", message[i]);
			}
			Log.Info(error);
		}
        
        /// <summary>
        /// Precondition: dataBuffer[2] must equal dataBuffer.Length + 1, because the length byte
        /// counts the checksum that is added here.
        /// </summary>
        private void SendCommand(byte[] dataBuffer)
        {
            int lenCounter;
            int checkSum = 0x00;
            int ipcBytesWritten = 0;

            // Calculate Checksum
            for (lenCounter = 0; lenCounter < (dataBuffer[2] - 1); lenCounter++)
            {
                checkSum ^= dataBuffer[lenCounter];
            }
            // Array.Resize makes a one-byte-longer copy in this local variable, so the caller's
            // array is left unchanged. The loop leaves lenCounter at dataBuffer[2]-1, which is the
            // new last index when the precondition holds.
            Array.Resize<byte>(ref dataBuffer, dataBuffer.Length + 1);
            dataBuffer[lenCounter] = (byte)checkSum;

            // Send message
            FT_WriteByte(this._ipcHandle, ref dataBuffer[0], dataBuffer[2], ref ipcBytesWritten);


        }
	}
}
