using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.HardwareComponents;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Interaction logic for WPFUSBHIDInsert.xaml
    /// </summary>
    public partial class WPFUSBHIDInsert : UserControl
    {
        public delegate void CardDataChangedHandler();
        public event CardDataChangedHandler CardDataChanged;

        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// All card data and connection state come from the hosted Windows Forms reader; this
        /// control only forwards them.
        /// </summary>
        readonly WFUSBHIDInsert2 _insert;

        /// <summary>
        /// This flag is not passed to the hosted reader, so setting it has no effect on how a swipe
        /// is decoded.
        /// </summary>
        public bool DoingAgeVerification { get; set; }

        /// <summary>
        /// Get IsConnected status
        /// </summary>
        public bool IsConnected
        {
            get { return _insert.IsConnected; }
        }

        /// <summary>
        /// Get Card Number
        /// </summary>
        public string CardNumber
        {
            get { return _insert.CardNumber; }
        }

        /// <summary>
        /// Get Track1 grom insert
        /// </summary>
        public string Track1
        {
            get { return _insert.Track1; }
        }

        /// <summary>
        /// Get track2 from insert
        /// </summary>
        public string Track2
        {
            get { return _insert.Track2; }
        }

        /// <summary>
        /// Get track 3 from insert
        /// </summary>
        public string Track3
        {
            get { return _insert.Track3; }
        }


        /// <summary>
        /// Method to call our event if someone is listening
        /// </summary>
        public virtual void OnCardDataChanged()
        {
            if (CardDataChanged != null)
            {
                CardDataChanged();
            }
        }

        /// <summary>
        /// class constructor
        /// </summary>
        public WPFUSBHIDInsert()
        {
            InitializeComponent();
            log4net.Config.XmlConfigurator.Configure();
            Log.Info("::WPFUSBHIDInsert()");

            // The reader needs a Windows Forms window handle for USB messages, so it is hosted
            // inside the WPF grid.
            WindowsFormsHost host = new WindowsFormsHost();
            _insert = new WFUSBHIDInsert2();
            host.Child = _insert;
            USBInsertGrid.Children.Add(host);

            _insert.CardDataChanged += new WFUSBHIDInsert2.CardDataChangedHandler(insert_CardDataChanged);
        }

        public void insert_CardDataChanged()
        {
            OnCardDataChanged();
        }

        public bool WaitForInsert(int timeout)
        {
            // Blocks the calling UI thread while still pumping Windows Forms messages, so swipe
            // events can arrive during the wait.
            return _insert.WaitForInsert(timeout);
        }
    }
}
