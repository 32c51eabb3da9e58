using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;

using GARVIDEX.TSV.DatabaseComponents;
using log4net;
using log4net.Core;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Base for the USB relay board driver. Holds the native entry points, the open board handles
    /// and the polling helpers that subclasses build on.
    /// </summary>
    public class ADUBase
    {
        protected readonly IAVTLog log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Index into a two-element relay coordinate array. The first element is the row relay and
        /// the second is the column relay.
        /// </summary>
        protected const uint KEY_MATRIX_ROW_NDX = 0;
        protected const uint KEY_MATRIX_COL_NDX = 1;

        protected bool _initialized = false;
        protected bool _lastDoorOpen = false;

        /// <summary>
        /// Maps a keypad character to the pair of relays that must both be closed to press that
        /// key. Lookup throws KeyNotFoundException for any character not seeded.
        /// </summary>
        protected Dictionary<char, char[]> mapKeyCode2RelayCoord = new Dictionary<char, char[]>();

        public const int INVALID_HANDLE_VALUE = -1;

        [DllImport("aduhid.dll", EntryPoint="OpenAduDeviceBySerialNumber")]
        public static extern IntPtr OpenAduDeviceBySerialNumberDLL(string sSerialNumber, int iTimeout);

        [DllImport("aduhid.dll", EntryPoint="OpenAduDeviceByProductId")]
        public static extern IntPtr OpenAduDeviceByProductIdDLL(int iProductID, int iTimeout);

        [DllImport("aduhid.dll", EntryPoint="CloseAduDevice")]
        public static extern void CloseAduDeviceDLL(IntPtr hFile);

        [DllImport("aduhid.dll", SetLastError=true, EntryPoint="WriteAduDevice")]
        public static extern int WriteAduDeviceDLL(IntPtr hFile, [MarshalAs(UnmanagedType.LPStr)] string lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, int iTimeout);

        [DllImport("aduhid.dll", SetLastError=true, EntryPoint="ReadAduDevice")]
        public static extern int ReadAduDeviceDLL(IntPtr hFile, StringBuilder lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, int iTimeout);

        /// <summary>
        /// Out targets for the byte counts reported by the write calls. They are shared fields, so
        /// concurrent callers overwrite each other's counts.
        /// </summary>
        protected int uiWritten1 = 0, uiWritten2 = 0;
        protected IntPtr hAdu4Pin;
        /// <summary>
        /// Handle used for every keypad, lock and sensor command. It is IntPtr.Zero until Enable
        /// succeeds.
        /// </summary>
        protected IntPtr hAdu8Pin;
        protected int deviceReturnCode;

        public ADUBase()
        {
            // Loads log4net configuration from the application config each time an instance is
            // built.
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Determines whether a drop has occurred by polling the drop sensor on ADU-8PIN board
        /// Polling pattern = x number of times in y millisec interval
        /// </summary>
        /// <param name="timeout">milliseconds to wait</param>
        /// <returns>true if drop</returns>
        public bool WaitForDropSensor(int timeout)
        {
            // Integer division sets the attempt count, for example 3000 ms gives 30 reads of input
            // pin 5 spaced 100 ms apart. A timeout under 100 gives zero reads and always returns
            // false.
            bool dropSensorStatus = checkInputStatus(5, timeout/100, 100); // timeout/100 attempts in 100 ms intervals

            return dropSensorStatus;
        }

        public void SetDoorLock(bool lockDoor)
        {
            // Each branch closes a relay, holds it for six seconds, then opens it again. The
            // caller's thread blocks for the whole pulse. Relay 7 is used to lock and relay 6 to
            // unlock.
            if (lockDoor)
            {
                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  "sk7",
                                                  3,
                                                  out uiWritten1,
                                                  500);
                System.Threading.Thread.Sleep(6000);
                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  "rk7",
                                                  3,
                                                  out uiWritten1,
                                                  500);
            }
            else
            {
                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  "sk6",
                                                  3,
                                                  out uiWritten1,
                                                  500);

                System.Threading.Thread.Sleep(6000);

                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  "rk6",
                                                  3,
                                                  out uiWritten1,
                                                  500);

            }

        }

        /// <summary>
        /// checks whether a switch (door or drop sensor) is open with polling
        /// this function returns true as soon as the input is triggered in one of the x number of polls
        /// </summary>
        /// <param name="pinNo">input pin; below 4 = OptoA, otherwise OptoB (pinNo - 4)</param>
        /// <param name="numReads">x number of polls</param>
        /// <param name="readDelay">interval between polls</param>
        /// <returns>status</returns>
        private bool checkInputStatus(int pinNo, int numReads, int readDelay)
        {
            bool inputIsOpen = false;
            int writeBuffLen = 0;
            int readBuffLen = 0;
           
            // Stops at the first poll that reads 1, so an open input returns well before numReads
            // polls are used up.
            for (int i = 0; (i < numReads) && inputIsOpen == false; i++)
            {
                writeBuffLen = 4;

                string relayCmdStr = "RP";
                // Pins 0 to 3 map to the A input bank (pin 2 gives "RPA2"). Pins 4 and up map to
                // the B bank with 4 subtracted (pin 5 gives "RPB1").
                if (pinNo < 4)
                    relayCmdStr += "A" + pinNo;
                else
                    relayCmdStr += "B" + (pinNo - 4);

                // send command
                deviceReturnCode = WriteAduDevice(hAdu8Pin,
                                                  relayCmdStr,
                                                  writeBuffLen,
                                                  out uiWritten1,
                                                  500);

                //out parameters for read
                readBuffLen = 0;

                //in parameters for read
                readBuffLen = (int)7;

                //gets data back from read command
                StringBuilder lpRBuffer = new StringBuilder(8);

                // The reply is expected to be an ASCII number of up to 7 characters, so the buffer
                // holds one extra character for the terminator.
                deviceReturnCode = ReadAduDevice(hAdu8Pin,
                                  lpRBuffer,
                                  readBuffLen,
                                  out readBuffLen,
                                  500);

                // Convert.ToInt32 throws FormatException on an empty or non-numeric reply. The
                // exception is not caught here, so it goes to the caller of WaitForDropSensor.
                if (Convert.ToInt32(lpRBuffer.ToString()) == 1)
                    inputIsOpen = true;

                // The sleep also runs after the final or triggering poll, so each call lasts at
                // least one readDelay.
                System.Threading.Thread.Sleep(readDelay);
            }

            return inputIsOpen;
        }



        /// <summary>
        /// Passes OpenUsbDeviceBySerialNumber call to serialized dll call.
        /// Serialization required since ISA and ADU share same resources
        /// </summary>
        /// <param name="sSerialNumber">serial number of adu</param>
        /// <param name="iTimeout">request time out</param>
        /// <returns>handle to ADU connection</returns>
        protected IntPtr OpenAduDeviceBySerialNumber(string sSerialNumber, int iTimeout)
        {
            return OpenAduDeviceBySerialNumberDLL(sSerialNumber, iTimeout);
        }

        /// <summary>
        /// Passes OpenAduDeviceByProductId call to serialized dll call.
        /// Serialization required since ISA and ADU share same resources
        /// </summary>
        /// <param name="iProductID">product id of adu</param>
        /// <param name="iTimeout">request time out</param>
        /// <returns>handle to ADU connection</returns>
        protected IntPtr OpenAduDeviceByProductId(int iProductID, int iTimeout)
        {
            return OpenAduDeviceByProductIdDLL(iProductID, iTimeout);
        }

        /// <summary>
        /// Passes CloseUsbDevice call to serialized dll call.
        /// Serializationm required since ISA and ADU share same resources
        /// </summary>
        /// <param name="hFile">handle to ADU</param>
        protected void CloseAduDevice(IntPtr hFile)
        {
            CloseAduDeviceDLL(hFile);
        }

        /// <summary>
        /// Passes WriteUsbDevice to serialized dll call.
        /// Serializationm required since ISA and ADU share same resources
        /// </summary>
        /// <param name="hFile">handle to ADU</param>
        /// <param name="lpBuffer">buffer to fill with parameters - IN variable</param>
        /// <param name="nNumberOfBytesToWrite">buffer size - IN variable</param>
        /// <param name="lpNumberOfBytesWritten">number of bytes sent - OUT variable</param>
        /// <param name="iTimeout">call timeout</param>
        /// <returns>non-zero on success; throws on failure</returns>
        protected int WriteAduDevice(IntPtr hFile, [MarshalAs(UnmanagedType.LPStr)] string lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, int iTimeout)
        {
            lpNumberOfBytesWritten = 0;
            // The out count is reset before the call so the exception message below shows 0, not a
            // stale value, if the native call fails.
            int retVal = WriteAduDeviceDLL(hFile, lpBuffer, nNumberOfBytesToWrite, out lpNumberOfBytesWritten, iTimeout);
            // The native call reports failure as 0. It is turned into an exception so callers
            // cannot carry on after an unsent relay command. GetLastWin32Error is valid here
            // because the import sets SetLastError.
            if (retVal == 0)
                throw new Exception(String.Format("Failed WriteAduDeviceDLL(hFile = {0}, lpBuffer = {1}, nNumberOfBytesToWrite = {2}, lpNumberOfBytesWritten = {3}, iTimeout = {4}), GetLastWin32Error = {5}", hFile, lpBuffer, nNumberOfBytesToWrite, lpNumberOfBytesWritten, iTimeout, Marshal.GetLastWin32Error()), new System.ComponentModel.Win32Exception());
            return retVal;
        }

        /// <summary>
        /// Passes ReadUsbDevice call to serialized dll call.
        /// Serializationm required since ISA and ADU share same resources
        /// </summary>
        /// <param name="hFile">handle to ADU</param>
        /// <param name="lpBuffer">buffer to fill with return parameters - OUT variable</param>
        /// <param name="nNumberOfBytesToRead">buffer size - IN variable</param>
        /// <param name="lpNumberOfBytesRead">bytes received - OUT variable</param>
        /// <param name="iTimeout">call timeout</param>
        /// <returns>non-zero on success; throws on failure</returns>
        protected int ReadAduDevice(IntPtr hFile, StringBuilder lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, int iTimeout)
        {
            lpNumberOfBytesRead = 0;
            int retVal = ReadAduDeviceDLL(hFile, lpBuffer, nNumberOfBytesToRead, out lpNumberOfBytesRead, iTimeout);
            // Same failure rule as the write: a return of 0 throws. Callers never see a partial or
            // failed read as a return value.
            if (retVal == 0)
                throw new Exception(String.Format("Failed ReadAduDeviceDLL(hFile = {0}, lpBuffer = {1}, nNumberOfBytesToRead= {2}, lpNumberOfBytesRead = {3}, iTimeout = {4}", hFile, lpBuffer, nNumberOfBytesToRead, lpNumberOfBytesRead, iTimeout), new System.ComponentModel.Win32Exception());
            return retVal;
        }

    }
}
