/*
 * Builds and holds the kiosk's managers, hardware links and settings, and exposes them to the rest
 * of the program as public fields and properties. The constructor creates them in a fixed order
 * because later steps read earlier ones: version strings are captured before component
 * registration and the heartbeat, the vend manager exists before the event relay that reads its
 * Adu4000, and the vending interface is activated last. The VMCGP link, the MDB link and the
 * webcam are created only when the settings ask for them, and a failure in any of them is logged
 * without stopping construction. A background thread can report a heartbeat to a SOAP service at a
 * configured interval. Vend and VendSingleItem wrap the vend manager with cart and exception
 * checks.
 */
using System;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using GARVIDEX.TSV.HeartbeatService;
using log4net.Ext.GARVIDEX;
using GARVIDEX.Hardware.WebCam;
using System.Threading;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
  //Assembly to hold the Business Logic

  /// <summary>
  /// Summary description for TSVManager.
  /// </summary>
  public class TSVMgr
  {
    #region private variables
        /// <summary>
        /// Both flags are set in the constructor from custom settings, and each stays false when
        /// its setting can't be read.
        /// </summary>
        internal bool BCameraOnCardAuth;
        internal bool BCamOnVend;
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    #endregion private variables

    #region public variables

    public BLCreditCardMgr CreditCard;
    public BLProductMgr Product;
    public BLDisplayMgr Display;
    public BLVendMgr VendManager;
    public IDoorMgr DoorManager;
    public BLGuiMgr GuiManager;
    public BLCheckoutMgr CheckoutManager;
    public BLSecuritySensorsMgr SecuritySensorsManager;
    public TSVEvents Events;
    public BLInventoryControlMgr InventoryControl;
    public BLShoppingCart ShoppingCart;
    public BLReceiptMgr ReceiptManager;
    public BLEventMgr EventManager;
    public BLMachineStatusMgr MachineStatus;
    public BLNotificationMgr Notification;
    public BLCouponManager Coupon;
    public BLIdentityMgr IdentityMgr;
    public BLPlaylistMgr PlaylistMgr;
    public BLComponentMgr ComponentMgr;
    public BLMaintenanceMgr MaintenanceMgr;
    public VMCGPLink VMCGPLink;
    /// <summary>
    /// These read VendManager on each call, so they return whatever units it holds at that moment.
    /// </summary>
    public GARVIDEX.TSV.HardwareInterfaces.IAduRam5000 Adu5000 {
        get { return VendManager.Adu5000; }
    }
    public GARVIDEX.TSV.HardwareInterfaces.IAduRam4000 Adu4000 {
        get { return VendManager.Adu4000; }
    }
        public IMDBLink MDBLink;
    /// <summary>
    /// Field initializers run before the constructor body, so every constructor step can read
    /// settings.
    /// </summary>
    public BLMachineSettingsMgr MachineSettings = new BLMachineSettingsMgr();
    public BLCustomMachineSettingsMgr CustomMachineSettings = new BLCustomMachineSettingsMgr();

            public WebCam Webcam;
            public HIDAddressHandler HIDHandler;

    #endregion public variables

    #region Constructors

    /// <summary>
    /// Under Mono, System.Web's first use (by the coupon client, which is built on a thread of its
    /// own) replaces the application's configuration system, for every thread, with one that
    /// doesn't read this program's .config: the connection string and the log4net section are
    /// gone. Here, on the thread that builds the kiosk and before any of its threads start,
    /// System.Web's default configuration is marked as set up already, so that first use leaves
    /// the configuration system as it is.
    /// </summary>
    static TSVMgr()
    {
      if (Type.GetType("Mono.Runtime") == null) return;
      var web = typeof(System.Web.HttpRuntime).Assembly;
      // The lookups below are by name through reflection. If the type, method or field is not
      // found, a call throws, TSVMgr fails to initialize and no instance can be built.
      var defaults = web.GetType("System.Web.Configuration.Web20DefaultConfig").GetMethod("GetInstance").Invoke(null, null);
      typeof(System.Web.Configuration.WebConfigurationManager).GetField("config", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, defaults);
    }

    /// <summary>
    /// Constructor
    /// </summary>
 // CONSTRUCTOR  /////////////////////////////////////////////////////////
public TSVMgr()
{
  // Every step sits inside this try. An exception that no inner handler catches skips all later
  // steps and leaves their fields null; it is only logged, so the constructor still returns an
  // object.
  try
  {
      log4net.Config.XmlConfigurator.Configure();
      //Create the Gui Mgr first.  This will allow us to have Gui updates during the rest of the model building.
      this.GuiManager = new BLGuiMgr(this, new StubGui());     
      //Create Door Manager
      this.DoorManager = new BLDoorMgr(this);

          // Fills in the product name, version, build date and start time that
          // ComponentMgr.Register below and every heartbeat send, so it must run before both.
          CaptureTsvVersion();

          // Heartbeats are sent only when VmsCompatLevel is above 2, and StartHeartbeatThread also
          // checks the interval.
          if (MachineSettings.VmsCompatLevel > 2)
              StartHeartbeatThread();

      this.ComponentMgr = new BLComponentMgr(this);
      this.ComponentMgr.Register(
          _productName,
          _assemblyVersion,
          _buildDate);


      //create Product Manager
          this.Product = new BLProductMgr(this);

          //Create the Notification Manager
          this.Notification = new BLNotificationMgr(this);

    // The VMCGP link is opened only when the machine has a vessel sensor. If opening fails, the
    // component is still registered as Unknown/Failure and construction goes on.
    if (MachineSettings.HasVesselSensor)
    {
      try
      {
                        VMCGPLink = new VMCGPLink(MachineSettings.VmcAuxiliaryComPort);
          ComponentMgr.Register("VMCGP", VMCGPLink.Version(), "N/A");
      }
      catch (Exception ex)
      {
          _log.Error(
            "Failed to construct VMCGP " + ex.Message,
              ex);
          ComponentMgr.Register("VMCGP", "Unknown/Failure", "N/A");
	}
    }

    try
    {
      string _strMdbComPort = CustomMachineSettings.FetchSettingByKey("MDBCOMPort");

      // A missing or empty MDBCOMPort setting leaves MDBLink null, and so does a failure to open
      // the port, which is logged.
      if (!string.IsNullOrEmpty(_strMdbComPort))
      {
		MDBLink = new WaferstarMDB(_strMdbComPort);
      }

    } 
    catch(Exception ex){
        _log.Error("Failed open MDB link port " + ex.Message,  ex);
    }

    //Create Vend Manager
          this.VendManager = new BLVendMgr(this);

          // SecuritySensorsManager stays null when this setting is off.
          if (MachineSettingsMgr.SecuritySensors)
          {
              //configure the security sensors (created in VendMgr)
              this.SecuritySensorsManager = new BLSecuritySensorsMgr(this);
          }
    //create Credit Card Manager
    this.CreditCard = new BLCreditCardMgr(this);

    //create Inventory Control Manager
    this.InventoryControl = new BLInventoryControlMgr(this);

    //create Checkout Manager
    this.CheckoutManager = new BLCheckoutMgr(this);

    this.ShoppingCart = new BLShoppingCart(this);

    this.ReceiptManager = new BLReceiptMgr(this, new CrystalReceipt());
    this.EventManager = new BLEventMgr(this);
    // Created after VendManager because its constructor reads VendManager.Adu4000 to subscribe to
    // in-retail changes.
    this.Events = new TSVEvents(this);

    //create Machine Status Manager
    this.MachineStatus = new BLMachineStatusMgr(this);

    //create Display Manager
    this.Display = new BLDisplayMgr(this);
    
    //create Coupon Manager
    this.Coupon = new BLCouponManager(this);

    //create Maintenance Manager
    this.MaintenanceMgr = new BLMaintenanceMgr(this);

    // Contains is a substring test, so any platform name that includes JofemarExtractor gets the
    // shared HIDAddressHandler instance; otherwise HIDHandler stays null.
    if(this.MachineSettings.VmcPlatform.Contains("JofemarExtractor"))
    {
                    _log.Debug("JofemarExtractor FOUND!");
        this.HIDHandler = HIDAddressHandler.Instance;
    }

                // Only DirectoryNotFoundException is handled here. Any other failure to change
                // directory reaches the outer catch and skips the identity, webcam, playlist and
                // vending-interface steps.
                try
                {
                    string tsvBaseDir = MachineSettingsMgr.TsvBaseDir;
                    _log.Info("Setting working directory to: " + tsvBaseDir);
                    System.IO.Directory.SetCurrentDirectory(tsvBaseDir);
                }
                catch (System.IO.DirectoryNotFoundException e1)
                {
                    _log.Error("The specified directory does not exist. {0}", e1);
                }
	
          string identityProvider;
          // A null or empty IdentityProvider setting is treated as LocalDB.
          if (string.IsNullOrEmpty(MachineSettingsMgr.IdentityProvider))
          {
              identityProvider = "LocalDB";
          }
          else
          {
              identityProvider = MachineSettingsMgr.IdentityProvider;
          }
          _log.DebugFormat("Configured identity provider: {0}", identityProvider);
          switch (identityProvider)
          {
              case "LocalDB":
                  // LocalDB backs the identity manager with a MySQL shopper repository, and the
                  // same ShopperProvider is passed for both of its provider parameters.
                  ShopperRepository_MySql shopperRepository = new ShopperRepository_MySql();
                  ShopperProvider shopperProvider =
                      new ShopperProvider(shopperRepository, false);
                  IdentityMgr =
                      new BLIdentityMgr(this, shopperProvider, shopperProvider);
                  break;
              // With an unknown provider IdentityMgr stays null, so configured identity devices
              // are not added and construction carries on.
              default:
                  _log.Error("Unknown identity store provider " + MachineSettingsMgr.IdentityProvider);
                  break;
          }

          // GetIdentityDevices hands each configured device's service and device class to this
          // callback.
          MachineSettingsMgr.GetIdentityDevices(
              (identityService, identityDeviceClass) =>
              {
                  if (IdentityMgr != null)
                      IdentityMgr.AddIdentityDevice(identityService, identityDeviceClass);
              });

    try
    {
          // Convert.ToBoolean accepts True or False in any letter case and returns false for null.
          // Any other text throws FormatException, which the catch below logs, leaving Webcam
          // null.
          BCameraOnCardAuth = Convert.ToBoolean(CustomMachineSettings.FetchSettingByKey("CameraOnCardAuth"));
          BCamOnVend = Convert.ToBoolean(CustomMachineSettings.FetchSettingByKey("bCamOnVend"));

	// One webcam serves both uses; it is created and initialized when either flag is true.
	if (BCameraOnCardAuth || BCamOnVend)
	    {  
		      Webcam = new WebCam();
              Webcam.InitializeWebCam();
            }
    }
    catch(Exception ex1){
         _log.Error("Caught Exception bringing up Web Cam" + ex1.Message, ex1);
        }
    PlaylistMgr = new BLPlaylistMgr(this);

    //Bring up Vending Interface
    VendManager.Vmc.Activate();

  }
  catch(Exception ex)
  {
          _log.Error("Caught Exception in ::TSVMgr[" + ex.Message + "]", ex);
  }
} // CONSTRUCTOR ////////////////////////////////////////////////////////

    #endregion Constructors

    /// <summary>
    /// Add and remove run under a private lock so that handlers registered from different threads
    /// don't overwrite each other's change to the delegate.
    /// </summary>
    public event EventHandler<DeviceEnableEventArgs> PaymentDeviceEnableEvent
    {
        add
        {
            lock (_paymentDeviceEnableEventDelegateLock)
            {
                _paymentDeviceEnableEventDelegate += value;
            }
        }
        remove
        {
            lock (_paymentDeviceEnableEventDelegateLock)
            {
                if (_paymentDeviceEnableEventDelegate != null)
                    _paymentDeviceEnableEventDelegate -= value;
            }
        }
    }

    /// <summary>
    /// Copies the delegate under the lock and calls it outside the lock. Handlers therefore run
    /// without holding the lock, and a remove on another thread cannot null the field between the
    /// check and the call.
    /// </summary>
    public virtual void OnPaymentDeviceEnableEvent(DeviceEnableEventArgs e)
    {
        EventHandler<DeviceEnableEventArgs> copy;
        lock (_paymentDeviceEnableEventDelegateLock)
        {
            copy = _paymentDeviceEnableEventDelegate;
        }

        if (copy != null)
        {
            copy(this, e);
        }
    }

    private readonly object _paymentDeviceEnableEventDelegateLock = new object();
    private EventHandler<DeviceEnableEventArgs> _paymentDeviceEnableEventDelegate;
    
    private Thread _heartBeat;
    private DateTime _currentHeartbeatTime;
    
    /// <summary>
    /// An interval of 0 disables the heartbeat. Any value below 5 minutes, negative values
    /// included, is rejected with an error, and no thread starts.
    /// </summary>
    private void StartHeartbeatThread()
    {
        if (MachineSettings.HeartbeatInterval == 0)
        {
            _log.Info("Heartbeat unconfigured or disabled");
            return;
        }

        if (MachineSettings.HeartbeatInterval < 5)
        {
            _log.ErrorFormat(
                "Ignoring invalid Heartbeat interval ({0}), " +
                "must be at least 5 minutes",
                MachineSettings.HeartbeatInterval);
            return;
        }

        try
        {
            ThreadStart start =
                () =>
                {
                    // The interval is read once when the thread starts, so this thread does not
                    // pick up later changes to the setting.
                    int interval = MachineSettings.HeartbeatInterval;

                    // The first beat is sent at once. The loop then sleeps interval minutes
                    // between beats (for example, 5 gives 5 * 60000 = 300000 ms) and ends only
                    // with the process.
                    while (true)
                    {
                        _log.Debug("Beat()");
                        try
                        {
                            Beat();
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Heartbeat failed", ex);
                        }
                        Thread.Sleep(interval * 60000);
                    }
                };

            // A background thread does not keep the process alive after the foreground threads
            // end.
            _heartBeat = new Thread(start) {IsBackground = true};
            _heartBeat.SetApartmentState(ApartmentState.STA);
            _heartBeat.Start();
        }
        catch (Exception e)
        {
            _log.Error("Failed to start heartbeat thread", e);
        }
    }
    
    public DateTime LastHeartbeatTime()
    {
        return _currentHeartbeatTime;
    }

    /// <summary>
    /// Sends one synchronous heartbeat with the values captured by CaptureTsvVersion and the
    /// machine serial number; every failure is logged and swallowed.
    /// </summary>
    public void Beat()
    {
        _log.Debug("Beat()");
        try
        {
            HeartbeatSoapClient hb =
                new HeartbeatSoapClient("HeartbeatSoap");

            hb.Beat(new BeatRequest
            {
                Body = new BeatRequestBody
                {
                    buildDate = _buildDate,
                    component = _productName,
                    version = _assemblyVersion + "/" + Environment.OSVersion,
                    serialNumber = MachineSettings.MachineSerialNumber,
                    started = _started,
                }
            });
            // Updated only after the call succeeds, so LastHeartbeatTime returns DateTime.MinValue
            // until the first successful beat.
            _currentHeartbeatTime = DateTime.Now;
        }
        catch (Exception e)
        {
            _log.Error("Heartbeat failed", e);
        }
    }

    private string _productName;
    private string _assemblyVersion;
    private string _buildDate;
    private string _started;

    /// <summary>
    /// The linker timestamp and the start time are formatted with the current culture, so these
    /// strings differ between locales. _started records when the TSVMgr was built.
    /// </summary>
    private void CaptureTsvVersion()
    {
        _productName = AppInfo.ProductName;
        _assemblyVersion = AppInfo.AssemblyVersion.ToString();
        _buildDate = AppInfo.RetrieveLinkerTimestamp().ToString(
            System.Globalization.CultureInfo.CurrentCulture);
        _started = System.DateTime.Now.ToString(
            System.Globalization.CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Execute the vend process
    /// </summary>
    /// <returns></returns>
    public VendResultEnums Vend()
    {
        // An empty cart returns SHOPPING_CART_EMPTY without calling the vend manager. Any
        // exception from VendManager.Vend is logged and reported as EXCEPTION.
        VendResultEnums enumResults;

        //make sure we have items in the shopping cart
        if (ShoppingCart.Items.Count > 0)
        {
            try
            {
                //peform the actual vend transactions
                enumResults = VendManager.Vend();
            }
            catch (Exception ex)
            {
                enumResults = VendResultEnums.EXCEPTION;
                _log.Error("Exception during (multi) Vend", ex);
            }
        }
        else
        {
            //no items in the shopping cart
            enumResults = VendResultEnums.SHOPPING_CART_EMPTY;
        }

        //return the results to the caller
        return enumResults;
    }

    /// <summary>
    /// Makes the same checks as Vend but hands the whole cart item list to
    /// VendManager.VendSingleItem.
    /// </summary>
    public VendResultEnums VendSingleItem()
    {
        VendResultEnums enumResults;

        //make sure we have items in the shopping cart
        if (ShoppingCart.Items.Count > 0)
        {
            try
            {
                //peform the actual vend transactions
                enumResults = VendManager.VendSingleItem(ShoppingCart.Items);
            }
            catch (Exception ex)
            {
                enumResults = VendResultEnums.EXCEPTION;
                _log.Error("Exception during VendSingleItem", ex);
            }
        }
        else
        {
            //no items in the shopping cart
            enumResults = VendResultEnums.SHOPPING_CART_EMPTY;
        }

        //return the results to the caller
        return enumResults;
    }
}
}
