/*
 * Binds a native library, aesimhei.dll, to C# by P/Invoke, with constants for interface versions,
 * payout results, packed device identifiers and acceptor status bits. Each extern maps to a
 * decorated stdcall entry point whose "@N" suffix gives the bytes of arguments pushed. OpenMHE is
 * the one managed wrapper: it opens the interface at the version this binding targets. Every other
 * method is called directly and passes the native result back unchanged. Data crosses the boundary
 * as plain integers, raw IntPtr buffers the caller allocates, char arrays copied in and out, and
 * MHE class instances whose copy direction is set per method.
 */
using System;
using System.Runtime.InteropServices;

namespace Aardvark
{
    public class Imhei
    {
        /// <summary>
        /// The two version words differ only in the low 16 bits, 0x0001 versus 0x0002, so a plain
        /// numeric comparison orders them.
        /// </summary>
        public const uint ORIGINAL_VERSION = 0x00010001;
        public const uint DISPENSER_UPDATE = 0x00010002;
        /// <summary>
        /// OpenMHE sends this alias, so pointing it at another version constant changes the version
        /// that every open call requests.
        /// </summary>
        public const uint INTERFACE_VERSION = DISPENSER_UPDATE;

        public const int MAX_DISPENSERS = 16;

        /// <summary>
        /// Success and progress are the only non-negative members: 0 while paying and 1 when done.
        /// Every other member is negative, so a check of "status &lt; 0" catches all of the listed
        /// failures.
        /// </summary>
        public enum PayStatus
        {
            PAY_ONGOING = 0,
            PAY_FINISHED = 1,
            PAY_EMPTY = -1,
            PAY_JAMMED = -2,
            PAY_US = -3,
            PAY_FRAUD = -4,
            PAY_FAILED_BLOCKED = -5,
            PAY_NO_HOPPER = -6,
            PAY_INHIBITED = -7,
            PAY_SECURITY_FAIL = -8,
            PAY_HOPPER_RESET = -9,
            PAY_NOT_EXACT = -10,
            PAY_GHOST = -11
        }

        /// <summary>
        /// Packs an identifier into four byte fields selected by the masks: device kind in bits
        /// 24-31, interface in 16-23, maker in 8-15 and specific model in 0-7. Composites use +
        /// rather than |. Each addend fits its own byte and the specific values stay below 0x100,
        /// so no carry crosses a field and the sum equals a bitwise OR.
        /// </summary>
        public class DeviceIdentity
        {
            public const uint DP_GENERIC_MASK = 0xff000000;
            public const uint DP_COIN_ACCEPT_DEVICE = 0x02000000;
            public const uint DP_NOTE_ACCEPT_DEVICE = 0x12000000;
            public const uint DP_CARD_ACCEPT_DEVICE = 0x22000000;
            public const uint DP_COIN_PAYOUT_DEVICE = 0x01000000;

            public const uint DP_INTERFACE_MASK = 0x00ff0000;
            public const uint DP_INTERFACE_UNIT = 0x00000000;
            public const uint DP_ONBOARD_PARALLEL_INTERFACE = 0x00010000;
            public const uint DP_CCTALK_INTERFACE = 0x00020000;
            public const uint DP_SSP_INTERFACE = 0x00030000;
            public const uint DP_HII_INTERFACE = 0x00040000;
            public const uint DP_ARDAC_INTERFACE = 0x00050000;
            public const uint DP_JCM_INTERFACE = 0x00060000;
            public const uint DP_GPT_INTERFACE = 0x00070000;
            public const uint DP_MDB_INTERFACE = 0x00080000;
            /// <summary>
            /// Has the same value as DP_MDB_INTERFACE, so the two compare equal. A C# switch cannot
            /// list both as case labels, because the compiler rejects duplicate constant cases.
            /// </summary>
            public const uint DP_MDB_LEVEL_3_INTERFACE = 0x00080000;
            public const uint DP_MDB_LEVEL_2_INTERFACE = 0x00090000;

            /// <summary>
            /// Example: 0x12000000 + 0x00060000 = 0x12060000, with the maker and specific-model
            /// bytes left at zero.
            /// </summary>
            public const uint DP_ID003_NOTE = (DP_NOTE_ACCEPT_DEVICE + DP_JCM_INTERFACE);
            public const uint DP_MDB_LEVEL_2 = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_2_INTERFACE);
            public const uint DP_MDB_LEVEL_3 = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE);
            public const uint DP_MDB_LEVEL_2_TUBE = (DP_COIN_PAYOUT_DEVICE + DP_MDB_LEVEL_2_INTERFACE);
            public const uint DP_MDB_TYPE_3_PAYOUT = (DP_COIN_PAYOUT_DEVICE + DP_MDB_LEVEL_3_INTERFACE);
            public const uint DP_MDB_BILL = (DP_NOTE_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE);

