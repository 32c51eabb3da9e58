using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GARVIDEX.TSV.BusinessLogicComponents;
using AxctlUSBHID;
using TelveVan;
using log4net.Ext.GARVIDEX;
using log4net.Config;


namespace GARVIDEX.TSV.HardwareComponents
{


    public class WFMagTekSwipe : UserControl
    {
        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void CardDataChangedHandler();
        public delegate void CardRemovedHandler();//Not implemented yet

        public event CardDataChangedHandler CardDataChanged;

        private System.ComponentModel.IContainer components = null;
        private AxUSBHID axUSBHIDSwipe;

        short _one = 1;
        short _two = 2;

        string _creditCardNumber;
        string _cardExpirationMonth;
        string _cardExpirationYear;
       
        int _expYear;
        int _expMonth;
        int _dobDay;
        static bool _bCardDataChanged;
        bool _processingCard;
        bool _doingAgeVerification;

        public bool IsConnected()
        {
            Log.Info("IsConnected");
            bool isConnected;

            try
            {
                if (this.axUSBHIDSwipe.PortOpen)
                {
                    isConnected = true;
                }
                else
                {
                    this.axUSBHIDSwipe.PortOpen = true;
                    isConnected = this.axUSBHIDSwipe.PortOpen;
                }
            }
            catch (Exception ex)
            {
                isConnected = false;
                Log.Error("Caught Exception in IsConnected(): " + ex.Message, ex);
            }

            return isConnected;
        }

        public string RawCardData
        {
            get { return axUSBHIDSwipe.GetTrack(ref _two); }
        }

        public string Trackone
        {
            get { return axUSBHIDSwipe.GetTrack(ref _one); }
        }

        public string CardNumber
        {
            get { return _creditCardNumber; }
        }

        public string CardExpirationMonth
        {
            get { return _cardExpirationMonth; }
        }

        public string CardExpirationYear
        {
            get { return _cardExpirationYear; }
        }

        public string CardFirstName
        {
            get { return axUSBHIDSwipe.GetFName(); }
        }

        public string CardLastName
        {
            get { return axUSBHIDSwipe.GetLName(); }
        }

        public string CardType
        {
            get { return axUSBHIDSwipe.GetTrack(ref _two) == null? "Unknown": RetailLib.GetCardType(axUSBHIDSwipe.GetTrack(ref _two)).ToString(); }
        }

        public int ExpYear
        {
            get { return _expYear; }
        }

        public int ExpMonth
        {
            get { return _expMonth; }
        }

      
        public int DobYear { get; private set; }

        public int DobMonth { get; private set; }

        public int DOBDay
        {
            get { return _dobDay; }
        }

        public DLType DlType { get; private set; }


        public bool ProcessingCard
        {
            get
            {
                return _processingCard;
            }

            set
            {
                _processingCard = value;
                Log.Info("processingCard set to [" + _processingCard + "]");
            }
        }

        public bool DoingAgeVerification
        {
            get { return _doingAgeVerification; }
            set { _doingAgeVerification = value; }
        }

        public WFMagTekSwipe()
        {
            InitializeComponent();
            XmlConfigurator.Configure();           
            
            Log.Info("WFMagTekSwipe()");
            axUSBHIDSwipe.CardDataChanged += axUSBHIDSwipe_CardDataChanged;
        }

      
        private void axUSBHIDSwipe_CardDataChanged(object sender, EventArgs e)
        {
            try
            {
                Log.Debug("axUSBHIDSwipe_CardDataChanged()");

                string track1 = axUSBHIDSwipe.GetTrack(ref _one);
                string track2 = axUSBHIDSwipe.GetTrack(ref _two);
                
                if (DoingAgeVerification == true)
                {
                    Log.Debug("Using card data for age Verification");
                    DobYear = 0;
                    DobMonth = 0;
                    _dobDay = 0;
                    _expMonth = 0;
                    _expYear = 0;
                    
                    AgeVerificationMgr ageVerificationMgr = new AgeVerificationMgr();

                    ParseDriversLicenseResponse result = ageVerificationMgr.ParseDriversLicenseData(track1, track2, null);
                    DobYear = result.DobYear;
                    DobMonth = result.DobMonth;
                    _dobDay = result.DobDay;
                    _expMonth = result.ExpMonth;
                    _expYear = result.ExpYear;
                    _bCardDataChanged = true;

                    DlType = result.LicenseEncodingType;

                    OnCardDataChanged();

                    Log.Debug("bCardDataChanged: " + _bCardDataChanged);
                }
                else
                {
                    Log.Debug("Using card data for CC Auth");

                    RetailLib.GetCardInfo(track2, out _creditCardNumber, out _cardExpirationMonth, out _cardExpirationYear);
                    _bCardDataChanged = true;

                    OnCardDataChanged();

                    Log.Debug("bCardDataChanged: " + _bCardDataChanged);
 
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in axUSBHIDSwipe_CardRemoved: " + ex.Message, ex);
            }
        }


        protected virtual void OnCardDataChanged()
        {
            
            Log.Debug("OnCardDataChanged()");


            try
            {
               
                if (CardDataChanged != null)
                {
                    CardDataChanged();
                }
                else
                {
                    Log.Debug("... No one to tell");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in OnCardDataChanged: " + ex.Message, ex);
            }
        }



        public void Enable()
        {
            try
            {
                this.axUSBHIDSwipe.PortOpen = true;
            }
            catch (Exception ex)
            {
                Log.Error("Caught Error in Enable(): " + ex.Message, ex);
            }
        }

        public void Disable()
        {
            this.axUSBHIDSwipe.PortOpen = false;
        }

        public string GetTrack(ref short track)
        {
            return axUSBHIDSwipe.GetTrack(ref track);
        }

        public bool WaitForSwipe(int timeout)
        {
            Log.Debug("WaitForSwipe()");

            _bCardDataChanged = false;
            _processingCard = true;

            DateTime TimeRightNow = DateTime.Now;
            //Check every 100 ms until a card is swiped, processing stops or "timeout" has passed
            while (DateTime.Now < TimeRightNow.AddMilliseconds(timeout) && _bCardDataChanged == false && _processingCard == true)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }


            Log.Debug(" Fell out of wait loop");

            return _bCardDataChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WFMagTekSwipe));
            this.axUSBHIDSwipe = new AxUSBHID();
            ((System.ComponentModel.ISupportInitialize)(this.axUSBHIDSwipe)).BeginInit();
            this.SuspendLayout();
            // 
            // axUSBHIDSwipe
            // 
            this.axUSBHIDSwipe.Enabled = true;
            this.axUSBHIDSwipe.Location = new System.Drawing.Point(43, 44);
            this.axUSBHIDSwipe.Name = "axUSBHIDSwipe";
            this.axUSBHIDSwipe.OcxState = ((AxHost.State)(resources.GetObject("axUSBHIDSwipe.OcxState")));
            this.axUSBHIDSwipe.Size = new System.Drawing.Size(56, 54);
            this.axUSBHIDSwipe.TabIndex = 0;
            // 
            // WFMagTekSwipe
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.axUSBHIDSwipe);
            this.Name = "WFMagTekSwipe";
            ((System.ComponentModel.ISupportInitialize)(this.axUSBHIDSwipe)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
