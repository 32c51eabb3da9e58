/*
 * Hosts the flash kiosk front end in a WPF window and connects it to the vending back end, which
 * it reaches through the GUIControl passed to the constructor. Flash calls arrive by name in
 * fp_FlashCall. Each one is sent to the right back-end manager, and the answer goes back through
 * Player.SetReturnValue. Back-end events come in through the public handler methods, which push
 * them to flash with Player.CallFlash. In both directions the data travels as small XML documents
 * built by the Ar* helpers, in the object, array and property form that flash's external interface
 * reads. The constructor sizes the window, attaches the call handler, loads the movie and installs
 * the window with the GUI manager; OnClosing undoes those steps, and timers handle delayed scene
 * jumps and the two-tap admin gesture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.IO;
using GARVIDEX.TSV;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.CustomModules;
using GARVIDEX.TSV.CustomModules.FlashResponse;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using static GARVIDEX.TSV.HardwareInterfaces.MDBLink;
using GARVIDEX.TSV.couponService;
using Timer = System.Timers.Timer;
using System.Threading;
using System.Net.Mail;


namespace GARVIDEX.TSV.CustomModules.TSVFlashGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : IGui
    {
        /// <summary>
        /// Pointer to Class which contains Flash Callback methods
        /// </summary>
        private readonly GUIControl _controller;

        /// <summary>
        /// Timer used to delay a queued scene jump
        /// </summary>
        private readonly Timer _jumpTimer = new Timer();

        /// <summary>
        /// Timer used to reset the admin screen
        /// </summary>
        private readonly Timer _adminScreenResetTimer = new Timer();

        /// <summary>
        /// Timer which resets the admin tap counter
        /// </summary>
        private readonly Timer _adminCounterResetTimer = new Timer();

        /// <summary>
        /// Timer used to reset to main page after vend
        /// </summary>
        private readonly Timer _resetToItemSelectionTimer = new Timer();

        /// <summary>
        /// Tracks the current coil that the user has selected
        /// </summary>
        private string _selectedItemCoil;

        /// <summary>
        /// Price temporarily stored in this variable
        /// </summary>
        private string _productPrice;

        /// <summary>
        /// We temporarily store the stock count here before we validate it
        /// </summary>
        private string _productQuantity;

        /// <summary>
        /// Stores the next scene to jump to
        /// </summary>
        private string _nextScene = "";


        /// <summary>
        /// Counts admin taps; every second tap opens the admin page
        /// </summary>
        private int _adminCounter;

        /// <summary>
        /// Set to true when the admin form is active
        /// </summary>
        private readonly bool _bAdminFormVisible = false;

        /// <summary>
        /// Default screen width
        /// </summary>
        private readonly int _screenWidth = 1600;

        /// <summary>
        /// Default screen Height
        /// </summary>
        private readonly int _screenHeight = 900;

        /// <summary>
        /// Used to track product returned on validate product by xxx
        /// </summary>
        private List<ProductValidationResult> _prodArray;

        /// <summary>
        /// Running counter used as the insert reference for the add-to-cart-by-product-ID calls. It
        /// starts at 0, and each such call takes the current value and then increments it, so the
        /// first add gets 0, the next gets 1, and so on for the life of the window.
        /// </summary>
        private int _insertRef;

        /// <summary>
        /// Win32 lookup of a top-level window by class name and title. The handle comes back as an
        /// int and is used only by ShowTaskBar.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string className, string windowText);

        /// <summary>
        /// Win32 call that changes a window's show state. ShowTaskBar passes command 1, the normal
        /// show state.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern int ShowWindow(int hwnd, int command);


        #region Constructor, Destructor

        /// <summary>
        /// MainWindow constructor loads and intializes many components of the visual layout
        /// </summary>
        public MainWindow(GUIControl g)
        {
            //store the initializing object	
            _controller = g;

            //starts the xaml loading
            InitializeComponent();

            // Every size and position setting below goes through Int32.Parse, so a missing or
            // non-numeric value throws and skips all the remaining steps: the flash call handler
            // is not attached, the movie is not loaded and the GUI is not installed. The catch
            // only logs the exception.
            try
            {
                Topmost = _controller.Topmost;
                // Window position comes from the custom settings: yScreenCoord sets Top and
                // xScreenCoord sets Left.
                Top = Int32.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("yScreenCoord", null));
                Left = Int32.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("xScreenCoord", null));

                string strFlashFPath = _controller.TSV.MachineSettings.FlashFilePath;

                // Height and width replace the 1600 by 900 defaults and size both the window and
                // the player control. The parsed values also decide, in clockAdmin and closeAdmin,
                // whether the small-screen admin movie is used, which happens only for exactly 800
                // by 480. If the width parse fails, the new height is already stored.
                _screenHeight = int.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("ScreenHeight", null));
                _screenWidth = int.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("screenWidth", null));

                this.Width = _screenWidth;
                this.Height = _screenHeight;
                this.Player.Width = _screenWidth;
                this.Player.Height = _screenHeight;

                _controller.Log.Info(string.Format("Screen Dimension: {0} Wide * {1} High", _screenWidth, _screenHeight));
                _controller.Log.Info("loading file[" + strFlashFPath + "]");

                //Handles the ability for flash to call this class,
                //Listens for specific method calls
                Player.FlashCall += fp_FlashCall;

                //Loads the .swf file and tells the player control to load that file
                //This becomes the file responsible for the visual layout
                Player.Source = new Uri(strFlashFPath);


                //Initializes some more important stuff (timers and whatnot)
                _jumpTimer.Elapsed += jumpTimer_Elapsed;

                // Two admin taps must land before this 3000 ms timer elapses. When it fires,
                // adminCounterResetTimer_Elapsed stops it and clears the tap count.
                _adminCounterResetTimer.Interval = 3000;
                _adminCounterResetTimer.Elapsed += adminCounterResetTimer_Elapsed;

                // The window is registered with the GUI manager last, after its flash handler and
                // timers are already wired.
                _controller.TSV.GuiManager.InstallGui(this);

            }

            catch (Exception ex)
            {
                _controller.Log.Error("Caught Exception in MainWindow", ex);
            }
        }




        #region EventsHandlers

        /// <summary>
        /// Handles login events.  Alerts CB of login and login previous login changes
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void IdentityEvent(object o, IdentityEventArgs e)
        {
            // A login that expired and a logout carry no new shopper, so the previous shopper ID is
            // sent. For every other identity type, the new shopper ID is sent.
            Player.CallFlash("identityEvent", e.IdentityType.ToString(), e.IdentityType == IdentityType.LoginExpired || e.IdentityType == IdentityType.LoggingOut ? e.PreviousShopperId : e.NewShopperId);
        }

        /// <summary>
        /// This gets control during initial startup and when the service is manually taken in or out of service
        /// </summary>
        /// <param name="o">IGui object passing this status change</param>
        /// <param name="e"> Custom event args with mode and reason for status change</param>
        public void ServiceStatusChanged(object o, BLMaintenanceMgr.ServiceStatusEventArgs e)
        {
            // Only the two service modes reach flash, and each call is retried up to three times
            // with the reason as its enum name. Any other mode is ignored.
            switch (e.Mode)
            {
                case BLMaintenanceMgr.ServiceStatusMode.IN_SERVICE:
                    Player.CallFlashRetries(3, "inService", e.Reason.ToString());
                    break;
                case BLMaintenanceMgr.ServiceStatusMode.OUT_OF_SERVICE:
                    Player.CallFlashRetries(3, "outOfService", e.Reason.ToString());
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Handles events when the vending machine transitions from vessel present to not present and vice-versa.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void VesselPresenceEvent(object o, VesselEventArgs e)
        {
            // The vessel state picks which flash callback runs, and the machine ID is passed as
            // the only argument.
            Player.CallFlash(e.Present ? "vesselPresent" : "vesselNotPresent", e.MachineID);
        }


        /// <summary>
        /// Window Close - Clean up after us
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Handlers are detached and the GUI is uninstalled before the base close runs. A
            // failure in that cleanup is only logged, so the window still goes on to close.
            _controller.Log.Info("FlashGUI.OnClosing()");

            try
            {
                Player.FlashCall -= fp_FlashCall;
                _jumpTimer.Elapsed -= jumpTimer_Elapsed;
                _adminCounterResetTimer.Elapsed -= adminCounterResetTimer_Elapsed;
                _controller.TSV.GuiManager.UninstallGui();
            }
            catch (Exception ex)
            {
                _controller.Log.Error("Failed to remove one or more event handlers (" + ex.Message + ")", ex);
            }

            base.OnClosing(e);
        }

        #endregion 

        #endregion

        /// <summary>
        /// Gets Notification for a Security Fault(doors, tilts)
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="eventargs"></param>
        public void HandleSecurityFault(object instance, BLSecuritySensorsMgr.SecurityFaultArgs eventargs)
        {
            // Only door and tilt tamper faults are mapped to flash callbacks. Any other fault type
            // throws ArgumentOutOfRangeException back to whoever raised the event.
            switch (eventargs.SecurityFault)
            {
                case BLSecuritySensorsMgr.SecurityFaultType.DoorTamperFault:
                    Player.CallFlash("doorTamperFault");
                    break;
                case BLSecuritySensorsMgr.SecurityFaultType.TiltTamperFault:
                    Player.CallFlash("tiltTamperFault");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Gets notification for a change in a security sensor(door or tilt open/close)
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="e"></param>
        public void HandleSecuritySensorChange(object instance, SecuritySensorArgs e)
        {
            switch (e.SecurityEvent)
            {
                case SecurityEvent.DoorStatusChange:
                    // Lock and tilt states are sent as their enum names in upper case, so a door
                    // state named Secured reaches flash as SECURED.
                    Player.CallFlash("doorStatus", e.DoorLockState.ToString().ToUpper());
                    break;
                case SecurityEvent.TiltStatusChange:
                    Player.CallFlash("tiltStatus", e.TiltState.ToString().ToUpper());
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Reports completed shopper create/update/delete operations to flash
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void OnCrudComplete(object o, CrudCompleteArgs<Shopper> e)
        {
            // Create, update and delete results go to flash with the operation name, the shopper
            // name and the success flag, all as strings. Reads are ignored, and any other
            // operation throws ArgumentOutOfRangeException.
            switch (e.Operation)
            {
                case CrudOperation.CREATE:
                case CrudOperation.UPDATE:
                case CrudOperation.DELETE:
                    Player.CallFlash("crudComplete", e.Operation.ToString(), e.Poco.ShopperName,
                                 e.Success.ToString());
                    break;
                case CrudOperation.READ:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Handles Coil mapping events during mapping processes
        /// Returns the MachineID, coil number, channel, and tray for the coils that were mapped
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void MapCoilEvent(object o, MapStatusArgs e)
        {
            // The map info is packed into one flash object. The coil is sent as a string, the
            // machine number and tray as numbers, and the channel is converted to text first.
            string aString = ArObjectString(ArNumber("machineID", e.MapInfo.MachineNumber),
                                            ArString("coilNumber", e.MapInfo.Coil),
                                            ArString("channel", e.MapInfo.Channel.ToString()),
                                            ArNumber("tray", e.MapInfo.Tray));
            // The map status enum name is the first argument and the packed coil object is the
            // second.
            Player.CallFlash("notifyMapStatusChange", e.MapStatus.ToString(), aString);

        }

        /// <summary>
        /// Notifies flash of the item being vended once the vend manager reports a vend
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void VendingItem(object o, BLVendMgr.VendingItemArgs e)
        {
            // Vend notifications carry the whole product record so flash can show what is dropping
            // without asking again.
            _controller.Log.Info("Vending Item");

            ProductRecord prod = e.ProductRecord;
            // Every product field becomes a property of one object. Text fields go through
            // ArString, so a null becomes an empty string; numeric fields go through ArNumber. The
            // call that follows passes 3 and 100 to CallFlashBase, with 100 described as the
            // timeout.
            string prodXml = ArObjectString(
                ArNumber("inventoryId", prod.InventoryId),
                ArNumber("productId", prod.ProductId),
                ArString("productName", prod.ProductName),
                ArNumber("price", prod.Price),
                ArNumber("machineId", prod.MachineId),
                ArNumber("coilNumber", prod.CoilNumber),
                ArString("productDescription", prod.ProductDescription),
                ArString("serialNumber", prod.SerialNumber),
                ArString("sku", prod.Sku),
                ArNumber("insertRef", prod.InsertRef),
                ArNumber("productCategoryId", prod.ProductCategoryId),
                ArString("shoppingCartItemType", prod.ShoppingCartItemType.ToString()),
                ArString("productCategory", prod.ProductCategory),
                ArNumber("productCategoryId", prod.ProductCategoryId),
                ArString("imagePath", prod.ImagePath),
                ArNumber("groupId", prod.GroupId)
                );

            //timeout set at 100 for Vending Item calls
            Player.CallFlashBase(3, 100, "notifyVendingItem", prodXml);
        }

        /// <summary>
        /// Gets Called from Vend Manager when a drop sensor block is encountered midway through a vend
        /// </summary>
        /// <param name="machineID">Returns the MachineID for the machine that blocked the drop sensor</param>
        public void DropSensorBlocked(int machineID)
        {
            _controller.Log.Info("Drop Sensor Blocked");

            // Only the machine ID is passed; flash decides what to show for the blocked drop
            // sensor.
            Player.CallFlash("notifyDropSensorBlocked", machineID);
        }

        /// <summary>
        /// Helper - XElement enclosed by <object>
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static XElement ArObject(params object[] content)
        {
            // Wraps the given content in an object element. The content may mix single elements
            // and sequences, because XElement flattens any enumerable it is given.
            return new XElement("object", content);
        }

        /// <summary>
        /// Helper - ArObject serialized to a string
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static string ArObjectString(params object[] content)
        {
            // Serializes without indentation or line breaks, so the whole object reaches flash as
            // one single-line string.
            return ArObject(content).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Helper - XElement wrapped in <property id=ndx>
        /// </summary>
        /// <param name="elem"></param>
        /// <param name="ndx"></param>
        /// <returns></returns>
        private static XElement ArArrayEntry(XElement elem, ref uint? ndx)
        {
            // A null counter starts at 0. The post-increment writes the next value back through
            // ref, so successive calls sharing one counter produce ids 0, 1, 2 in call order.
            if (!ndx.HasValue) ndx = 0;
            return new XElement("property", new XAttribute("id", ndx++), elem);
        }

        /// <summary>
        /// Helper - XElement enclosed by <array>
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static XElement ArArray(params object[] content)
        {
            // The entries are expected to be property elements with numeric ids, as built by
            // ArArrayEntry or ArStringEntry.
            return new XElement("array", content);
        }

        /// <summary>
        /// Helper - returns ArrayofObject in string form
        /// </summary>
        /// <param name="ary"></param>
        /// <returns></returns>
        private static string ArToString(XElement ary)
        {
            // Same unformatted serialization as ArObjectString, used for array roots.
            return ary.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Wraps a string property around the provided xml
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private XElement ArString(string name, object value)
        {
            // A null value is logged at debug level and sent as an empty string, so flash always
            // receives a string element. Non-string values are converted by XElement; a bool, for
            // example, becomes lowercase true or false.
            if (value == null)
            {
                _controller.Log.Debug("ARString Attempt to add " + name + " with null value");
            }
            return new XElement("property", new XAttribute("id", name), new XElement("string", value ?? ""));
        }

        /// <summary>
        /// Wraps a String property around the provided XML with the provided index
        /// </summary>
        /// <param name="value"></param>
        /// <param name="ndx"></param>
        /// <returns></returns>
        private XElement ArStringEntry(object value, ref uint? ndx)
        {
            // Same null handling as ArString, but the property id is the shared running index
            // instead of a name.
            if (value == null)
            {
                _controller.Log.Debug("ARString Attempt to add with null value");
            }

            // The counter behaves as in ArArrayEntry: three trays passed through one counter get
            // ids 0, 1 and 2 in enumeration order.
            if (!ndx.HasValue) ndx = 0;
            return new XElement("property", new XAttribute("id", ndx++), new XElement("string", value ?? ""));
        }

        /// <summary>
        /// Wraps a number property around the provided xml
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private XElement ArNumber(string name, object value)
        {
            // Unlike ArString there is no null check here: value.ToString() is called directly, so
            // a null value throws NullReferenceException into the caller.
            return new XElement("property", new XAttribute("id", name), new XElement("number", value.ToString()));
        }

        /// <summary>
        /// Wraps a subobject property around the provided xml
        /// </summary>
        /// <param name="name"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        private XElement ArSubObject(string name, params object[] content)
        {
            // Nests a whole object under a named property; fetchConfig uses it for the per-group
            // item maximums.
            return new XElement("property", new XAttribute("id", name), new XElement("object", content));
        }

        /// <summary>
        /// Wraps a boolean property around the provided xml
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private XElement ArBoolean(string name, bool value)
        {
            // Flash reads booleans as an empty element named true or false rather than as text, so
            // the flag chooses the element name.
            return new XElement("property", new XAttribute("id", name), new XElement(value ? "true" : "false", ""));
        }

        /// <summary>
        /// Converts the dictionary (Dictionary(Of attribute, Option from multiple choices)) to a usable structure for flash
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private XElement ARAttributes(string name, Dictionary<string, List<string>> d)
        {
            // Builds an object with one property per attribute name, each holding an object whose
            // properties are that attribute's options indexed from 0. For example, Color with Red
            // and Blue plus Size with L gives Color 0=Red, 1=Blue and Size 0=L. A null dictionary
            // produces an empty object.
            uint n = 0;
            string lastKey = null;
            // The captured counter n is reset to 0 whenever the key differs from the last one
            // seen, which restarts the numbering for each attribute. Because the elements are
            // built eagerly, all options of one key are numbered before the next key is visited.
            Func<string, uint, uint> nextIndex = (curKey, u) =>
                                                     {
                                                         if (lastKey == null) lastKey = curKey;
                                                         if (lastKey != curKey) n = 0;
                                                         lastKey = curKey;
                                                         return n++;
                                                     };
            return new XElement("property", new XAttribute("id", name), new XElement("object", (d ?? new Dictionary<string, List<string>>()).Select(kvp =>
                                                                                  new XElement("property", new XAttribute("id", kvp.Key), new XElement("object", kvp.Value.Select(sel =>
                                                                                                                                                                new XElement(
                                                                                                                                                                    "property",
                                                                                                                                                                    new XAttribute("id",
                                                                                                                                                                                   nextIndex(
                                                                                                                                                                                       kvp.Key,
                                                                                                                                                                                       n)),
                                                                                                                                                                    new XElement("string",
                                                                                                                                                                                 sel)))
                                                                                                                            .ToArray())))
                                                                          .ToArray()));
        }

        /// <summary>
        /// Builds a standard response Object for most method calls
        /// </summary>
        /// <param name="result"></param>
        /// <param name="resultCode"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private string GetResponseString(string result = "", int resultCode = 0, string errorMessage = "")
        {
            // Standard three-field reply of result text, numeric result code and error message.
            // The defaults give an empty result, code 0 and an empty message.
            return ArObjectString(
                ArString("result", result),
                ArNumber("resultCode", resultCode),
                ArString("errorMessage", errorMessage));
        }

        /// <summary>
        /// Passed a boolean converts it to a standard Success/error message to return to flash
        /// </summary>
        /// <param name="passed"></param>
        /// <returns></returns>
        private string GetPassFail(bool passed)
        {
            // Maps true to SUCCESS and false to ERROR and repeats that word as the error message,
            // always with result code 0. For example, GetPassFail(false) gives result ERROR,
            // resultCode 0 and errorMessage ERROR.
            string res = passed ? "SUCCESS" : "ERROR";
            return GetResponseString(res, 0, res);
        }

        /// <summary>
        /// Verify System interactions are still occurring to avoid Fraud
        /// </summary>
        /// <returns></returns>
        private void CheckHeartbeatTimer()
        {
            // Compares the stored heartbeat time with now and either refreshes it or takes the
            // machine out of service.
            _controller.Log.Info("checkHeartbeatTimer()");

            try
            {
                // The last heartbeat is kept as a custom machine setting. It is written in the
                // current culture's date format and read back with DateTime.Parse under that same
                // culture.
                String sLastTime = _controller.TSV.CustomMachineSettings.FetchSettingByKey("heartbeatTimer", null);
                // we don't have previous entry so create one
                if (sLastTime == "")
                {
                    // An empty setting means there is no earlier heartbeat, so the timestamp is
                    // written and no staleness check is made.
                    _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("heartbeatTimer", DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture));
                }
                // we do have a previous entry so see how it compares with the current time
                else
                {
                    // Staleness is the wall-clock gap from the stored time to now. A stored time
                    // 20 minutes old gives 20.0 and trips the limit, while 14.5 minutes only
                    // refreshes the stamp.
                    DateTime dLastTime = DateTime.Parse(sLastTime);

                    _controller.Log.Info(" Last Heartbeat Value: [" + sLastTime + "][" + dLastTime + "]");
                    TimeSpan tStaleTime = DateTime.Now - dLastTime;
                    double staleMinutes = tStaleTime.TotalMinutes;

                    _controller.Log.Info("Its been [" + staleMinutes + "] minutes since the last read");

                    // Past 15 minutes, the heartbeat event is reported and the machine goes out of
                    // service, which also zeroes inventory. The timestamp is not refreshed in this
                    // branch, so every later check is measured from the same old time.
                    if (staleMinutes > 15)
                    {
                        // it has been too long.  take the vending machine out of service
                        _controller.Log.Info("15 min exceeded. Take machine out of service");
                        _controller.TSV.Notification.ReportEvent(VMSEventType.HEARTBEAT_EXCEPTION, 0, null);
                        SetMachineOutOfService("Sorry - Out of Service");
                    }
                    else
                    {
                        // otherwise update the timestamp.
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("heartbeatTimer", DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture));
                    }
                }
            }
            catch (Exception e)
            {
                // Parse or settings failures are only logged, and the machine's service state is
                // left as it was.
                _controller.Log.Error("Caught Exception in checkHeartbeatTimer:" + e.Message);
            }
        }

        /// <summary>
        /// Shows Windows Taskbar
        /// </summary>
        private static void ShowTaskBar()
        {
            // Finds the Windows taskbar by its window class and shows it with command 1.
            // Window_Closed calls this when the window has closed.
            int hWnd = FindWindow("Shell_TrayWnd", "");
            ShowWindow(hWnd, 1);
        }

        /// <summary>
        /// Timer which resets flash user admin counter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void adminCounterResetTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabling stops further ticks, and clearing the count means the next admin tap
            // starts a fresh pair.
            _adminCounterResetTimer.Enabled = false;
            _adminCounter = 0;
        }


        #region Flash Call Implementations

        /// <summary>
        /// Threaded method to handle SetAutoMap Coil Calls
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="logicalTray"></param>
        public string RunAutoMap(int machineId, int logicalTray)
        {
            // Starts a coil auto-map for one machine on a worker thread and answers at once.
            _controller.Log.Info("RunAutoMap(" + machineId + "," + logicalTray + ")");

            int? tray;
            // A logical tray of -1 becomes a null tray; the runAutoMap case describes -1 as
            // meaning all trays.
            if (logicalTray != -1)
            { tray = logicalTray; }
            else
            {
                tray = null;
            }

            // The map runs on its own thread, so this method returns without waiting. A failure
            // there is only logged and never shows up in this method's result.
            var autoMapThread = new Thread(() => { try { _controller.TSV.VendManager.Vmc.AutoMap(machineId, tray); } catch (Exception e) { _controller.Log.Error("Failed AutoMap " + machineId + " " + e.Message, e); } });
            // As a background thread it does not keep the process alive at shutdown. It is also
            // set to a single-threaded apartment before it starts.
            autoMapThread.IsBackground = true;
            autoMapThread.SetApartmentState(ApartmentState.STA);
            autoMapThread.Start();
            // The SUCCESS reply, with result code 1, means only that the thread was started, not
            // that mapping finished.
            var response = new ResponseObject
            { Result = "SUCCESS", ResultCode = 1, ErrorMessage = "AutoMap Activated Successfully" };
            return response.ToString();
        }

        /// <summary>
        /// Gets a list of valid trays for a given machine
        /// </summary>
        /// <param name="machineID"></param>
        /// <returns></returns>
        public string FetchValidTrays(int machineID)
        {
            _controller.Log.Info("FetchValidTrays(" + machineID + ")");

            try
            {
                // The index lives outside the lazily evaluated Select, so each tray becomes the
                // next array entry; trays "1" and "2" give entries 0 and 1.
                uint? ndx = null;
                IEnumerable<string> trays = _controller.TSV.VendManager.Vmc.FetchValidTrays(machineID);
                string aString = ArToString(ArArray(trays.Select(t => ArStringEntry(t, ref ndx))));
                _controller.Log.Debug("valid trays!" + aString);
                return aString;
            }
            catch (Exception e)
            {
                _controller.Log.Error($"FetchValidTrays{machineID} failed", e);
                // Any failure yields an empty string rather than an empty array, and the exception
                // is logged with the machine ID.
                return string.Empty;
            }
        }

        /// <summary>
        /// Public helper that numbers any sequence of elements into a flash array, with ids
        /// starting at 0 in enumeration order.
        /// </summary>
        public XElement ArArrayOf(IEnumerable<XElement> elems)
        {
            uint? n = null;
            return ArArray(elems.Select(e => ArArrayEntry(e, ref n)));
        }

        /// <summary>
        ///  Gets a list of coils for a given machine in flash
        /// </summary>
        /// <param name="machineID"></param>
        /// <returns>array of coils</returns>
        public string FetchValidCoils(int machineID)
        {
            _controller.Log.Info($"FetchValidCoils({machineID})");
            // With no vending controller there is nothing to ask, so an empty string is returned
            // instead of an array.
            if (_controller.TSV.VendManager.Vmc == null) return string.Empty;

            IEnumerable<JofemarCoil> coils = _controller.TSV.VendManager.Vmc.FetchValidCoils(machineID);

            // Each coil becomes an object entry. A null coil still takes an index as a null
            // element, so array positions follow the order the controller returned.
            uint? n = null;
            string aString = ArToString(ArArray(
                coils.Select(
                    pc =>
                    ArArrayEntry(
                        pc == null
                            ? new XElement("null")
                            : ArObject(
                                ArString("coilNumber", pc.CoilNumber),
                                ArNumber("deviceAddress", pc.DeviceAddress),
                                ArNumber("jofemarChannel", pc.JofemarChannel),
                                ArNumber("jofemarTray", pc.JofemarTray),
                                ArString("trayNumber", pc.TrayID)), ref n))
                                .ToArray()));
            _controller.Log.Debug($"valid coils!{aString}");
            return aString;
        }

        /// <summary>
        /// Set Machine out of Service. Zero out inventory and transition to out of service state.
        /// </summary>
        /// <param name="msg"></param>
        public void SetMachineOutOfService(string msg)
        {
            // Inventory is zeroed first, and then flash is told to show the out-of-service screen
            // with the message unchanged.
            _controller.Log.Info("setMachineOutOfService()");
            _controller.TSV.InventoryControl.ZeroInventory();
            ShowOutOfOrderScreen(msg);
        }


        /// <summary>
        /// Handles all incoming Flash API calls
        /// </summary>
        /// <param name="method">API Call Name</param>
        /// <param name="args">Collection of passed variables arguments</param>
        private void fp_FlashCall(string method, string[] args)
        {
            // Only the saveFlashSettings case uses this response object.
            var response = new ValidateCoilResponseObject();
            // Every case runs inside this one try. An exception anywhere, including a missing args
            // entry or a failed parse, is logged by the outer catch, and flash gets no return
            // value unless the case had already set one.
            try
            {
                // Shared array index for the enumerateComponents and category cases; the category
                // cases reset it to null before numbering.
                uint? n = null;
                Func<ProductCategory, XElement> productCategoryToXEntry;
                Func<ProductCategory, XElement> productCategoryToXEntry2;
                // The player is refreshed before every call is dispatched, whatever the method
                // name.
                Player.Refresh();

                switch (method)
                {
                    case "registerComponent":
                        // The first three arguments are logged quoted and comma-joined, and a
                        // component is registered from exactly those three.
                        _controller.Log.Info("registerComponent(\"" + string.Join("\",\"", args.Take(3).ToArray()) + "\")");
                        _controller.TSV.ComponentMgr.Register(args[0], args[1], args[2]);
                        break;
                    case "enumerateComponents":
                        var response0 = _controller.TSV.ComponentMgr.Enumerate();
                        // Each component is a string dictionary that becomes an object of string
                        // properties. The objects are numbered through n, so two components become
                        // array entries 0 and 1.
                        string results =
                            ArToString(ArArray(response0.Select((Func<Dictionary<string, string>, XElement>)(c => (ArArrayEntry(ArObject(c.Select((Func<KeyValuePair<string, string>, XElement>)(e => ArString(e.Key, e.Value)))), ref n)))).ToArray()));
                        _controller.Log.Debug(results);
                        Player.SetReturnValue(results);
                        break;
                    case "resetVendProperties":
                        _controller.Log.Info("resetVendProperties()");
                        // The reset is applied to every machine ID the controller reports.
                        var response1 = _controller.TSV.VendManager.Vmc.MachineIds();
                        foreach (var response11 in response1)
                        {
                            _controller.TSV.VendManager.Vmc.ResetVendProperties(response11);
                        }
                        break;
                    case "setVendProperty":
                        _controller.Log.Info("setVendProperty()");
                        // The same property name and value, args[0] and args[1], are applied to
                        // each machine in turn.
                        var response2 = _controller.TSV.VendManager.Vmc.MachineIds();
                        foreach (var response21 in response2)
                        {
                            _controller.TSV.VendManager.Vmc.SetVendProperty(response21, args[0], args[1]);
                        }
                        break;
                    case "setShipOrderInfo":
                        // Sets one ship-order field per call. The field name is trimmed and
                        // lowercased before matching, so " City " and city both work. An unknown
                        // name is ignored without any reply.
                        var custAddress = _controller.TSV.ShoppingCart.ShipOrder;
                        switch (args[0].Trim().ToLower())
                        {
                            case "name":
                                custAddress.Name = args[1];
                                break;
                            case "address1":
                                custAddress.Address1 = args[1];
                                break;
                            case "address2":
                                custAddress.Address2 = args[1];
                                break;
                            case "city":
                                custAddress.City = args[1];
                                break;
                            case "state":
                                custAddress.State = args[1];
                                break;
                            case "zip":
                                custAddress.Zip = args[1];
                                break;
                            case "email":
                                custAddress.Email = args[1];
                                break;
                            case "phone":
                                custAddress.Phone = args[1];
                                break;
                            case "shipmethod":
                                custAddress.ShipMethod = args[1];
                                break;
                            case "shiptoken":
                                custAddress.ShipToken = args[1];
                                break;
                            case "iscancelled":
                                // Convert.ToBoolean accepts only true or false, in any letter
                                // case; other text throws to the outer handler.
                                custAddress.IsCancelled = Convert.ToBoolean(args[1]);
                                break;
                            default:
                                break;
                        }
                        break;
                    case "getShipOrderInfo":
                        var shipInfo = _controller.TSV.ShoppingCart.ShipOrder;
                        // Every ship-order field is sent back as a string, including the shipping
                        // amount and the cancelled flag, under a fixed SUCCESS result and code 0.
                        string shipXml =
                            ArObjectString(
                                ArString("result", "SUCCESS"),
                                ArNumber("resultCode", 0),
                                ArString("name", shipInfo.Name),
                                ArString("address1", shipInfo.Address1),
                                ArString("address2", shipInfo.Address2),
                                ArString("city", shipInfo.City),
                                ArString("state", shipInfo.State),
                                ArString("zip", shipInfo.Zip),
                                ArString("email", shipInfo.Email),
                                ArString("phone", shipInfo.Phone),
                                ArString("shipmethod", shipInfo.ShipMethod),
                                ArString("shiptoken", shipInfo.ShipToken),
                                ArString("shippingamount", shipInfo.ShipAmount),
                                ArString("iscancelled", shipInfo.IsCancelled)
                                );

                        Player.SetReturnValue(shipXml);
                        break;
                    case "setItemVendProperty":
                        _controller.Log.Info("setItemVendProperty()");
                        // The name and value pair is forwarded to the cart without checks.
                        _controller.TSV.ShoppingCart.SetItemVendProperty(args[0], args[1]);
                        break;
                    case "addStock":
                        _controller.Log.Info("addStock()");

                        // Update both the Count and the Price by Coil
                        _selectedItemCoil = args[0];
                        // Coil and quantity are kept in the shared fields, which removeStock and
                        // updateItemPrice also overwrite, so they always hold whatever the latest
                        // call left.
                        _productQuantity = args[1];
                        _controller.Log.Info($"[{_selectedItemCoil}]");
                        _controller.Log.Info($"[{_productQuantity}]");

                        try
                        {
                            // The quantity must parse as an integer. Parse and inventory failures
                            // are logged, and flash receives ERROR.
                            _controller.TSV.InventoryControl.AddProductByCoil(_selectedItemCoil, Convert.ToInt32(_productQuantity), 3);
                        }
                        catch (Exception e)
                        {
                            _controller.Log.Error("Caught exception in AddProductByCoil():" + e.Message, e);
                            Player.SetReturnValue(new ResponseObject { Result = "ERROR", ErrorMessage = "An error occurred while attempting to add stock." }.ToString());
                            // Breaking after the ERROR reply leaves the switch, so the SUCCESS
                            // reply below is sent only when the add returned normally.
                            break;
                        }
                        var pwResult = new ResponseObject { Result = "SUCCESS", ErrorMessage = "Stock added successfully" };
                        Player.SetReturnValue(pwResult.ToString());

                        break;

                    case "zeroOutCoil":
                        _controller.Log.InfoFormat("zeroOutCoil('{0}')", args[0]);
                        // The trailing 4 is passed to the inventory call unchanged. A failure
                        // answers FAILED through SetSimpleRetval and breaks before the SUCCESS
                        // reply.
                        try { _controller.TSV.InventoryControl.ZeroOutCoil(args[0], 4); }
                        catch (Exception e) { _controller.Log.Error("Failed to zero out coil " + e.Message, e); SetSimpleRetval(false); break; }
                        SetSimpleRetval(true);
                        break;
                    case "fillCoil":
                        _controller.Log.InfoFormat("fillCoil('{0}')", args[0]);
                        // Same pattern as zeroOutCoil: FAILED on an exception, SUCCESS otherwise.
                        try { _controller.TSV.InventoryControl.FillCoil(args[0], 4); }
                        catch (Exception e) { _controller.Log.Error("Failed to fill coil " + e.Message, e); SetSimpleRetval(false); break; }
                        SetSimpleRetval(true);
                        break;
                    case "fillMachine":
                        _controller.Log.InfoFormat("fillMachine('{0}')", args[0]);
                        // The machine argument must parse as an integer. A parse failure is caught
                        // here too and answers FAILED rather than reaching the outer handler.
                        try { _controller.TSV.InventoryControl.FillMachine(Convert.ToInt32(args[0]), 4); }
                        catch (Exception e) { _controller.Log.Error("Failed to fill coil " + e.Message, e); SetSimpleRetval(false); break; }
                        SetSimpleRetval(true);
                        break;
                    case "kickLoginWatchdog":
                        _controller.Log.Info("kickLoginWatchdog()");
                        // Several shopper-facing cases further down also kick this watchdog.
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        break;
                    case "enableLoginDevices":
                        _controller.Log.Info("enableLoginDevices()");
                        _controller.TSV.IdentityMgr.EnableLogin();
                        break;
                    case "disableLoginDevices":
                        _controller.Log.Info("disableLoginDevices()");
                        _controller.TSV.IdentityMgr.DisableLogin();
                        break;
                    case "createShopper":
                        // All five profile fields are trimmed, and the shopper is built with ID 0.
                        // The password is passed separately and logged only as asterisks of the
                        // same length. A missing argument throws to the outer handler before
                        // anything is created.
                        var cs = new Shopper(0) { ShopperName = args[0].Trim(), FirstName = args[1].Trim(), MiddleName = args[2].Trim(), LastName = args[3].Trim(), EmailAddress = args[4].Trim() };
                        string cspassword = args[5].Trim();
                        _controller.Log.Info(string.Format("createShopper({0},{1},{2},{3},{4},{5}", cs.ShopperName,
                        cs.FirstName, cs.MiddleName, cs.LastName, cs.EmailAddress, new string('*', cspassword.Length)));
                        _controller.TSV.IdentityMgr.Crud.CreateWithSecret(cs, cspassword);
                        break;
                    case "updateShopper":
                        // Update builds a new shopper with ID 0 from the trimmed fields and goes
                        // through the ICrud<Shopper> interface. No password is involved.
                        var us = new Shopper(0) { ShopperName = args[0].Trim(), FirstName = args[1].Trim(), MiddleName = args[2].Trim(), LastName = args[3].Trim(), EmailAddress = args[4].Trim() };
                        _controller.Log.Info(string.Format("updateShopper({0},{1},{2},{3},{4}", us.ShopperName, us.FirstName,
                        us.MiddleName, us.LastName, us.EmailAddress));
                        ((ICrud<Shopper>)_controller.TSV.IdentityMgr.Crud).Update(us);
                        break;
                    case "changeShopperPassword":
                        string newPasswordShopperName = args[0];
                        string newPassword = args[1];
                        // Only the length of the new password is logged, as asterisks.
                        _controller.Log.Info(string.Format("changeShopperPassword(shopperName={0},password={1}", newPasswordShopperName, new string('*', newPassword.Length)));
                        _controller.TSV.IdentityMgr.Crud.ChangePassword(newPasswordShopperName, newPassword);
                        break;
                    case "loginShopper":
                        string loginshoppername = args[0];
                        string loginpassword = args[1];
                        // As with the other password cases, only the length is logged.
                        _controller.Log.Info(string.Format("loginShopper({0}, {1})", loginshoppername, new string('*', loginpassword.Length)));
                        _controller.TSV.IdentityMgr.Login(loginshoppername, loginpassword);
                        break;
                    case "logoutShopper":
                        _controller.Log.Info("logoutShopper()");
                        _controller.TSV.IdentityMgr.Logout();
                        break;
                    case "getShopperInfo":
                        var shopper = _controller.TSV.IdentityMgr.GetLoggedInShopper();
                        string info;
                        // With no one logged in, flash gets an ERROR response object with result
                        // code 0 instead of the shopper details.
                        if (shopper != null)
                        {
                            info =
                                ArObjectString(
                                    ArString("result", "SUCCESS"),
                                    ArNumber("resultCode", 0),
                                    ArString("errorMessage", "Logged in shopper details"),
                                    ArString("shopperName", shopper.ShopperName),
                                    ArString("emailAddress", shopper.EmailAddress),
                                    ArString("lastName", shopper.LastName),
                                    ArString("middleName", shopper.MiddleName),
                                    ArString("firstName", shopper.FirstName)
                                    );
                        }
                        else
                        {
                            var res = new ResponseObject
                            { ErrorMessage = "No shopper is currently logged in", Result = "ERROR", ResultCode = 0 };
                            info = res.ToString();
                        }
                        Player.SetReturnValue(info);
                        break;
                    case "removeStock":
                        _controller.Log.Info("removeStock()");

                        // Update both the Count and the Price by Coil
                        _selectedItemCoil = args[0];
                        // Same shared-field handling as addStock, with 4 as the final argument to
                        // the inventory call instead of 3.
                        _productQuantity = args[1];
                        _controller.Log.Info($"[{_selectedItemCoil}]");
                        _controller.Log.Info($"[{_productQuantity}]");

                        try
                        {
                            // As in addStock, a failed removal is logged and flash receives
                            // ERROR.
                            _controller.TSV.InventoryControl.RemoveProductByCoil(_selectedItemCoil, Convert.ToInt32(_productQuantity), 4);
                        }
                        catch (Exception e)
                        {
                            _controller.Log.Error("Caught exception in removeProductByCoil():" + e.Message, e);
                            Player.SetReturnValue(new ResponseObject { Result = "ERROR", ErrorMessage = "An error occurred while attempting to remove stock." }.ToString());
                            // As in addStock, the break skips the SUCCESS reply after a failure.
                            break;
                        }
                        var rrResult = new ResponseObject { Result = "SUCCESS", ErrorMessage = "Stock removed successfully" };
                        Player.SetReturnValue(rrResult.ToString());

                        break;

                    case "clockAdmin":
                        _controller.Log.Info("clockAdmin()");

                        // Each tap starts the reset timer and counts, and only even counts act.
                        // Taps at 0 s and 1 s open admin. Taps at 0 s and 4 s do not, because the
                        // timer cleared the count at 3 s, so the second tap counts as 1.
                        _adminCounterResetTimer.Enabled = true;
                        if (++_adminCounter % 2 == 0)
                        {
                            if (!_bAdminFormVisible)
                            {
                                // An exact 800 by 480 screen queues the small-screen admin movie
                                // after 500 ms. Every other size opens the separate admin window
                                // through the controller.
                                if ((_screenWidth == 800) && (_screenHeight == 480))
                                {
                                    QueueNextScene("AdminPage", 500); // launch the GARVIDEX Admin page
                                }
                                else
                                {
                                    _controller.LaunchAdminWindow();
                                }

                            }
                        }
                        break;

                    case "standardAdmin":
                        _controller.Log.Info("standardAdmin()");

                        _adminCounterResetTimer.Enabled = true;
                        // Same two-tap rule as clockAdmin, but it always queues the standard admin
                        // movie after 500 ms, whatever the screen size.
                        if (++_adminCounter % 2 == 0)
                        {
                            if (!_bAdminFormVisible)
                            {
                                QueueNextScene("StandardAdminPage", 500);  // launch the Standard Admin page
                            }
                        }
                        break;

                    case "closeAdmin":
                        _controller.Log.Info("closeAdmin()");

                        // Only the 800 by 480 layout swaps the movie for admin, so only that
                        // layout queues a reload of the idle movie.
                        if ((_screenWidth == 800) && (_screenHeight == 480)) {
                            QueueNextScene("IdlePage", 500);
                        }
                        break;

                    case "closeStandardAdmin":
                        break;
                    
                    case "refreshIndexPage":
                        break;
                    case "updateItemPrice":
                        _controller.Log.Info("updateItemPrice()");

                        // Update both the Count and the Price by Coil
                        _selectedItemCoil = args[0];
                        // The price arrives as text and is parsed with Decimal.Parse under the
                        // current culture, so "1.25" becomes 1.25 where a point is the decimal
                        // separator.
                        _productPrice = args[1];
                        _controller.Log.Info($"                [{_selectedItemCoil}]");
                        _controller.Log.Info($"                [{_productPrice}]");
                        _controller.Log.Info("Validating Price: ");

                        
                        var responseObject = new ResponseObject();
                        try
                        {
                            decimal updPrice = System.Decimal.Parse(_productPrice);
                            // The row count is only logged, and zero rows updated still reports
                            // SUCCESS. A parse or update failure answers ERROR instead.
                            int count = _controller.TSV.Product.SetProductPriceByCoil(_selectedItemCoil, updPrice);

                            _controller.Log.Info(count + " rows updated");
                            responseObject.Result = "SUCCESS";
                            responseObject.ErrorMessage = "Price updated successfully";
                        }
                        catch (Exception e)
                        {
                            responseObject.Result = "ERROR";
                            responseObject.ErrorMessage = "An error occurred while attempting to update the price.";
                            _controller.Log.Error("Caught Exception Validating New Price: " + e.Message);
                        }
                        Player.SetReturnValue(responseObject.ToString());
                        break;
                        
                    case "validateAdminPassword":
                        _controller.Log.Info("validateAdminPassword()");

                        string arg0 = ((string) args[0]);

                        // The entered password is logged only as asterisks, with a null counted as
                        // length 0.
                        _controller.Log.Info($"validating password [{new string('*', (arg0 ?? "").Length)}]");

                        var resobj = new ResponseObject();
                        // A plain string comparison against the stored admin password. A match
                        // answers VALID and stops the admin screen reset timer; anything else
                        // answers INVALID with a message.
                        if (arg0 == _controller.TSV.MachineSettings.AdminPassword)
                        {
                            resobj.Result = "VALID";
                            _adminScreenResetTimer.Enabled = false; // disabled when password correct
                        }
                        else
                        {
                            resobj.Result = "INVALID";
                            resobj.ErrorMessage = "Invalid Password";
                        }
                        Player.SetReturnValue(resobj.ToString());
                        break;
                    case "debug":
                        _controller.Log.Info("Flash Debug: " + args[0]);
                        break;
                    case "log":
                        // The level name is matched case-insensitively. An unknown level still
                        // logs the message, at error level.
                        switch (args[0].ToLower())
                        {
                            case "error":
                                _controller.Log.Error(args[1]);
                                break;
                            case "fatal":
                                _controller.Log.Fatal(args[1]);
                                break;
                            case "info":
                                _controller.Log.Info(args[1]);
                                break;
                            case "debug":
                                _controller.Log.Debug(args[1]);
                                break;
                            case "warn":
                                _controller.Log.Warn(args[1]);
                                break;
                            default:
                                _controller.Log.Error(args[1]);
                                break;
                        }
                        break;
                    case "fullGroups":
                        _controller.Log.Debug("fullGroups()");
                        uint? ndx = null;
                        // Full group names become a numbered string array, so two groups give ids
                        // 0 and 1.
                        string faString = ArToString(ArArray(_controller.TSV.ShoppingCart.FullGroups().Select(g => ArStringEntry(g, ref ndx))));
                        _controller.Log.Debug("Full groups: " + faString);
                        Player.SetReturnValue(faString);

                        break;
                    case "fetchAllCustomSettings":
                        // Each setting is a key and value tuple sent as a string property named by
                        // its key.
                        string allCustomSettings = ArObjectString(_controller.TSV.CustomMachineSettings.GetAll().Select(s => ArString(s.Item1, s.Item2)));
                        Player.SetReturnValue(allCustomSettings);
                        break;
                    case "fetchAllMachineSettings":
                        // Same shape as the custom settings reply, drawn from the machine
                        // settings.
                        string allMachineSettings = ArObjectString(_controller.TSV.MachineSettings.GetAll().Select(s => ArString(s.Item1, s.Item2)));
                        Player.SetReturnValue(allMachineSettings);
                        break;
                    case "checkVessel":
                        // Vessel presence is checked for machine 0 only and answered as SUCCESS or
                        // FAILED.
                        string checkVesselResp =
                            ArObjectString(
                                ArString("result", _controller.TSV.MachineStatus.IsVesselPresent(0) ? "SUCCESS" : "FAILED"),
                                ArNumber("resultCode", 0));
                        Player.SetReturnValue(checkVesselResp);
                        break;
                    case "fetchConfig":
                        // The group maximums are sent as a nested object with one number per group
                        // key.
                        var cartGroupItemMax = _controller.TSV.MachineSettings.CartGroupItemMax;

                        // The six screen timeouts are fixed: 10000 / 1000 is integer division and
                        // sends 10 for each, regardless of any setting.
                        string machineConfig =
                            ArObjectString(
                                ArNumber("productMenuScreenTimeout", 10000 / 1000),
                                ArNumber("productDetailScreenTimeout", 10000 / 1000),
                                ArNumber("creditCardDeclineScreenTimeout", 10000 / 1000),
                                ArNumber("creditCardErrorScreenTimeout", 10000 / 1000),
                                ArNumber("postVendScreenTimeout", 10000 / 1000),
                                ArNumber("purchaseScreenTimeout", 10000 / 1000),
                                ArNumber("shoppingCartMaxItemCount", _controller.TSV.MachineSettings.ShoppingCartMaxItemCount),
                                ArSubObject("cartGroupItemMax", cartGroupItemMax.Keys.Select(k => ArNumber(k, cartGroupItemMax[k])))
                                );
                        _controller.Log.Debug("Machine config:\n" + machineConfig);
                        Player.SetReturnValue(machineConfig);
                        break;
                    case "fetchFlashConfig":
                        _controller.Log.Info("fetchFlashConfig()");
                        
                        // The three color and box values must parse as integers and the three
                        // flags as booleans. Otherwise the outer catch logs the failure and flash
                        // gets no config.
                        var bgColor = _controller.TSV.CustomMachineSettings.FetchSettingByKey("bgColor", null);
                        var buttonColor = _controller.TSV.CustomMachineSettings.FetchSettingByKey("ButtonColor", null);
                        int buttonFontColor = Int32.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("ButtonFontColor", null));
                        int txtBxForeColor = Int32.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("TxtBxForeColor", null));
                        int txtBxFontColor = Int32.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("TxtBxFontColor", null));
                        bool bHasCreditCard = Boolean.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("HasCreditCard", null));
                        bool bHasBillCoin = Boolean.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("HasBillCoin", null));

                        bool bVMSManaged = _controller.TSV.MachineSettings.VmsManaged;
                        bool bFreeVend = _controller.TSV.MachineSettings.FreeVend;
                        
                        string merchantID;                      
                        string merchantKey;
                        // Processor credentials come back through out parameters, and the key is
                        // sent to flash in full.
                        _controller.TSV.MachineSettings.FetchProcessorSettings(out merchantID, out merchantKey);

                        string txtSerialNumber = _controller.TSV.MachineSettings.MachineSerialNumber;
                        string txtControlPort = _controller.TSV.MachineSettings.VmcControlComPort;
                        decimal txtStateSalesTax = _controller.TSV.MachineSettings.SalesTaxRate;
                        bool bShowProductDetailPage = Boolean.Parse(_controller.TSV.CustomMachineSettings.FetchSettingByKey("ShowProductDetailPage", null));
                        string txtCCReaderType = _controller.TSV.MachineSettings.CcReaderType;

                        string prodConfig =
                            ArObjectString(
                                ArString("bgColor", bgColor),
                                ArString("buttonColor", buttonColor),
                                ArNumber("buttonFontColor", buttonFontColor),
                                ArNumber("txtBxForeColor", txtBxForeColor),
                                ArNumber("txtBxFontColor", txtBxFontColor),
                                ArString("bHasCreditCard", bHasCreditCard),
                                ArString("bHasBillCoin", bHasBillCoin),
                                ArString("bVMSManaged", bVMSManaged),
                                ArString("bFreeVend", bFreeVend),
                                ArString("txtMerchantKey", merchantKey),
                                ArString("txtMerchantID", merchantID),
                                ArString("txtSerialNumber", txtSerialNumber),
                                ArString("VMCPlatform", _controller.TSV.MachineSettings.VmcPlatform),
                                ArString("txtControlPort", txtControlPort),
                                ArNumber("txtStateSalesTax", txtStateSalesTax),
                                ArString("bShowProductDetailPage", bShowProductDetailPage),
                                ArString("txtCCReaderType", txtCCReaderType),
                                ArNumber("screenWidth", _screenWidth),
                                ArNumber("screenHeight", _screenHeight),
                                ArString("txtIdentityDevice",_controller.TSV.MachineSettings.IdentityDevice)
                                );
                        // String.Replace throws on an empty search string, so masking runs only
                        // when a key exists. Every occurrence of the key in the logged copy
                        // becomes ****, while flash still receives the unmasked config.
                        string loggedConfig = string.IsNullOrEmpty(merchantKey) ? prodConfig : prodConfig.Replace(merchantKey, "****");
                        _controller.Log.Info($"{"fetchFlashConfig("}{loggedConfig}{")"}");
                        Player.SetReturnValue(prodConfig);
                        break;
                    case "saveFlashSettings":
                        _controller.Log.Info("saveFlashSettings()");

                        // Only args 0 to 6 and 15 are stored. args[15] is read before any update,
                        // so a call with fewer than 16 arguments throws before any setting is
                        // written.
                        string bgColor_1 = args[0];
                        string buttonColor_1 = args[1];
                        string buttonFontColor_1 = args[2];
                        string txtBxForeColor_1 = args[3];
                        string txtBxFontColor_1 = args[4];
                        string hasCreditCard = args[5];
                        string hasBillCoin = args[6];
                        string showProductDetailPage = args[15];

                        // update the relevant fields


                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("bgColor", bgColor_1);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("ButtonColor", buttonColor_1);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("ButtonFontColor", buttonFontColor_1);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("TxtBxForeColor", txtBxForeColor_1);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("TxtBxFontColor", txtBxFontColor_1);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("HasCreditCard", hasCreditCard);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("HasBillCoin", hasBillCoin);
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey("ShowProductDetailPage", showProductDetailPage);
                        
                        // This reply uses VALID with result code 0, not SUCCESS.
                        response.Result = "VALID";
                        response.ResultCode = 0;
                        response.ErrorMessage = "Flash Config Updated";
                        Player.SetReturnValue(response.ToString());

                        break;

                    case "emptyCart":
                        _controller.Log.Info("emptyCart");

                        // Cash credit is refunded first, but only when bill and coin handling is
                        // on and a nonzero balance remains.
                        if (_controller.TSV.CheckoutManager.BHasBillCoin && (_controller.TSV.CheckoutManager.Balance != 0))
                            _controller.TSV.CheckoutManager.DoRefund();

                        // The cart is locked while it is emptied. The balance, read after any
                        // refund, is divided by 100 as a decimal, so 250 becomes 2.50.
                        lock (_controller.TSV.ShoppingCart)
                        {
                            _controller.TSV.ShoppingCart.EmptyCart(_controller.TSV.CheckoutManager.Balance / 100m);
                        }
                        // Card security data is cleared along with the cart.
                        _controller.TSV.CreditCard.ClearCardSecurityInfo();

                        break;
                    case "addToCartByCoil":
                    case "addToCartByProductID":
                    case "addToCartByProductIDDropShip":
                    case "addToCartBySelection":
                        // All four add methods share the same reply below. args[0] is a coil, a
                        // product ID or a selection list, depending on the method.
                        _controller.TSV.IdentityMgr.KickWatchdog();

                        ProductValidationResult pri;

                        var firstParam = args[0];
                        switch (method)
                        {
                            case "addToCartByCoil":
                                _controller.Log.Info($"addToCartByCoil({firstParam})");
                                pri = _controller.TSV.ShoppingCart.AddProductByProductCoil(firstParam);
                                // When the coil add reports ItemNotAvailable, the cart's last item
                                // is retagged as a specials item. Both cart views then report a
                                // fixed stock count of 10 for that line.
                                if (pri.Result == ProductValidationResultEnums.ItemNotAvailable)
                                {
                                    _controller.TSV.ShoppingCart.Items[_controller.TSV.ShoppingCart.Items.Count - 1].ShoppingCartItemType = ShoppingCartItemTypes.SPECIALS_ITEM;
                                }
                                break;
                            case "addToCartByProductID":
                                // The product ID must parse as an integer. Each add takes the
                                // current _insertRef and advances it, and -1 is passed unchanged
                                // as the third argument.
                                var productid = int.Parse(firstParam);
                                _controller.Log.Info($"addToCartByProductID({productid})");                                
                                pri = _controller.TSV.ShoppingCart.AddProductByProductId(productid, _insertRef++, -1);
                                break;
                            case "addToCartByProductIDDropShip":
                                var productid1 = int.Parse(firstParam);
                                _controller.Log.Info($"addToCartByProductIDDropShop({productid1})");
                                // The only difference from the plain product ID add is the extra
                                // true argument.
                                pri = _controller.TSV.ShoppingCart.AddProductByProductId(productid1, _insertRef++, -1, true);
                                break;
                            case "addToCartBySelection":
                                _controller.Log.Info($"addToCartBySelection({firstParam})");

                                // Uses comma separated list of button names to get product using full match

                                pri = _controller.TSV.ShoppingCart.AddProductByProductSelection(firstParam);
                                // A selection add always retags the cart's last item as a specials
                                // item, whatever the add result was.
                                _controller.TSV.ShoppingCart.Items[_controller.TSV.ShoppingCart.Items.Count - 1].ShoppingCartItemType = ShoppingCartItemTypes.SPECIALS_ITEM;
                                break;
                            default:
                                _controller.Log.Error("Unknown method addToCartBySelection." + method);
                                // Reached only if the outer case list and this inner switch
                                // disagree; it throws to the outer handler.
                                throw (new NotSupportedException("Unknown external interface method addToCartBySelection." + method));
                        }

                        // Cart totals are read after the add attempt, so the reply shows the cart
                        // as it now stands.
                        var subTotalPrice = _controller.TSV.ShoppingCart.SubTotalPrice;
                        var salesTaxRate = _controller.TSV.ShoppingCart.SalesTaxRate;
                        var salesTaxAmount = _controller.TSV.ShoppingCart.SalesTaxAmount;
                        var totalPrice = _controller.TSV.ShoppingCart.TotalPrice;

                        _controller.Log.Info($"subTotalPrice={subTotalPrice}");
                        _controller.Log.Info($"salesTaxRate={salesTaxRate}");
                        _controller.Log.Info($"salesTaxAmount={salesTaxAmount}");
                        _controller.Log.Info($"totalPrice={totalPrice}");

                        // Product fields and cart totals travel in one object, with the validation
                        // result sent as text under result.
                        string addToCartResult =
                            ArObjectString(
                                ArNumber("productID", pri.ProductId),
                                ArString("productName", pri.ProductName),
                                ArString("description", pri.ProductDescription),
                                ArNumber("price", pri.Price),
                                ArNumber("stockCount", pri.InventoryCount),
                                ArString("sku", pri.Sku),
                                ArString("imagePath", pri.ImagePath),
                                ArString("result", pri.Result),
                                ArNumber("subTotalPrice", subTotalPrice),
                                ArNumber("salesTaxRate", salesTaxRate),
                                ArNumber("salesTaxAmount", salesTaxAmount),
                                ArNumber("totalPrice", totalPrice)
                                );
                        _controller.Log.Info("Response: " + addToCartResult);

                        Player.SetReturnValue(addToCartResult);
                        break;
                    case "removeFromCartByCoil":
                    case "removeFromCartByProductID":
                        var firstParam1 = args[0];
                        // Both variants parse args[0] as an integer first, so a non-numeric coil
                        // throws before anything is removed. The removal result is only logged,
                        // and flash gets no reply.
                        var firstParamAsInt = Int32.Parse(firstParam1);
                        bool removed = false;

                        // The cart contents are dumped before the removal.
                        _controller.TSV.ShoppingCart.Dump();
                        switch (method)
                        {
                            case "removeFromCartByCoil":
                                _controller.Log.Info($"removeFromCartByCoil({firstParam1})");

                                removed = _controller.TSV.ShoppingCart.RemoveProductByCoilNo(firstParam1);
                                break;
                            case "removeFromCartByProductID":
                                _controller.Log.Info($"removeFromCartByProductID({firstParam1})");
                                removed = _controller.TSV.ShoppingCart.RemoveProductByProductId(firstParamAsInt);
                                break;
                        }

                        _controller.Log.Info($"Item removed from shopping cart[{removed}]");
                        break;
                    case "startVend":
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        // A null setting reads as false through Convert.ToBoolean. Any text other
                        // than true or false throws, and the vend timer is then never started.
                        bool camOnVend = Convert.ToBoolean(_controller.TSV.CustomMachineSettings.FetchSettingByKey("bCamOnVend", null));

                        _controller.Log.Info($"startVend(cam:{camOnVend})");
                        _controller.Log.Info("startVend()");
                        // The multi-vend timer starts before the optional webcam.
                        _controller.TSV.CheckoutManager.StartMultiVendTimer();

                        if (camOnVend)
                        {
                            _controller.Log.Debug("cam on vend begin");
                            _controller.TSV.Webcam.Start();
                        }
                        break;
                    case "vendSingleItem":
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        _controller.Log.Info("vendSingleItem()");
                        // Same as startVend without the webcam check.
                        _controller.TSV.CheckoutManager.StartMultiVendTimer();

                        break;
                    case "refundRequest":
                        _controller.Log.Info("refundRequest()");
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        // The watchdog is kicked before the refund is requested.
                        _controller.TSV.CheckoutManager.DoRefund();
                        break;
                    case "fetchProductCategories": // first page of category browsing
                    case "fetchAllCategories":
                        _controller.Log.Info("fetchProductCategories()");
                        // fetchAllCategories passes true and fetchProductCategories passes false
                        // to the same query.
                        IEnumerable<ProductCategory> categories = _controller.TSV.Product.FetchProductCategories(method.Equals("fetchAllCategories"));

                        n = null;
                        // Each category becomes an object with its attributes nested through
                        // ARAttributes. The categories are numbered into the array from 0.
                        productCategoryToXEntry = pc =>
                                                   ArArrayEntry(
                                                       ArObject(ArNumber("categoryID", pc.CategoryId),
                                                                ArNumber("parentCategoryID", pc.ParentCategoryId),
                                                                ArString("categoryName", pc.CategoryName),
                                                                ArString("categoryDescription", pc.CategoryDescription),
                                                                ArString("imagePath", pc.ImagePath),
                                                                ARAttributes("attributes", pc.Attributes)),
                                                       ref n);
                        string sreturn = ArToString(ArArray(categories.Select(productCategoryToXEntry).ToArray()));
                        _controller.Log.Debug(sreturn);
                        Player.SetReturnValue(sreturn);
                        break;
                    case "fetchProductCategoriesByParentCategoryID":
                        _controller.Log.Info("fetchProductCategoriesByParentCategoryID(" + args[0] + ")");
                        int parentCategoryId = int.Parse(args[0]);
                        // The same false-flag list that fetchProductCategories uses is filtered in
                        // memory to categories whose parent ID equals the parsed argument.
                        var categoriesSearch = _controller.TSV.Product.FetchProductCategories(false).Where(wpc => wpc.ParentCategoryId == parentCategoryId);

                        n = null;
                        productCategoryToXEntry2 = pc =>
                                                   ArArrayEntry(
                                                       ArObject(
                                                                ArNumber("categoryID", pc.CategoryId),
                                                                ArNumber("parentCategoryID", pc.ParentCategoryId),
                                                                ArString("categoryName", pc.CategoryName),
                                                                ArString("categoryDescription", pc.CategoryDescription),
                                                                ArString("imagePath", pc.ImagePath),
                                                                ARAttributes("attributes", pc.Attributes)),
                                                       ref n);
                        string sreturn2 = ArToString(ArArray(categoriesSearch.Select(productCategoryToXEntry2).ToArray()));
                        _controller.Log.Debug(sreturn2);
                        Player.SetReturnValue(sreturn2);
                        break;

                    case "fetchProduct":
                        _controller.Log.Info("fetchProduct()");
                        // The product list is kept in _prodArray and also sent to flash.
                        _prodArray = _controller.TSV.Product.FetchProduct();
                        string sReturn = BuildProductXml(_prodArray); // Build the XML array


                        _controller.Log.Debug(sReturn);

                        Player.SetReturnValue(sReturn);
                        break;

                    case "fetchProductByCategory":
                        _controller.Log.Info("fetchProductByCategory(" + args[0] + ")");

                        // Convert.ToInt32 parses the category ID, and a bad value throws to the
                        // outer handler.
                        var iProductCategoryId = Convert.ToInt32(args[0]);

                        List<ProductValidationResult> prodListByCategory = _controller.TSV.Product.
                                                                               FetchProductByProductCategoryId(
                                                                                   iProductCategoryId);

                        string sRetValue = BuildProductXml(prodListByCategory);
                        _controller.Log.Debug(sRetValue);

                        Player.SetReturnValue(sRetValue);
                        break;

                    case "mapProductIdToCoil":
                        try
                        {//(machine, coil, product
                         // Four integer arguments are forwarded with a trailing 0. Any failure,
                         // whether in parsing or in mapping, answers FAILED and is not logged.
                         _controller.TSV.InventoryControl.MapProductToCoilAndSync(
                             Int32.Parse(args[0]), 
                             Int32.Parse(args[1]), 
                             Int32.Parse(args[2]),
                             Int32.Parse(args[3]),
                             0); 

                            SetSimpleRetval(true);
                        }
                        
                        catch
                        {
                            SetSimpleRetval(false);
                        }
                        break;
                    case "validateStateZip":
                        try
                        {
                            // The cart's own check decides the answer, and an exception counts as
                            // not valid.
                            var valid = _controller.TSV.ShoppingCart.ValidateStateZip();
                            SetSimpleRetval(valid);
                        }
                        catch (Exception e)
                        {
                            _controller.Log.Error("State-zip validation failed", e);
                            SetSimpleRetval(false);
                        }

                        break;
                    case "fetchCoilProductIDMap":
                        _controller.Log.Info("fetchCoilProductIDMap()");
                        // The whole coil-to-product table is sent, one entry per row.
                        DataTable map = _controller.TSV.Product.FetchCoilProductIdMap();
                        string resp = BuildCoilProductIdXml(map);
                        _controller.Log.Debug(resp);
                        Player.SetReturnValue(resp);
                        break;
                    case "fetchMachineCoilProductIDMap":
                        {
                            _controller.Log.InfoFormat("fetchMachineCoilProductIDMap({0})", args[0]);
                            var map1 = _controller.TSV.Product.FetchCoilProductIdMap();
                            // Same table, filtered to the machine number in args[0].
                            var resp1 = BuildCoilProductIdXml(map1, int.Parse(args[0]));
                            _controller.Log.Debug(resp1);
                            Player.SetReturnValue(resp1);
                        }
                        break;
                    case "enablePaymentDevice":
                        _controller.Log.Debug("enablePaymentDevice() faking creditBalanceChanged to correct AR bug in some versions");
                        // Before the device is enabled, flash is sent the current balance with 0
                        // inserted, which raises creditBalanceChanged again.
                        HandleCreditBalanceChanged(_controller.TSV.CheckoutManager.Balance, 0);
                        //it's possible someone passed us a password
                        if (args.Count() > 1 && args[1] != null)
                        {
                            // A second argument, when present and not null, is passed through.
                            // Otherwise null is passed.
                            _controller.Log.Info($"{"enablePaymentDevice("}{args[0]}{", "}{args[1]}{")"}");
                            _controller.TSV.CheckoutManager.EnablePaymentDevice(args[0], args[1]);
                        }
                        else
                        {
                            _controller.Log.Info($"{"enablePaymentDevice("}{args[0]}{")"}");
                            _controller.TSV.CheckoutManager.EnablePaymentDevice(args[0], null);
                        }
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        break;
                    case "disablePaymentDevice":
                        _controller.Log.Info("disablePaymentDevice()");
                        _controller.TSV.CheckoutManager.DisablePaymentDevice();
                        break;
                    case "setCardSecurityCvv2":
                        // The CVV2 is logged only as asterisks of its untrimmed length, or as
                        // <blank> when it trims to nothing. An empty value is then passed as null.
                        _controller.Log.Info($"setCardSecurityCvv2(CVV2: \"{((args[0].Trim() == "") ? "<blank>" : new string('*', args[0].Length))}\")");
                        string cvv2 = args[0].Trim();
                        if (cvv2.Length == 0)
                        {
                            cvv2 = null;
                        }
                        // This call passes null for the zip; the billing zip case below passes
                        // null for the CVV2.
                        _controller.TSV.CreditCard.SetCardSecurityInfo(null, cvv2);
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        break;
                    case "setCardSecurityBillingZip":
                        _controller.Log.Info($"setCardSecurityBillingZip(Zip: \"{args[0]}\")");
                        // A blank zip is passed as null. The zip itself is logged as entered.
                        string zip = args[0].Trim();
                        if (zip.Length == 0)
                        {
                            zip = null;
                        }
                        _controller.TSV.CreditCard.SetCardSecurityInfo(zip, null);
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        break;
                    case "setCardSecurityInfo":
                        // Sets both values with the same blank-to-null rule. Unlike the
                        // single-value cases, it does not kick the login watchdog.
                        _controller.Log.Info($"setCardSecurityInfo(Zip: \"{args[0]}\", CVV2: \"{((args[1].Trim() == "") ? "<blank>" : new string('*', args[1].Length))}\")");
                        string zip1 = args[0].Trim();
                        string cvv21 = args[1].Trim();
                        if (zip1.Length == 0)
                        {
                            zip1 = null;
                        }
                        if (cvv21.Length == 0)
                        {
                            cvv21 = null;
                        }
                        _controller.TSV.CreditCard.SetCardSecurityInfo(zip1, cvv21);
                        break;
                    case "authorizeCreditCard":
                        // The card result reaches flash later through CreditCardEvent, not through
                        // a return value here.
                        _controller.TSV.CreditCard.ProcessCreditCard();
                        break;

                    case "enableAgeVerification":
                        _controller.Log.Info("enableAgeVerification()");
                        // Payment devices are disabled before age verification is enabled.
                        _controller.TSV.CheckoutManager.DisablePaymentDevice();
                        _controller.TSV.IdentityMgr.EnableAgeVerification();
                        break;
                    case "disableAgeVerification":
                        _controller.Log.Info("disableAgeVerification()");
                        _controller.TSV.IdentityMgr.DisableAgeVerification();
                        break;
                    case "shutdown":
                        _controller.Log.Info("shutdown()");
                        Application.Current.Shutdown();
                        break;

                    case "fetchShoppingCart":
                        _controller.Log.Info("fetchShoppingCart()");
                        // fetchShoppingCart returns the flat array layout, and fetchShoppingCart2
                        // returns the summary and detail layout.
                        string scString = ShoppingCart2Xml();
                        Player.SetReturnValue(scString);
                        break;
                    case "fetchShoppingCart2":
                        _controller.Log.Info("fetchShoppingCart2()");
                        string scString2 = ShoppingCart2Xml2();
                        Player.SetReturnValue(scString2);
                        break;
                    case "validateCoupon":
                        string strCouponCode = args[0];//sValidate Values relayed from Flash

                        _controller.Log.Info("validateCoupon(" + strCouponCode + ")");

                        var isValid = 0;
                        decimal bCouponAmount = .00m;
                        // A non-null coupon result counts as valid, and the amount sent is the
                        // cart's discount read after validation. An invalid code sends isValid 0
                        // and amount 0.
                        CouponData couponData = _controller.TSV.Coupon.ValidateCoupon(strCouponCode);
                        if (couponData != null)
                        {
                            isValid = 1;
                            bCouponAmount = _controller.TSV.ShoppingCart.Discount;

                            _controller.Log.Info("Discount calculated at:" + bCouponAmount);
                        }

                        string couponResult = ArObjectString(
                            ArNumber("isValid", isValid),
                            ArNumber("couponAmount", bCouponAmount)
                            );

                        Player.SetReturnValue(couponResult);
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        break;
                    case "clearCoilInventoryCache":
                        // The machine number must parse as an integer.
                        _controller.TSV.VendManager.ClearInventoryLevelCache(Int32.Parse(args[0]));
                        break;

                    case "validateProductByCoil":
                        _controller.Log.Info("validateProductByCoil(" + args[0] + ")");

                        try
                        {
                            // Answers with a fixed field set. Price goes as a string here, while
                            // stockCount and inventoryCount go as numbers. A failure answers
                            // FAILED.
                            var productValidationResult = _controller.TSV.Product.ValidateProductByCoil(args[0]);
                            string customHardwareResult = ArObjectString(
                                ArString("result", productValidationResult.Result),
                                ArString("productName", productValidationResult.ProductName),
                                ArNumber("productID", productValidationResult.ProductId),
                                ArString("price", productValidationResult.Price),
                                ArNumber("stockCount", productValidationResult.InventoryCount),
                                ArNumber("inventoryCount", productValidationResult.OfficialCount),
                                ArBoolean("isEmpty", productValidationResult.IsEmpty),
                                ArString("imagePath", productValidationResult.ImagePath),
                                ArString("productDescription", productValidationResult.ProductDescription)
                                );

                            _controller.Log.Info(customHardwareResult);
                            Player.SetReturnValue(customHardwareResult);
                        }
                        catch (Exception e)
                        {
                            _controller.Log.Error("Failed to create return object", e);
                            SetSimpleRetval(false);
                        }

                        break;
                    case "validateProductByProductId":
                        _controller.Log.Info("validateProductByProductId(" + args[0] + ")");

                        try
                        {
                            // Uses ProductInfo for the same fields, and a null validation result
                            // becomes a null element.
                            var productValidation = _controller.TSV.Product.ValidateProductByProductId(Convert.ToInt32(args[0]));
                            string result = ArToString(ProductInfo(productValidation));
                            _controller.Log.Info(result);
                            Player.SetReturnValue(result);
                        }
                        catch (Exception e)
                        {
                            _controller.Log.Error("Failed to create return object", e);
                            SetSimpleRetval(false);
                        }

                        break;
                    case "resetCoupon":
                        _controller.Log.Info("resetCoupon()");
                        _controller.TSV.Coupon.ResetCoupon();
                        break;
                    case "setDropShipInfo":
                        _controller.Log.Info("setDropShipInfo()");
                        var strDropShipInfo = args[0];
                        // Convert.ToChar needs a one-character string, or it throws. The split
                        // parts are only logged; the whole unsplit string is stored as the drop
                        // ship info.
                        var delims = Convert.ToChar(args[1]);//passed from flash

                        string[] eaDropShipInfo = strDropShipInfo.Split(delims);

                        foreach (string str in eaDropShipInfo)
                        {
                            _controller.Log.Info($"  param[{str}]");
                        }

                        _controller.TSV.ShoppingCart.DropShipInfo = strDropShipInfo;

                        break;
                    case "setEmailReceiptInfo":
                        _controller.Log.Info("setEmailReceiptInfo()");

                        var strReceiptInfo = args[0];//Validate Values relayed from Flash
                        var strDelims = args[1];//passed from flash

                        _controller.Log.Info($"{"EmailReceiptInfo| "}{strReceiptInfo}");
                        _controller.Log.Info($"{"Delimiter"}{strDelims}");

                        // The delimiter must be exactly one character.
                        var delims2 = Convert.ToChar(strDelims);

                        string[] emailReceiptInfo = strReceiptInfo.Split(delims2);

                        foreach (string str in emailReceiptInfo)
                        {
                            _controller.Log.Info($"  param[{str}]");
                        }

                        foreach (var strEmailReceiptInfo in emailReceiptInfo)
                        {
                            _controller.Log.Debug($"Checking:{strEmailReceiptInfo}");

                            // Only parts that start exactly with Email= (ordinal, case-sensitive)
                            // are used, and only when something follows the six-character prefix,
                            // so Email=abc sets abc. When several parts match, the last one wins.
                            if (strEmailReceiptInfo.IndexOf("Email=", StringComparison.Ordinal) == 0)
                            {
                                if (strEmailReceiptInfo.Length > 6)
                                {
                                    string receiptEmailAddress = strEmailReceiptInfo.Substring(6, strEmailReceiptInfo.Length - 6);
                                    _controller.Log.Info($"Setting receipt email address to: {receiptEmailAddress}");
                                    _controller.TSV.ShoppingCart.ReceiptEmailAddress = receiptEmailAddress;
                                }
                            }
                        }

                        break;
                    case "setPromoInfo":
                        _controller.Log.Info("setPromoInfo()");

                        var strPromoInfo = args[0]; // Validate Values relayed from Flash
                        var strPromoDelims = args[1]; // Delimiter passed from flash

                        _controller.Log.Info($"{"PromoInfo| "}{strPromoInfo}");
                        _controller.Log.Info($"{"Delimiter"}{strPromoDelims}");

                        var delimsPromo = Convert.ToChar(strPromoDelims);

                        string[] eaPromoInfo = strPromoInfo.Split(delimsPromo);

                        foreach (string str in eaPromoInfo)
                        {
                            _controller.Log.Info($"  param[{str}]");
                        }

                        foreach (var strPromoEmail in eaPromoInfo)
                        {
                            _controller.Log.Debug($"Checking:{strPromoEmail}");

                            // Same Email= parsing as setEmailReceiptInfo, and a match also sets
                            // the receipt address.
                            if (strPromoEmail.IndexOf("Email=", StringComparison.Ordinal) == 0)
                            {
                                if (strPromoEmail.Length > 6)
                                {
                                    string promoEmailAddress = strPromoEmail.Substring(6, strPromoEmail.Length - 6);
                                    _controller.Log.Info($"Setting receipt email address to: {promoEmailAddress}");
                                    _controller.TSV.ShoppingCart.ReceiptEmailAddress = promoEmailAddress;
                                }
                            }
                        }

                        // Every part, not only the email, goes into the promotional mail body, one
                        // per line.
                        SendPromotionalEmail(eaPromoInfo);
                        break;
                    case "printReceipt":
                        _controller.Log.Info("printReceipt()");
                        _controller.Log.Info("Requesting receipt to print when ready");
                        // The receipt is requested now and prints when the receipt manager is
                        // ready.
                        _controller.TSV.ReceiptManager.RequestReceipt(true);
                        break;
                    case "searchProduct":
                        _controller.Log.Info("searchProduct()");

                        _controller.Log.Info($"  ProductName: {args[0]}");
                        _controller.Log.Info($"  Attributes: {args[1]}");
                        _controller.Log.Info($"  Delimiter: {args[2]}");

                        // The args are the product name, the name=value attribute pairs and a
                        // one-character delimiter.
                        string searchProductResult =
                            SearchProduct(args[0], args[1], Convert.ToChar(args[2]));

                        _controller.Log.Info(" Search response: " + searchProductResult);

                        Player.SetReturnValue(searchProductResult);
                        break;
                    case "setShippingAmount":
                        _controller.Log.InfoFormat("setShippingAmount({0}) IGNORED. Shipping rules are handled by TSV.", args[0]);
                        break;
                    case "refresh":
                        _controller.Log.Info("refresh");
                        Player.Refresh();
                        break;
                    case "resetCreditBalance":
                        _controller.Log.Info("resetCreditBalance");
                        _controller.TSV.CheckoutManager.ResetCreditBalance();
                        break;
                    case "fetchCreditBalance":
                        _controller.Log.Info("fetchCreditBalance");
                        // The balance is sent as the integer the checkout manager holds.
                        string credBal =
                            ArObjectString(
                                ArNumber("creditBalance", _controller.TSV.CheckoutManager.Balance)
                                );
                        Player.SetReturnValue(credBal);
                        break;
                    case "fetchCustomMachineSetting":
                        _controller.Log.Info($"fetchCustomMachineSetting({args[0]})");

                        // The key is echoed back with its value, and a null value is sent as an
                        // empty string.
                        string getCustomMachineSetting =
                            ArObjectString(
                                ArString("key", args[0]),
                                ArString("value", _controller.TSV.CustomMachineSettings.FetchSettingByKey(args[0], null))
                                );

                        Player.SetReturnValue(getCustomMachineSetting);
                        break;
                    case "guiMode":
                        _controller.Log.Info($"{"guiMode = "}{args[0]}");
                        GuiMode guiMode;
                        // Mode names are trimmed and upper-cased before matching. IDLE and
                        // OUT_OF_SERVICE map to their modes, and anything else maps to Other.
                        switch (args[0].ToUpper().Trim())
                        {
                            case "IDLE":
                                guiMode = GuiMode.Idle;
                                break;
                            case "OUT_OF_SERVICE":
                                guiMode = GuiMode.OutOfService;
                                break;
                            default:
                                guiMode = GuiMode.Other;
                                break;
                        }
                        try
                        {
                            // A failure to set the mode is only logged, and SUCCESS is answered
                            // either way.
                            _controller.TSV.MachineStatus.GuiMode = guiMode;
                        }
                        catch (Exception e)
                        {
                            _controller.Log.Error($"Failed to set guimode", e);
                        }
                        SetSimpleRetval(true);
                        break;
                    case "setCustomMachineSetting":
                        _controller.Log.Info($"setCustomMachineSetting({args[0]},{args[1]})");
                        // The key and value are written as given, with no checks here.
                        _controller.TSV.CustomMachineSettings.UpdateCustomMachineSettingByKey(args[0], args[1]);
                        break;
                    case "startUserLogging":
                        _controller.Log.Info("startUserLogging()");
                        break;
                    case "endUserLogging":
                        _controller.Log.Info($"endUserLogging({args[0]})");
                        break;
                    case "payout":
                        _controller.Log.Info($"payout({args[0]})");
                        // The amount must parse as an integer, and the watchdog is kicked only
                        // after the payout call returns.
                        _controller.TSV.CheckoutManager.Payout(Convert.ToInt32(args[0]));
                        _controller.TSV.IdentityMgr.KickWatchdog();
                        break;
                    case "clearJamDrive":
                        _controller.Log.Info("clearJamDrive()");
                        _controller.TSV.CheckoutManager.ClearJam();
                        break;
                    case "releaseDoor":
                        _controller.Log.Info("releaseDoor");
                        // PerformSecurityOperation supplies the reply, including the answers for a
                        // missing sensor manager or a failure.
                        PerformSecurityOperation(mgr => mgr.ReleaseDoor(), "Release door");
                        break;
                    case "secureDoor":
                        _controller.Log.Info("secureDoor");
                        PerformSecurityOperation(mgr => mgr.SecureDoor(), "Secure door");
                        break;
                    case "getDoorState":
                        {
                            // With no security sensor manager, the door reads as Secured and the
                            // tilt reads as Level.
                            var doorState = DoorLockState.Secured;
                            if (_controller.TSV.SecuritySensorsManager != null)
                            {
                                doorState = _controller.TSV.SecuritySensorsManager.GetDoorState();
                            }
                            // The state is reported as its upper-case enum name with code 0.
                            var xresult = new ResponseObject()
                            {
                                Result = doorState.ToString().ToUpper(),
                                ResultCode = 0,
                                ErrorMessage = "Door state"
                            };
                            Player.SetReturnValue(xresult.ToString());
                        }
                        break;
                    case "getTiltState":
                        {
                            // Same defaulting as getDoorState: Level when there is no sensor
                            // manager.
                            var tiltState = TiltState.Level;
                            if (_controller.TSV.SecuritySensorsManager != null)
                            {
                                tiltState = _controller.TSV.SecuritySensorsManager.GetTiltState();
                            }
                            var xresult = new ResponseObject()
                            {
                                Result = tiltState.ToString().ToUpper(),
                                ResultCode = 0,
                                ErrorMessage = "Tilt state"
                            };
                            Player.SetReturnValue(xresult.ToString());
                        }
                        break;
                    case "getVendVideo":
                        {
                            var video =  _controller.TSV.PlaylistMgr.GetNextVendVideo();                                                                                                            
                            // Uses the next playlist video's file under the playlist directory.
                            // With none, a fixed vend video file in the image directory is sent
                            // instead.
                            string aString = ArObjectString(video != null ? ArString("assetPath", _controller.TSV.PlaylistMgr.PlaylistDirectory + Path.DirectorySeparatorChar + video.Filename) : ArString("assetPath", _controller.TSV.MachineSettings.ImagePath + Path.DirectorySeparatorChar + "VendVideo.flv"));
                            Player.SetReturnValue(aString);
                        }
                        break;
                    case "clearFaults":
                        // Machines are cleared one after another with a one-second pause after
                        // each, so three machines hold this flash call for at least three seconds.
                        // Nothing is returned to flash.
                        var machineIds = _controller.TSV.VendManager.Vmc.MachineIds();
                        foreach (var machineId in machineIds)
                        {
                            _controller.TSV.VendManager.Vmc.ClearMachineFaults(machineId);
                            Thread.Sleep(1000);
                        }
                        break;
                    case "clearDoorFault":
                        PerformSecurityOperation(mgr => mgr.ClearDoorFault(), "Clear door fault");
                        break;
                    case "clearTiltFault":
                        PerformSecurityOperation(mgr => mgr.ClearTiltFault(), "Clear tilt fault");
                        break;
                    case "getFaults":
                        {
                            // Without a sensor manager both faults read false, and the reply is
                            // still SUCCESS.
                            var doorLockFault = false;
                            var tiltFault = false;
                            if (_controller.TSV.SecuritySensorsManager != null)
                            {
                                doorLockFault = _controller.TSV.SecuritySensorsManager.DoorInFaultMode();
                                tiltFault = _controller.TSV.SecuritySensorsManager.TiltInFaultMode();
                            }
                            var aString = ArObjectString(
                                ArString("result", "SUCCESS"),
                                ArBoolean("isDoorFault", doorLockFault),
                                ArBoolean("isTiltFault", tiltFault)
                                );
                            _controller.Log.Info(aString);
                            Player.SetReturnValue(aString);
                        }
                        break;
                    case "runAutoMap":
                        {
                            //args: word machineId, word logicalTray (-1 for all)
                            _controller.Log.Info($"runAutoMap({args[0]},{args[1]})");
                            // The reply from RunAutoMap is discarded here, so flash gets no return
                            // value for this call.
                            RunAutoMap(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]));
                            break;
                        }
                    case "fetchValidTrays":
                        {
                            _controller.Log.Info($"fetchValidTrays({args[0]})");
                            // An empty string from FetchValidTrays is passed straight to flash.
                            string aString = FetchValidTrays(Convert.ToInt32(args[0]));
                            _controller.Log.Debug("trays:(" + aString + ")");
                            Player.SetReturnValue(aString);
                        }
                        break;
                    case "fetchValidCoils":
                        {
                            _controller.Log.Info($"fetchValidCoils({args[0]})");
                            // Same pass-through for coils, including the empty string when there
                            // is no controller.
                            string aString = FetchValidCoils(Convert.ToInt32(args[0]));
                            _controller.Log.Debug("coils:(" + aString + ")");
                            Player.SetReturnValue(aString);
                        }
                        break;
                    case "fetchMachineIds":
                        _controller.Log.Info("fetchMachineIds()");
                        var machineIdLst = new List<int>();
                        // Machine IDs are sent as strings in a numbered array, so IDs 1 and 2 give
                        // entries 0 and 1.
                        machineIdLst.AddRange(_controller.TSV.VendManager.Vmc.MachineIds());
                        uint? ndx2 = null;

                        string asString = ArToString(ArArray(machineIdLst.Select(g => ArStringEntry(g, ref ndx2))));
                        _controller.Log.Debug("fetchMachineIds:(" + asString + ")");
                        Player.SetReturnValue(asString);
                        break;
                    case "validateAllCoils":
                        _controller.Log.Info("validateAllCoils()");

                        var prodArray = _controller.TSV.Product.ValidateAllCoils();

                        // Each coil's validation becomes an object, or a null element, numbered
                        // from 0.
                        Player.SetReturnValue(ArToString(ArArrayOf(prodArray.Select(ProductInfo))));
                        break;
                    case "getFaultCodes":
                        // Faults for the given machine become objects holding the code, the event
                        // ID converted to int, and the description.
                        Player.SetReturnValue(ArToString(ArArrayOf(_controller.TSV.VendManager.Vmc.GetFaults(Convert.ToInt32(args[0])).Select(f =>
                            ArObject(
                                ArNumber("faultCode", f.FaultCode),
                                ArNumber("vmsEventID", Convert.ToInt32(f.VmsEventID)),
                                ArString("faultDescription", f.FaultDescription)
                                )))));
                        break;
                    case "clearMachineFaults":
                        // The controller's boolean result is turned into the SUCCESS or ERROR
                        // response.
                        Player.SetReturnValue(GetPassFail(_controller.TSV.VendManager.Vmc.ClearMachineFaults(Convert.ToInt32(args[0]))));
                        break;
                    case "setLights":
                        _controller.Log.Info($"SetLights({args[0]},{args[1]})");
                        // Machine ID and on/off flag are parsed with Convert, and flag text other
                        // than true or false throws to the outer handler.
                        _controller.TSV.VendManager.Vmc.SetLights(Convert.ToInt32(args[0]), Convert.ToBoolean(args[1]));
                        break;
                    case "vendProduct":
                        _controller.Log.Info($"vendProduct({args[0]},{args[1]})");
                        // Machine ID and coil are forwarded; the vend result reaches flash later,
                        // through the vend events.
                        _controller.TSV.VendManager.Vmc.VendProduct(Convert.ToInt32(args[0]), Convert.ToString(args[1]));

                        break;
                    default:
                        // Unknown method names are only logged, and flash gets no return value.
                        _controller.Log.Info($"{"Unknown Flash method call: "}{method}");
                        break;
                }
            }
            catch (Exception e)
            {
                _controller.Log.Error("Caught exception in fp_FlashCall: ", e);
            }
        }

        /// <summary>
        /// Shared shape for product validation replies. A null result becomes a null element so
        /// array positions are kept.
        /// </summary>
        private XElement ProductInfo(ProductValidationResult pi) => pi == null ? new XElement("null") : ArObject(ArString("result", pi.Result), ArString("productName", pi.ProductName), ArNumber("productID", pi.ProductId), ArString("price", pi.Price), ArNumber("stockCount", pi.InventoryCount), ArNumber("inventoryCount", pi.OfficialCount), ArBoolean("isEmpty", pi.IsEmpty), ArString("imagePath", pi.ImagePath), ArString("productDescription", pi.ProductDescription));

        private void SetSimpleRetval(bool valid)
        {
            // Answers with only a result of SUCCESS or FAILED, built as a literal string. It uses
            // FAILED where GetPassFail uses ERROR.
            Player.SetReturnValue(string.Format("<object><property id=\"result\"><string>{0}</string></property></object>", valid ? "SUCCESS" : "FAILED"));
        }

        /// <summary>
        /// Runs one door or tilt action and always sets a reply: SUCCESS when the action returns,
        /// ERROR when it throws (the exception is not logged), and ERROR with a no-support message
        /// when there is no sensor manager.
        /// </summary>
        private void PerformSecurityOperation(Action<BLSecuritySensorsMgr> a, string op)
        {
            _controller.Log.Debug("PerformSecurityOperation " + op);

            ResponseObject ret;
            if (_controller.TSV.SecuritySensorsManager != null)
            {
                try
                {
                    _controller.Log.Debug("Calling SecuritySensorsManager");
                    a(_controller.TSV.SecuritySensorsManager);
                    ret = new ResponseObject { ErrorMessage = op + " successful", Result = "SUCCESS" };
                }
                catch (Exception)
                {
                    ret = new ResponseObject { ErrorMessage = op + " failed", Result = "ERROR", ResultCode = 0 };
                }
            }
            else
            {
                _controller.Log.Debug("Failed, no support for security sensors");
                ret = new ResponseObject { ErrorMessage = op + " failed, no support for security sensors", Result = "ERROR", ResultCode = 0 };
            }
            Player.SetReturnValue(ret.ToString());
        }

        /// <summary>
        /// Returns the Best InsertRef for a given productID
        /// the best Insert Ref is determined by examining the number of items in the cart and for each item,
        /// calculating the stock count for insert refs that match the productID passed in.  Left over inventory
        /// is considered "the best", because it will optimize our inventory to the longest running stock.
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        private int GetBestInsertRefByProductId(int productId)
        {
            _controller.Log.Debug("GetBestInsertRefByProductID(" + productId + ")");
            // Starting the minimum at 100 means a reference already used 100 or more times in the
            // cart is never chosen. When no item matches the product, -1 is returned.
            int maxStockCount = 100;
            int bestInsertRef = -1;

            //Reverse the items list so we utilize old items first (assuming we'll be taking the first item we find
            _controller.Log.Debug("  Reversing Items List");
            // The cart list is reversed in place, so the scan runs from the last item to the
            // first, and on a tie the first one met in that order is kept.
            _controller.TSV.ShoppingCart.Items.Reverse();
            try
            {
                foreach (ProductRecord prod in _controller.TSV.ShoppingCart.Items)
                {
                    var thisInsertRefCount = GetInsertRefQty(prod.InsertRef);
                    _controller.Log.Debug(string.Format("  Found ProdID:{0} InsertRef{1} Qty{2}", prod.ProductId,
                        prod.InsertRef, thisInsertRefCount));
                    // A reference wins only with a strictly smaller count. Items [A/1, A/1, A/2]
                    // scanned in reverse see ref 2 with count 1 first, then ref 1 with count 2, so
                    // 2 is returned.
                    if (prod.ProductId != productId || thisInsertRefCount >= maxStockCount) continue;
                    maxStockCount = thisInsertRefCount;
                    bestInsertRef = prod.InsertRef;
                }
            }
            catch (Exception ex)
            {
                _controller.Log.Error("Caught Exception in GetBestInsertRefByProductID: " + ex.Message);
            }
            finally
            {
                //Puts the items list back into its original sort order.
                _controller.Log.Debug("  Return items list back to original order.");
                // The finally block restores the original order even when the scan throws, since
                // the same list is used by the rest of the cart code.
                _controller.TSV.ShoppingCart.Items.Reverse();
            }
            _controller.Log.Debug("GetBestInsertRefByProductID() returning " + bestInsertRef);



            return bestInsertRef;
        }

        /// <summary>
        /// Returns a count for the qty of a given insertRef
        /// </summary>
        /// <param name="insertRef"></param>
        /// <returns></returns>
        private int GetInsertRefQty(int insertRef)
        {
            // Counts cart items that carry this insert reference, across all products.
            return _controller.TSV.ShoppingCart.Items.Count(prod => prod.InsertRef == insertRef);
        }

        /// <summary>
        /// Fires the queued scene jump
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void jumpTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped first, so each QueueNextScene leads to one jump.
            _jumpTimer.Enabled = false;
            JumpToScene();
        }

        /// <summary>
        /// Notifies flash of a change in the credit balance
        /// </summary>
        /// <param name="balance"></param>
        /// <param name="inserted"></param>
        public void HandleCreditBalanceChanged(int balance, int inserted)
        {
            _controller.Log.Info("HandleCreditBalanceChanged");
            // Both callbacks get the same values: the inserted amount first, then the balance.
            Player.CallFlash("creditBalanceChanged", inserted, balance);
            Player.CallFlash("cashInsert", inserted, balance);
        }

        /// <summary>
        /// Notifies flash that money is being paid out
        /// </summary>
        /// <param name="amount"></param>
        public void NotifyPayingOut(int amount)
        {
            _controller.Log.Info("Notifying GUI that we're paying out.");
            // The amount is forwarded as given.
            Player.CallFlash("payingOut", amount);
        }

        /// <summary>
        /// Handles a payment made by NFC
        /// </summary>
        /// <param name="balance"></param>
        /// <param name="credit"></param>
        public void HandleNfcPayment(int balance, int credit)
        {
            _controller.Log.Info("HandleNFCPayment(" + balance + "," + credit + ")");
            // NFC, SMS and QR payments differ only in the type string passed to HandlePayment.
            HandlePayment(balance, credit, "NFC_CODE");
        }

        /// <summary>
        /// Handles a payment made by SMS
        /// </summary>
        /// <param name="balance"></param>
        /// <param name="credit"></param>
        public void HandleSmsPayment(int balance, int credit)
        {
            _controller.Log.Info("HandleSMSPayment(" + balance + "," + credit + ")");
            HandlePayment(balance, credit, "SMS_CODE");
        }

        /// <summary>
        /// Handles a payment made by QR code
        /// </summary>
        /// <param name="balance"></param>
        /// <param name="credit"></param>
        public void HandleQrCodePayment(int balance, int credit)
        {
            _controller.Log.Info("HandleQRCodePayment(" + balance + "," + credit + ")");
            HandlePayment(balance, credit, "QR_CODE");
        }

        /// <summary>
        /// Passes a payment of the given type to flash
        /// </summary>
        /// <param name="balance"></param>
        /// <param name="credit"></param>
        /// <param name="paymentType"></param>
        public void HandlePayment(int balance, int credit, string paymentType)
        {
            _controller.Log.Info("HandlePayment");
            // Credit comes before balance in this flash call, and the fourth argument is always
            // N/A.
            Player.CallFlash("handlePayment", credit, balance, paymentType, "N/A");
        }

        /// <summary>
        /// Returns the Stock Count for the requested productId
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        private int GetStockCountByProductId(int productId)
        {
            _controller.Log.Info("getStockCountByProductID(" + productId + ")");
            int bInStock = 0;
            // Negative product IDs return 0 without a lookup. Otherwise the count is the inventory
            // count from validating the product.
            if (productId >= 0)
            {
                _controller.Log.Info("Fetch Product Count");
                ProductValidationResult prodRs = _controller.TSV.Product.ValidateProductByProductId(productId);
                bInStock = prodRs.InventoryCount;
            }
            _controller.Log.Debug("getStockCountByProductID returning[" + bInStock + "]");
            return bInStock;
        }

        /// <summary>
        /// Search Product using attribute list (and product name if present)
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="attributeCriteria"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        private string SearchProduct(string productName, string attributeCriteria, Char delimiter)
        {
            _controller.Log.Info("SearchProduct()");

            string strResult = "";
            var attCount = 0;

            // The criteria are split on the delimiter into name=value pairs, so Color=Red;Size=L
            // with ';' gives two pairs.
            string[] aPairs = attributeCriteria.Split(delimiter);
            // The search takes twenty slots, an attribute ID and a value for each pair, so up to
            // ten pairs fit. Unused slots keep the % value.
            var aAttributes = new string[20];
            try
            {
                //Initialize array to make search operators match (accept all)
                for (var i = 0; i < 20; i++)
                {
                    aAttributes[i] = "%";
                }

                foreach (string item in aPairs)
                {
                    _controller.Log.Info("Adding Pair:" + item);
                    string[] aTempAttrib = item.Split('=');
                    // Each pair fills two slots in order: the attribute ID looked up by name, then
                    // the value. A pair with no '=', or more than ten pairs, throws inside the try
                    // before the opening tag is added, so the caller gets an empty string.
                    aAttributes[attCount++] =
                        _controller.TSV.Product.FetchAttributeIdByAttributeName(aTempAttrib[0]).ToString();
                    aAttributes[attCount++] = aTempAttrib[1];
                }

                strResult = strResult + "<array>";

                List<int> prodArray = _controller.TSV.Product.SearchProduct(productName, aAttributes[0], aAttributes[1],
                                                                            aAttributes[2], aAttributes[3],
                                                                            aAttributes[4], aAttributes[5],
                                                                            aAttributes[6], aAttributes[7],
                                                                            aAttributes[8],
                                                                            aAttributes[9],
                                                                            aAttributes[10], aAttributes[11],
                                                                            aAttributes[12],
                                                                            aAttributes[13], aAttributes[14],
                                                                            aAttributes[15], aAttributes[16],
                                                                            aAttributes[17], aAttributes[18],
                                                                            aAttributes[19]
                    );
                if (prodArray.Count > 0)
                {
                    attCount = 0;
                    // Each matching ID is validated again, and products whose result is
                    // INVALID_PRODUCT are dropped. The rest are numbered from 0 with the reused
                    // counter.
                    IEnumerable<ProductValidationResult> prodIdldViewPage = prodArray.Select(prodId => _controller.TSV.Product.ValidateProductByProductId(prodId)).Where(prod =>
                                                                                                                                                                prod.Result != ProductValidationResultEnums.INVALID_PRODUCT
                                                                                                                                                                );

                    foreach (ProductValidationResult prod in prodIdldViewPage)
                    {
                        strResult = strResult + "<property id='" + attCount++ + "'>";
                        strResult = strResult + Product2Xml(prod);
                        strResult = strResult + "</property>";
                    }
                }
                strResult += "</array>";
            }
            catch (Exception ex)
            {
                // On any failure, the string built so far is returned.
                _controller.Log.Info("Caught Exception in SearchProduct:" + ex.Message);
            }

            return strResult;
        }

        /// <summary>
        /// Send Notification of a Coupon Request to the Specified recipient
        /// </summary>
        /// <param name="info"></param>
        private void SendPromotionalEmail(IEnumerable<string> info)
        {
            try
            {
                // The body holds the machine serial number, the local request time, a blank line,
                // and then each info part on its own line.
                var sb = new StringBuilder();
                sb.AppendLine($"{"Customer Coupon request from Machine: "}{_controller.TSV.MachineSettings.MachineSerialNumber}");
                sb.AppendLine($"{"Request Date/Time: "}{DateTime.Now}");
                sb.AppendLine();

                foreach (var p in info)
                {
                    sb.AppendLine($"{p}");
                }

                var msg = new MailMessage();

                // The recipient comes from a custom setting; the sender, SMTP server and
                // credentials come from the machine settings.
                var recip = _controller.TSV.CustomMachineSettings.FetchSettingByKey("CouponRequestEmailAddress", null);
                var from = _controller.TSV.MachineSettings.EmailReceiptFromAddress;

                _controller.Log.Info("Sending promotional notification email to: " + recip);
                _controller.Log.Info("Setting Promotional email from address to: " + from);

                msg.To.Add(recip);
                msg.Subject = "Coupon/Info Request";
                msg.From = new MailAddress(from);
                msg.Body = sb.ToString();

                // The send may wait up to 10000 ms.
                var smtpClient = new SmtpClient(_controller.TSV.MachineSettings.SmtpServer)
                {
                    Credentials = new System.Net.NetworkCredential(
                        _controller.TSV.MachineSettings.SmtpUser,
                        _controller.TSV.MachineSettings.SmtpPassword),
                    Timeout = 10000
                };

                _controller.Log.Debug("Sending email to[" + recip + "]");
                // The send is synchronous. Any failure, including an empty or malformed address,
                // is logged, and the flash call carries on.
                smtpClient.Send(msg);
            }
            catch (Exception e)
            {
                _controller.Log.Error("Caught Exception in SendPromotionalEmail[" + e.Message + "]");
            }
        }

        /// <summary>
        /// Builds Xml string for coil/product Id mapping
        /// </summary>
        /// <param name="map"></param>
        /// <param name="machineID"></param>
        /// <returns></returns>
        private string BuildCoilProductIdXml(DataTable map, int? machineID = null)
        {
            _controller.Log.Info("BuildCoilProductIdXml()");
            var retval = "";
            try
            {


                retval += "<array>";
                // c walks every row while j numbers only the rows emitted. Filtering for machine 2
                // over rows for machines 1, 2 and 2 emits two entries, with ids 0 and 1.
                var c = 0;
                var j = 0;
                while (c < map.Rows.Count)
                {

                    // With no machine filter every row is kept. Otherwise the row's machineID
                    // column is read as int and compared.
                    if (!machineID.HasValue || (machineID == map.Rows[c].Field<int>("machineID")))
                    {

                        // All three fields are sent as strings, including the numeric IDs.
                        retval += $"{"<property id='"}{j++}{"'>"}{"<object>"}";
                        retval += "<property id='coilNumber'>";
                        retval += $"{"<string>"}{map.Rows[c]["CoilNumber"]}{"</string>"}";
                        retval += "</property>";
                        retval += "<property id='productID'>";
                        retval += $"{"<string>"}{map.Rows[c]["ProductID"]}{"</string>"}";
                        retval += "</property>";
                        retval += "<property id='machineID'>";
                        retval += $"{"<string>"}{map.Rows[c]["machineID"]}{"</string>"}";
                        retval += "</property>";
                        retval += "</object>";
                        retval += "</property>";
                    }
                    c++;
                }
                retval += "</array>";
            }
            catch (Exception e)
            {
                // On failure, the string built so far is returned.
                _controller.Log.Error("Caught Exception in BuildCoilProductIdXml[" + e.Message + "]");
            }
            return retval;
        }


        #endregion

        #region Interface Implementations

        /// <summary>
        /// Provides a method to queue the next scene to display
        /// </summary>
        /// <param name="scene"></param>
        /// <param name="delay"></param>
        public void QueueNextScene(string scene, int delay)
        {
            // The timer is stopped before the scene and delay are replaced, so a newer request
            // cancels a pending one and only the last scene queued is jumped to.
            _jumpTimer.Enabled = false;

            _nextScene = scene;

            _controller.Log.Info("Queueing a scene jump to scene [" + _nextScene + "] in [" + delay + "]ms");
            // The delay is in milliseconds: the admin cases queue 500.
            _jumpTimer.Interval = delay;
            _jumpTimer.Enabled = true;
        }

        /// <summary>
        /// Activates the Scene Jump
        /// </summary>
        public void JumpToScene()
        {
            try
            {
                _controller.Log.Info("Jumping to Flash Scene [" + _nextScene + "]");

                // Two names load a separate admin movie and reload the player. IdlePage re-runs
                // InitializeComponent and reloads the configured flash file. Any other name is
                // passed to flash to jump within the current movie.
                switch (_nextScene)
                {
                    case "AdminPage":
                        _controller.Log.Info("Launching Flash Admin");
                        Player.Source = new Uri(@"C:\GARVIDEX INC\TSV\Flash\garvidex7inchTemplate.swf");
                        Player.Reload();
                        break;
                    case "StandardAdminPage":
                        _controller.Log.Info("Launching Standard Flash Admin");
                        Player.Source = new Uri(@"C:\GARVIDEX INC\TSV\Flash\AR.swf");
                        Player.Reload();
                        break;
                    case "IdlePage":
                        _controller.Log.Info("Closing Flash Admin");
                        InitializeComponent();
                        Player.Source = new Uri(_controller.TSV.MachineSettings.FlashFilePath);
                        Player.Reload();
                        break;

                    default:
                        // let flash handle it, and it uses a messy string to do it :(

                        Player.CallFlash("garvidexHostSceneJump", _nextScene);
                        break;
                }
            }
            catch (Exception e)
            {
                // A failed jump is only logged, and _nextScene keeps the failed name until the
                // next QueueNextScene.
                _controller.Log.Error("Caught Exception in JumpToScene:" + e.Message);
            }
        }

        /// <summary>
        /// Pass the result of a vend.  Check vessel and all and pass the result object away.
        /// </summary>
        /// <param name="res"></param>
        public void ReportVendResult(string res)
        {
            _controller.Log.Info($"{"Reporting Vend Result["}{res}{"]"}");
            // The post-vend reset timer is started before the result is sent, and the send is
            // retried up to ten times.
            _resetToItemSelectionTimer.Enabled = true;
            Player.CallFlashRetries(10, "vendResponse", res);
        }

        /// <summary>
        /// Sets the machine into an offline state/
        /// </summary>
        /// <param name="msg"></param>
        public void ShowOutOfOrderScreen(string msg)
        {
            // The message is passed to flash unchanged.
            Player.CallFlash("SetMachineOutOfService", msg);
        }

        /// <summary>
        /// Forces taskbar to display on Window close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            ShowTaskBar();
        }


        /// <summary>
        /// Converts a Product Array Structure into a String for an XML structure
        /// </summary>
        /// <param name="prodArray"></param>
        /// <returns></returns>
        private string BuildProductXml(IEnumerable<ProductValidationResult> prodArray)
        {
            _controller.Log.Info("BuildProductXML()");
            // Entries are numbered from 0 with single-quoted ids, and each holds the object from
            // Product2Xml.
            var strResult = "<array>";
            var x = 0;
            foreach (var prod in prodArray)
            {
                strResult = strResult + "<property id='" + x++ + "'>";
                strResult = strResult + Product2Xml(prod);
                strResult = strResult + "</property>";
            }
            strResult = strResult + "</array>";
            return strResult;
        }

        /// <summary>
        /// Converts a Product structure into an XML string
        /// </summary>
        /// <param name="prod"></param>
        /// <returns></returns>
        private string Product2Xml(ProductValidationResult prod)
        {
            string strXml;

            // A null category is sent as an empty string. Attributes go through ARAttributes under
            // a capitalised id, unlike the other fields.
            strXml =
                ArObjectString(
                    ArString("sku", prod.Sku),
                    ArString("productName", prod.ProductName),
                    ArString("description", prod.ProductDescription),
                    ArNumber("price", prod.Price),
                    ArString("imagePath", prod.ImagePath),
                    ArNumber("stockCount", prod.InventoryCount),
                    ArNumber("inventoryCount", prod.OfficialCount),
                    ArBoolean("isEmpty", prod.IsEmpty),
                    ArNumber("productID", prod.ProductId),
                    ArString("coilNumber", prod.CoilNumber),
                    ArString("productCategory", prod.ProductCategory ?? ""),
                    ArNumber("productCategoryID", prod.ProductCategoryId),
                    ArString("productType", prod.ProductType),
                    ARAttributes("Attributes", prod.Attributes)
                    );
            return strXml;
        }

        /// <summary>
        /// Gets Called by the CheckoutMgr classed based on a credit card reader event. Generates a Callback to the Flash Class
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void CreditCardEvent(object o, CardEventArgs e)
        {
            // The event ID is sent as its text form.
            _controller.Log.Info($"{"ReportCardTransactionResult("}{e.EventId}{")"}");
            Player.CallFlash("cardTransactionResponse", e.EventId.ToString());
        }

        /// <summary>
        /// Gets called by the COmponentMAnager cashless object and determines the appropriate result codes for a VMC Cashless Enablemnt/Disablement
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void CashlessEvent(object o, CashlessEventArgs e)
        {
            // Only Control command events are handled. Of those, BeginSession and EndSession are
            // forwarded, and any other response is ignored.
            if (e.Command != Cashless.Command.Control)
            {
                return;
            }
            switch (e.Response)
            {
                case Cashless.Response.BeginSession:
                    // Funds are multiplied by 100 and cast to int, which truncates, so 1.25
                    // becomes 125 and is sent as the string 125.
                    Player.CallFlash("cashlessBeginSession", ((int)(e.FundsAvailable.Funds * 100)).ToString());
                    break;
                case Cashless.Response.EndSession:
                    Player.CallFlash("cashlessEndSession");
                    break;
            }
        }

        /// <summary>
        /// Reports the Age verification result - unused in sms version
        /// </summary>
        /// <param name="res"></param>
        public void ReportAgeVerificationResult(string res)
        {
            _controller.Log.Info($"{"ReportAgeVerificationResult ("}{res}{")"}");
            // The result text is forwarded unchanged.
            Player.CallFlash("reportAgeVerificationResult", res);
        }

        /// <summary>
        /// Resets a credit balance for Sales timeouts or other idle timeouts
        /// </summary>
        ///
        public void FlashCbResetCreditBalance()
        {
            _controller.Log.Info("FlashCBResetCreditBalance()");
            // Flash resets its own displayed credit; the checkout manager's balance is not touched
            // here.
            Player.CallFlash("resetCreditBalance");
        }

        /// <summary>
        /// Returns a String for a ShoppingCart in Xml format
        /// </summary>
        /// <returns></returns>
        private string ShoppingCart2Xml2()
        {
            var sc = _controller.TSV.ShoppingCart;

            // The counter numbers the detail entries from 0.
            uint? scIndex = 0;

            int vendItemCount = 0;
            int dropshipItemCount = 0;
            // Vend and drop ship item counts are filled through ref parameters before the XML is
            // built.
            _controller.TSV.ShoppingCart.GetItemCounts(ref vendItemCount, ref dropshipItemCount);

            scIndex = 0;

            // The reply has a summary object of cart totals and limits and a detail array of cart
            // lines. With no e-waste surcharge, the recycling flag is false, the amount is 0 and
            // the state is @@. Lines are grouped by product ID and item type, and the first item
            // of each group is sent; two of product 5 plus one specials product 7 give entries 0
            // and 1. Specials lines report a stock count of 10 instead of a lookup.
            var res = ArObject(
                new XElement("property",
                    new XAttribute("id", "summary"),
                    ArObject(
                        ArNumber("discount", sc.Discount),
                        ArNumber("discount1", sc.Discount),
                        ArNumber("netDiscount", sc.NetDiscount),
                        ArNumber("subTotalPrice", sc.SubTotalPrice),
                        ArNumber("netSubTotalPrice", sc.NetSubTotalPrice),
                        ArNumber("TotalPrice", sc.TotalPrice),
                        ArNumber("netTotalPrice", sc.NetTotalPrice),
                        ArNumber("salesTaxRate", sc.SalesTaxRate),
                        ArNumber("salesTaxAmount", sc.SalesTaxAmount),
                        ArNumber("netSalesTaxAmount", sc.NetSalesTaxAmount),
                        ArNumber("shippingAmount", sc.ShippingAmount),
                        ArNumber("vendItemCount", vendItemCount),
                        ArNumber("dropshipItemCount", dropshipItemCount),
                        ArBoolean("hasRecyclingFee", sc.EWasteSurcharge != null),
                        ArNumber("recyclingFeeAmount", sc.EWasteSurcharge != null ? sc.EWasteSurcharge.Amount : 0),
                        ArString("recyclingFeeState", sc.EWasteSurcharge != null ? sc.EWasteSurcharge.Params.FirstOrDefault(ss => ss.Name.Equals("SiteState")).Value : "@@"),
                        ArNumber("maxItemCount", _controller.TSV.MachineSettings.ShoppingCartMaxItemCount),
                        ArNumber("maxDollarValue", _controller.TSV.MachineSettings.ShoppingCartMaxDollarValue),
                        ArNumber("vendFailCount", sc.VendFailCount)
                    )),
                new XElement("property",
                    new XAttribute("id", "detail"),
                    new XElement("array",
                        sc.Items.GroupBy(j => new { j.ProductId, j.ShoppingCartItemType }).Select(k => k.First()).Select(prod =>
                    new XElement("property",
                        new XAttribute("id", scIndex++),
                        new XElement("object",
                            ArString("sku", prod.Sku),
                            ArString("productName", prod.ProductName),
                            ArString("description", prod.ProductDescription),
                            ArString("imagePath", prod.ImagePath),
                            ArNumber("price", prod.Price),
                            ArNumber("stockCount", prod.ShoppingCartItemType == ShoppingCartItemTypes.SPECIALS_ITEM ? 10 : GetStockCountByProductId(prod.ProductId)),
                            ArNumber("productID", prod.ProductId),
                            ArString("productCategory", prod.ProductCategory),
                            ArNumber("machineID", prod.MachineId),
                            ArString("coilNumber", prod.CoilNumber),
                            ArString("serialNumber", prod.SerialNumber),
                            ArNumber("insertRef", prod.InsertRef),
                            ArString("vendResult", prod.VendResult),
                            ArString("dropShipType", prod.DropShipType),
                            ArString("itemRecordType", prod.ShoppingCartItemType),
                            ArNumber("qtyInCart", _controller.TSV.ShoppingCart.GetQtyOfItemInCart(prod.ProductId, prod.ShoppingCartItemType)),
                            ArBoolean("isGroupItem", prod.IsGroupItem),
                            ARAttributes("Attributes", prod.Attributes)
                        )))
                    .ToArray()))
                );

            // The serialized cart is logged in full before it is returned.
            var retVal = ArToString(res);
            _controller.Log.Info(retVal);
            return retVal;
        }

        /// <summary>
        /// Older flat layout: the totals and the grouped cart lines sit side by side inside one
        /// array element, with no recycling fee or drop ship type fields.
        /// </summary>
        private string ShoppingCart2Xml()
        {
            var sc = _controller.TSV.ShoppingCart;

            uint? scIndex = 0;

            int vendItemCount = 0;
            int dropshipItemCount = 0;
            // Counts are filled through ref parameters, as in ShoppingCart2Xml2.
            _controller.TSV.ShoppingCart.GetItemCounts(ref vendItemCount, ref dropshipItemCount);

            scIndex = 0;

            // Lines are grouped and numbered as in ShoppingCart2Xml2, including the fixed stock
            // count of 10 for specials lines.
            var res =
                new XElement("array",
                             ArNumber("discount", sc.Discount),
                             ArNumber("discount1", sc.Discount),
                             ArNumber("netDiscount", sc.NetDiscount),
                             ArNumber("subTotalPrice", sc.SubTotalPrice),
                             ArNumber("netSubTotalPrice", sc.NetSubTotalPrice),
                             ArNumber("TotalPrice", sc.TotalPrice),
                             ArNumber("netTotalPrice", sc.NetTotalPrice),
                             ArNumber("salesTaxRate", sc.SalesTaxRate),
                             ArNumber("salesTaxAmount", sc.SalesTaxAmount),
                             ArNumber("netSalesTaxAmount", sc.NetSalesTaxAmount),
                             ArNumber("shippingAmount", sc.ShippingAmount),
                             ArNumber("vendItemCount", vendItemCount),
                             ArNumber("dropshipItemCount", dropshipItemCount),
                             ArNumber("maxItemCount", _controller.TSV.MachineSettings.ShoppingCartMaxItemCount),
                             ArNumber("maxDollarValue", _controller.TSV.MachineSettings.ShoppingCartMaxDollarValue),
                             ArNumber("vendFailCount", sc.VendFailCount),
                             sc.Items.GroupBy(j => new { j.ProductId, j.ShoppingCartItemType }).Select(h => h.First()).Select(prod =>
                    new XElement("property",
                        new XAttribute("id", scIndex++),
                        new XElement("object",
                                 ArString("sku", prod.Sku),
                                 ArString("productName", prod.ProductName),
                                 ArString("description", prod.ProductDescription),
                                 ArString("imagePath", prod.ImagePath),
                                 ArNumber("price", prod.Price),
                                 ArNumber("stockCount", prod.ShoppingCartItemType == ShoppingCartItemTypes.SPECIALS_ITEM ? 10 : GetStockCountByProductId(prod.ProductId)),
                                 ArNumber("productID", prod.ProductId),
                                 ArString("productCategory", prod.ProductCategory),
                                 ArNumber("machineID", prod.MachineId),
                                 ArString("coilNumber", prod.CoilNumber),
                                 ArString("serialNumber", prod.SerialNumber),
                                 ArNumber("insertRef", prod.InsertRef),
                                 ArString("vendResult", prod.VendResult),
                                 ArString("itemRecordType", prod.ShoppingCartItemType),
                                 ArNumber("qtyInCart", _controller.TSV.ShoppingCart.GetQtyOfItemInCart(prod.ProductId, prod.ShoppingCartItemType)),
                                 ArBoolean("isGroupItem", prod.IsGroupItem),
                                 ARAttributes("Attributes", prod.Attributes)
                        ))
                    )
                .ToArray()
                );

            // The serialized cart is logged in full before it is returned.
            var retVal = ArToString(res);
            _controller.Log.Info(retVal);
            return retVal;
        }

        #endregion

    }
}