            /// <summary>
            /// Written as a literal rather than a sum. Split by the masks it gives kind 0x01,
            /// interface 0x02, maker 0x00 and specific model 0xFF.
            /// </summary>
            public const uint DP_CC_GHOST_HOPPER = 0x010200FF;

            public const uint DP_MANUFACTURER_MASK = 0x0000ff00;
            public const uint DP_MANU_UNKNOWN = 0x00000000;
            public const uint DP_MANU_MONEY_CONTROLS = 0x00000100;
            public const uint DP_MANU_INNOVATIVE_TECH = 0x00000200;
            public const uint DP_MANU_MARS_ELECTRONICS = 0x00000300;
            public const uint DP_MANU_AZKOYEN = 0x00000400;
            public const uint DP_MANU_NRI = 0x00000500;
            public const uint DP_MANU_ICT = 0x00000600;
            public const uint DP_MANU_JCM = 0x00000700;
            public const uint DP_MANU_GPT = 0x00000800;
            public const uint DP_MANU_COINCO = 0x00000900;
            public const uint DP_MANU_ASAHI_SEIKO = 0x00000A00;

            public const uint DP_SPECIFIC_DEVICE_MASK = 0x000000FF;

            /// <summary>
            /// Example: 0x01000000 + 0x00020000 + 0x00000100 + 1 = 0x01020101, so masking with
            /// DP_SPECIFIC_DEVICE_MASK gives 1.
            /// </summary>
            public const uint DP_MCL_SCH2 = (DP_COIN_PAYOUT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 1);
            public const uint DP_MCL_SUH1 = (DP_COIN_PAYOUT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 2);
            public const uint DP_MCL_SCH3 = (DP_COIN_PAYOUT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 3);
            /// <summary>
            /// Specific numbers repeat within a maker. This value and DP_MCL_SUH1 both end in 2 and
            /// differ only in the kind byte (0x02 versus 0x01), so identify a device by the whole
            /// value, not by its low byte alone.
            /// </summary>
            public const uint DP_MCL_SR3 = (DP_COIN_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 2);
            public const uint DP_MCL_SR5 = (DP_COIN_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 3);
            public const uint DP_MCL_CONDOR = (DP_COIN_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 6);
            public const uint DP_MCL_LUMINA = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 5);
            public const uint DP_MCL_7200 = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_MONEY_CONTROLS + 6);
            public const uint DP_MCL_WACS = (DP_NOTE_ACCEPT_DEVICE + DP_ARDAC_INTERFACE + DP_MANU_MONEY_CONTROLS + 1);
            public const uint DP_MCL_ARDAC = (DP_NOTE_ACCEPT_DEVICE + DP_JCM_INTERFACE + DP_MANU_MONEY_CONTROLS + 1);

            public const uint DP_COINCO_MDB = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_COINCO + 0);
            public const uint DP_COINCO_VORTEX = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_COINCO + 1);
            public const uint DP_COINCO_GLOBAL = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_COINCO + 2);
            public const uint DP_COINCO_MDB_BILL = (DP_NOTE_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_COINCO + 0);
            public const uint DP_COINCO_BILLPRO = (DP_NOTE_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_COINCO + 1);

            public const uint DP_AZK_HOPPER = (DP_COIN_PAYOUT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_AZKOYEN + 0);
            public const uint DP_AZK_MDB = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_AZKOYEN + 0);

            public const uint DP_MARS_CASHFLOW_126 = (DP_COIN_ACCEPT_DEVICE + DP_HII_INTERFACE + DP_MANU_MARS_ELECTRONICS + 1);
            public const uint DP_MARS_CASHFLOW_9500 = (DP_COIN_ACCEPT_DEVICE + DP_HII_INTERFACE + DP_MANU_MARS_ELECTRONICS + 2);
            public const uint DP_MARS_MDB = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_MARS_ELECTRONICS + 0);
            /// <summary>
            /// Shares specific model 1 and the maker byte with DP_MARS_CASHFLOW_126 and differs
            /// only in the interface byte: 0x08 here, 0x04 there, giving 0x02080301 versus
            /// 0x02040301.
            /// </summary>
            public const uint DP_MARS_CASHFLOW_690 = (DP_COIN_ACCEPT_DEVICE + DP_MDB_LEVEL_3_INTERFACE + DP_MANU_MARS_ELECTRONICS + 1);

            public const uint DP_INNOV_NV4 = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_INNOVATIVE_TECH + 4);
            public const uint DP_INNOV_NV7 = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_INNOVATIVE_TECH + 7);
            public const uint DP_INNOV_NV8 = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_INNOVATIVE_TECH + 8);
            public const uint DP_INNOV_NV9 = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_INNOVATIVE_TECH + 9);
            public const uint DP_INNOV_NV10 = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_INNOVATIVE_TECH + 10);

            public const uint DP_NRI_G40 = (DP_COIN_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_NRI + 1);

            public const uint DP_ICT_U85 = (DP_COIN_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_ICT + 1);

            public const uint DP_JCM_CC_EBA = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_JCM + 0);
            public const uint DP_JCM_CC_WBA = (DP_NOTE_ACCEPT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_JCM + 1);
            public const uint DP_JCM_NOTE = (DP_NOTE_ACCEPT_DEVICE + DP_JCM_INTERFACE + DP_MANU_JCM + 0);

            public const uint DP_GPT_NOTE = (DP_NOTE_ACCEPT_DEVICE + DP_GPT_INTERFACE + DP_MANU_GPT + 0);

            public const uint DP_AS_WH2 = (DP_COIN_PAYOUT_DEVICE + DP_CCTALK_INTERFACE + DP_MANU_ASAHI_SEIKO + 0);
        }

        /// <summary>
        /// Single-bit flags that can be combined and tested with &amp;. ACCEPTOR_MASK spans all 16
        /// bits of a ushort, so "value &amp; ACCEPTOR_MASK" keeps every flag.
        /// </summary>
        public class AcceptorStatus
        {
            public const ushort ACCEPTOR_MASK = 0xFFFF;
            public const ushort ACCEPTOR_DEAD = 0x0001;
            public const ushort ACCEPTOR_DISABLED = 0x0004;
            public const ushort ACCEPTOR_INHIBIT = 0x0008;
            public const ushort ACCEPTOR_FRAUD = 0x0010;
            public const ushort ACCEPTOR_BUSY = 0x0020;
            public const ushort ACCEPTOR_FAULT = 0x0040;
        }

        [DllImport("aesimhei.dll", EntryPoint = "_OpenMHEVersion@4")]
        public static extern int OpenMHEVersion(uint InterfaceVersion);

        /// <summary>
        /// Example: INTERFACE_VERSION is DISPENSER_UPDATE, so this sends 0x00010002 and returns the
        /// native result unchanged.
        /// </summary>
        public static int OpenMHE()
        {
            return OpenMHEVersion(INTERFACE_VERSION);
        }

        [DllImport("aesimhei.dll", EntryPoint = "_EnableInterface@0")]
        public static extern void EnableInterface();

        [DllImport("aesimhei.dll", EntryPoint = "_DisableInterface@0")]
        public static extern void DisableInterface();

        [DllImport("aesimhei.dll", EntryPoint = "_CurrentValue@0")]
        public static extern int CurrentValue();

        [DllImport("aesimhei.dll", EntryPoint = "_PayOut@4")]
        public static extern void PayOut(int Value);

        /// <summary>
        /// The native int is cast straight to PayStatus. A value outside the listed members is
        /// still accepted, so a switch over the result needs a default branch.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_LastPayStatus@0")]
        public static extern PayStatus LastPayStatus();

        [DllImport("aesimhei.dll", EntryPoint = "_IndicatorOn@4")]
        public static extern void IndicatorOn(int IndicatorNumber);

        [DllImport("aesimhei.dll", EntryPoint = "_IndicatorOff@4")]
        public static extern void IndicatorOff(int IndicatorNumber);

        [DllImport("aesimhei.dll", EntryPoint = "_SwitchOpens@4")]
        public static extern int SwitchOpens(int SwitchNumber);

        [DllImport("aesimhei.dll", EntryPoint = "_SwitchCloses@4")]
        public static extern int SwitchCloses(int SwitchNumber);

        [DllImport("aesimhei.dll", EntryPoint = "_CurrentPaid@0")]
        public static extern int CurrentPaid();

        [DllImport("aesimhei.dll", EntryPoint = "_SystemStatus@0")]
        public static extern int SystemStatus();

        /// <summary>
        /// The event object is marshalled In and Out, so the native side's writes are copied back
        /// into a blittable-incompatible object.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_NextEvent@4")]
        public static extern UInt32 NextEvent([In, Out]MHE.Event EventDetails);

        [DllImport("aesimhei.dll", EntryPoint = "_AvailableValue@0")]
        public static extern int AvailableValue();

        [DllImport("aesimhei.dll", EntryPoint = "_ValueNeeded@4")]
        public static extern void ValueNeeded(int Amount);

        [DllImport("aesimhei.dll", EntryPoint = "_SerialNumber@0")]
        public static extern int SerialNumber();

        /// <summary>
        /// The pointer is passed by value. The caller allocates the ticket buffer, keeps it valid
        /// for the call and frees it later; the marshaller copies nothing.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_BarcodePrint@4")]
        public static extern void BarcodePrint([Out] IntPtr TicketContents);

        [DllImport("aesimhei.dll", EntryPoint = "_BarcodePrintStatus@0")]
        public static extern MHE.Barcode.PrintStatus BarcodePrintStatus();

        [DllImport("aesimhei.dll", EntryPoint = "_BarcodeEnable@0")]
        public static extern void BarcodeEnable();

        [DllImport("aesimhei.dll", EntryPoint = "_BarcodeDisable@0")]
        public static extern void BarcodeDisable();

        /// <summary>
        /// The marshaller copies the array in both directions at its existing length and cannot
        /// grow it. The caller must size it before the call to hold whatever the native side
        /// writes.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_BarcodeInEscrow@4")]
        public static extern int BarcodeInEscrow([In, Out] char[] Barcode);

        [DllImport("aesimhei.dll", EntryPoint = "_BarcodeStacked@4")]
        public static extern int BarcodeStacked([In, Out] char[] Barcode);

        [DllImport("aesimhei.dll", EntryPoint = "_BarcodeAccept@0")]
        public static extern void BarcodeAccept();

        [DllImport("aesimhei.dll", EntryPoint = "_BarcodeReturn@0")]
        public static extern void BarcodeReturn();

        [DllImport("aesimhei.dll", EntryPoint = "_EscrowEnable@0")]
        public static extern void EscrowEnable();

        [DllImport("aesimhei.dll", EntryPoint = "_EscrowDisable@0")]
        public static extern void EscrowDisable();

        [DllImport("aesimhei.dll", EntryPoint = "_EscrowThroughput@0")]
        public static extern int EscrowThroughput();

        [DllImport("aesimhei.dll", EntryPoint = "_EscrowAccept@0")]
        public static extern void EscrowAccept();

        [DllImport("aesimhei.dll", EntryPoint = "_EscrowReturn@0")]
        public static extern void EscrowReturn();

        [DllImport("aesimhei.dll", EntryPoint = "_ReadAcceptorDetails@8")]
        public static extern int ReadAcceptorDetails(int Number, [In, Out] IntPtr Snapshot);

        /// <summary>
        /// Like ReadAcceptorDetails, Snapshot is raw memory the caller allocates; the pointer value
        /// itself is what gets passed.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_WriteAcceptorDetails@8")]
        public static extern void WriteAcceptorDetails(UInt32 SerialNumber, [Out] IntPtr Snapshot);

        /// <summary>
        /// The dispenser object is passed In and Out, so fields the native side fills are
        /// visible afterwards.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_ReadDispenserDetails@8")]
        public static extern int ReadDispenserDetails(int Number, [In, Out] MHE.Dispenser Snapshot);

        /// <summary>
        /// Marked [In] only, so the object is sent to native code and any change the native side
        /// makes to it is not copied back.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_WriteDispenserDetails@8")]
        public static extern void WriteDispenserDetails(int Number, [In] MHE.Dispenser Snapshot);

        [DllImport("aesimhei.dll", EntryPoint = "_USBDriverStatus@0")]
        public static extern int USBDriverStatus();

        [DllImport("aesimhei.dll", EntryPoint = "_USBDriverExit@0")]
        public static extern void USBDriverExit();

        [DllImport("aesimhei.dll", EntryPoint = "_CounterIncrement@8")]
        public static extern void CounterIncrement(byte CounterNo, int Increment);

        /// <summary>
        /// CharString is a raw pointer. The caller owns the text buffer and must keep it allocated
        /// and in the native side's character format for the whole call.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_CounterCaption@8")]
        public static extern void CounterCaption(byte CounterNo, [In, Out] IntPtr CharString);

        [DllImport("aesimhei.dll", EntryPoint = "_CounterRead@4")]
        public static extern int CounterRead(byte CounterNo);

        /// <summary>
        /// Returns a raw pointer, not a string. The caller must convert it, for example with
        /// Marshal.PtrToStringAnsi, and this declaration gives no sign that the caller should free
        /// it.
        /// </summary>
        [DllImport("aesimhei.dll", EntryPoint = "_ReadCounterCaption@4")]
        public static extern IntPtr ReadCounterCaption(byte CounterNo);

        [DllImport("aesimhei.dll", EntryPoint = "_CounterDisplay@4")]
        public static extern void CounterDisplay(int DisplayCode);

        [DllImport("aesimhei.dll", EntryPoint = "_MeterStatus@0")]
        public static extern int MeterStatus();

        [DllImport("aesimhei.dll", EntryPoint = "_MeterSerialNo@0")]
        public static extern int MeterSerialNo();
    }
}
