/*
 * Exposes the machine's configuration to business logic as instance properties that each read or
 * write static members of MachineSettingsMgr, so every instance of this class sees the same values
 * and a setter used on one is visible through all others. The constructor calls
 * MachineSettingsMgr.FetchMachineSettings, which fills those static values, so properties are
 * meant to be read once an instance exists. A few string settings pass through OrElse, which
 * substitutes a fixed default when the stored value is null or only whitespace; the rest are
 * returned exactly as MachineSettingsMgr holds them. Arbitrary named settings are written through
 * SetMachineSetting, and GetAll lists every name/value pair.
 */
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Ext.GARVIDEX;
using System;
using System.Collections.Generic;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLMachineSettingsMgr
    {
        #region Logging instance variable
        /// <summary>
        /// Logging instance variable
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion //Logging

        #region Properties

        /// <summary>
        /// Read and write both go straight to MachineSettingsMgr, so the setter changes the shared
        /// value for every instance rather than a copy held here.
        /// </summary>
        public String MachineSerialNumber
        {
            get { return MachineSettingsMgr.MachineSerialNumber; }
            set
            {
                MachineSettingsMgr.MachineSerialNumber = value;
            }
        }

        public bool FullestCoilFirst
        {
            get { return MachineSettingsMgr.FullestCoilFirst;  }
        }

        /// <summary>
        /// Returns orElse when value is null or trims to nothing, otherwise the original value with
        /// its whitespace intact; for example null or "   " gives the default, while " host " comes
        /// back as " host " unchanged.
        /// </summary>
        private static string OrElse(string value, string orElse = "") {
            if (value == null || value.Trim() == "") return orElse;
            return value;
        }

        /// <summary>
        /// The card reader identifiers are passed through as stored; no parsing or validation of
        /// the text happens here.
        /// </summary>
        public string CcReaderVIDHex
        {
            get { return MachineSettingsMgr.CcReaderVIDHex; }
        }

        public string CcReaderPIDHex
        {
            get { return MachineSettingsMgr.CcReaderPIDHex; }
        }

        public string EmailReceiptTemplate
        {
            get { return MachineSettingsMgr.EmailReceiptTemplate; }
        }

        /// <summary>
        /// A null or blank server setting falls back to a fixed host name through OrElse, so
        /// callers never receive null or whitespace here.
        /// </summary>
        public string SmtpServer
        {
            get { return OrElse(MachineSettingsMgr.SmtpServer, "smtp.mail-relay.example"); }
        }

        /// <summary>
        /// Same OrElse fallback as SmtpServer: a null or blank user setting yields a fixed account
        /// name.
        /// </summary>
        public string SmtpUser
        {
            get { return OrElse(MachineSettingsMgr.SmtpUser, "helpdesk@support-desk.example"); }
        }

        /// <summary>
        /// A null or blank password setting yields a fixed fallback value, so the mail code
        /// receives that text rather than null or whitespace.
        /// </summary>
        public string SmtpPassword
        {
            get { return OrElse(MachineSettingsMgr.SmtpPassword, "SMTP_PASSWORD_PLACEHOLDER"); }
        }

        /// <summary>
        /// The numeric and boolean SMTP settings have no fallback; whatever MachineSettingsMgr
        /// loaded, including zero, is returned as is.
        /// </summary>
        public int SmtpRetries
        {
            get { return MachineSettingsMgr.SmtpRetries; }
        }

        public bool SmtpEnableSsl
        {
            get { return MachineSettingsMgr.SmtpEnableSsl; }
        }

        public int SmtpPort
        {
            get { return MachineSettingsMgr.SmtpPort; }
        }

        public bool FetchProductQuick
        {
            get { return MachineSettingsMgr.FetchProductQuick; }
        }

        public bool CacheValidateProduct
        {
            get { return MachineSettingsMgr.CacheValidateProduct; }
        }

        public bool MagicInventory
        {
            get { return MachineSettingsMgr.MagicInventory; }
        }

        /// <summary>
        /// The processor choice comes back as MachineSettingsMgr stores it, with no OrElse-style
        /// default applied in this class.
        /// </summary>
        public CCProcessorEnums CcProcessor
        {
            get { return MachineSettingsMgr.CcProcessor; }
        }

        public string CcTestCardNumber
        {
            get { return MachineSettingsMgr.CcTestCardNumber; }
        }

        public string CcTestExpirationDate
        {
            get { return MachineSettingsMgr.CcTestExpirationDate; }
        }

        public decimal RiskApproveUnder
        {
            get { return MachineSettingsMgr.RiskApproveUnder; }
        }

        public int RiskApproveInterval
        {
            get { return MachineSettingsMgr.RiskApproveInterval; }
        }

        public int RiskApproveTimeout
        {
            get { return MachineSettingsMgr.RiskApproveTimeout; }
        }

        public int MachineCount
        {
            get { return MachineSettingsMgr.MachineCount; }
        }

        public string TsvBaseDir
        {
            get { return MachineSettingsMgr.TsvBaseDir; }
        }

        public int HeartbeatInterval
        {
            get { return MachineSettingsMgr.HeartbeatInterval; }
        }

        public int ManifoldChillIdleMsecs
        {
            get { return MachineSettingsMgr.ManifoldChillIdleMsecs; }
        }

        /// <summary>
        /// Declared virtual, unlike the other settings, so a subclass can supply its own timeout
        /// without going through MachineSettingsMgr.
        /// </summary>
        public virtual int LoginInactivityTimeout
        {
            get { return MachineSettingsMgr.LoginInactivityTimeout; }
        }

        public bool FreeVend
        {
            get { return MachineSettingsMgr.FreeVend; }
        }

        /// <summary>
        /// When no identity provider is configured (null or whitespace), OrElse makes this report
        /// LocalDB, so callers always get a non-blank name.
        /// </summary>
        public String IdentityProvider
        {
            get { return OrElse(MachineSettingsMgr.IdentityProvider, "LocalDB"); }
        }

        public String IdentityDevice
        {
            get { return MachineSettingsMgr.IdentityDevice; }
        }

        public String OpticonBarcodePort
        {
            get { return MachineSettingsMgr.OpticonBarcodePort; }
        }

        public bool NoWaitDelivery
        {
            get { return MachineSettingsMgr.NoWaitDelivery; }
        }

        public bool DummyCc
        {
            get { return MachineSettingsMgr.DummyCc; }
        }

        public bool DummyCook
        {
            get { return MachineSettingsMgr.DummyCook; }
        }

        /// <summary>
        /// Returned as MachineSettingsMgr holds it; indexing a Dictionary with a key it does not
        /// contain throws KeyNotFoundException, so callers need ContainsKey or TryGetValue for
        /// groups that may be absent.
        /// </summary>
        public Dictionary<string, int> CartGroupItemMax
        {
            get { return MachineSettingsMgr.CartGroupItemMax; }
        }

        public int CouponReservationMinutes
        {
            get { return MachineSettingsMgr.CouponReservationMinutes; }
        }

        public string BluKeyDevice
        {
            get { return MachineSettingsMgr.BluKeyDevice; }
        }

        // set for testing
        public string ImagePath
        {
            get { return MachineSettingsMgr.ImagePath; }
            set { MachineSettingsMgr.ImagePath = value; }
        }

        // set for testing
        public string VmcAuxiliaryComPort
        {
            get { return MachineSettingsMgr.VmcAuxiliaryComPort; }
            set { MachineSettingsMgr.VmcAuxiliaryComPort = value; }
        }

        /// <summary>
        /// The setter replaces the shared listener array in MachineSettingsMgr for all instances.
        /// </summary>
        public string [] NetTsvListeners {
            get { return MachineSettingsMgr.NetTsvListeners; }
            set { MachineSettingsMgr.NetTsvListeners = value; }
        }

        // set for testing
        public String VideoPath
        {
            get { return MachineSettingsMgr.VideoPath; }
            set { MachineSettingsMgr.VideoPath = value; }
        }

        // for testing
        public bool SimulateSwipe
        {
            get { return MachineSettingsMgr.SimulateSwipe; }
        }

        // Max priced cashless item, free VTEC
        // limited to demo machines. Must be configured in TsvMachinesettings
        // tsv machine.max.cashless.item.price 
        public decimal MaxCashlessItemPrice
        {
            get { return MachineSettingsMgr.MaxCashlessItemPrice; }
        }

        /// <summary>
        /// NetTsvBase, AdminPassword and SalesTaxRate all write through to MachineSettingsMgr when
        /// set, so a change made through any instance is what every other instance reads next.
        /// </summary>
        public String NetTsvBase
        {
            get { return MachineSettingsMgr.NetTsvBase; }
            set { MachineSettingsMgr.NetTsvBase = value; }
        }

        public String AdminPassword
        {
            get { return MachineSettingsMgr.AdminPassword; }
            set { MachineSettingsMgr.AdminPassword = value; }
        }

        public decimal SalesTaxRate
        {
            get { return MachineSettingsMgr.SalesTaxRate; }
            set { MachineSettingsMgr.SalesTaxRate = value; }
        }

        // Milliseconds to wait after placing product in protraid bucket after dropping
        // before dispensing. This allows the bucket to settle so the next item does not
        // randomly get bumped out during the shake.
        public int ProtShakeVendDelayMsecs
        {
            get { return MachineSettingsMgr.ProtShakeVendDelayMsecs; }
        }

        // The maximum number of cart items before auto vend cuts off
        public int ShoppingCartMaxItemCount
        {
            get { return MachineSettingsMgr.ShoppingCartMaxItemCount; }
            set { MachineSettingsMgr.ShoppingCartMaxItemCount = value; }
        }

        // The maximum amount of cart item cost before auto vend cuts off
        public decimal ShoppingCartMaxDollarValue
        {
            get { return MachineSettingsMgr.ShoppingCartMaxDollarValue; }
            set { MachineSettingsMgr.ShoppingCartMaxDollarValue = value; }
        }

        // Where do we put flash files for carousel downloads
        public String FlashFilePath
        {
            get { return MachineSettingsMgr.FlashFilePath; }
            set { MachineSettingsMgr.FlashFilePath = value; }
        }

        public string VmcPlatform
        {
            get { return MachineSettingsMgr.VmcPlatform; }
            set { MachineSettingsMgr.VmcPlatform = value; }
        }

        public String VmcControlComPort
        {
            get { return MachineSettingsMgr.VmcControlComPort; }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Constructor
        /// </summary>
        public BLMachineSettingsMgr()
        {
            // Loads the log4net configuration from the application's XML config before the first
            // log call, so the Debug message below is routed as configured.
            log4net.Config.XmlConfigurator.Configure();
            _log.Debug("::BLMachineSettingsMgr()");
            // Each construction reloads the settings into MachineSettingsMgr's shared state, so
            // creating a new instance also refreshes what existing instances read.
            MachineSettingsMgr.FetchMachineSettings();
        }

        /// <summary>
        /// Hands back the processor's merchant id and key together through out parameters; only the
        /// method name is logged, never the values.
        /// </summary>
        public void FetchProcessorSettings(out string merchantId, out string merchantKey)
        {
            _log.Debug("FetchProcessorSettings()");
            merchantId = MachineSettingsMgr.CcMerchantId;
            merchantKey = MachineSettingsMgr.CcMerchantKey;
        }

        public CCProcessorMode CcProcessorMode
        {
            get { return MachineSettingsMgr.CcProcessorMode; }
        }

        public int CcProcessorTimeout
        {
            get { return MachineSettingsMgr.CcProcessorTimeout; }
        }

        /// <summary>
        /// Each array setting here is returned as MachineSettingsMgr holds it; this class applies
        /// no length or null check before callers index into it.
        /// </summary>
        public int[] FailTestVMCVends
        {
            get { return MachineSettingsMgr.FailTestVMCVends; }
        }

        public int [] AbandonedToStandbyMinutes {
            get { return MachineSettingsMgr.AbandonedToStandbyMinutes; }
        }

        public int [] TakenToStandbySeconds {
            get { return MachineSettingsMgr.TakenToStandbySeconds; }
        }

        public int [] ChillCycleMinutes {
            get { return MachineSettingsMgr.ChillCycleMinutes; }
        }

        public float [] ChillDutyCycle {
            get { return MachineSettingsMgr.ChillDutyCycle; }
        }

        public bool VmsManaged
        {
            get { return MachineSettingsMgr.VmsManaged; }
        }

        public int VmsCompatLevel
        {
            get { return MachineSettingsMgr.VmsCompatLevel; }
        }

        public CleanPeriod CleanPeriod
        {
            get { return MachineSettingsMgr.CleanPeriod; }
        }

        public TimeSpan [] CleanAt
        {
            get { return MachineSettingsMgr.CleanAt; }
        }

        public bool ClearMachineFaults
        {
            get { return MachineSettingsMgr.ClearMachineFaults; }
        }

        // Defines the optimum vend sequence for the machine.
        // Useful for example on a machine with large buckets in the bottom row
        // and small drop-only buckets in the top row
        public MachineVendOrder MachineVendOrder
        {
            get { return MachineSettingsMgr.MachineVendOrder; }
        }

        public String EmailReceiptFromAddress
        {
            get { return MachineSettingsMgr.EmailReceiptFromAddress; }
        }

        public int SystemMachineCount
        {
            get { return MachineSettingsMgr.SystemMachineCount; }
        }

        /// <summary>
        /// Unlike the other reader settings this converts the stored value with ToString, so
        /// callers get its text form rather than the underlying type.
        /// </summary>
        public string CcReaderType
        {
            get { return MachineSettingsMgr.CcReaderType.ToString(); }
        }

        /// <summary>
        /// These version counters, like the LastDownloaded ones and LastVersionUpdateId below, are
        /// writable and assign straight into MachineSettingsMgr.
        /// </summary>
        public int CurrentCoreVersion {
            get { return MachineSettingsMgr.CurrentCoreVersion; }
            set { MachineSettingsMgr.CurrentCoreVersion = value; }
        }

        public int CurrentCustomVersion {
            get { return MachineSettingsMgr.CurrentCustomVersion; }
            set { MachineSettingsMgr.CurrentCustomVersion = value; }
        }

        /// <summary>
        /// Sets a machine setting.
        /// </summary>
        /// <param name="name">The name to be set (same as in the DB)</param>
        /// <param name="value">The value to set.</param>
        public void SetMachineSetting(String name, String value)
        {
            // Passes the name and text value to MachineSettingsMgr.UpdateMachineSettings
            // unchanged; no parsing or name check happens in this class.
            MachineSettingsMgr.UpdateMachineSettings(name, value);
        }

        public int LastDownloadedCoreVersion {
            get { return MachineSettingsMgr.LastDownloadedCoreVersion; }
            set { MachineSettingsMgr.LastDownloadedCoreVersion = value; }
        }

        public int LastDownloadedCustomVersion
        {
            get { return MachineSettingsMgr.LastDownloadedCustomVersion; }
            set { MachineSettingsMgr.LastDownloadedCustomVersion = value; }
        }

        public int LastVersionUpdateId {
            get { return MachineSettingsMgr.LastVersionUpdateId; }
            set { MachineSettingsMgr.LastVersionUpdateId = value; }
        }

        public bool SecuritySensors
        {
            get { return MachineSettingsMgr.SecuritySensors; }
        }

        public bool AutoZero
        {
            get { return MachineSettingsMgr.AutoZero; }
        }

        /// <summary>
        /// Looks up per-device drop sensor settings by a composite key and returns a
        /// default-constructed DropSensorInfo when nothing is configured, so callers never get null
        /// from here.
        /// </summary>
        public DropSensorInfo DropSensorInfo(string deviceName, int machineId) {
            _log.DebugFormat("DropSensorTimeout(\"{0}\", {1})", deviceName, machineId);
            // The key is the device name, a dot, then the machine id: deviceName "drop" with
            // machineId 2 gives "drop.2".
            string key = string.Format("{0}.{1}", deviceName, machineId);
            // The null check covers a machine with no drop sensor entries at all, and ContainsKey
            // avoids the KeyNotFoundException the indexer would throw for an unconfigured key.
            return (MachineSettingsMgr.DropSensorAttached != null && MachineSettingsMgr.DropSensorAttached.ContainsKey(key))
                ? MachineSettingsMgr.DropSensorAttached[key] : new DropSensorInfo();
        }

        public bool HasVesselSensor {
            get { return MachineSettingsMgr.HasVesselSensor; }
        }

        public int StableVesselMsecs {
            get { return MachineSettingsMgr.StableVesselMsecs; }
        }

        public int VendRequestToutMsec {
            get { return MachineSettingsMgr.VendRequestToutMsec; }
        }

        public int VendCompleteToutMsec {
            get { return MachineSettingsMgr.VendCompleteToutMsec; }
        }

        public bool DemoMode {
            get { return MachineSettingsMgr.DemoMode; }
        }

        /// <summary>
        /// Returns the name/value pairs exactly as MachineSettingsMgr.GetAll produces them.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetAll() {
            return MachineSettingsMgr.GetAll();
        }
        #endregion
    }
}
