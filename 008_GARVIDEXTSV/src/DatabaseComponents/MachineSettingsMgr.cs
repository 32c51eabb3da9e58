/*
 * Holds this machine's configuration as process-wide static properties, filled from key/value rows
 * in the MySQL MachineSettings table. The static constructor first gives every property a default,
 * so a key missing from the table still leaves a usable value. FetchMachineSettings then reads
 * every row through a stored procedure and passes each key and its text value to Set. Set looks up
 * a parsing lambda in the StdHandlers dictionary, and that lambda overwrites the matching
 * property. Writes go the other way through UpdateMachineSettings, which the AdminPassword setter
 * calls. Every database method takes the shared DatabaseMgr.Connection and closes it in a finally
 * block when it is done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using log4net;
using GARVIDEX.TSV.BusinessLogicComponents;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.DatabaseComponents
{
    ///<summary> Data Access Methods for MachineSettings
    ///</summary>
    internal static class MachineSettingsMgr
    {
        /// <summary>
        /// Runs once, before the first access to any member. C# runs the static field initializers
        /// (StdHandlers, then Log) before this body, so Log is ready by the time the try block
        /// below uses it. Every value assigned here stays in force until FetchMachineSettings loads
        /// a row with the matching key. Properties not assigned here, such as DropSensorAttached,
        /// SmtpServer or MachineSerialNumber, stay null until such a row arrives.
        /// </summary>
        static MachineSettingsMgr()
        {
            // Empty strings rather than null let these be used without a null check before the
            // table is read.
            EmailReceiptFromAddress = "";
            EmailReceiptTemplate = "";
            DropShipOrderEmailAddress = "";
            VendFailAction = VendFailActionEnums.NONE;
            CcProcessorConfigFilePath = "";
            CcProcessorMode = CCProcessorMode.Production;
            // Replaced by the CCProcessorTimeout row through Convert.ToInt32. A non-numeric value
            // throws, and FetchMachineSettings logs it and keeps this 45.
            CcProcessorTimeout = 45;
            CcTestCardNumber = "BADCARDNUMBER";
            CcTestExpirationDate = "BADCARDEXPDATE";
            VmcControlComPort = "";
            ReceiptPrinterName = "";
            ReceiptPathCreditCard = "";
            ReceiptPathCash = "";
            // Cart limits that apply until ShoppingCartMaxDollarValue and ShoppingCartMaxItemCount
            // rows are loaded.
            ShoppingCartMaxDollarValue = 1000.00M;
            ShoppingCartMaxItemCount = 10;
            CcProcessorHostId = 0;
            CcProcessor = CCProcessorEnums.MERITUS;
            VendorEmailReceiptTo = "";
            SmtpRetries = 1;
            SmtpEnableSsl = false;
            SmtpPort = 25; // The default SMTP port when no other has been specified
            // The property is documented in milliseconds, so 600000 is ten minutes of logon-screen
            // inactivity.
            LoginInactivityTimeout = 600000;
            DummyCook = true;
            CurrentCoreVersion = 0;
            CurrentCustomVersion = 0;
            LastDownloadedCoreVersion = 0;
            LastDownloadedCustomVersion = 0;
            LastVersionUpdateId = 0;

            SecuritySensors = false;
            DropSensorTimeout = 60000;
            // NetTsvBase alone among these is left null, so readers must test for null before
            // using it.
            NetTsvBase = null;
            // Zero-length arrays let callers loop over these list settings before any row is
            // loaded, without checking for null.
            NetTsvListeners = new string[0];

            //get a default setting so the screens won't crash if this data is missing from the database
            //there should be a entry just like this in the database once the appliation is up and running
            CartGroupItemMax = new Dictionary<string, int>();

            HeartbeatInterval = 0; //default.. disabled for existing units

            VideoPath = "";
            MachineVendOrder = MachineVendOrder.None;
            VmsCompatLevel = 2;
            AbandonedToStandbyMinutes = new int[0];
            TakenToStandbySeconds = new int[0];
            // MachineCount is the configured value. SystemMachineCount is a separate live count
            // read from the database.
            MachineCount = 1;

            NoWaitDelivery = false;
            TsvBaseDir = ".";
            CouponReservationMinutes = 15;

            // Replaced by the RiskApproveUnder row through Convert.ToDecimal.
            RiskApproveUnder = -1M;
            RiskApproveInterval = 10;
            RiskApproveTimeout = 30;

            FailTestVMCVends = new int[0];
            HasVesselSensor = false;
            StableVesselMsecs = 0;
            ChillCycleMinutes = new int[0];
            ChillDutyCycle = new float[0];
            CleanAt = new TimeSpan[0];
            CleanPeriod = CleanPeriod.Never;
            ProtShakeVendDelayMsecs = 2000;
            AutoZero = false;
            ManifoldChillIdleMsecs = 30000;
            FetchProductQuick = false;
            // A literal port name that the VMCAuxiliaryCOMPort row can override.
            VmcAuxiliaryComPort = "COM10";
            MagicInventory = false;
            CacheValidateProduct = false;
            VendRequestToutMsec = 60000;
            VendCompleteToutMsec = 60000;
            BluKeyDevice = null;
            SimulateSwipe = false;
            // This defaults to true, unlike most flags here. A FullestCoilFirst row of "False"
            // turns it off.
            FullestCoilFirst = true;

            CcReaderVIDHex = "0801"; // Magtek
            CcReaderPIDHex = "0002"; // Magtek
            MaxCashlessItemPrice = 500.00M;
            // Logging setup runs last, after every default is in place. A failure here is caught
            // and logged, so the type still initializes and the defaults still apply.
            try
            {
                // Configures log4net from the application's XML configuration.
                log4net.Config.XmlConfigurator.Configure();

                Log.Debug("::MachineSettingsMgr()");
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ::MachineSettingsMgr[" + ex.Message + ":" + ex.InnerException + ":" + ex.Source + ":" + ex.StackTrace + "]", ex);
            }
        }

        /// <summary>
        /// The getter returns the cached field and never touches the database. The setter stores
        /// the new value and at once writes it through UpdateMachineSettings under the shared
        /// AdminPasswordSetting key. The load path in StdHandlers assigns _adminPassword directly,
        /// so reading the table never triggers a write-back.
        /// </summary>
        public static string AdminPassword
        {
            get { return _adminPassword; }
            set
            {
                _adminPassword = value;
                UpdateMachineSettings(AdminPasswordSetting, _adminPassword);
            }
        }

        /// <summary>
        /// Runs a stored-procedure query on every read instead of caching, so repeated reads cost
        /// one round trip each. It returns 1 when the query fails.
        /// </summary>
        public static int SystemMachineCount
        {
            get
            {
                return FetchSystemMachineCount();
            }
        }

        /// <summary>
        /// Filled from a comma-separated list of integers. Empty entries are dropped, so "3,,7"
        /// gives [3, 7].
        /// </summary>
        public static int[] FailTestVMCVends { get; set; }

        public static string VendorEmailReceiptTo { get; set; }

        public static string MachineSerialNumber { get; set; }

        public static string ImagePath { get; set; }

        /// <summary>
        /// Parsed with Convert.ToDecimal, so the decimal separator follows the current culture.
        /// </summary>
        public static decimal SalesTaxRate { get; set; }

        /// <summary>
        /// The private setter is never used after construction. Holders of this reference see
        /// reloaded values because the handler mutates this instance in place.
        /// </summary>
        public static Dictionary<string, int> CartGroupItemMax { get; private set; }

        public static string CcMerchantKey { get; set; }

        public static string CcMerchantId { get; set; }

        /// <summary>
        /// An unrecognised CCProcessor value is logged and leaves the previous processor in place,
        /// which at first is the constructor's default.
        /// </summary>
        public static CCProcessorEnums CcProcessor { get; set; }

        public static string CcTerminalComPort { get; set; }

        public static int CcProcessorHostId { get; set; }

        /// <summary>
        /// Any stored value starting with "cert" or "test", in any case, selects Certification.
        /// Every other value selects Production.
        /// </summary>
        public static CCProcessorMode CcProcessorMode { get; set; }

        public static int CcProcessorTimeout { get; set; }

        public static string CcTestCardNumber { get; set; }

        public static string CcTestExpirationDate { get; set; }

        public static bool ReportSaleToVms { get; set; }

        public static bool SecuritySensors { get; set; }

        public static bool SendEnterKeyOnRam4000 { get; set; }

        /// <summary>
        /// Keyed by the text left of '=' in each DropSensorAttached segment. A successful load
        /// replaces the whole dictionary.
        /// </summary>
        public static Dictionary<string, DropSensorInfo> DropSensorAttached { get; private set; }

        /// <summary>
        /// utilized by the StatusScreen/AdminScreen for promo items
        /// indicates that the VMC has been created by another vendor
        /// this has nothing to do with the description of mechanisms for product delivery
        /// </summary>
        public static string VmcPlatform { get; set; }

        /// <summary>
        /// flag that indicates whether certain VMC types need to perform key verification
        /// </summary>
        public static bool DoKeyVerificationOnRam5000 { get; set; }

        /// <summary>
        /// backup memory-card path. until we have access to the C drive of the MC board we
        /// need to schedule a machine full reset to flash from here if we get a comm failure
        /// </summary>
        public static string FlashFilePath { get; set; }

        /// <summary>
        /// the number of milliseconds of inactivity when using the MachineLogonScreen
        /// </summary>
        public static int LoginInactivityTimeout { get; set; }

        /// <summary>
        /// if true, enable history logging and active sales updates to the VMS
        /// </summary>
        public static bool VmsManaged { get; set; }

        /// <summary>
        /// indicates whether or not we should print a receipt
        /// </summary>
        public static bool PrintReceipt { get; set; }

        /// <summary>
        /// auto-dispense: indicates whether or not we should wait for the VMC vend status
        /// </summary>
        public static bool NoWaitDelivery { get; set; }

        /// <summary>
        /// type of printer used for receipt
        /// </summary>
        public static string ReceiptPrinterType { get; set; }

        /// <summary>
        /// the maximum number of items that may exist in the shopping cart
        /// </summary>
        public static int ShoppingCartMaxItemCount { get; set; }

        /// <summary>
        /// the maximum amount of money that may exist in the shopping cart
        /// </summary>
        public static decimal ShoppingCartMaxDollarValue { get; set; }

        /// <summary>
        /// path to the receipt logo
        /// </summary>
        public static string ReceiptLogoPath { get; set; }

        /// <summary>
        /// path to the receipt for a machine when paid for with cash
        /// </summary>
        public static string ReceiptPathCash { get; set; }

        /// <summary>
        /// path to the receipt for a machine when paid for with credit card
        /// </summary>
        public static string ReceiptPathCreditCard { get; set; }

        /// <summary>
        /// printer name used for receipt
        /// </summary>
        public static string ReceiptPrinterName { get; set; }

        /// <summary>
        /// Terms of sales stated on the receipt
        /// </summary>
        public static string ReceiptTerms { get; set; }

        /// <summary>
        /// Credit Card reader model
        /// </summary>
        public static CCReaderTypeEnums CcReaderType { get; private set; }

        /// <summary>
        /// When selected, vends are free, and there's no "Pay Here" screen for the customer
        /// </summary>
        public static bool FreeVend { get; private set; }

        /// <summary>
        /// TEST MODE: Set up a bogus credit card swipe, which fails
        /// </summary>
        public static bool DummyCc { get; private set; }

        /// <summary>
        /// TEST MODE: Set up a bogus cook period
        /// </summary>
        public static bool DummyCook { get; private set; }

        /// <summary>
        /// access port for the VMC
        /// </summary>
        public static string VmcControlComPort { get; private set; }

        /// <summary>
        /// used to load and validate the processor configuration file
        /// </summary>
        public static string CcProcessorConfigFilePath { get; private set; }

        /// <summary>
        /// Only the exact, case-sensitive text "SecondSpin" selects SECOND_SPIN. Every other value,
        /// including an empty one, resets to NONE.
        /// </summary>
        public static VendFailActionEnums VendFailAction { get; private set; }

        /// <summary>
        /// when true, the machine is operating under a VMS-(2.0)
        /// </summary>
        public static bool Vms2 { get; private set; }

        /// <summary>
        /// address to send notification for product stock update through smtp
        /// </summary>
        public static string DropShipOrderEmailAddress { get; private set; }

        /// <summary>
        /// email address used to receive VendorReceipt emails
        /// </summary>
        public static string EmailReceiptFromAddress { get; private set; }

        /// <summary>
        /// address used to SMTP server
        /// </summary>
        public static string SmtpServer { get; private set; }

        /// <summary>
        /// the user name to be used for authentication with the smtp server
        /// </summary>
        public static string SmtpUser { get; private set; }

        /// <summary>
        /// the password to be used for authentication with the smtp server
        /// </summary>
        public static string SmtpPassword { get; private set; }

        /// <summary>
        /// the number of retries of the SMTP email send
        /// </summary>
        public static int SmtpRetries { get; private set; }

        /// <summary>
        /// True if the SMTP server uses SSL, false otherwise.
        /// </summary>
        public static bool SmtpEnableSsl { get; private set; }

        /// <summary>
        /// The port number on the SMTP server (25 by default).
        /// </summary>
        public static int SmtpPort { get; private set; }

        /// <summary>
        /// access port for the barcode scanner
        /// </summary>
        public static string OpticonBarcodePort { get; private set; }

        /// <summary>
        /// specifies the software-vendor providing the identity service
        /// </summary>
        public static string IdentityProvider { get; private set; }

        /// <summary>
        /// specifies devices that can be used as a source of new identity
        /// </summary>
        public static string IdentityDevice { get; private set; }

        /// <summary>
        /// The version fields are parsed with ParseIntOrZero, so a blank or non-numeric stored
        /// value becomes 0 instead of failing the row.
        /// </summary>
        public static int CurrentCoreVersion { get; set; }

        public static int CurrentCustomVersion { get; set; }

        public static bool DemoMode { get; private set; }

        public static int LastDownloadedCoreVersion { get; set; }

        public static int LastDownloadedCustomVersion { get; set; }

        public static int LastVersionUpdateId { get; set; }

        public static int DropSensorTimeout { get; set; }

        public static int HeartbeatInterval { get; set; }

        public static string VideoPath { get; set; }

        public static bool AutoZero { get; set; }

        /// <summary>
        /// specifies any foreign-event-handlers that should be notified of tsv activity
        /// </summary>
        public static string[] NetTsvListeners { get; set; }

        /// <summary>
        /// Loaded with Convert.ToInt32. It is not derived from the machines in the database; see
        /// SystemMachineCount.
        /// </summary>
        public static int MachineCount { get; set; }

        public static int CouponReservationMinutes { get; set; }

        /// <summary>
        /// Null by default, unlike the string settings defaulted to "".
        /// </summary>
        public static string NetTsvBase { get; set; }

        public static string TsvBaseDir { get; set; }

        /// <summary>
        /// Loaded after trimming and lower-casing. Blank, "none" and unknown values all give None.
        /// </summary>
        public static MachineVendOrder MachineVendOrder { get; set; }

        public static bool ClearMachineFaults { get; set; }

        public static int[] AbandonedToStandbyMinutes { get; set; }

        public static int[] TakenToStandbySeconds { get; set; }

        public static int VmsCompatLevel { get; set; }

        public static string EmailReceiptTemplate { get; set; }

        public static decimal RiskApproveUnder { get; set; }

        public static int RiskApproveInterval { get; set; }

        public static int RiskApproveTimeout { get; set; }

        /// <summary>
        /// Always kept in ascending time-of-day order by its handler, whatever order the stored
        /// list uses.
        /// </summary>
        public static TimeSpan[] CleanAt { get; set; }

        public static CleanPeriod CleanPeriod { get; set; }

        public static bool HasVesselSensor { get; set; }

        public static int StableVesselMsecs { get; set; }

        public static int[] ChillCycleMinutes { get; set; }

        /// <summary>
        /// Parsed with Convert.ToSingle without dropping empty entries, so a trailing comma in the
        /// stored list makes the whole value fail to load.
        /// </summary>
        public static float[] ChillDutyCycle { get; set; }

        public static int ManifoldChillIdleMsecs { get; set; }

        public static string VmcAuxiliaryComPort { get; set; }

        public static bool MagicInventory { get; set; }
        
        public static bool CacheValidateProduct { get; set; }

        public static int VendRequestToutMsec { get; set; }

        public static int VendCompleteToutMsec { get; set; }

        /// <summary>
        /// Lenient parse used by the version, heartbeat and coupon keys. "12" gives 12, while "",
        /// "abc" and an overflowing "3000000000" all give 0 instead of throwing as Convert.ToInt32
        /// would.
        /// </summary>
        private static int ParseIntOrZero(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        public static bool FetchProductQuick { get; set; }

        public static int ProtShakeVendDelayMsecs { get; set; }

        /// <summary>
        /// Some hardware allows an external device attached to the CCReader CPU.
        /// Rather than make a whole bunch of config-settings for every kind of device we can
        /// just configure the value we need here.
        /// </summary>
        public static string BluKeyDevice { get; set; }

        /// <summary>
        /// Defaults to false and is set from the SimulateSwipe row.
        /// </summary>
        public static bool SimulateSwipe { get; set; }
        public static bool FullestCoilFirst { get; set; }

        /// <summary>
        /// These stay as hex text and are never converted to numbers by this class.
        /// </summary>
        public static string CcReaderVIDHex { get; set; }
        public static string CcReaderPIDHex { get; set; }

        /// <summary>
        /// Defaults to 500.00 and is set from the MaxCashlessItemPrice row through
        /// Convert.ToDecimal.
        /// </summary>
        public static decimal MaxCashlessItemPrice { get; set; }

        #region Private


        /// <summary>
        /// Maps each table key to a lambda that parses the text value and assigns a property. Keys
        /// match case-sensitively with the default comparer, so a row stored as "autozero" goes to
        /// Set's unknown-key branch. The collection initializer calls Add, so a repeated key throws
        /// while the type initializes and makes every member of the class unusable.
        /// Convert.ToBoolean accepts only "true" or "false" in any case, so "1" throws.
        /// </summary>
        static readonly Dictionary<string, Action<string>> StdHandlers = new Dictionary<string, Action<string>>
        {
            { AdminPasswordSetting,              v => { _adminPassword = v; } },
            { "AutoZero",                        v => { AutoZero = Convert.ToBoolean(v); } },
            { "BluKeyDevice",                    v => { BluKeyDevice = v; } },
            { "CacheValidateProduct",            v => { CacheValidateProduct = Convert.ToBoolean(v); } },
            { "CartGroupItemMax",                v =>
                {
                    // For example, "snacks=2,drinks=3" gives {snacks: 2, drinks: 3}. Tokens with
                    // no '=' are skipped. The limit of 2 keeps further '=' characters in the
                    // value, where int.Parse rejects them.
                    var tokens = v.Split(',');
                    // Clear runs before parsing, so a parse failure partway through leaves only
                    // the pairs read before it.
                    CartGroupItemMax.Clear();
                    foreach (var pair in tokens.Select(pair => pair.Split(new [] { '=' }, 2)).Where(pair => pair.Length == 2))
                        CartGroupItemMax[pair[0]] = int.Parse(pair[1]);
                } },
            { "CCMerchantID",                    v => { CcMerchantId = v; } },
            { "CCMerchantKey",                   v => { CcMerchantKey = v; } },
            { "CCProcessorConfigFilePath",       v => { CcProcessorConfigFilePath = v; } },
            { "CCProcessorHostID",               v => { CcProcessorHostId = Convert.ToInt32(v); } },
            { "CCTerminalComPort",               v => { CcTerminalComPort = v; } },
            { "CCProcessorMode",                 v => { CcProcessorMode = Regex.IsMatch(v, "^(cert|test)", RegexOptions.IgnoreCase) ? CCProcessorMode.Certification : CCProcessorMode.Production; } },
            { "CCTestCardNumber",                v => { CcTestCardNumber = v; } },
            { "CCTestExpirationDate",            v => { CcTestExpirationDate = v; } },
            { "CCProcessorTimeout",              v => { CcProcessorTimeout = Convert.ToInt32(v); } },
            { "ChillCycleMinutes",               v =>
                {
                    // RemoveEmptyEntries drops blanks, so "5,,10," gives [5, 10].
                    var minuteStrings = v.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    ChillCycleMinutes = minuteStrings.Select(i => Convert.ToInt32(i)).ToArray();
                } },
            { "ChillDutyCycle",                  v => { ChillDutyCycle = v.Split(',').Select(Convert.ToSingle).ToArray(); } },
            { "ClearMachineFaults",              v => { ClearMachineFaults = Convert.ToBoolean(v); } },
            { "CleanAt",                         v => {
                // Each entry goes through TimeSpan.Parse. For example, "14:30,02:00" becomes
                // [02:00, 14:30] after the sort.
                var timeSpanOrdering = v.Split(',').Select(TimeSpan.Parse);
                // OrderBy is lazy, so parse errors surface at ToArray, before the assignment, and
                // the previous CleanAt survives a bad value.
                CleanAt = timeSpanOrdering.OrderBy(t=>t.Ticks).ToArray();
            } },


            { "CurrentCoreVersion",              v => { CurrentCoreVersion = ParseIntOrZero(v); } },
            { "CouponReservationMinutes",        v => { CouponReservationMinutes = ParseIntOrZero(v); } },
            { "CurrentCustomVersion",            v => { CurrentCustomVersion = ParseIntOrZero(v); } },
            { "DemoMode",                        v => { DemoMode = Convert.ToBoolean(v); } },
            
            { "DummyCC",                         v => { DummyCc = Convert.ToBoolean(v); } },

            { "DummyCook",                       v => { DummyCook = Convert.ToBoolean(v); } },
            { "DoKeyVerificationOnRAM5000",      v => { DoKeyVerificationOnRam5000 = Convert.ToBoolean(v); } },
            { "DropSensorAttached",              v =>
                {
                    // Builds a fresh dictionary and publishes it only at the end, so an exception
                    // anywhere inside keeps the old DropSensorAttached. Segment format is
                    // Name=timeout, optionally followed by ;multiTimeout.
                    var dsa = new Dictionary<string, DropSensorInfo>();
                    foreach (var deviceAndMs in v.Split(','))
                    {
                        // Each segment starts with no sensor and no multi-dispense, and only the
                        // parsed timeouts turn these on.
                        var deviceDetail = new DropSensorInfo { HasDropSensor = false, MsecTimeout = 0 , MultiDispense = false};
                        // Splits at the first '=' only, so the name is pair[0] and the timeouts
                        // are pair[1].
                        var pair = deviceAndMs.Split(new [] { '=' }, 2);
 
                        if (pair.Count() != 2)
                        {
                            Log.Error("Misconfigured DropSensorAttached segment: " + deviceAndMs +
                                " should be formatted as Name.MachineID=timeout. 0 timeout means no sensor");
                            continue;
                        }
                        // For example, "Vmc.1=5000;2000" gives MsecTimeout 5000 with HasDropSensor
                        // true, then MultiDispenseTimeout 2000 with MultiDispense true. "Vmc.2=0"
                        // means no sensor.
                        string[] msTimeout = pair[1].Split(new[] { ';' }, 2);
                        if (msTimeout.Any())
                        {
                            // Convert.ToInt32 throws on blank or non-numeric text, which abandons
                            // the whole DropSensorAttached value for this load.
                            deviceDetail.MsecTimeout = Convert.ToInt32(msTimeout[0]);
                            deviceDetail.HasDropSensor = deviceDetail.MsecTimeout != 0;
                        }

                        //if key (since original) contains optional semicolon
                        if (msTimeout.Count() > 1)
                        {
                            // enable multi-dispense in dropsensorinfo
                            deviceDetail.MultiDispenseTimeout = Convert.ToUInt32(msTimeout[1]);
                            // Convert.ToUInt32 throws on a negative number, so the multi-dispense
                            // part must be zero or positive.
                            deviceDetail.MultiDispense = deviceDetail.MultiDispenseTimeout != 0;
                        }

                        Log.DebugFormat("Processing DropSensorAttached, adding {0} = {1}", pair[0], pair[1]);
                        // The indexer overwrites, so a name that appears twice keeps its last
                        // segment.
                        dsa[pair[0]] = deviceDetail;
                    }
                    DropSensorAttached = dsa;
                } },
            { "DropShipOrderEmailAddress",       v => { DropShipOrderEmailAddress = v; } },
            { "EmailReceiptFromAddress",         v => { EmailReceiptFromAddress = v; } },
            { "EmailReceiptTemplate",            v => { EmailReceiptTemplate = v; } },
            { "FetchProductQuick",               v => { FetchProductQuick = Convert.ToBoolean(v); } },

            { "FlashFilePath",                   v => { FlashFilePath = v; } },
            { "FreeVend",                        v => { FreeVend = Convert.ToBoolean(v); } },
            { "FullestCoilFirst",                v => { FullestCoilFirst = Convert.ToBoolean(v); } },
            { "FailTestVMCVends",                v =>
                {
                    // Same format and blank handling as the other integer-list settings, for
                    // example "1,4" giving [1, 4].
                    var vendStrings = v.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    FailTestVMCVends = vendStrings.Select(i => Convert.ToInt32(i)).ToArray();
                } },


            { "HasVesselSensor",                 v => { HasVesselSensor = Convert.ToBoolean(v); } },
            { "HeartbeatInterval",               v => { HeartbeatInterval = ParseIntOrZero(v); } },
            { "LastDownloadedCoreVersion",       v => { LastDownloadedCoreVersion = ParseIntOrZero(v); } },
            { "LastDownloadedCustomVersion",     v => { LastDownloadedCustomVersion = ParseIntOrZero(v); } },
            { "LastVersionUpdateID",             v => { LastVersionUpdateId = ParseIntOrZero(v); } },
            { "LoginInactivityTimeout",          v => { LoginInactivityTimeout = Convert.ToInt32(v); } },

            { "IdentityProvider",                v => { IdentityProvider = v; } },
            { "IdentityDevice",                  v => { IdentityDevice = v; } },
            { "ImagePath",                       v => { ImagePath = v; } },

            { "MachineCount",                    v => { MachineCount = Convert.ToInt32(v); } },
            { "MachineSerialNumber",             v => { MachineSerialNumber = v; } },
            { "MagicInventory",                  v => { MagicInventory = Convert.ToBoolean(v); } },
            { "ManifoldChillIdleMsecs",          v => { ManifoldChillIdleMsecs = Convert.ToInt32(v); } },

            { "MaxCashlessItemPrice",            v => { MaxCashlessItemPrice = Convert.ToDecimal(v); } },
            { "NetTsvListeners",                 v => { NetTsvListeners = v.Split(','); } },
            { "NetTsvBase",                      v => { NetTsvBase = v; } },
            { "NoWaitDelivery",                  v => { NoWaitDelivery = Convert.ToBoolean(v); } },
            { "PrintReceipt",                    v => { PrintReceipt = Convert.ToBoolean(v); } },

            { "ReportSaleToVMS",                 v => { ReportSaleToVms = Convert.ToBoolean(v); } },
            { "SalesTaxRate",                    v => { SalesTaxRate = Convert.ToDecimal(v); } },
            
            { "SecuritySensors",                 v => { SecuritySensors = Convert.ToBoolean(v); } },
            { "SendEnterKeyOnRAM4000",           v => { SendEnterKeyOnRam4000 = Convert.ToBoolean(v); } },
            { "ShoppingCartMaxItemCount",        v => { ShoppingCartMaxItemCount = Convert.ToInt32(v); } },
            { "ShoppingCartMaxDollarValue",      v => { ShoppingCartMaxDollarValue = Convert.ToDecimal(v); } },


            { "OpticonBarcodePort",              v => { OpticonBarcodePort = v; } },
            { "ProtShakeVendDelayMsecs",         v => { ProtShakeVendDelayMsecs = Convert.ToInt32(v); } },
            
            
            { "ReceiptPathCash",                 v => { ReceiptPathCash = v; } },
            { "ReceiptPathCreditCard",           v => { ReceiptPathCreditCard = v; } },
            { "ReceiptPrinterName",              v => { ReceiptPrinterName = v; } },
            { "ReceiptPrinterType",              v => { ReceiptPrinterType = v; } },
            { "ReceiptLogoPath",                 v => { ReceiptLogoPath = v; } },
            { "ReceiptTerms",                    v => { ReceiptTerms = v; } },
            { "RiskApproveInterval",             v => { RiskApproveInterval = Convert.ToInt32(v); } },
            { "RiskApproveTimeout",              v => { RiskApproveTimeout = Convert.ToInt32(v); } },
            { "RiskApproveUnder",                v => { RiskApproveUnder = Convert.ToDecimal(v); } },

            { "SimulateSwipe",                   v => { SimulateSwipe = Convert.ToBoolean(v); } },
            { "SmtpServer",                      v => { SmtpServer = v; } },
            { "SmtpUser",                        v => { SmtpUser = v; } },
            { "SmtpPassword",                    v => { SmtpPassword = v; } },
            { "SmtpRetries",                     v => { SmtpRetries = Convert.ToInt32(v); } },
            { "SmtpEnableSsl",                   v => { SmtpEnableSsl = Convert.ToBoolean(v); } },
            { "SmtpPort",                        v => { SmtpPort = Convert.ToInt32(v); } },
            { "StableVesselMsecs",               v => { StableVesselMsecs = Convert.ToInt32(v); } },

            { "TsvBaseDir",                      v => { TsvBaseDir = v; } },

            { "AbandonedToStandbyMinutes",       v => {
                // Comma-separated minutes. Blanks are dropped, and any non-integer entry makes the
                // row fail and keep the earlier array.
                var abandonedMinuteStrings = v.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                AbandonedToStandbyMinutes = abandonedMinuteStrings.Select(i => Convert.ToInt32(i)).ToArray();
                } },

            { "TakenToStandbySeconds",           v => {
                // Comma-separated seconds, parsed the same way as AbandonedToStandbyMinutes.
                var takenSecondsStrings = v.Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                TakenToStandbySeconds = takenSecondsStrings.Select(i => Convert.ToInt32(i)).ToArray();
                } },
            { "VendorEmailReceiptTo",            v => { VendorEmailReceiptTo = v; } },
            { "VendRequestToutMsec",             v => { VendRequestToutMsec = Convert.ToInt32(v); } },
            { "VendCompleteToutMsec",            v => { VendCompleteToutMsec = Convert.ToInt32(v); } },
            { "VideoPath",                       v => { VideoPath = v; } },
            { "VMCControlCOMPort",               v => { VmcControlComPort = v; } },
            { "VMCAuxiliaryCOMPort",             v => { VmcAuxiliaryComPort = v; } },

            { "VMCPlatform",                     v => { VmcPlatform = v; } },
            { "VmsCompatLevel",                  v => { VmsCompatLevel = Convert.ToInt32(v); } },
            { "VMS2",                            v => { Vms2 = Convert.ToBoolean(v); } },
            { "VMSManaged",                      v => { VmsManaged = Convert.ToBoolean(v); } },

            { "CleanPeriod",                     v => {
                // Lower-cased but not trimmed, so "Daily " falls to the default branch. The
                // default branch logs an error and selects Never.
                switch (v.ToLower())
                {
                    case "daily": CleanPeriod = CleanPeriod.Daily; break;
                    case "periodic": CleanPeriod = CleanPeriod.Periodic; break;
                    case "never": CleanPeriod = CleanPeriod.Never; break;
                    default: Log.Error("Unknown CleanPeriod type " + v); CleanPeriod = CleanPeriod.Never; break;
                } } },
            { "CCProcessor",                     v => {
                // Case-insensitive match. An unknown name is only logged, so CcProcessor keeps
                // whatever it held before.
                switch (v.ToLower())
                {
                    case "meritus":   CcProcessor = CCProcessorEnums.MERITUS; break;
                    case "transfirst": CcProcessor = CCProcessorEnums.TRANSFIRST; break;
                    case "tenderretail": CcProcessor = CCProcessorEnums.TENDER_RETAIL; break;
                    case "payflow": CcProcessor = CCProcessorEnums.PAYFLOW; break;
                    default: Log.Error("Unknown CCProcessor: " + v); break;
                }  } },
            { "CCReaderType",                 v => {
                // A null value is treated as empty. An unknown or empty value is logged, and
                // CcReaderType stays at its previous value.
                switch ((v??"").ToUpper())
                {
                    case "MAGTEKSWIPE":        CcReaderType = CCReaderTypeEnums.MAGTEK_SWIPE; break;
                    case "MAGTEKINSERT":       CcReaderType = CCReaderTypeEnums.MAGTEK_INSERT; break;
                    case "MAGTEKINSERTHID":    CcReaderType = CCReaderTypeEnums.MAGTEK_INSERT_HID; break;
                    case "TENDERRETAILAPI":    CcReaderType = CCReaderTypeEnums.TENDER_RETAIL_API; break;
                    case "WFMAGTEKI320":       CcReaderType = CCReaderTypeEnums.MAGTEK_I320; break;
                    case "MAGTEKSWIPEDYNAMAG": CcReaderType = CCReaderTypeEnums.MAGTEK_DYNAMAG; break;
                    default: Log.Error("Unknown CCReaderType: " + v); break;
                } } },

            { "CCReaderVIDHex",                  v => { CcReaderVIDHex = v; } },
            { "CCReaderPIDHex",                  v => { CcReaderPIDHex = v; } },
            { "VendFailAction",                  v => { switch (v) {
                        case "SecondSpin":              VendFailAction = VendFailActionEnums.SECOND_SPIN; break;
                        default:                        VendFailAction = VendFailActionEnums.NONE;        break;
            } } },
            { "MachineVendOrder",                v => { switch (v.ToLower().Trim()) {
                case "":                    MachineVendOrder = MachineVendOrder.None;       break;
                case "none":                MachineVendOrder = MachineVendOrder.None;       break;
                case "ascending":           MachineVendOrder = MachineVendOrder.Ascending;  break;
                case "descending":          MachineVendOrder = MachineVendOrder.Descending; break;
                default: Log.ErrorFormat("Unknown MachineVendOrder '{0}', treating as 'none'", v); MachineVendOrder = MachineVendOrder.None; break;
            } } },

        };

        /// <summary>
        /// a application-wide container for logging
        /// </summary>
        private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Dispatches one key/value pair to its StdHandlers lambda. An unknown key is logged and
        /// otherwise ignored. Exceptions thrown by a handler propagate to the caller, which in
        /// FetchMachineSettings is a per-row catch. When value is omitted, the handler receives
        /// null.
        /// </summary>
        private static void Set(string key, string value = null) {
            if (!StdHandlers.ContainsKey(key))
            {
                Log.Error("Unknown key in Machine Settings: " + key); 
            } else StdHandlers[key].Invoke(value);
        }

        /// <summary>
        /// Update an entry in the MachineSettings table
        /// </summary>
        /// <param name="key">identifies machine setting to update (varchar 255)</param>
        /// <param name="value">the value in the table for the setting</param>
        /// <returns></returns>
        public static int UpdateMachineSettings(string key, string value)
        {
            Log.Info("UpdateMachineSettings()");

            int res = 0;

            //store our current mysqlconnection
            var conn = DatabaseMgr.Connection;

            try
            {
                var cmd = new MySqlCommand("UpdateMachineSettings", conn) { CommandType = CommandType.StoredProcedure };

                // Parameter sizes are 32 characters for the key and 256 for the value.
                cmd.Parameters.Add("in_key", MySqlDbType.VarChar, 32).Value = key;
                cmd.Parameters.Add("in_value", MySqlDbType.VarChar, 256).Value = value;

                res = cmd.ExecuteNonQuery();
                Log.Info("[" + res + "] record(s) updated");
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in UpdateMachineSettings [" + ex.Message + "]", ex);
            }
            finally
            {
                // Closes the shared connection whether the command succeeded or not.
                conn.Close();
            }
            return res;
        }

        /// <summary>
        /// Reads one setting through FetchMachineSettingByKey and returns the "value" column of the
        /// first row. With no result table or no rows, it returns orDefault, or "" when that is
        /// null. If the query throws, val still holds "" and that is returned, whatever orDefault
        /// is.
        /// </summary>
        private static string Get(string key, string orDefault = null)
        {

            //store our current mysqlconnection
            var conn = DatabaseMgr.Connection;
            var val = "";

            Log.Debug(string.Format("  MachineSettingsMgr::Get Key:{0}", key));

            try
            {
                var cmd = new MySqlCommand("FetchMachineSettingByKey", conn) { CommandType = CommandType.StoredProcedure };

                cmd.Parameters.Add("in_key", MySqlDbType.VarChar, 32).Value = key;

                var da = new MySqlDataAdapter(cmd);
                var ds = new DataSet();
                da.Fill(ds);

                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        val = ds.Tables[0].Rows[0]["value"].ToString();
                    }
                    else
                    {
                        val = orDefault ?? "";
                    }
                }
                else
                {
                    val = orDefault ?? "";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in MachineSettingsMgr::Get [" + ex.Message + "]", ex);
            }
            finally
            {
                // Close has its own try so that a failure while closing is logged instead of
                // replacing the value about to be returned.
                try
                {
                    conn.Close();
                }
                catch (Exception ex)
                {
                    Log.Error("Caught Exception in MachineSettingsMgr::Get DB.Close[" + ex.Message + "]", ex);
                }
            }
            return val;
        }

        /// <summary>
        /// Get all MachineSettings from the MachineSettings table
        /// </summary>
        public static void FetchMachineSettings()
        {
            Log.Info("FetchMachineSettings():");

            //store our current mysqlconnection
            var conn = DatabaseMgr.Connection;

            try
            {
                var cmd = new MySqlCommand("FetchMachineSettings", conn) { CommandType = CommandType.StoredProcedure };

                //get a data adapter
                var da = new MySqlDataAdapter(cmd);
                var ds = new DataSet();
                da.Fill(ds);

                Log.Info("Loading Machine Settings:");

                // Assumes the first result table has "key" and "value" columns. A missing table or
                // column lands in the outer catch.
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var key = row["key"].ToString();
                    var value = row["value"].ToString();

                    // Each row has its own try, so one malformed value is logged and the rest
                    // still load.
                    try
                    {
                        Set(key, value);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Caught Exception loading machine setting " + key + " [" + ex.Message + "]", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in FetchMachineSettings [" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// There's only file per node, so that the settings are segmented by device name
        /// </summary>
        /// <param name="deviceName">The name of the device on this node. Could possibly be a service, if we integrate other systems' POS with TSV</param>
        /// <param name="value">a sequence of device=address pairs. To select an address for a device, device equals device name</param>
        /// <returns></returns>
        public static string ByDeviceName(string deviceName, string value)
        {
            return value.Split(',')
                .Select(devicePath=>devicePath.Split(new []{'='}, 2))
                .Where(halves=>halves[0].Trim().ToLower() == deviceName.Trim().ToLower())
                .Select(halves=>halves[1])
                .FirstOrDefault();
        }

        /// <summary>
        /// Fetch the machine count from the MachinesView view
        /// </summary>
        /// <returns>the current count of active(not deleted= machines in the system</returns>
        public static int FetchSystemMachineCount()
        {
            var count = 1;

            //store our current mysqlconnection
            var conn = DatabaseMgr.Connection;

            try
            {
                var cmd = new MySqlCommand("FetchSystemMachineCount", conn) { CommandType = CommandType.StoredProcedure };

                //get a data adapter
                var da = new MySqlDataAdapter(cmd);
                var ds = new DataTable();
                da.Fill(ds);

                // The value goes through ToString and Convert.ToInt32, so a non-numeric Count also
                // falls back to 1.
                count = Convert.ToInt32(ds.Rows[0]["Count"].ToString());
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in FetchSystemMachineCount[" + ex.Message + "]", ex);
            }
            finally
            {
                conn.Close();
            }
            return count;
        }

        /// <summary>
        /// Turns the comma-separated IdentityDevice setting into handler calls, one per descriptor
        /// written as Service:DeviceClass, for example "Login:Barcode". Both names are trimmed and
        /// passed to Enum.Parse, which is case-sensitive here. A descriptor that fails to parse, or
        /// whose handler call throws, is logged, and the remaining descriptors still run.
        /// </summary>
        public static void GetIdentityDevices(Action<IdentityService, IdentityDeviceClass> handler)
        {
            // Nothing is invoked when the setting is null or empty.
            if (string.IsNullOrEmpty(IdentityDevice)) return;

            var classDefs = IdentityDevice;
            foreach (var classDef in classDefs.Split(','))
            {
                var classDevice = classDef.Trim();
                var def = classDevice.Split(':');
                if (def.Length == 0)
                {
                    Log.Error("An empty class descriptor was specified: " + classDef);
                    continue;
                }
                // A bare "opticon nlv-3101", in any case, is shorthand for handler(Login,
                // Barcode). Other single-token descriptors invoke nothing.
                if (def.Length==1 && def[0].ToLower().Trim().Equals("opticon nlv-3101"))
                {
                    handler.Invoke(IdentityService.Login, IdentityDeviceClass.Barcode);
                }
                try
                {
                    if (def.Length == 2) // "opticon nlv-3101" can only read login barcodes
                        handler(
                            (IdentityService)Enum.Parse(typeof(IdentityService), def[0].Trim()),
                            (IdentityDeviceClass)Enum.Parse(typeof(IdentityDeviceClass), def[1].Trim()));
                }
                catch (Exception ex)
                {
                    Log.Error("Identity device class descriptor [" + classDevice + "]", ex);
                }
            }
        }

        /// <summary>
        /// Get all key/value pairs from the MachineSettings table
        /// </summary>
        public static IEnumerable<BusinessLogicComponents.Tuple<string, string>> GetAll()
        {
            var settings = new List<BusinessLogicComponents.Tuple<string, string>>();
            DatabaseMgr.ExecuteSp("FetchMachineSettings", null,
                row => settings.Add(new BusinessLogicComponents.Tuple<string, string>(row.Field<string>("key"), row.Field<string>("value"))));
            return settings;
        }

        /// <summary>
        /// Shared by the StdHandlers entry and the AdminPassword setter, so loading and saving use
        /// the same table key.
        /// </summary>
        private const string AdminPasswordSetting = "AdminPassword";

        /// <summary>
        /// hack to circumvent PCI violations
        /// </summary>
        private static string _adminPassword;

        #endregion
    }

}
