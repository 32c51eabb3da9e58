/*
 * Manages receipt printing for a sale. It prints at most once between resets, and only when a
 * receipt is both requested and available. The ReceiptRequested, ReceiptAvailable and
 * StartedPrinter flags are shared state guarded by _receiptFlags, and Reset clears all three.
 * Callers set ReceiptAvailable, then RequestReceipt raises a printer-enable event to subscribers
 * and prints the parent's shopping cart through the injected printer. Setting ReceiptAvailable
 * alone never prints; only a later RequestReceipt call does.
 */
using System;
using System.Reflection;
using GARVIDEX.TSV.DatabaseComponents;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public class BLReceiptMgr
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public readonly TSVMgr Parent;

        /// <summary>
        /// Guards the three receipt flags. ShouldPrintReceipt reads them without locking, so call
        /// it only while holding this lock.
        /// </summary>
        private readonly object _receiptFlags = new object();
        private bool _receiptAvailable;
        private bool ReceiptRequested { get; set; }
        private bool StartedPrinter { get; set; }

        #region receipt printing event and EventHandler

        private readonly object _receiptEventDelegateLock = new object();
        private EventHandler<DeviceEnableEventArgs> _receiptEventDelegate;
        public event EventHandler<DeviceEnableEventArgs> ReceiptPrintingEvent
        {
            add
            {
                _log.Info("ReceiptPrintingEvent add");
                lock (_receiptEventDelegateLock) { _receiptEventDelegate += value; }
            }
            remove
            {
                lock (_receiptEventDelegateLock) { _receiptEventDelegate -= value; }
            }
        }
        public void OnReceiptPrintingEvent(DeviceEnableEventArgs e)
        {
            EventHandler<DeviceEnableEventArgs> eventHandler;
            // The handler list is copied under the lock and invoked outside it, so handlers run
            // without holding the lock and a concurrent remove cannot empty the field between the
            // null check and the call.
            lock (_receiptEventDelegateLock) { eventHandler = _receiptEventDelegate; }

            if (eventHandler != null)
            {
                eventHandler(this, e);
            }
        }

        #endregion

        public bool ReceiptAvailable
        {
            // The getter is private, so outside code can mark a receipt available but only this
            // class reads the flag.
            private get { return _receiptAvailable; }
            set
            {
                lock (_receiptFlags) { _receiptAvailable = value; }
            }
        }

        private readonly EmailReceipt _emailReceipt;
        public EmailReceipt EmailReceipt
        {
            get { return _emailReceipt; }
        }

        private readonly IPrintReceipt _receiptPrinter;

        public BLReceiptMgr(TSVMgr owner, IPrintReceipt receiptPrinter)
        {
            try
            {
                Parent = owner;
                XmlConfigurator.Configure();
                _emailReceipt = new EmailReceipt(owner);
                _receiptPrinter = receiptPrinter;
            }
            catch (Exception e)
            {
                _log.Error("Caught Exception in ::BLReceiptManager[" + e.Message + "]", e);
            }
            // Reset runs even if setup above threw, so the flags always start false.
            Reset();
        }        
        
        public void Reset()
        {
            _log.Info("BLReceiptMgr::Reset()");
            StartedPrinter = false;
            ReceiptRequested = false;
            ReceiptAvailable = false;
        }

        private bool ShouldPrintReceipt()
        {
            // StartedPrinter blocks a second print until Reset.
            return !StartedPrinter && (MachineSettingsMgr.PrintReceipt || ReceiptRequested);
        }

        public void RequestReceipt(bool userRequest = false)
        {
            _log.Info("BLReceiptMgr::RequestReceipt(userRequest == " + userRequest + ")");

            // A request is sticky: once true it stays true until Reset. The machine-wide
            // PrintReceipt setting also counts as a request.
            lock (_receiptFlags)
                ReceiptRequested = ReceiptRequested || userRequest || MachineSettingsMgr.PrintReceipt;

            if (ReceiptRequested)
            {
                try
                {
                    OnReceiptPrintingEvent(new DeviceEnableEventArgs(DeviceType.Printer, DeviceEnableState.Enabled));
                }
                catch (Exception e)
                {
                    _log.Error("Exception while generating printer enable event", e);
                    // IGNORE
                }
            }

            bool doPrint = false;
            lock (_receiptFlags)
            {
                // Testing and setting StartedPrinter in one lock means two concurrent calls cannot
                // both print. The print itself runs outside the lock.
                if (ShouldPrintReceipt() && ReceiptAvailable)
                {
                    StartedPrinter = true;
                    doPrint = true;
                }
            }

            if (doPrint)
            {
                try
                {
                    _receiptPrinter.PrintReceipt(this, Parent.ShoppingCart);
                }
                catch (Exception e)
                {
                    // StartedPrinter stays true after a failure, so there is no retry until Reset.
                    _log.Error("Receipt requested but failed with error", e);                    
                }
            }
        }
    }
}
