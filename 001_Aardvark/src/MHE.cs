using System;
using System.Runtime.InteropServices;

namespace Aardvark
{
    /// <summary>
    /// The blocks Imhei passes to the money-handling library. Both are formatted classes of blittable
    /// fields, laid out as the Linux driver's blocks, so the marshaller pins them and the native
    /// side fills them in place.
    /// </summary>
    public static class MHE
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Event
        {
            public int EventCode;
            public int RawEvent;
            public int DispenserEvent;
            public int Index;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Dispenser
        {
            public int Unit;
            public int Status;
            public int InterfaceNumber;
            public int UnitAddress;
            public int Value;
            public int Count;
            public int Inhibit;
            public int NotesToDump;
            public int CoinCount;
            public int CoinCountStatus;
            public int SerialNumber;
            public IntPtr Description;
        }

        public static class Barcode
        {
            /// <summary>
            /// The native print status; no caller names a value.
            /// </summary>
            public enum PrintStatus
            {
            }
        }
    }
}
