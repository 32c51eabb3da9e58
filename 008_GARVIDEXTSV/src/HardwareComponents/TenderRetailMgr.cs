/*
 * Drives a card terminal through the native cdcauth.dll: swiping a card, credit and debit
 * purchases, pre-authorizations and their settlement, voids and reversals. The constructor looks
 * for the configured COM port. If the port is present it initializes the terminal at once; if not,
 * a 15-second timer keeps checking until it appears and then initializes. Initialization runs
 * three native steps in order: deinitialize, initialize with the processor config, then initialize
 * the PIN pad. Each public transaction method builds a fresh CDCAResult and calls one native entry
 * point through a thin private static wrapper. It then turns the integer result code into a
 * ProcessCreditCardResponse, or only logs it. Shared state is the reconnect timer, the stored
 * display callback delegate and the logger, which also receives all text the native side sends
 * back through ShowCallResult.
 */
using System;
using System.Linq;
using System.Text;
using log4net;
using log4net.Ext.GARVIDEX;
using System.Runtime.InteropServices;

using GARVIDEX.TSV.BusinessLogicComponents;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;

using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace GARVIDEX.TSV.HardwareComponents
{
    internal class TenderRetailMgr
    {
        /// <summary>
        /// Logger keyed to the declaring type found by reflection, so entries are attributed to
        /// TenderRetailMgr. Every method writes through it, and it is the only place where the
        /// native display callback's text ends up.
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Add the structures 
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct TSwipeResult
            {
                /// <summary>
                /// Mirrors the native swipe result record byte for byte. LayoutKind.Sequential
                /// keeps declaration order and Pack = 1 removes padding, so adding, removing,
                /// reordering or resizing any field shifts every later offset and misplaces what
                /// the DLL writes. Each char marked I1 takes one byte. Each ByValArray is an inline
                /// fixed buffer of SizeConst characters, one byte each under the struct's default
                /// ANSI character set. Unused buffer space comes back as trailing characters, which
                /// is why SwipeCard trims '\0' from the text fields.
                /// </summary>
                [MarshalAs(UnmanagedType.I1)]
                public char ResultTrack1;
                [MarshalAs(UnmanagedType.I1)]
                public char ResultTrack2;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 94)]
                public char[] Track1;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] Track2;
                /// <summary>
                /// SwipeCard turns this into CardNumber after trimming trailing '\0'. The
                /// 21-character buffer bounds how long the returned number can be.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
                public char[] CardNo;
                /// <summary>
                /// SwipeCard reads only the first four of these five characters and swaps the two
                /// halves; see the conversion there.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
                public char[] ExpDate;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
                public char[] ServiceCode;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
                public char[] LanguageCode;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] CardHolderName;
                [MarshalAs(UnmanagedType.I1)]
                public char Language;
                /// <summary>
                /// A single character code narrowed to a byte and passed to DecodeCardType; for
                /// example '2' (byte 50) becomes "Visa".
                /// </summary>
                [MarshalAs(UnmanagedType.I1)]
                public char CardType;
                [MarshalAs(UnmanagedType.I1)]
                public char isDebit;
                [MarshalAs(UnmanagedType.I1)]
                public char isMode10;
                [MarshalAs(UnmanagedType.I1)]
                public char isExpired;
                [MarshalAs(UnmanagedType.I1)]
                public char isPrivateLabel;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] Display;
            }

            /// <summary>
            /// Output record that every transaction entry point fills through its ref parameter,
            /// under the same sequential, Pack = 1, one-byte-per-char layout rules as TSwipeResult.
            /// This class reads CardNum, ExpDate, CardType, Track2, AuthNum, RefNum, ReceiptLine
            /// and Swiped. The other fields are not read here, but they must stay in place with
            /// their sizes so that the offsets of every field after them stay correct.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct CDCAResult
            {
                [MarshalAs(UnmanagedType.I1)]
                public char Result;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
                public char[] TerminalID;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
                public char[] OperatorID;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
                public char[] MerchantID;
                /// <summary>
                /// LoadCardDetails keeps only the leading run of digits from this buffer and stops
                /// at the first non-digit, such as the '\0' padding.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
                public char[] CardNum;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
                public char[] ExpDate;
                [MarshalAs(UnmanagedType.I1)]
                public char CardType;
                [MarshalAs(UnmanagedType.I1)]
                public char DebitAcount;
                [MarshalAs(UnmanagedType.I1)]
                public char Language;
                /// <summary>
                /// SettleCardTransaction sets this to 1 before its call, and because the struct
                /// travels by ref the native side sees that value on entry. The other methods only
                /// log what comes back.
                /// </summary>
                [MarshalAs(UnmanagedType.I1)]
                public char Swiped;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] AuthNum;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
                public char[] RefNum;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
                public char[] SequenceNum;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
                public char[] Date;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
                public char[] Time;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] ReceiptLine;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] Display;
                [MarshalAs(UnmanagedType.I1)]
                public char Reinit;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
                public char[] ISOCode;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
                public char[] B24Code;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
                public char[] Promo;
                [MarshalAs(UnmanagedType.I1)]
                public char IsSAF;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
                public char[] PS2000;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] Track2;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] NetAmount;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] Cashback;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] Tip;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] Total;

                [MarshalAs(UnmanagedType.I1)]
                public char AVSResultCode;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
                public char[] VisaCardLevel;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
                public char[] EmvAid;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
                public char[] EmvAppLabel;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] EmvTvr;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
                public char[] EmvTc;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
                public char[] EmvAtc;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
                public char[] EmvUpd;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
                public char[] EmvCvr;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
                public char[] EmvAip;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
                public char[] EmvAuth;

                [MarshalAs(UnmanagedType.I1)]
                public char doSignature;
                [MarshalAs(UnmanagedType.I1)]
                public char EmvFallback;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
                public char[] EmvPan_57;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
                public char[] EmvExpDate_57;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] EmvIACDefault;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] EmvIACDenial;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] EmvIACOnline;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
                public char[] EmvAppPanSeq;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
                public char[] PP_Error;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
                public char[] RemainingBalance;
                /// <summary>
                /// Part of the fixed layout: it adds 25 bytes to the record's total size, so
                /// removing it changes the size of the buffer the native side writes into.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)]
                public char[] Filler;
            }

            /// <summary>
            /// Signature the native library calls with display text. The marshaler turns an
            /// instance into a function pointer, and the managed delegate must stay reachable for
            /// as long as native code may call it, or the garbage collector can reclaim it. Every
            /// instance in this class targets ShowCallResult.
            /// </summary>
            public delegate void DisplayCallBack(String s);
            // entry point of dll
            [DllImport("cdcauth.dll", EntryPoint = "DeinitializeCDCA")]
            public static extern int DeinitializeCDCADLL();

            /// <summary>
            /// With the default ANSI character set, each StringBuilder goes across as a writable
            /// character buffer. configFile carries the processor config path, and display is the
            /// 81-character buffer that InitializeCDCA prepares.
            /// </summary>
            [DllImport("cdcauth.dll", EntryPoint = "InitializeCDCA")]
            public static extern int InitializeCDCADLL(System.Text.StringBuilder configFile, int hostDriver, DisplayCallBack cb, System.Text.StringBuilder display);

            [DllImport("cdcauth.dll", EntryPoint = "PINPad_Display")]
            public static extern int PINPad_DisplayDLL(String s1, String s2);

            /// <summary>
            /// The two int switches select the tracks to read, and res is filled in place. The
            /// return value is the track-presence or error code that DecodeSwipeCardResponse lists.
            /// </summary>
            [DllImport("cdcauth.dll", EntryPoint = "Swipe_Card")]
            public static extern int Swipe_CardDLL(int swipeTrack1, int swipeTrack2, ref TSwipeResult res);

            [DllImport("cdcauth.dll", EntryPoint = "Initialize_PINPad")]
            public static extern int Initialize_PINPadDLL(DisplayCallBack cb, ref CDCAResult res);

            /// <summary>
            /// The transaction entry points share one shape: text inputs as StringBuilders, Amount
            /// as an int, a Flag for entry mode, the display callback, and a ref CDCAResult that
            /// the DLL fills. Their int return is the approval, decline or error code that the
            /// public methods switch on.
            /// </summary>
            [DllImport("cdcauth.dll", EntryPoint = "Pre_Authorization")]
            public static extern int Pre_AuthorizationDLL(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, int Flag, DisplayCallBack cb, ref CDCAResult res);

            [DllImport("cdcauth.dll", EntryPoint = "Post_Authorization")]
            public static extern int Post_AuthorizationDLL(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, System.Text.StringBuilder OriginalAppNumber, int Flag, DisplayCallBack cb, ref CDCAResult res);

            [DllImport("cdcauth.dll", EntryPoint = "Credit_Purchase")]
            public static extern int Credit_PurchaseDLL(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, int Flag, DisplayCallBack cb, ref CDCAResult res);

            [DllImport("cdcauth.dll", EntryPoint = "Credit_Purchase_Void")]
            public static extern int Credit_Purchase_VoidDLL(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, System.Text.StringBuilder OriginalAppNumber, int Flag, DisplayCallBack cb, ref CDCAResult res);

            [DllImport("cdcauth.dll", EntryPoint = "Debit_Purchase")]
            public static extern int Debit_PurchaseDLL(System.Text.StringBuilder Track2, int Amount, System.Text.StringBuilder RefNum, int Flag, DisplayCallBack cb, ref CDCAResult res);

            [DllImport("cdcauth.dll", EntryPoint = "Debit_Purchase_Void")]
            public static extern int Debit_Purchase_VoidDLL(System.Text.StringBuilder Track2, int Amount, System.Text.StringBuilder RefNum, System.Text.StringBuilder OriginalAppNumber, int Flag, DisplayCallBack cb, ref CDCAResult res);

            /// <summary>
            /// dontReconect crosses as a single byte; both callers in this class pass 1.
            /// </summary>
            [DllImport("cdcauth.dll", EntryPoint = "Send_Reversal")]
            public static extern int Send_ReversalDLL(byte dontReconect, DisplayCallBack cb, ref CDCAResult res);

            /// <summary>
            /// The private static wrappers below pass their arguments straight to the matching
            /// import and return its code unchanged. They add no marshaling of their own, so a
            /// change in a native signature has to be made on the import above.
            /// </summary>
            private static int DeinitializeCDCA()
            {
                return DeinitializeCDCADLL();
            }

            private static int InitializeCDCA(DisplayCallBack cb)
            {
                try
                {
                    // The display buffer starts as "hello", and setting Length to 81 pads it with
                    // '\0' up to 81 characters. The native side therefore gets a buffer of at
                    // least 81 characters rather than one of five.
                    System.Text.StringBuilder s = new System.Text.StringBuilder("hello");
                    s.Length = 81;
                    // The config path and host id are read from MachineSettingsMgr at call time,
                    // so each InitializeTerminal run picks up their current values.
                    System.Text.StringBuilder s2 = new System.Text.StringBuilder(MachineSettingsMgr.CcProcessorConfigFilePath);
                    int hostId= MachineSettingsMgr.CcProcessorHostId;

                    InitializeCDCADLL(s2, hostId, cb, s);
                }
                catch (Exception)
                {
                }
                // Returns 0 whatever the native call returned, and also when it threw, for example
                // a DllNotFoundException or EntryPointNotFoundException while loading the library.
                // Because the exception is swallowed, the caller's non-zero check on this result
                // does not trigger.
                return 0;
            }

            private static int PINPad_Display(String s1, String s2)
            {
                int result = PINPad_DisplayDLL(s1, s2);
                return result;
            }

            private static int Swipe_Card(int swipeTrack1, int swipeTrack2, ref TSwipeResult res)
            {
                int result = Swipe_CardDLL(swipeTrack1, swipeTrack2, ref res);
                return result;
            }

            private static int Initialize_PinPad(DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Initialize_PINPadDLL(cb, ref res);
                return result;
            }

            private static int Pre_Authorization(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, int Flag, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Pre_AuthorizationDLL(CardNo, ExpDate, Amount, RefNum, Flag, cb, ref res);
                return result;
            }

            private static int Post_Authorization(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, System.Text.StringBuilder OriginalAppNumber, int Flag, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Post_AuthorizationDLL(CardNo, ExpDate, Amount, RefNum, OriginalAppNumber, Flag, cb, ref res);
                return result;
            }

            private static int Credit_Purchase(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, int Flag, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Credit_PurchaseDLL(CardNo, ExpDate, Amount, RefNum, Flag, cb, ref res);
                return result;
            }

            private static int Credit_Purchase_Void(System.Text.StringBuilder CardNo, System.Text.StringBuilder ExpDate, int Amount, System.Text.StringBuilder RefNum, System.Text.StringBuilder OriginalAppNumber, int Flag, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Credit_Purchase_VoidDLL(CardNo, ExpDate, Amount, RefNum, OriginalAppNumber, Flag, cb, ref res);
                return result;
            }

            private static int Debit_Purchase(System.Text.StringBuilder Track2, int Amount, System.Text.StringBuilder RefNum, int Flag, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Debit_PurchaseDLL(Track2, Amount, RefNum, Flag, cb, ref res);
                return result;
            }

            private static int Debit_Purchase_Void(System.Text.StringBuilder Track2, int Amount, System.Text.StringBuilder RefNum, System.Text.StringBuilder OriginalAppNumber, int Flag, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Debit_Purchase_VoidDLL(Track2, Amount, RefNum, OriginalAppNumber, Flag, cb, ref res);
                return result;
            }

            private static int Send_Reversal(byte dontReconect, DisplayCallBack cb, ref CDCAResult res)
            {
                int result = Send_ReversalDLL(dontReconect, cb, ref res);
                return result;
            }


        /// <summary>
        /// Polls for the terminal's COM port. It is enabled only while the port is missing, and
        /// again after an exception in the polling handler.
        /// </summary>
        private readonly System.Timers.Timer _connectTimer = new System.Timers.Timer();
        /// <summary>
        /// Holds the delegate given to the native initialize call for as long as this object lives.
        /// </summary>
        private DisplayCallBack _displayCallBack;
        /// <summary>
        /// Wires the reconnect timer before checking the port, so the timer is ready if the port is
        /// absent. Any exception is logged and swallowed, which can leave a constructed object that
        /// never initialized the terminal.
        /// </summary>
        public TenderRetailMgr()
        {
            try
            {
                // Loads log4net settings from the application configuration; this happens again on
                // each construction.
                log4net.Config.XmlConfigurator.Configure();
                _log.Debug("::TenderRetailMgr()");

                // 15000 ms, so a missing port is checked again every 15 seconds.
                _connectTimer.Interval = 15000;
                _connectTimer.Enabled = false;
                // Without a SynchronizingObject, System.Timers.Timer raises Elapsed on a
                // thread-pool thread. InitializeTerminal may therefore run on a different thread
                // from the constructor.
                _connectTimer.Elapsed += new ElapsedEventHandler(connectTimer_Elapsed);

                // If the port exists now, initialize synchronously inside the constructor;
                // otherwise hand off to the timer.
                if (CheckComPortExists(MachineSettingsMgr.CcTerminalComPort))
                {
                    InitializeTerminal();
                }
                else
                {
                    _connectTimer.Enabled = true;
                }

                _log.Info("::TenderRetailMgr() Complete");
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::TenderRetailMgr[" + ex.Message + "]", ex);
            }
        }
    
        /// <summary>
        /// Disabling first stops the auto-resetting timer from firing again while
        /// InitializeTerminal is still running. The timer is re-enabled only when the port is still
        /// missing or something here throws, so once the port is found polling stops for good.
        /// Non-zero native codes inside InitializeTerminal do not re-enable it, because that method
        /// logs them and catches its own exceptions.
        /// </summary>
        void connectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _connectTimer.Enabled = false;
                if (CheckComPortExists(MachineSettingsMgr.CcTerminalComPort))
                {
                        InitializeTerminal();
                }
                else
                {
                    _connectTimer.Enabled = true;
                }
            }
            catch(Exception ex)
            {
                _log.Error("Caught Exception in ::connectTimer_Elapsed():" + ex.Message, ex);
                _connectTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Compares each name from SerialPort.GetPortNames() with comPort using ordinal,
        /// case-sensitive equality, so "COM3" does not match "com3". With no ports, or a null
        /// comPort, it returns false. Every name is logged up to the first match.
        /// </summary>
        private bool CheckComPortExists(string comPort)
        {
            bool bResults = false;
            // Get a list of serial port names.
            string[] ports = SerialPort.GetPortNames();

            _log.Info("Iterating COM Ports");
            foreach (string port in ports)
            {
                _log.Info("  Found Serial Port: " + port);
                if (port == comPort)
                {
                    _log.Info("  Required port found");
                    bResults = true;
                    break;
                }
                _log.Info("  Not the port I'm looking for.");
            }
            _log.Info("Port Itertion Complete");

            return(bResults);
        }

        /// <summary>
        /// Target of every DisplayCallBack created in this class: the text the native library
        /// passes in is only logged at Info level.
        /// </summary>
        public void ShowCallResult(string s)
        {
            _log.Info("Tender Retail Response: " + s);
        }

        /// <summary>
        /// Runs the three native setup steps in a fixed order: deinitialize, initialize with the
        /// config, then initialize the PIN pad. A non-zero code from one step is logged but does
        /// not stop the later steps. Exceptions are logged and swallowed, so callers get no signal
        /// of failure.
        /// </summary>
        private void InitializeTerminal()
        {
            _log.Info("InitializeTerminal()");
            try
            {
                // The delegate is also held in a field because the native side may call it after
                // this method returns.
                DisplayCallBack cb = new DisplayCallBack(ShowCallResult);
                _displayCallBack = cb;

                // Used only by the PIN pad step; its contents are not read afterwards.
                CDCAResult res = new CDCAResult();

                // initialize the pinpad
                _log.Info("Calling DeinitializeCDCA");
                int result = DeinitializeCDCA();
                if (result != 0)
                {
                    _log.Info(string.Format("DeinitializeCDCA failed (Code {0})", result));
                }


                _log.Info("Calling InitializeCDCA");

                result = InitializeCDCA(cb);
                if (result != 0)
                {
                    _log.Info(string.Format("InitializeCDCA failed (Code {0})", result));
                }

                // initialize the pinpad
                _log.Info("Calling Initialize_PinPad");
                // Gets the same callback as InitializeCDCA. Only the return code is used, and only
                // when it is non-zero, to write a log line.
                result = Initialize_PinPad(cb, ref res);
                if (result != 0)
                {
                    _log.Info("Initialize_PinPad response: " + result.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in InitializeTerminal[" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// Always returns a CreditCardDetails. CardInserted is true only when Swipe_Card returns a
        /// positive code, which is 1, 2 or 3 by DecodeSwipeCardResponse. If an exception occurs
        /// after that point, the partly filled object is returned.
        /// </summary>
        public CreditCardDetails SwipeCard()
        {
            CreditCardDetails details = new CreditCardDetails();
            
            try
            {
                TSwipeResult res = new TSwipeResult();

                // read credit card info
                _log.Info("Calling Swipe_Card()");
                // The arguments are the two track switches in order, track 1 then track 2. The
                // struct is filled in place.
                int result = Swipe_Card(0, 1, ref res);
    
                DecodeSwipeCardResponse(result);

                if (result > 0)
                {
                    details.CardInserted = true;

                    // TrimEnd('\0') strips the unused tail of the fixed buffer; any '\0' inside
                    // the text stays.
                    details.CardNumber = new string(res.CardNo).TrimEnd('\0');
                
                    string cardExpDate = new string(res.ExpDate);
                    // new string keeps all five characters, and Substring uses only the first
                    // four, swapping the two pairs. For example "2512" becomes "1225".
                    string finalExpDate = cardExpDate.Substring(2, 2) + cardExpDate.Substring(0, 2);
                    details.CardExpirationDate = finalExpDate; 
                
                    details.CardName = new string(res.CardHolderName).TrimEnd('\0');

                    // The char is narrowed to a byte before decoding; DecodeCardType lists the
                    // values it recognizes.
                    details.CardType = DecodeCardType((byte)res.CardType);
                 
                    details.Track2 = new string(res.Track2).TrimEnd('\0');

                }
                else
                {
                    details.CardInserted = false;
                }
            }
            catch (System.Exception ex)
            {
                _log.Error("Caught Exception in ::SwipeCard[" + ex.Message + "]", ex);
            }
            return details;

        }

        /// <summary>
        /// Runs a credit purchase for amount, passed to the DLL unchanged, with empty card number,
        /// expiry and reference buffers. Card details are then read back from the returned
        /// CDCAResult. Result stays UNKNOWN_ERROR unless the code is 1 (SUCCESS) or 0 (DECLINED);
        /// every other code is only logged.
        /// </summary>
        public ProcessCreditCardResponse ChargeCreditCard(int amount)
        {
            ProcessCreditCardResponse res = new ProcessCreditCardResponse();
            res.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;

            try
            {
                _log.Info("ChargeCreditCard()");
                // setup callback
                DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

                CDCAResult cdca = new CDCAResult();
                int flag = 2; // CARD_MANUAL

                _log.Info("Submitting card details:");

                int result = Credit_Purchase( new System.Text.StringBuilder(""),
                                                         new System.Text.StringBuilder(""),
                                                         amount,
                                                         new System.Text.StringBuilder(""),
                                                         flag,                                  
                                                        cb,
                                                        ref cdca);

                // Swiped is concatenated as a raw char, so a value of 0 or 1 shows up in the log
                // as a control character, not a digit.
                _log.Info("Swiped[" + cdca.Swiped + "]");

                switch (result)
                {
                    case 1:
                        _log.Info("Approved");
                        res.Result = ProcessCreditCardResultEnums.SUCCESS;
                        // AuthNum and RefNum are copied as whole fixed-size buffers without
                        // trimming, so any trailing '\0' padding stays in these strings.
                        res.AuthorizationNumber = new string(cdca.AuthNum);
                        res.TransactionId = new string(cdca.RefNum);
                        _log.Info("Approval Number: " + res.AuthorizationNumber);
                        _log.Info("TransactionID: " + res.TransactionId);
                        
                        LoadCardDetails(res, cdca);

                        // Only the last four digits of the card number reach the log.
                        _log.Info("CardNo = [" + MaskCardNumber(res.CcDetails.CardNumber) + "]");

                        break;
                    case 0:
                        //There was a result, but it was not approved.
                        _log.Info("Declined");
                        // CcDetails is filled on a decline as well, so callers get card data for
                        // both code 1 and code 0.
                        _log.Info("  ReceiptLine: " + new string(cdca.ReceiptLine));
                        _log.Info("  Swiped: [" + cdca.Swiped + "]");
                        res.Result = ProcessCreditCardResultEnums.DECLINED;
                        LoadCardDetails(res, cdca);
                        break;
                    // Codes -1 through -60 and any unknown code keep UNKNOWN_ERROR. Only the log
                    // message differs, so callers cannot tell them apart from the returned object.
                    case -1:
                        _log.Info("Communication problem with the host");
                        break;
                    case -2:
                        _log.Info("Problem with a PINPad");
                        break;
                    case -11:
                        _log.Info("PINPad user time-out");
                        break;
                    case -12:
                        _log.Info("PINPad user abort");
                        break;
                    case -21:
                        _log.Info("PINPad device time-out");
                        break;
                    case -23:
                        _log.Info("PINPad technical error");
                        break;
                    case -60:
                        _log.Info("Declined with possible retry");
                        break;
                    default:
                        _log.Info("Unknown AuthorizeCard result:" + result);
                        break;
                }

            }
            catch (System.Exception ex)
            {
                _log.Error("Caught Exception in ::ChargeCreditCard[" + ex.Message + "]", ex);
            }

            return res;
        }

        /// <summary>
        /// Voids a credit purchase by sending the stored Track2 in the card-number position and the
        /// stored AuthorizationNumber as the original approval number. The outcome is only logged;
        /// nothing is returned to the caller, and exceptions are logged and swallowed.
        /// </summary>
        public void VoidCreditCardCharge(ProcessCreditCardResponse authInfo)
        {
            //setup callback
            DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

            CDCAResult cdca = new CDCAResult();

            _log.Debug("VoidCreditCardCharge()");
            try
            {
                int flag = 2; // CARD_MANUAL
                int result = Credit_Purchase_Void(new System.Text.StringBuilder(authInfo.CcDetails.Track2),
                                                                                     new System.Text.StringBuilder(""),
                                                                                     Convert.ToInt32(authInfo.Amount * 100),
                                                                                     new System.Text.StringBuilder(""),
                                                                                     new System.Text.StringBuilder(authInfo.AuthorizationNumber),
                                                                                     flag,
                                                                                     cb,
                                                                                     ref cdca);

                _log.Info(String.Format("Result \t\t\t: {0}", result));
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::VoidCreditCardCharge[" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// Same flow and result mapping as ChargeCreditCard, but it calls Debit_Purchase.
        /// </summary>
        public ProcessCreditCardResponse ChargeDebitCard(int amount)
        {
            ProcessCreditCardResponse res = new ProcessCreditCardResponse();
            res.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;

            try
            {
                _log.Info("ChargeDebitCard()");
                // setup callback
                DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

                CDCAResult cdca = new CDCAResult();
                int flag = 2; // CARD_MANUAL

                _log.Info("Submitting card details:");
                
                // Debit_Purchase takes a single Track2 buffer in place of card number and expiry;
                // here it is sent empty.
                int result = Debit_Purchase( new System.Text.StringBuilder(""),
                                                         amount,
                                                         new System.Text.StringBuilder(""),
                                                         flag,
                                                        cb,
                                                        ref cdca);

                _log.Info("Swiped[" + cdca.Swiped + "]");

                switch (result)
                {
                    case 1:
                        _log.Info("Approved");
                        res.Result = ProcessCreditCardResultEnums.SUCCESS;
                        res.AuthorizationNumber = new string(cdca.AuthNum);
                        res.TransactionId = new string(cdca.RefNum);
                        _log.Info("Approval Number: " + res.AuthorizationNumber);
                        _log.Info("TransactionID: " + res.TransactionId);
                        LoadCardDetails(res, cdca);

                        _log.Info("CardNo = [" + MaskCardNumber(res.CcDetails.CardNumber) + "]");

                        break;
                    case 0:
                        //There was a result, but it was not approved.
                        _log.Info("Declined");
                        _log.Info("  ReceiptLine: " + new string(cdca.ReceiptLine));
                        _log.Info("  Swiped: [" + cdca.Swiped + "]");
                        res.Result = ProcessCreditCardResultEnums.DECLINED;
                        LoadCardDetails(res, cdca);
                        break;
                    case -1:
                        _log.Info("Communication problem with the host");
                        break;
                    case -2:
                        _log.Info("Problem with a PINPad");
                        break;
                    case -11:
                        _log.Info("PINPad user time-out");
                        break;
                    case -12:
                        _log.Info("PINPad user abort");
                        break;
                    case -21:
                        _log.Info("PINPad device time-out");
                        break;
                    case -23:
                        _log.Info("PINPad technical error");
                        break;
                    case -60:
                        _log.Info("Declined with possible retry");
                        break;
                    default:
                        _log.Info("Unknown AuthorizeCard result:" + result);
                        break;
                }

            }
            catch (System.Exception ex)
            {
                _log.Error("Caught Exception in ::ChargeDebitCard[" + ex.Message + "]", ex);
            }

            return res;
        }

        /// <summary>
        /// Sends a reversal with dontReconect = 1, the same native call SendReversal makes. It only
        /// logs the result code and swallows exceptions.
        /// </summary>
        public void VoidDebitCardCharge(ProcessCreditCardResponse authInfo)
        {
            //setup callback
            DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

            CDCAResult cdca = new CDCAResult();

            _log.Debug("VoidDebitCardCharge()");
            try
            {
                int result = Send_Reversal(Convert.ToByte(1), cb, ref cdca);
                _log.Info(String.Format("Result \t\t\t: {0}", result));
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::VoidDebitCardCharge[" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// The same native call as VoidDebitCardCharge. The code is logged and not returned, and
        /// exceptions are logged and swallowed.
        /// </summary>
        public void SendReversal(ProcessCreditCardResponse authInfo)
        {
            //setup callback
            DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

            CDCAResult cdca = new CDCAResult();

            _log.Debug("SendReversal()");
            try
            {
                int result = Send_Reversal(Convert.ToByte(1), cb, ref cdca);
                _log.Info(String.Format("Result \t\t\t: {0}", result));
            }
            catch (Exception ex)
            {
                _log.Error("Caught Exception in ::SendReversal[" + ex.Message + "]", ex);
            }
        }

        /// <summary>
        /// Pre-authorizes amount through Pre_Authorization with empty card, expiry and reference
        /// buffers, using the same result mapping as ChargeCreditCard. The AuthorizationNumber it
        /// returns is what SettleCardTransaction later sends as the original approval number.
        /// </summary>
        public ProcessCreditCardResponse AuthorizeCard(CreditCardDetails ccDetails, int amount)
        {
            ProcessCreditCardResponse res = new ProcessCreditCardResponse();
            res.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;

            try
            {
                _log.Info("AuthorizeCard()");
                // setup callback
                DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

                CDCAResult cdca = new CDCAResult();
                int flag = 2; // CARD_MANUAL

                _log.Info("Submitting card details:");

                
                int result = Pre_Authorization(new System.Text.StringBuilder(""),
                                                         new System.Text.StringBuilder(""),
                                                         amount,
                                                         new System.Text.StringBuilder(""),
                                                         flag,                                  
                                                        cb,
                                                        ref cdca);

                // Logged as a raw char, as in the other transaction methods.
                _log.Info("Swiped[" + cdca.Swiped +"]");

                switch (result)
                {
                    case 1:
                        _log.Info("Approved");
                        res.Result = ProcessCreditCardResultEnums.SUCCESS;
                        res.AuthorizationNumber = new string(cdca.AuthNum);
                        res.TransactionId = new string(cdca.RefNum);
                        _log.Info("Approval Number: " + res.AuthorizationNumber);
                        _log.Info("TransactionID: " + res.TransactionId);
                        LoadCardDetails(res, cdca);

                        _log.Info("CardNo = [" + MaskCardNumber(res.CcDetails.CardNumber) + "]");

                        break;
                    case 0:
                        //There was a result, but it was not approved.
                        _log.Info("Declined");
                        _log.Info("  ReceiptLine: " + new string(cdca.ReceiptLine));
                        _log.Info("  Swiped: [" + cdca.Swiped + "]");
                        res.Result = ProcessCreditCardResultEnums.DECLINED;
                        LoadCardDetails(res, cdca);
                        break;
                    case -1:
                        _log.Info("Communication problem with the host");
                        break;
                    case -2:
                        _log.Info("Problem with a PINPad");
                        break;
                    case -11:
                        _log.Info("PINPad user time-out");
                        break;
                    case -12:
                        _log.Info("PINPad user abort");
                        break;
                    case -21:
                        _log.Info("PINPad device time-out");
                        break;
                    case -23:
                        _log.Info("PINPad technical error");
                        break;
                    case -60:
                        _log.Info("Declined with possible retry");
                        break;
                    default:
                        _log.Info("Unknown AuthorizeCard result:" + result);
                        break;
                }

            }
            catch (System.Exception ex)
            {
                _log.Error("Caught Exception in ::AuthorizeCard[" + ex.Message + "]", ex);
            }

            return res;
        }


        /// <summary>
        /// Accepts a CDCAResult and sets the card details.
        /// </summary>
        /// <param name="res"></param>
        /// <param name="cdca"></param>
        private void LoadCardDetails(ProcessCreditCardResponse res, CDCAResult cdca)
        {
            _log.Info("LoadCardDetails()");

            // Writes into res.CcDetails in place, so that object must already exist. CardInserted
            // is set to true for both approvals and declines.
            res.CcDetails.CardInserted = true;

            string x = "";
            // Keeps the leading run of digits and stops at the first other character. A buffer
            // '4','5','1','2','\0',... gives "4512", and a buffer that starts with a non-digit
            // gives an empty string.
            foreach (char c in cdca.CardNum)
            {
                if (c >= '0' && c <= '9')
                    x += c;
                else
                    break;
            }
            
            res.CcDetails.CardNumber = x;

            string cardExpDate = new string(cdca.ExpDate);
            // Same pair swap as in SwipeCard: "2612" becomes "1226".
            string finalExpDate = cardExpDate.Substring(2, 2) + cardExpDate.Substring(0, 2);
            res.CcDetails.CardExpirationDate = finalExpDate;
            // CDCAResult has no cardholder name field, so a fixed placeholder is stored.
            res.CcDetails.CardName = "Unknown";
            res.CcDetails.CardType = DecodeCardType((byte)cdca.CardType);
            // Unlike SwipeCard, Track2 is not trimmed here, so the string keeps all 41 characters
            // including '\0' padding. VoidCreditCardCharge later sends this string back to the
            // DLL.
            res.CcDetails.Track2 = new string(cdca.Track2);
        }

        /// <summary>
        /// Keeps the last four characters and replaces the rest with '*'. For example
        /// "1234567890123456" gives twelve asterisks followed by "3456". A null or empty value, or
        /// one of four characters or fewer, returns "****", so short values are hidden entirely and
        /// the output length then no longer matches the input.
        /// </summary>
        private static string MaskCardNumber(string cardNumber)
        {
            if (string.IsNullOrEmpty(cardNumber) || cardNumber.Length <= 4)
                return "****";
            return new string('*', cardNumber.Length - 4) + cardNumber.Substring(cardNumber.Length - 4);
        }

        /// <summary>
        /// Completes a pre-authorization through Post_Authorization, sending
        /// authInfo.AuthorizationNumber as the original approval number. The card number and expiry
        /// buffers go empty, and ccDetails feeds only the log lines. There is no try/catch, so a
        /// null ccDetails or authInfo, or a failure in the native call, propagates to the caller.
        /// The result code is only logged.
        /// </summary>
        public void SettleCardTransaction(CreditCardDetails ccDetails, ProcessCreditCardResponse authInfo, int amount)
        {
            _log.Info("SettleCardTransaction()");
            _log.Info("CardNumber: [" + MaskCardNumber(ccDetails.CardNumber) + "]");

            // Joins number and expiry with '='. For example "1234567890123456" and "1225" give a
            // 21-character string that MaskCardNumber turns into 17 asterisks followed by "1225".
            // The visible tail of that log line is therefore the expiry, not card digits.
            string cardNumber = ccDetails.CardNumber + "=" + ccDetails.CardExpirationDate;

            _log.Info("CardNumber: " + MaskCardNumber(cardNumber));
            _log.Info("CardExpirationDate: " + ccDetails.CardExpirationDate);
            _log.Info("amount: " + amount);
            _log.Info("Pre-approval Number: " + authInfo.AuthorizationNumber);

            // setup callback
            DisplayCallBack cb = new DisplayCallBack(ShowCallResult);

            CDCAResult cdca = new CDCAResult();
            cdca.Swiped = (char)0x01;	// tells the DLL to get the track2 from the swipe
            int flag = 2; // CARD_MANUAL


            // authInfo.AuthorizationNumber fills the OriginalAppNumber position, and amount is
            // passed unchanged.
            int result = Post_Authorization(new System.Text.StringBuilder(""),
                                                new System.Text.StringBuilder(""),
                                                amount,
                                                new System.Text.StringBuilder(""),
                                                new System.Text.StringBuilder(authInfo.AuthorizationNumber),
                                                flag,
                                                cb,
                                                ref cdca);

            _log.Info("Transaction Completed:");
            // RefNum is logged before the code is checked, so it is printed for declines and
            // errors too.
            _log.Info("TransactionID: " + new string(cdca.RefNum));

            // Same codes as the charge methods, but nothing is returned, so the outcome exists
            // only in the log.
            switch (result)
            {
                case 1:
                    _log.Info("Approved");
                    break;
                case 0:
                    _log.Info("Declined");
                    break;
                case -1:
                    _log.Info("Communication problem with the host");
                    break;
                case -2:
                    _log.Info("Problem with a PINPad");
                    break;
                case -11:
                    _log.Info("PINPad user time-out");
                    break;
                case -12:
                    _log.Info("PINPad user abort");
                    break;
                case -21:
                    _log.Info("PINPad device time-out");
                    break;
                case -23:
                    _log.Info("PINPad technical error");
                    break;
                case -60:
                    _log.Info("Declined with possible retry");
                    break;
                default:
                    _log.Info("Unknown AuthorizeCard result:" + result);
                    break;
            }
        }

        /// <summary>
        /// Logs the meaning of a Swipe_Card code. Negative codes are cancellation, technical error
        /// and timeout, 0 means no track, and 1 to 3 say which tracks were read, which is why
        /// SwipeCard treats result &gt; 0 as a successful read. Any other value goes to the error
        /// log.
        /// </summary>
        private void DecodeSwipeCardResponse(int res)
        {
            switch (res)
            {
                case -3:
                    _log.Info("Cancelled by User");
                    break;
                case -2:
                    _log.Info("Swipe/Technical Error");
                    break;
                case -1:
                    _log.Info("User Timeout");
                    break;
                case 0:
                    _log.Info("Track1 and Track2 are not present");
                    break;
                case 1:
                    _log.Info("Track1 present only");
                    break;
                case 2:
                    _log.Info("Track2 present only");
                    break;
                case 3:
                    _log.Info("Track1 and Track2 are present");
                    break;
                default:
                    _log.Error("Unknown SwipeCardResponse: " + res);
                    break;
            }
        }

        /// <summary>
        /// Values 49 to 55 are the character codes of '1' through '7', so the native CardType is a
        /// digit character. Any other value, including 0 from a field that was not filled, logs an
        /// error and returns "Unknown".
        /// </summary>
        private string DecodeCardType(byte cardType)
        {
            string strCardType = "Unknown";
            switch (cardType)
            {
                case 49:
                    strCardType = "MasterCard";
                    break;

                case 50:
                    strCardType = "Visa";
                    break;

                case 51:
                    strCardType = "American Express";
                    break;

                case 52:
                    strCardType = "Discover";
                    break;

                case 53:
                    strCardType = "Insignia";
                    break;

                case 54:
                    strCardType = "Enroute/Diners";
                    break;

                case 55:
                    strCardType = "JCB";
                    break;

                default:
                    _log.Error("Unknown Card Type: " + cardType);
                    break;
            }

            return (strCardType);
        }

    }
}
