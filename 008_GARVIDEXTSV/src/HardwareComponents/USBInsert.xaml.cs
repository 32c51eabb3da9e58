/*
 * Wraps a Windows Forms USB card-insert reader, WFUSBHIDInsert, for use on a WPF screen. The
 * constructor hosts the inner control in a WindowsFormsHost inside USBInsertGrid. It subscribes to
 * the inner CardDataChanged and CardRemoved events, which are re-raised as this control's events
 * of the same names. The accessors, GetTrack, Enable, Disable and WaitForInsert all pass straight
 * through to that one instance. Besides the card and date fields, this wrapper exposes the Track1
 * to Track3 strings.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Interaction logic for USBInsert.xaml
    /// </summary>
    public partial class USBInsert : UserControl
    {
        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created in the constructor. If creating the host or the inner control throws, the
        /// constructor logs the exception and rethrows it.
        /// </summary>
        private readonly WFUSBHIDInsert _insert;
        
        public delegate void CardDataChangedHandler();
        /// <summary>
        /// Raised synchronously from the inner control's event. Unlike CardRemoved, an exception
        /// from a handler here is not caught, so it propagates back into the inner control's raise.
        /// </summary>
        public event CardDataChangedHandler CardDataChanged;

        public delegate void CardRemovedHandler();
        /// <summary>
        /// Raised from the inner control's removal event. insert_CardRemoved logs any handler
        /// exception and swallows it.
        /// </summary>
        public event CardRemovedHandler CardRemoved;

        #region "accessors"
        public bool DoingAgeVerification
        {
            get { return _insert.DoingAgeVerification; }
            set { _insert.DoingAgeVerification = value; }
        }

        public int DobYear
        {
            get { return _insert.DobYear; }
        }

        public int DobMonth
        {
            get { return _insert.DobMonth; }
        }

        public int DobDay
        {
            get { return _insert.DobDay; }
        }

        public int ExpYear
        {
            get { return _insert.ExpYear; }
        }

        public int ExpMonth
        {
            get { return _insert.ExpMonth; }
        }

        public string CardNumber
        {
            get { return _insert.CardNumber; }
        }

        public string CardExpirationMonth
        {
            get { return _insert.CardExpirationMonth; }
        }

        public string CardExpirationYear
        {
            get { return _insert.CardExpirationYear; }
        }

        public string CardFirstName
        {
            get { return _insert.CardFirstName; }
        }

        public string CardLastName
        {
            get { return _insert.CardLastName; }
        }

        public string CardType
        {
            get { return _insert.CardType; }
        }

        public bool IsConnected()
        {
            return _insert.IsConnected();
        }

        public bool ProcessingCard
        {
            get { return _insert.ProcessingCard; }
            set { _insert.ProcessingCard = value; }
        }

        /// <summary>
        /// Each track property returns the inner control's string as it stands, with no parsing
        /// done here.
        /// </summary>
        public string Track1
        {
            get { return _insert.Track1; }
        }
        
        public string Track2
        {
            get { return _insert.Track2; }
        }

        public string Track3
        {
            get { return _insert.Track3; }
        }

        #endregion

        /// <summary>
        /// Takes a local copy of the delegate, so an unsubscribe between the check and the call
        /// cannot leave it null.
        /// </summary>
        protected virtual void OnCardDataChanged()
        {
            var handler = CardDataChanged;
            if (handler != null)
            {
                handler();
            }
        }

        protected virtual void OnCardRemoved()
        {
            var handler = CardRemoved;
            if (handler != null)
            {
                handler();
            }
        }
        
        public USBInsert()
        {
            // Comes before the try so USBInsertGrid exists when the host is added to it.
            InitializeComponent();
            Log.Info("USBInsert()");
            log4net.Config.XmlConfigurator.Configure();
            
            try
            {
                Log.Info("USBInsert_Loaded()");
                var host = new WindowsFormsHost();
                _insert = new WFUSBHIDInsert();
                host.Child = _insert;
                USBInsertGrid.Children.Add(host);
                // These two subscriptions are the only links by which this control's events fire.
                // If anything above throws, they are never made.
                _insert.CardDataChanged += insert_CardDataChanged;
                _insert.CardRemoved += insert_CardRemoved;
            }
            catch (Exception exception)
            {
                Log.Error("Caught Error initializing USBInsert: " + exception.Message, exception);
                throw;
            }
        }

        private void insert_CardRemoved()
        {
            try
            {
                OnCardRemoved();
            }
            catch (Exception exception)
            {
                Log.Error("Caught Exception in insert_CardRemoved: " + exception.Message, exception);
            }
        }

        private void insert_CardDataChanged()
        {
            OnCardDataChanged();
        }

        /// <summary>
        /// The track value is passed by reference, so whatever the inner control writes back
        /// reaches the caller.
        /// </summary>
        public string GetTrack(ref short track)
        {
            return _insert.GetTrack(ref track);
        }

        /// <summary>
        /// Enable is the only pass-through here that catches and logs; Disable and WaitForInsert
        /// let exceptions reach the caller.
        /// </summary>
        public void Enable()
        {
            try
            {
                _insert.Enable();
            }
            catch (Exception exception)
            {
                Log.Error("Caught Error in Enable(): " + exception.Message, exception);
            }
        }

        public void Disable()
        {
            _insert.Disable();
        }

        public bool WaitForInsert(int timeout)
        {
            return _insert.WaitForInsert(timeout);
        }
    }
}
