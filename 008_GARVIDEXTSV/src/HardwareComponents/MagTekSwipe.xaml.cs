/*
 * Wraps a Windows Forms card swipe control, WFMagTekSwipe, so a WPF screen can host it and use it.
 * The constructor creates the inner control, places it in a WindowsFormsHost inside USBSwipeGrid
 * and subscribes to the inner control's CardDataChanged event. Every property and method below
 * passes straight through to that one instance. The inner event is re-raised as this control's own
 * CardDataChanged.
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
    /// Interaction logic for MagTekSwipe.xaml
    /// </summary>
    public partial class MagTekSwipe : UserControl
    {
        public static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null if the constructor's try block fails, because the catch only logs. Every
        /// accessor and method then throws NullReferenceException.
        /// </summary>
        private readonly WFMagTekSwipe _swipe;
        
        public delegate void CardDataChangedHandler();
        public event CardDataChangedHandler CardDataChanged;

        #region "accessors"
        public string CardNumber
        {
            get { return _swipe.CardNumber; }
        }

        public string CardExpirationMonth
        {
            get { return _swipe.CardExpirationMonth; }
        }

        public string CardExpirationYear
        {
            get { return _swipe.CardExpirationYear; }
        }

        public string CardFirstName
        {
            get { return _swipe.CardFirstName; }
        }

        public string CardLastName
        {
            get { return _swipe.CardLastName; }
        }

        public string CardType
        {
            get { return _swipe.CardType; }
        }

        public bool IsConnected()
        {
            return _swipe.IsConnected();
        }

        public bool ProcessingCard
        {
            get { return _swipe.ProcessingCard; }
            set { _swipe.ProcessingCard = value; }
        }

        public bool DoingAgeVerification
        {
            get { return _swipe.DoingAgeVerification; }
            set { _swipe.DoingAgeVerification = value; }
        }

        public int DobYear
        {
            get { return _swipe.DobYear; }
        }

        public int DobMonth
        {
            get { return _swipe.DobMonth; }
        }

        public int DobDay
        {
            get { return _swipe.DOBDay; }
        }

        public int ExpYear
        {
            get { return _swipe.ExpYear; }
        }

        public int ExpMonth
        {
            get { return _swipe.ExpMonth; }
        }

        public BusinessLogicComponents.DLType DlType
        {
            get { return _swipe.DlType; }
        }
        
        #endregion

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnCardDataChanged()
        {
            var handler = CardDataChanged;
            if (handler != null)
            {
                handler();
            }
        }
        
        public MagTekSwipe()
        {
            // Runs before the try block because USBSwipeGrid, used below, is created by the XAML
            // initialization.
            InitializeComponent();
            Log.Info("MagTekSwipe()");
            log4net.Config.XmlConfigurator.Configure();
            
            try
            {
                var host = new WindowsFormsHost();
                _swipe = new WFMagTekSwipe();
                host.Child = _swipe;
                USBSwipeGrid.Children.Add(host);
                // This subscription is the only path by which this control's CardDataChanged gets
                // raised. If any earlier step throws, it is never made.
                _swipe.CardDataChanged += swipe_CardDataChanged;
            }
            catch(Exception exception)
            {
                Log.Error("Caught Error initializing MagTekSwipe: " + exception.Message, exception);
            }
        }

        private void swipe_CardDataChanged()
        {
            OnCardDataChanged();
        }

        /// <summary>
        /// The track value is passed by reference, so whatever the inner control writes back to it
        /// reaches the caller.
        /// </summary>
        public string GetTrack(ref short track)
        {
            return _swipe.GetTrack(ref track);
        }

        /// <summary>
        /// Enable is the only method here that guards its call: a failure is logged and the caller
        /// gets no sign of it. Disable and WaitForSwipe let exceptions reach the caller.
        /// </summary>
        public void Enable()
        {
            try
            {
                _swipe.Enable();
            }
            catch (Exception exception)
            {
                Log.Error("Caught Error in Enable(): " + exception.Message, exception);
            }
        }

        public void Disable()
        {
            _swipe.Disable();
        }

        public bool WaitForSwipe(int timeout)
        {
            return _swipe.WaitForSwipe(timeout);
        }
    }
}
