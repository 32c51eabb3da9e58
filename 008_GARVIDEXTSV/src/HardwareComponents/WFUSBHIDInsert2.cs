using System;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Forms;
using log4net.Ext.GARVIDEX;
using UsbLibrary;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Winforms control for reading hid magnetic stripe readers.
    /// </summary>
    public class WFUSBHIDInsert2 : UserControl
    {
        public delegate void CardDataChangedHandler();
        public event CardDataChangedHandler CardDataChanged;

        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        bool _bCardDataChanged;
        bool _isConnected;

        string _creditCardNumber;
        string _cardExpirationMonth;
        string _cardExpirationYear;
        string _track1, _track2, _track3;

        /// <summary>
        /// Both IDs are used by value in the fields set below, which replace the 801 and 13 decimal
        /// values the designer assigns.
        /// </summary>
        private int vendorID = 0x801; //Defualt HID vendor ID
        private int productID = 0x13; //Defualt HID product ID for MagTek Mini HID //19 For MagTek Dynamag Mini Reader

        private System.ComponentModel.IContainer components = null;

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// Card number from track2 data
        /// </summary>
        public string CardNumber
        {
            get { return _creditCardNumber; }
        }

        /// <summary>
        /// Expiration month from track2
        /// </summary>
        public string CardExpirationMonth
        {
            get { return _cardExpirationMonth; }
        }

        /// <summary>
        /// Expiration year from track2
        /// </summary>
        public string CardExpirationYear
        {
            get { return _cardExpirationYear; }
        }

        /// <summary>
        /// Track1 data
        /// </summary>
        public string Track1
        {
            get { return _track1; }
        }

        /// <summary>
        /// Track2 data
        /// </summary>
        public string Track2
        {
            get { return _track2; }
        }

        /// <summary>
        /// Track3 data
        /// </summary>
        public string Track3
        {
            get { return _track3; }
        }

        private UsbHidPort usb;

        public WFUSBHIDInsert2()
        {
            log4net.Config.XmlConfigurator.Configure();
            Log.Debug("::MagTekInsertHID()");

            try
            {
                InitializeComponent();

                // The handle is registered again in OnHandleCreated so device notifications keep
                // working if the window handle is recreated.
                usb.RegisterHandle(this.Handle);

                try
                {
                    Log.Info(string.Format("  Atrempting to use machine setting [CCTerminalComPort] [{0}] for USB device product ID", MachineSettingsMgr.CcTerminalComPort));
                    // The product ID is read from the CCTerminalComPort setting; a missing or
                    // non-numeric value keeps the default of 0x13.
                    productID = int.Parse(MachineSettingsMgr.CcTerminalComPort);
                }
                catch (Exception Ex)
                {
                    Log.Error(string.Format("  Caught exception using [CCTerminalComPort]: {0}", Ex.Message));
                    Log.Error(string.Format("  Failed to parse machine setting [CCTerminalComPort] for productID. Using default of 0x{0:x}", productID));
                }

                usb.VendorId = vendorID;
                //Note: This productID has to be gotten from the USB Reader Info tool or by the Windows Diver Manager.
                usb.ProductId = productID;

                // Wire up to usb events
                usb.OnSpecifiedDeviceArrived += new EventHandler(usb_OnSpecifiedDeviceArrived);
                usb.OnSpecifiedDeviceRemoved += new EventHandler(usb_OnSpecifiedDeviceRemoved);
                usb.OnDeviceRemoved += new EventHandler(usb_OnDeviceRemoved);
                usb.OnDeviceArrived += new EventHandler(usb_OnDeviceArrived);

                //Register data event handler to receive stripe data
                usb.OnDataRecieved += new DataRecievedEventHandler(usb_OnDataRecieved);

                // Start looking for the device
                usb.CheckDevicePresent();
            }
            catch (Exception Ex)
            {
                Log.Error("Caught Exception in MagTekInsertHID():" + Ex.Message, Ex);
            }
        }

        private void usb_OnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            // CardStatus indicates the status of the Card
            // 0x00 = No Card,
            // 0x01 = Card Insterted (Not Read Yet)
            // 0x02 = Card Read Successfully
            // 0x03 = Card Read Error

            string strTk1 = "";                        // ISO Track1
            string strTk2 = "";                        // ISO Track2
            string strTk3 = "";                        // ISO Track3

            int nTk2Start = 0;
            int nTk3Start = 0;
            int nFirm334Off = 0;

            int nTk1IndexOffSet = 0;
            int nTk2IndexOffSet = 0;
            int nTk3IndexOffSet = 0;
            byte nEncTk1LenIndex = 0;
            byte nEncTk2LenIndex = 0;
            byte nEncTk3LenIndex = 0;
            int nTk1Index = 0;
            int nTk2Index = 0;
            int nTk3Index = 0;

            byte CardStatus;

            // The byte offsets of the track lengths and track data depend on the reader model, so
            // only product IDs 19 and 2 are decoded.
            if (productID == 19)
            {//0x13
                nTk1IndexOffSet = 506;
                nTk2IndexOffSet = 507;
                nTk3IndexOffSet = 508;
                //CardStatus = 0x00 = No Card, 0x01 = Card Insterted (Not Read Yet), 0x02 = Card Read Successfully, 0x03 = Card Read Error
                CardStatus = args.data[342];
                Log.Info("Card Status" + (CardStatus > 0 ? "Inserted" : "Withdrawn"));
                nFirm334Off = 509;
                nTk2Start = 621;
                nTk3Start = 733;
            }
            else if (productID == 2)
            {//0x02
                nTk1IndexOffSet = 4;
                nTk2IndexOffSet = 5;
                nTk3IndexOffSet = 6;

                nFirm334Off = 8;
                nTk2Start = 118;
                nTk3Start = 222;
            }
            else
            {
                // For other IDs all offsets stay 0, so the tracks are decoded from the start of
                // the report and still passed on as a swipe.
                Log.Error(string.Format("Unsuported productID[{0}]", productID));
            }



            Log.Info("Card Encode Type" + args.data[6]);

            //Read the reader Data based on their track lengths
            nEncTk1LenIndex = args.data[nTk1IndexOffSet]; // read argument being the byte
            nEncTk2LenIndex = args.data[nTk2IndexOffSet];
            nEncTk3LenIndex = args.data[nTk3IndexOffSet];

            // The loop bound is inclusive, so length + 1 bytes are copied; for example, a length
            // of 37 at offset 621 reads bytes 621 through 658.
            nTk1Index = nFirm334Off + nEncTk1LenIndex;

            for (int i = nFirm334Off; i <= nTk1Index; i++)
            {
                strTk1 += (char)args.data[i];
            }

            nTk2Index = nTk2Start + nEncTk2LenIndex;

            for (int i = nTk2Start; i <= nTk2Index; i++)
            {
                strTk2 += (char)args.data[i];
            }

            //This regular expression should take care of the extra character being added to Track2 for 
            // Gift Cards
            Regex trackTwoRegularExpression = new Regex(@"^(?<validData>\;.*=.*\?)");
            Match trackTwoValueMatch = trackTwoRegularExpression.Match(strTk2);
            strTk2 = (trackTwoValueMatch.Success ? trackTwoValueMatch.Groups["validData"].Value : "");

            nTk3Index = nTk3Start + nEncTk3LenIndex;

            for (int i = nTk3Start; i <= nTk3Index; i++)
            {
                strTk3 += (char)args.data[i];
            }

            _track1 = strTk1;
            _track2 = strTk2;
            _track3 = strTk3;
            // Card number and expiry are taken from the trimmed track 2, so a track that fails the
            // pattern gives them from an empty string.
            TelveVan.RetailLib.GetCardInfo(strTk2, out _creditCardNumber, out _cardExpirationMonth, out _cardExpirationYear);

            _bCardDataChanged = true;
            OnCardDataChanged();
        }

        private void usb_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            _isConnected = false;
            Log.Info(" HID Card reader went away");
        }

        private void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            _isConnected = true;
            Log.Info(" HID Card Reader found");
        }

        private void usb_OnDeviceArrived(object sender, EventArgs e)
        {
            Log.Info(" HID device arrived");
        }

        private void usb_OnDeviceRemoved(object sender, EventArgs e)
        {
            Log.Info(" HID device removed");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            try
            {
                base.OnHandleCreated(e);
                usb.RegisterHandle(Handle);
            }
            catch (Exception Ex)
            {
                Log.Error("Caught exception in OnHandleCreated(): " + Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Every message is passed to the USB port first so it can detect device arrival and
        /// removal, and then to the normal window handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                Log.Info("WndProc()");
                // Let class check if it is a device event
                usb.ParseMessages(ref m);
                base.WndProc(ref m);
            }
            catch (Exception Ex)
            {
                Log.Error("Caught exception in WndProc(): " + Ex.Message, Ex);
            }

        }

        /// <summary>
        /// Unlike WFUSBHIDInsert, this loop can be ended only by a swipe or by the timeout.
        /// </summary>
        public bool WaitForInsert(int timeout)
        {
            Log.Debug("WaitForInsert()");

            _bCardDataChanged = false;

            DateTime time = DateTime.Now.AddMilliseconds(timeout);

            while ((DateTime.Now < time) && (!_bCardDataChanged))
            {
                System.Threading.Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
            }

            Log.Debug(" Fell out of wait loop");
            return (_bCardDataChanged);
        }

        protected virtual void OnCardDataChanged()
        {
            Log.Debug("OnCardDataChanged()");

            try
            {
                // If there are subscribers, then call them to signal
                if (CardDataChanged != null)
                {
                    CardDataChanged();
                }
                else
                {
                    Log.Debug("... No one to tell");
                }
            }
            catch (Exception Ex)
            {
                Log.Error("Caught Exception in OnCardDataChanged: " + Ex.Message, Ex);
            }
        }

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.usb = new UsbLibrary.UsbHidPort(this.components);
            this.SuspendLayout();
            // 
            // WFUSBHIDInsert2
            // 
            this.usb.ProductId = 13;
            this.usb.VendorId = 801;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "WFUSBHIDInsert2";
            this.ResumeLayout(false);
        }
        #endregion

        public bool DoingAgeVerification { get; set; }

        #endregion
    }
}
