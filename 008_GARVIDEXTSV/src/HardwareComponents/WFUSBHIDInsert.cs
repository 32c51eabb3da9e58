/*
 * Wraps an ActiveX USB HID card-reader control (axUSBHIDInsert1) in a WinForms user control and
 * turns its swipe and removal events into this control's own events and cached card data. The
 * constructor builds the hosted control and subscribes to its CardDataChanged and CardRemoved
 * events. On each swipe, the data handler checks DoingAgeVerification at that moment. In that mode
 * it fills the birth-date and integer expiry fields through AgeVerificationMgr. Otherwise it fills
 * the card number, expiry strings and all three tracks through TelveVan.RetailLib. Either way it
 * then sets _bCardDataChanged and raises CardDataChanged, which lets WaitForInsert, a
 * message-pumping poll loop, return true.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareComponents
{
    public class WFUSBHIDInsert : UserControl
    {
        public delegate void CardRemovedHandler();
        public delegate void CardDataChangedHandler();

        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        string _creditCardNumber;
        string _cardExpirationMonth;
        string _cardExpirationYear;
        string _track1, _track2, _track3;

        /// <summary>
        /// These are fields rather than literals because GetTrack takes the track number by ref,
        /// and a constant cannot be passed by ref.
        /// </summary>
        short _one = 1, _two = 2, _three = 3;
        /// <summary>
        /// Only the age-verification path sets these; the credit-card path fills the string
        /// expiration fields instead.
        /// </summary>
        int _expYear, _expMonth;
        private int dobYear;
        private int dobMonth;
        private int dobDay;

        /// <summary>
        /// This flag is static, so it is shared by every instance of this control. The data handler
        /// sets it, and WaitForInsert clears it before polling.
        /// </summary>
        static bool _bCardDataChanged;
        /// <summary>
        /// WaitForInsert sets this to true. Setting ProcessingCard to false, for example from a
        /// handler run during its DoEvents calls, ends the wait early with whatever the flag holds.
        /// </summary>
        bool _processingCard;
        private bool _doingAgeVerification = false;

        public WFUSBHIDInsert()
        {
            // This must run before the event wiring below, because it is what creates
            // axUSBHIDInsert1.
            InitializeComponent();
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("WFUSBHIDInsert()");

            // Wire up the card removed and card data events
            axUSBHIDInsert1.CardRemoved += new EventHandler(axUSBHIDInsert1_CardRemoved);
            axUSBHIDInsert1.CardDataChanged += new EventHandler(axUSBHIDInsert1_CardDataChanged);
        }

        /// <summary>
        /// Called when HID says that card data has changed. This is when a card is swipped
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void axUSBHIDInsert1_CardDataChanged(object sender, EventArgs e)
        {
            try
            {
                Log.Debug("axUSBHIDInsert1_CardDataChanged()");
                // Only the age-verification branch uses these locals; the other branch reads the
                // tracks again into the fields.
                string track1 = axUSBHIDInsert1.GetTrack(ref _one);
                string track2 = axUSBHIDInsert1.GetTrack(ref _two);
                Log.Debug("ageVerification?(" + _doingAgeVerification + ")");

                // Perform age Verification processing
                if (_doingAgeVerification)
                {
                    Log.Debug("Using card data for age Verification");
                    // Values are zeroed first so that, if parsing throws, the properties read 0
                    // rather than the previous card's values. The flag stays false and no event is
                    // raised in that case.
                    DobYear = 0;
                    DobMonth = 0;
                    DobDay = 0;
                    _expMonth = 0;
                    _expYear = 0;

                    AgeVerificationMgr avMgr = new AgeVerificationMgr();
                    ParseDriversLicenseResponse parsedData = avMgr.ParseDriversLicenseData(track1, track2, null);
                    DobYear = parsedData.DobYear;
                    DobMonth = parsedData.DobMonth;
                    DobDay = parsedData.DobDay;
                    _expMonth = parsedData.ExpMonth;
                    _expYear = parsedData.ExpYear;
                    // The flag is set before the event is raised so that a pending WaitForInsert
                    // sees it on its next check and returns true.
                    _bCardDataChanged = true;
                    OnCardDataChanged();
                    Log.Debug("bCardDataChanged: " + _bCardDataChanged);
                }
                else // Just get the card data
                {
                    // The card number and expiration strings come from track 2 through out
                    // parameters. They keep those values until the next swipe that is not an age
                    // verification.
                    TelveVan.RetailLib.GetCardInfo(track2, out _creditCardNumber, out _cardExpirationMonth, out _cardExpirationYear);

                    _track1 = axUSBHIDInsert1.GetTrack(ref _one);
                    _track2 = axUSBHIDInsert1.GetTrack(ref _two);
                    _track3 = axUSBHIDInsert1.GetTrack(ref _three);
                    _bCardDataChanged = true;

                    OnCardDataChanged();

                    Log.Debug("bCardDataChanged: " + _bCardDataChanged);
                }
            }
            catch (Exception Ex)
            {
                // An exception is logged and swallowed. Because it happens before the flag is set,
                // a waiting WaitForInsert runs to its timeout and returns false.
                Log.Error("Caught Exception in axUSBHIDInsert1_CardDataChanged: " + Ex.Message, Ex);
            }
        }

        void axUSBHIDInsert1_CardRemoved(object sender, EventArgs e)
        {
            try
            {
                Log.Debug("axUSBHIDInsert1_CardRemoved()");
                OnCardRemoved();
            }
            catch (Exception Ex)
            {
                Log.Error("Caught Exception in axUSBHIDInsert1_CardRemoved: " + Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Get the raw card data
        /// </summary>
        public string RawCardData
        {
            // Unlike Track2, this reads track 2 live from the device rather than the value cached
            // at the last swipe.
            get { return axUSBHIDInsert1.GetTrack(ref _two); }
        }

        /// <summary>
        /// Get track1 data
        /// </summary>
        public string Trackone
        {
            get { return axUSBHIDInsert1.GetTrack(ref _one); }
        }

        /// <summary>
        /// Card number for track2 data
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
        /// First name from track1
        /// </summary>
        public string CardFirstName
        {
            // Both names are read live from the hosted control at call time; nothing is cached.
            get { return axUSBHIDInsert1.GetFName(); }
        }

        /// <summary>
        /// Last name from track1
        /// </summary>
        public string CardLastName
        {
            get { return axUSBHIDInsert1.GetLName(); }
        }


        /// <summary>
        /// Track1 data
        /// </summary>
        public string Track1
        {
            get { return _track1; }
        }

        /// <summary>
        /// The delegates take no arguments, so subscribers must read the card data from this
        /// control's properties.
        /// </summary>
        public event CardRemovedHandler CardRemoved;
        public event CardDataChangedHandler CardDataChanged;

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


        /// <summary>
        /// Return the card type
        /// </summary>
        public string CardType
        {
            get
            {
                // A null track 2 yields "Unknown". Otherwise track 2 is read a second time and
                // GetCardType's result is converted with ToString.
                if (axUSBHIDInsert1.GetTrack(ref _two) == null)
                    return "Unknown";

                return TelveVan.RetailLib.GetCardType(axUSBHIDInsert1.GetTrack(ref _two)).ToString();
            }
        }

        /// <summary>
        /// Expiration year as an int
        /// </summary>
        public int ExpYear
        {
            get { return _expYear; }
        }

        /// <summary>
        /// Expiration month as an integer
        /// </summary>
        public int ExpMonth
        {
            get { return _expMonth; }
        }

        /// <summary>
        /// The setters are private, so only the age-verification path in the data handler changes
        /// these.
        /// </summary>
        public int DobYear { get => this.dobYear; private set => this.dobYear = value; }
        public int DobMonth { get => this.dobMonth; private set => this.dobMonth = value; }
        public int DobDay { get => this.dobDay; private set => this.dobDay = value; }

        /// <summary>
        /// Get the IsConnected status 
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            Log.Info("IsConnected");
            // Calling this has a side effect: when the port is closed it tries to open it, and it
            // reports the resulting PortOpen. Any exception gives false.
            bool connected = false;

            try
            {
                if (axUSBHIDInsert1.PortOpen)
                {
                    connected = true;
                }
                else
                {
                    axUSBHIDInsert1.PortOpen = true;
                    connected = axUSBHIDInsert1.PortOpen;
                }
            }
            catch (Exception Ex)
            {
                connected = false;
                Log.Error("Caught Exception in IsConnected(): " + Ex.Message, Ex);
            }
            return connected;
        }

        /// <summary>
        /// Set or sets the flag that indicates we are still processing a card
        /// </summary>
        public bool ProcessingCard
        {
            get { return _processingCard; }
            set { _processingCard = value; Log.Info("processingCard set to [" + _processingCard + "]"); }
        }

        public bool DoingAgeVerification
        {
            get { return _doingAgeVerification; }
            // The data handler reads this when the swipe event fires, so set it before the card is
            // swiped.
            set { _doingAgeVerification = value; }
        }

        /// <summary>
        /// Get data for track ('trackNo')
        /// </summary>
        /// <param name="trackNo"></param>
        /// <returns></returns>
        public string GetTrack(ref short trackNo)
        {
            return (axUSBHIDInsert1.GetTrack(ref trackNo));
        }

        /// <summary>
        /// Enable usb device
        /// </summary>
        public void Enable()
        {
            try
            {
                // Exceptions are logged and swallowed here, whereas Disable lets them propagate to
                // the caller.
                axUSBHIDInsert1.PortOpen = true;
            }
            catch (Exception Ex)
            {
                Log.Error("Caught Error in Enable(): " + Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Disable usb device
        /// </summary>
        public void Disable()
        {
            axUSBHIDInsert1.PortOpen = false;
        }

        /// <summary>
        /// Wait for the card data to change, or until the timeout in milliseconds passes or card processing is stopped.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <returns></returns>
        public bool WaitForInsert(int timeout)
        {
            Log.Debug("WaitForInsert()");

            // Clearing the flag first means a swipe that arrived before this call does not count.
            // With a timeout of 5000, the loop checks about 50 times at 100 ms intervals. A zero
            // or negative timeout skips the loop and returns false.
            _bCardDataChanged = false;
            _processingCard = true;

            DateTime time = DateTime.Now.AddMilliseconds(timeout);

            while ((DateTime.Now < time) && (!_bCardDataChanged) && _processingCard)
            {
                Thread.Sleep(100);
                // Sleep blocks the calling thread, so DoEvents is what lets the hosted control's
                // events, and with them the data handler, run during the wait.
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
                    // Subscribers run synchronously on the handler's thread. Any exception they
                    // throw is logged here and does not reach the hosted control.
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

        protected virtual void OnCardRemoved()
        {
            Log.Debug("OnCardRemoved()");

            try
            {
                // If there are subscribers, then call them to signal
                if (CardRemoved != null)
                {
                    // As with OnCardDataChanged, subscriber exceptions are logged and swallowed.
                    CardRemoved();
                }
                else
                {
                    Log.Debug("... No one to tell");
                }
            }
            catch (Exception Ex)
            {
                Log.Error("Caught Exception in OnCardRemoved: " + Ex.Message, Ex);
            }

        }

        #region Component Designer generated code

        /// <summary>
        /// All device access in this class goes through this hosted ActiveX control.
        /// </summary>
        private AxctlUSBHIDInsert.AxUSBHIDInsert axUSBHIDInsert1;
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The OcxState loaded from resources restores the hosted control's saved property state
        /// between BeginInit and EndInit.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WFUSBHIDInsert));
            this.axUSBHIDInsert1 = new AxctlUSBHIDInsert.AxUSBHIDInsert();
            ((System.ComponentModel.ISupportInitialize)(this.axUSBHIDInsert1)).BeginInit();
            this.SuspendLayout();
            // 
            // axUSBHIDInsert1
            // 
            this.axUSBHIDInsert1.Enabled = true;
            this.axUSBHIDInsert1.Location = new System.Drawing.Point(26, 26);
            this.axUSBHIDInsert1.Name = "axUSBHIDInsert1";
            this.axUSBHIDInsert1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axUSBHIDInsert1.OcxState")));
            this.axUSBHIDInsert1.Size = new System.Drawing.Size(53, 53);
            this.axUSBHIDInsert1.TabIndex = 0;
            // 
            // WFUSBHIDInsert
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.axUSBHIDInsert1);
            this.Name = "WFUSBHIDInsert";
            this.Size = new System.Drawing.Size(100, 100);
            ((System.ComponentModel.ISupportInitialize)(this.axUSBHIDInsert1)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
