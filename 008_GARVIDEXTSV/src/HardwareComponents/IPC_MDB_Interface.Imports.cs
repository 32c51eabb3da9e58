/*
 * Declares P/Invoke bindings into FTD2XX.DLL for the partial class. They cover device listing and
 * opening, serial line setup, raw reads and writes, modem lines and status queries. Each binding
 * returns the native status code as an Int32, which callers compare with FT_OK, and device handles
 * are carried as Int32. Two native exports, FT_ListDevices and FT_Read, are each bound twice under
 * different managed names and parameter types, so one entry point can be called with whichever
 * argument shape a call site needs; FT_Write is likewise bound in a string form and a byte form.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
// ReSharper disable CheckNamespace

namespace GARVIDEX.TSV.HardwareComponents
{
    public partial class IPC_MDB_Interface
    {
        #region Imports

        /// <summary>
        /// CharSet.Ansi marshals the StringBuilder as a single-byte buffer that the native side
        /// fills. The constructor passes FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION, so arg1 is a
        /// device index and arg2 receives that device's description, within the builder's
        /// 256-character capacity.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_ListDevices", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_ListDevices(Int32 arg1, StringBuilder arg2, Int32 dwFlags);


        /// <summary>
        /// Binds the same FT_ListDevices export a second time. With FT_LIST_BY_NUMBER_ONLY the
        /// native call writes the device count through arg1, which is why arg1 is passed by ref;
        /// the constructor passes null for arg2.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_ListDevices", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_GetNumDevices(ref Int32 arg1, string arg2, Int32 dwFlags);

        /// <summary>
        /// Takes a device number and returns the opened handle through lngHandle.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Open", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_Open(Int16 intDeviceNumber, ref Int32 lngHandle);

        /// <summary>
        /// arg2 chooses how arg1 is matched. The constructor passes FT_OPEN_BY_DESCRIPTION, so the
        /// builder's text must equal a device description, and the handle comes back through
        /// lngHandle.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_OpenEx", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_OpenEx(StringBuilder arg1, Int32 arg2, ref Int32 lngHandle);

        /// <summary>
        /// Releases a handle obtained from FT_OpenEx; the constructor calls it only when setting
        /// the baud rate fails.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Close", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_Close(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Read", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_Read(Int32 lngHandle, string lpszBuffer, Int32 lngBufferSize, ref Int32 lngBytesReturned);

        /// <summary>
        /// Passing ref buffer[0] hands native code the address of the first array element, so bytes
        /// land directly in the caller's byte array. lngBufferSize must not exceed the array
        /// length, and lngBytesReturned reports how many bytes arrived.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Read", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_Read_Bytes(Int32 lngHandle, ref byte lpvBuffer, int lngBufferSize, ref Int32 lngBytesReturned);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Write", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_Write(Int32 lngHandle, string lpszBuffer, Int32 lngBufferSize, ref Int32 lngBytesWritten);

        /// <summary>
        /// Byte form of FT_Write, used by SendCommand. It passes the frame's first byte by ref,
        /// writes lngBufferSize bytes from there, and reports the count actually sent in
        /// lngBytesWritten.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Write", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_WriteByte(Int32 lngHandle, ref byte lpszBuffer, Int32 lngBufferSize, ref Int32 lngBytesWritten);

        /// <summary>
        /// Rate in bits per second; the constructor sets 19200.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetBaudRate", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetBaudRate(Int32 lngHandle, Int32 lngBaudRate);

        /// <summary>
        /// The three bytes take the FT_BITS_*, FT_STOP_BITS_* and FT_PARITY_* constants, which are
        /// narrowed from Int16 at the call site.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetDataCharacteristics", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetDataCharacteristics(Int32 lngHandle, byte byWordLength, byte byStopBits, byte byParity);

        /// <summary>
        /// intFlowControl takes one of the FT_FLOW_* values. The Xon and Xoff characters apply only
        /// with FT_FLOW_XON_XOFF, so the constructor passes 0 for both.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetFlowControl", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetFlowControl(Int32 lngHandle, Int16 intFlowControl, byte byXonChar, byte byXoffChar);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetDtr", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetDtr(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_ClrDtr", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_ClrDtr(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetRts", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetRts(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_ClrRts", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_ClrRts(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_GetModemStatus", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_GetModemStatus(Int32 lngHandle, ref Int32 lngModemStatus);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetChars", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetChars(Int32 lngHandle, byte byEventChar, byte byEventCharEnabled, byte byErrorChar, byte byErrorCharEnabled);

        /// <summary>
        /// lngMask takes the FT_PURGE_RX and FT_PURGE_TX bits, which can be ORed together.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_Purge", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_Purge(Int32 lngHandle, Int32 lngMask);

        /// <summary>
        /// Both timeouts are in milliseconds; the constructor gives reads 10000 and writes 0.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetTimeouts", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetTimeouts(Int32 lngHandle, Int32 lngReadTimeout, Int32 lngWriteTimeout);

        /// <summary>
        /// Reports through lngRxBytes how many received bytes are queued.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_GetQueueStatus", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_GetQueueStatus(Int32 lngHandle, ref Int32 lngRxBytes);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetBreakOn", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetBreakOn(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetBreakOff", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetBreakOff(Int32 lngHandle);

        /// <summary>
        /// Reports bytes waiting in the receive queue, bytes pending transmission and an event
        /// bitmask. The read paths use only the receive count, to size the FT_Read_Bytes call that
        /// follows.
        /// </summary>
        [DllImport("FTD2XX.DLL", EntryPoint = "FT_GetStatus", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_GetStatus(Int32 lngHandle, ref Int32 lngRxBytes, ref Int32 lngTxBytes, ref Int32 lngEventsDWord);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetEventNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetEventNotification(Int32 lngHandle, Int32 dwEventMask, Int32 pVoid);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_ResetDevice", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_ResetDevice(Int32 lngHandle);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_GetBitMode", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_GetBitMode(Int32 lngHandle, ref Int32 intData);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetBitMode", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetBitMode(Int32 lngHandle, byte intMask, byte intMode);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_SetLatencyTimer", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_SetLatencyTimer(Int32 handleRenamed, byte pucTimer);

        [DllImport("FTD2XX.DLL", EntryPoint = "FT_GetLatencyTimer", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi,
            ExactSpelling = true, PreserveSig = true, SetLastError = true)]
        static extern Int32 FT_GetLatencyTimer(Int32 handleRenamed, ref Int32 ucTimer);

        #endregion Imports
    }
}
