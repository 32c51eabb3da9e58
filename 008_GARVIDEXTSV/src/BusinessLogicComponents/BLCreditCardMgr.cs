/*
 * Links a card reader chosen in machine settings to card authorization, settlement and
 * driver-license age checks. The constructor builds one reader and one payment processor. Reader
 * callbacks pass raw tracks to ProcessCardData, which fills CcDetails or DlDetails depending on
 * DoingAgeVerification and then calls OnCardDataChanged. That in turn runs ProcessCardDataChanged,
 * since the constructor subscribes it to CardDataChanged, and notifies SimpleInput listeners. Card
 * payments go through ProcessCreditCard and AuthorizeCreditCard, which store LastAuthResponse and
 * _lastTranId for the later settle, void, reversal and ApprovalCode calls. Settlements that meet
 * NO_CONNECTION go on the _lastChance queue, which a background thread keeps retrying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using GARVIDEX.TSV.InterfaceDefs;
using log4net;
using log4net.Ext.GARVIDEX;
using System.Text.RegularExpressions;
using System.ComponentModel;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Card manager that also serves as an ISimpleInput source of driver-license data, reporting
    /// itself as the "magstripe" device.
    /// </summary>
    public class BLCreditCardMgr : ISimpleInput
    {

        /// <summary>
        /// Parameterless callback raised by OnCardDataChanged after each parsed swipe or insert.
        /// </summary>
        public delegate void CardDataChangedHandler();

        /// <summary>
        /// The constructor subscribes ProcessCardDataChanged here, so every parsed card is handled
        /// synchronously on the thread that raised the reader's event.
        /// </summary>
        public event CardDataChangedHandler CardDataChanged;

        /// <summary>
        /// Logger named after the declaring type, found through reflection at field initialization.
        /// </summary>
        readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        // USBInsert, MagTekSwipe and WPFUSBHIDInsert are WPF controls: held and made late-bound,
        // so this manager loads where WPF does not.
        private readonly dynamic _cardReader;
        /// <summary>
        /// Set only for the MAGTEK_SWIPE reader type and read late-bound through GetTrack and
        /// DoingAgeVerification.
        /// </summary>
        private readonly dynamic _cardSwipe;
        /// <summary>
        /// Set only for MAGTEK_DYNAMAG in the constructor. Enable, Disable and
        /// DeviceEnableEventSink call it directly, and DeviceEnableEventSink returns early when it
        /// is null.
        /// </summary>
        private readonly IMagStripeReader _iMagStripeReader;
        /// <summary>
        /// Set only for MAGTEK_INSERT_HID. Its Track1, Track2, IsConnected and DoingAgeVerification
        /// members are resolved at run time.
        /// </summary>
        private readonly dynamic _magTekInsertHid;
        /// <summary>
        /// Created only for the TENDER_RETAIL_API reader type. The void, reversal, debit and tender
        /// settlement paths all call it.
        /// </summary>
        private readonly TenderRetailMgr _tender;

        /// <summary>
        /// Last credit card read. ProcessCardData fills it from the tracks, and it is replaced with
        /// the number and expiry from the response after a tender authorization or a debit charge.
        /// </summary>
        public CreditCardDetails CcDetails;
        /// <summary>
        /// Parsed license dates. ProcessCardData sets it to null when a license parse fails and
        /// replaces it on success.
        /// </summary>
        public DriversLicenseDetails DlDetails;
        private readonly TSVMgr _parent;
        /// <summary>
        /// Built once in the constructor and used by ParseTrack1 to pull the NM group from a track.
        /// </summary>
        private readonly Regex _tdRegex;

        /// <summary>
        /// Result of the most recent authorization or debit charge. SettleCreditCard, the void and
        /// reversal calls, TryReverseAuthorization and ApprovalCode all read it, so one of those
        /// authorizations must have run first.
        /// </summary>
        public ProcessCreditCardResponse LastAuthResponse;
        /// <summary>
        /// Guards only the add and remove of InputEvent.
        /// </summary>
        private readonly object _simpleInputEventLock = new object();

        /// <summary>
        /// Queue of responses that need a later authorization, shared between SettleCreditCard and
        /// the worker thread. Every access takes a lock on the list itself.
        /// </summary>
        private readonly List<ProcessCreditCardResponse> _lastChance = new List<ProcessCreditCardResponse>();

        public delegate void CardEventHandler(object o, CardEventArgs e);

        /// <summary>
        /// Explicit accessors so that subscribing and unsubscribing from several threads never lose
        /// a handler while the delegate is being combined.
        /// </summary>
        public event SimpleInputHandler InputEvent
        {
            add
            {
                lock (_simpleInputEventLock)
                {
                    _simpleInput += value;
                }
            }
            remove
            {
                lock (_simpleInputEventLock)
                {
                    // Removing a handler from a null delegate would simply yield null, so the
                    // check only skips a needless assignment.
                    if (_simpleInput != null)
                    {
                        _simpleInput -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Backing delegate for InputEvent. OnCardDataChanged invokes it directly.
        /// </summary>
        private SimpleInputHandler _simpleInput;


        public event CardEventHandler CardProcessingEvent;

        /// <summary>
        /// Copies the event into a local first, so a handler removed on another thread between the
        /// null test and the call cannot cause a null invocation.
        /// </summary>
        public virtual void OnCardProcessingEvent(CardEventId eventId)
        {
            CardEventHandler temp = CardProcessingEvent;
            if (temp != null) temp(this, new CardEventArgs(eventId));
        }

        private SHA512 _sha512 = new SHA512Managed();

        /// <summary>
        /// Payment back end chosen in the constructor. It stays null for TENDER_RETAIL, and also
        /// when every TransFirst attempt fails.
        /// </summary>
        private readonly ICCProcessor _processor;
        /// <summary>
        /// Passed by ref to the processor on each authorization, so it receives the processor's
        /// transaction id. Settlement then uses it, and LastTsvCreditCardTransactionId exposes it.
        /// </summary>
        private int _lastTranId;

        /// <summary>
        /// Held only so the worker thread started by StartLastChanceThread has a reference.
        /// </summary>
        private Thread _lastChanceThread;

        [MethodImpl(MethodImplOptions.NoOptimization)]
        public BLCreditCardMgr(TSVMgr owner)
        {
            try
            {
                // Set first, because the thread started just below and the reader setup both read
                // settings through the owner.
                _parent = owner;

                log4net.Config.XmlConfigurator.Configure();   
    
                _log.Debug("::BLCreditCardMgr()");

                _log.Info("Registering for DeviceEnableEvents");
                // Device enable and disable requests from the owner are routed to
                // DeviceEnableEventSink, which only acts on the universal magstripe reader.
                _parent.PaymentDeviceEnableEvent += DeviceEnableEventSink;

                _log.Info("Starting delayed credit card processing thread");
                // The thread starts before _processor is assigned. It only touches the processor
                // once the queue holds an item, and only SettleCreditCard adds items.
                StartLastChanceThread();

                _log.Debug("Creating Reader " + MachineSettingsMgr.CcReaderType);
                switch(MachineSettingsMgr.CcReaderType)
                {
                    case CCReaderTypeEnums.MAGTEK_INSERT:
                        // A failure to create the insert reader is only logged. _cardReader stays
                        // null and construction carries on, whereas exceptions from the other
                        // reader types reach the outer catch and abort the constructor.
                        try
                        {
                            _cardReader = NewInsertReader();
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Failed to create MAGTEK_INSERT device", ex);
                        }
                        break;
                    case CCReaderTypeEnums.MAGTEK_SWIPE:
                        _cardSwipe = NewSwipeReader();
                        break;
                    case CCReaderTypeEnums.MAGTEK_DYNAMAG:
                        // The two hex arguments are passed to the universal reader as is. The
                        // handler parses the tracks; ProcessCardData raises OnCardDataChanged once
                        // for each swipe.
                        _iMagStripeReader = new MagTekSwipeUniversal(0x0801, 0x0002);
                        // Each swipe reads both tracks back from the reader and sends them through
                        // the same ProcessCardData path as the other reader types.
                        _iMagStripeReader.CardDataChanged += (object sender, EventArgs e) =>
                            {
                                ProcessCardData(_iMagStripeReader.Track1, _iMagStripeReader.Track2);
                            };
                        // The reader is enabled as soon as the handler is attached, so swipes are
                        // accepted before Enable is called.
                        _iMagStripeReader.Enable();
                        break;
                    case CCReaderTypeEnums.TENDER_RETAIL_API:
                        _tender = new TenderRetailMgr();
                        break;
                    case CCReaderTypeEnums.MAGTEK_INSERT_HID:
                        _magTekInsertHid = NewInsertHid();
                        break;
                    case CCReaderTypeEnums.MAGTEK_STRIPE_PIC:
                        break;
                    default:
                        _log.Error("Unknown CCReader Type: " + MachineSettingsMgr.CcReaderType);
                        break;
                }

                _log.DebugFormat("Instantiating {0} card Processor", MachineSettingsMgr.CcProcessor);
                // Picks the payment back end. An unlisted value throws
                // InvalidEnumArgumentException, which the outer catch logs and rethrows.
                switch (_parent.MachineSettings.CcProcessor)
                {
                    case CCProcessorEnums.MERITUS:
                        _processor = new Meritus(_parent);
                        break;
                    case CCProcessorEnums.TENDER_RETAIL:
                        _processor = null;
                        break;
                    case CCProcessorEnums.TRANSFIRST:
                        // retry a few times here to avoid exception at startup
                        int tries = 10;
                        // With tries starting at 10 there are at most ten attempts. The logged
                        // "tries left" counts from 9 down to 0, and a one-second sleep follows
                        // each failure.
                        while (tries-- > 0 && _processor == null)
                        {
                            try
                            {
                                _log.Debug("Creating TransFirst processor");
                                _processor = new TransFirst(_parent);
                                _log.Debug("Completed creating TransFirst processor");
                            }
                            catch (Exception ex)
                            {
                                _log.Error(String.Format("Failed to create TransFirst SOAP proxy (tries left = {0}", tries), ex);
                                Thread.Sleep(1000);
                            }
                        }
                        break;
                    case CCProcessorEnums.PAYFLOW:
                        _processor = new Payflow(_parent);
                        break;
                    default:
                        throw new InvalidEnumArgumentException();
                }

                // Matches either a track that starts with '%' and uses '^' between fields, or one
                // that starts with ';' and uses '='. ExplicitCapture keeps only the named groups,
                // and Multiline lets '^' match at the start of any line.
                _tdRegex = new Regex(
                    @"^%(?<FC>.)(?<PAN>[\d]{1,19})\^(?<NM>.{2,26})\^(?<ED>[\d]{0,4}|\^)(?<SC>[\d]{0,3}|\^)(?<DD>.*)\?|;(?<PAN>[\d]{1,19})=(?<ED>[\d]{0,4}|=)(?<SC>[\d]{0,3}|=)(?<DD>.*)\?\Z",
                    RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

                // subscribe so that ProcessCardDataChanged will be called back
                CardDataChanged += ProcessCardDataChanged;
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown, so the owner never receives a
                // half-built manager without seeing the error.
                _log.Error("Caught Exception in ::BLCreditCardMgr[" + ex.Message + "]", ex);
                throw;
            }
        }


        /// <summary>
        /// Runs an endless background STA thread that drains _lastChance one entry at a time. Each
        /// cycle reads the interval once and pauses RiskApproveInterval minutes between items; for
        /// example, 5 gives Thread.Sleep(300000).
        /// </summary>
        private void StartLastChanceThread()
        {
            ThreadStart ts = delegate
                {
                    int lastChanceInterval = _parent.MachineSettings.RiskApproveInterval;
                    while (true)
                    {
                        ProcessCreditCardResponse processResponse = null;
                        // The queue is shared with SettleCreditCard, which appends under this same
                        // lock. The empty-queue wait of 10 seconds gives the lock up meanwhile.
                        lock (_lastChance)
                        {
                            // Takes the oldest queued response. When the queue is empty, the
                            // thread waits up to 10 seconds with the lock released, then falls
                            // through with no item and sleeps the full interval.
                            if (_lastChance.Any())
                            {
                                _log.Debug("Extract transaction from last chance queue");
                                processResponse = _lastChance[0];
                                _lastChance.RemoveAt(0);
                            }
                            else
                            {
                                Monitor.Wait(_lastChance, 10000);
                            }
                        }
                        if(processResponse != null)
                        {
                            // Receives the processor's transaction id for this retry. It starts at
                            // -1 so a failed call leaves a recognizable value.
                            int lastAuthTransactionId=-1;
                            try
                            {
                                // The timeout argument is 0 on this retry, unlike
                                // AuthorizeCreditCard, which passes ApprovalTimeout.
                                ProcessCreditCardResponse response = _processor.AuthorizeCreditCardCharge(
                                    processResponse.Amount, processResponse.CcDetails, ref lastAuthTransactionId,0,
                                    processResponse.BillingZip, processResponse.Cvv2);

                                // SUCCESS, DECLINED and any other result use continue, which drops
                                // the item and starts the next cycle without sleeping. Only
                                // NO_CONNECTION or a thrown exception reaches the re-queue and
                                // sleep below.
                                switch (response.Result)
                                {
                                    case ProcessCreditCardResultEnums.NO_CONNECTION:
                                        _log.InfoFormat("Failed to submit risk transaction ({0})",response.Result);
                                        _parent.Notification.ReportEvent(VMSEventType.CC_RISK_AUTH_CONN_FAIURE, 0, response.Result.ToString());
                                        break;
                                    case ProcessCreditCardResultEnums.SUCCESS:
                                        _log.InfoFormat("Success authorizing risk transaction {0}",
                                                                    lastAuthTransactionId);
                                        // The sale recorded earlier under SalesTranId is updated
                                        // with the amount and the new transaction id before the
                                        // amount is settled.
                                        _parent.Notification.AmendCcSalesTransaction(processResponse.SalesTranId, processResponse.Amount, lastAuthTransactionId);
                                        _processor.SettleCreditCardAmount(response, processResponse.Amount, lastAuthTransactionId);
                                        _parent.Notification.ReportEvent(VMSEventType.CC_RISK_AUTH_SUCCESS, 0, response.Result.ToString());
                                        continue;
                                    case ProcessCreditCardResultEnums.DECLINED:
                                        // Records a declined card transaction using the last four
                                        // digits of the card number (a number ending in 1234 gives
                                        // "1234") and the net total, then links it to the sale
                                        // with amount 0.
                                        int transactionId = _parent.Notification.AddCardTransaction(VMSTenderType.CREDIT_CARD,
                                                                          processResponse.CcDetails.CardNumber.Substring(processResponse.CcDetails.CardNumber.Length - 4, 4),
                                                                          processResponse.NetTotalPrice,
                                                                          false, "0");
                                        _parent.Notification.AmendCcSalesTransaction(processResponse.SalesTranId, 0, transactionId);
                                        _log.InfoFormat("Risk sale declined; Amount: {0} Hash: {1} Sales Tran Id: {2}",
                                                    processResponse.Amount, processResponse.CcDetails.Hash, processResponse.SalesTranId);
                                        _parent.Notification.ReportEvent(VMSEventType.CC_RISK_AUTH_CARD_DECLINED, 0, response.Result.ToString());
                                        continue;
                                    default:
                                        _log.InfoFormat("Unexpected error authorizing risk transaction; Amount {0} Hash {1} Message {2}.",
                                                        processResponse.Amount, processResponse.CcDetails.Hash,
                                                        response.ErrorMessage);
                                        _log.Info("Discarding risk auth transaction for " + processResponse.SalesTranId);
                                        _parent.Notification.ReportEvent(VMSEventType.CC_RISK_AUTH_FAILED, 0, response.Result.ToString());
                                        continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Failed to handle risk auth/settle", ex);
                            }
                        }
                        // Puts a response that met NO_CONNECTION or threw an exception back at the
                        // end of the queue, so it is retried on a later cycle.
                        lock (_lastChance)
                        {
                            if (processResponse != null) _lastChance.Add(processResponse);
                        }
                        // The interval setting is in minutes, multiplied by 60000 to get
                        // milliseconds.
                        Thread.Sleep(lastChanceInterval * 60000);
                    }
                };
            _lastChanceThread = new Thread(ts) { IsBackground = true };
            // The apartment state must be set before Start. The thread is a background thread, so
            // it does not keep the process alive.
            _lastChanceThread.SetApartmentState(ApartmentState.STA);
            _lastChanceThread.Start();
        }

        /// <summary>
        /// Routes raw track data. In age-verification mode it fills DlDetails, and otherwise it
        /// builds CcDetails. In both cases it ends with OnCardDataChanged, except when a license
        /// parse fails.
        /// </summary>
        private void ProcessCardData(string track1, string track2)
        {
            _log.Info("ProcessCardData()");

            if (DoingAgeVerification)
            {
                AgeVerificationMgr ageVeriMgr = new AgeVerificationMgr();

                // strip trailing nulls
                while (track1.Length > 0 && track1[track1.Length-1] == 0) track1 = track1.Substring(0, track1.Length - 1);

                // Both tracks are trimmed before parsing. A null track2 would throw here, since
                // Trim is called on it directly.
                var response = ageVeriMgr.ParseDriversLicenseData(track1.Trim(), track2.Trim(), null);

                // A failed or unknown license parse clears DlDetails and returns without raising
                // OnCardDataChanged, so no listener sees the swipe.
                if( response.LicenseEncodingType == DLType.PARSE_FAILED ||  response.LicenseEncodingType == DLType.UNKNOWN )
                {
                    _log.Info("Parse of driver license failed. May be credit card. Discarding event.");
                    DlDetails = null;
                    return;
                }

                DlDetails = new DriversLicenseDetails
                {
                    DobYear = response.DobYear,
                    DobMonth = response.DobMonth,
                    DobDay = response.DobDay,
                    ExpYear = response.ExpYear,
                    ExpMonth = response.ExpMonth
                };

            }
            else
            {
                // These defaults remain whenever the track 1 parsing below throws. The card object
                // is still built and the event is still raised.
                string ccName = "UNKNOWN";
                string ccNumber ="UNKNOWN";
                string ccExpDate ="UNKNOWN";
                try
                {
                    // Track 1 fields are separated by '^': number block, then name, then expiry
                    // and the rest.
                    String[] split = track1.Split('^');

                    ccName = split[1].Trim();
                    // An all-blank name becomes "UNKNOWN/UNKNOWN".
                    if (ccName.Length == 0) ccName = "UNKNOWN/UNKNOWN";

                    // Drops the first two characters of the number block, which are the start
                    // sentinel and the format character.
                    ccNumber = split[0].Substring(2);

                    // The track stores expiry as YYMM, and this swaps it to MMYY; for example
                    // "2506..." becomes "0625".
                    ccExpDate = split[2].Substring(2, 2) + split[2].Substring(0, 2);
                }
                catch (Exception ex)
                {
                    _log.Debug("Failed parsing track 1 " + ex.Message);
                }

                // CardInserted is always true here, whichever reader type delivered the tracks.
                CcDetails = new CreditCardDetails
                {
                    Track1 = track1,
                    Track2 = track2,
                    CardInserted = true,
                    CardNumber = ccNumber,
                    CardName = ccName,
                    CardExpirationDate = ccExpDate
                };
            }

            _log.DebugFormat("CardName = {0}", CcDetails != null ? CcDetails.CardName : null);

            // Raised for both branches. The age-verification branch only reaches this point when
            // the license parse succeeded.
            OnCardDataChanged();
        }


        private string _billingZip;
        /// <summary>
        /// Write-only from outside: ProcessCreditCard reads it through the private getter when
        /// authorizing.
        /// </summary>
        public string BillingZip
        {
            private get { return _billingZip; }
            set { _billingZip = value; }
        }
    
        private string _cvv2;
        public string Cvv2
        {
            private get { return _cvv2; }
            set { _cvv2 = value; }
        }

        /// <summary>
        /// A null argument keeps the earlier value, so the ZIP and CVV2 can be set in separate
        /// calls. ClearCardSecurityInfo resets both.
        /// </summary>
        public void SetCardSecurityInfo(string zipCode, string cvv2)
        {
            if (zipCode != null)
            {
                BillingZip = zipCode;
            }

            if (cvv2 != null)
            {
                Cvv2 = cvv2;
            }
        }

        public void ClearCardSecurityInfo()
        {
            BillingZip = null;
            Cvv2 = null;
        }

        /// <summary>
        /// Returns object so the WPF type stays out of the dynamic field. The reader is enabled
        /// before its handler is attached.
        /// </summary>
        private object NewInsertReader()
        {
            var reader = new USBInsert();
            reader.Enable();
            reader.CardDataChanged += cardReader_CardDataChanged;
            return reader;
        }

        /// <summary>
        /// Same pattern as NewInsertReader, for the MagTek swipe control.
        /// </summary>
        private object NewSwipeReader()
        {
            var swipe = new MagTekSwipe();
            swipe.Enable();
            swipe.CardDataChanged += cardSwipe_CardDataChanged;
            return swipe;
        }

        /// <summary>
        /// Unlike the other two factories, this one does not enable the device here.
        /// </summary>
        private object NewInsertHid()
        {
            var insert = new WPFUSBHIDInsert();
            insert.CardDataChanged += magTekInsertHID_CardDataChanged;
            return insert;
        }

        private void cardSwipe_CardDataChanged()
        {
            _log.Info("cardSwipe_CardDataChanged()");

            // GetTrack takes the track number by ref, so it needs variables rather than literals.
            short track1 = 1;
            short track2 = 2;
            ProcessCardData( _cardSwipe.GetTrack(ref track1), _cardSwipe.GetTrack(ref track2) );

            // Starts the webcam on swipe. AuthorizeCreditCard later captures a frame and stops it
            // when the same setting is on.
            if(_parent.BCameraOnCardAuth)
            {
                _parent.Webcam.Start();
            }
        }

        /// <summary>
        /// Runs after every parsed card. It acts as a credit card payment when checkout has card
        /// payment enabled, as an age check when verification mode is on, and otherwise ignores the
        /// card.
        /// </summary>
        public void ProcessCardDataChanged()
        {
            _log.Info("CreditCard_CardDataChanged()");

            _log.Info("Check to see if I'm interested in it:");
            if(_parent.CheckoutManager == null)
            {
                _log.Error("Checkout manager not created before card swipe");
            }
            else if(_parent.CheckoutManager.BCreditCardPaymentEnabled)
            {
                try
                {
                    _log.Info("Yes - Credit Card");

                    // Clearing BCreditCardPaymentEnabled stops a second swipe from starting
                    // another payment while this one runs. It is set back to true below unless
                    // ProcessCreditCard reports that it already restored it.
                    bool valid = _processor.ValidCCDetails(CcDetails);
                    if (valid) _parent.CheckoutManager.BCreditCardPaymentEnabled = false;
                    OnCardProcessingEvent(valid ? CardEventId.CARD_PROCESSING : CardEventId.CARD_INVALID_READ);

                    // With auth-on-demand on, a valid card only raises CARD_PROCESSING here, and
                    // authorization runs later through ProcessCreditCard.
                    if (!_parent.CheckoutManager.BCreditCardAuthOnDemand && valid)
                    {
                        // A true return means the empty-cart or exception path already re-enabled
                        // payment. A false return, including after approval or decline, falls
                        // through and re-enables it here.
                        if (ProcessCreditCard()) return;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Failed processing card", ex);
                }

                _log.Info("Re-enable cc payment to avoid re-entrancy ");
                _parent.CheckoutManager.BCreditCardPaymentEnabled = true;
            }

            else if(_parent.CreditCard.DoingAgeVerification)
            {
                _log.Info("Yes - Drivers License");

                // A DobYear of 0 is taken as a swipe that gave no usable license date.
                if(_parent.CreditCard.DlDetails.DobYear == 0)
                {
                    _log.Info("Invalid Swipe");
                    _parent.GuiManager.Gui.ReportAgeVerificationResult("INVALID_CARD");
                    return;
                }

                _log.Info(String.Format("DOB {0}-{1}-{2}", _parent.CreditCard.DlDetails.DobMonth, _parent.CreditCard.DlDetails.DobDay, _parent.CreditCard.DlDetails.DobYear));
                _log.Info(String.Format("DL Expiration {0}-{1}", _parent.CreditCard.DlDetails.ExpMonth, _parent.CreditCard.DlDetails.ExpYear));

                // The license is treated as valid through the last day of its expiry month. For
                // example, ExpYear 2025 and ExpMonth 6 give a limit of 2025-06-30 00:00.
                DateTime expiration = new DateTime(_parent.CreditCard.DlDetails.ExpYear, _parent.CreditCard.DlDetails.ExpMonth, 1);
                // Moving to the first of the next month and back one day gives the last day of the
                // expiry month, even for short months and leap years.
                expiration = expiration.AddMonths(1);
                expiration = expiration.AddDays(-1);

                _log.Info(String.Format("Calculated DL Expiration Date: {0}",expiration ));

                if(DateTime.Now > expiration)
                {
                    _log.Info("DL Expired");
                    _parent.GuiManager.Gui.ReportAgeVerificationResult("DRIVERS_LICENSE_EXPIRED");
                    return;
                }

                _log.Info("DL Not Yet Expired");

                // Throws ArgumentOutOfRangeException if the parsed month or day is out of range.
                // Nothing here catches it, so it reaches the caller of OnCardDataChanged.
                DateTime birthday = new DateTime(_parent.CreditCard.DlDetails.DobYear , _parent.CreditCard.DlDetails.DobMonth , _parent.CreditCard.DlDetails.DobDay);

                _log.Info(String.Format("Calculated DOB: {0}",birthday ));

                // The age limit comes from the custom machine setting keyed "ageRequirement".
                int ageReq = Convert.ToInt32(_parent.CustomMachineSettings.FetchSettingByKey("ageRequirement", null));

                _log.Info(String.Format("Age Requirement: {0}", ageReq));

                DateTime birthdayReq = birthday.AddYears(ageReq);

                // The check is strict. For example, a birth date of 2000-05-10 with ageReq 21
                // gives 2021-05-10, and the requirement is met only after that moment.
                if(birthdayReq < DateTime.Now)
                {
                    _log.Info("Age requirement met");
                     _parent.GuiManager.Gui.ReportAgeVerificationResult("AGE_REQUIREMENT_MET");
                    return;
                }
                _log.Info("Age requirement not met");
                _parent.GuiManager.Gui.ReportAgeVerificationResult("AGE_REQUIREMENT_NOT_MET");
            }

            else
            {
                _log.Info("No");
            }
        }

        /// <summary>
        /// Authorizes the current card against the cart. It returns true when it has already
        /// restored BCreditCardPaymentEnabled and reported an error, and false when the caller must
        /// decide that.
        /// </summary>
        public bool ProcessCreditCard()
        {
            // The check uses SubTotalPrice, while the authorization below charges TotalPrice.
            if (_parent.ShoppingCart.SubTotalPrice > 0)
            {
                _log.Info("Shopping cart has item(s) in it. Run card transaction");
                OnCardProcessingEvent(CardEventId.CARD_PROCESSING);
            }
            else
            {
                _log.Info("Shopping cart is empty - don't run card transaction");
                _log.Info("Treat as CC Processing Error");
                OnCardProcessingEvent(CardEventId.CARD_ERROR);
                _parent.CheckoutManager.BCreditCardPaymentEnabled = true;
                return true;
            }

            try
            {
                // Reads the stored ZIP and CVV2 through their private getters. The result is taken
                // from LastAuthResponse rather than from the return value.
                AuthorizeCreditCard(BillingZip, Cvv2);
            }

            catch (Exception ex)
            {
                _log.Error("AuthorizeCreditCard failed: " + ex.Message, ex);
                OnCardProcessingEvent(CardEventId.CARD_ERROR);
                _parent.CheckoutManager.BCreditCardPaymentEnabled = true;
                return true;
            }

            switch (LastAuthResponse.Result)
            {
                case ProcessCreditCardResultEnums.NO_CONNECTION:
                    // With no connection, a total up to RiskApproveUnder is still approved; for
                    // example, a limit of 20 approves 15.00 and rejects 25.00. SettleCreditCard
                    // later queues such a sale for a retry.
                    if (_parent.ShoppingCart.TotalPrice <= _parent.MachineSettings.RiskApproveUnder)
                    {
                        _log.InfoFormat("Risk approval for TotalPrice: {0}", _parent.ShoppingCart.TotalPrice);
                        OnCardProcessingEvent(CardEventId.CARD_APPROVED);
                    }
                    else
                    {
                        OnCardProcessingEvent(CardEventId.CARD_CONNECTION_FAILURE);
                        _parent.CheckoutManager.BCreditCardPaymentEnabled = true;
                    }
                    break;
                case ProcessCreditCardResultEnums.SUCCESS:
                    OnCardProcessingEvent(CardEventId.CARD_APPROVED);
                    break;
                case ProcessCreditCardResultEnums.DECLINED:
                case ProcessCreditCardResultEnums.UNKNOWN_ERROR:
                    OnCardProcessingEvent(CardEventId.CARD_DECLINED);
                    _parent.CheckoutManager.BCreditCardPaymentEnabled = true;
                    break;
                default:
                    // Any other result, such as one the processor adds later, throws to the caller
                    // of ProcessCreditCard.
                    throw new ArgumentOutOfRangeException();
            }

            return false;

        }

        private void magTekInsertHID_CardDataChanged()
        {
            _log.Info("magTekInsertHID_CardDataChanged()");
            ProcessCardData(_magTekInsertHid.Track1, _magTekInsertHid.Track2);
        }

        private void cardReader_CardRemoved()
        {
            _log.Info("CardRemoved()");
        }

        /// <summary>
        /// Takes the name from the NM group of the '%' track form and splits it on the first '/'
        /// only; "SMITH/JOHN Q" gives last name "SMITH" and first name "JOHN Q". A name with no '/'
        /// fills only lastName, and no match leaves both empty.
        /// </summary>
        private void ParseTrack1(string track1, out string firstName, out string lastName)
        {
            firstName = "";
            lastName = "";
            Match m = _tdRegex.Match(track1);
            if (m.Success)
            {
                string nameOnCard = m.Groups["NM"].Value;
                string[] nameParts = nameOnCard.Split(new[] { '/' }, 2);
                switch (nameParts.Length)
                {
                    case 0:
                        firstName = "";
                        lastName = "";
                        break;
                    case 1:
                        lastName = nameParts[0];
                        break;
                    case 2:
                        lastName = nameParts[0];
                        firstName = nameParts[1];
                        break;
                }
            }
            else
            {
                firstName = "";
                lastName = "";
            }
        }

        private void cardReader_CardDataChanged()
        {
            _log.Info("cardReader_CardDataChanged()");
            ProcessCardData(_cardReader.Track1, _cardReader.Track2);
        }

        /// <summary>
        /// Uses the tender API, which exists only for the TENDER_RETAIL_API reader type, and the
        /// last authorization response.
        /// </summary>
        public void VoidCreditCardCharge()
        {
            _log.Info("VoidCreditCardCharge()");
            _tender.VoidCreditCardCharge(LastAuthResponse);
        }

        public void ReverseCardTransaction()
        {
            _log.Info("ReverseCardTransaction()");
            _tender.SendReversal(LastAuthResponse);
        }

        /// <summary>
        /// Charges the cart total through the tender API in cents; for example, 12.34 becomes 1234.
        /// Afterwards CcDetails holds only the number and expiry from the response, and Amount is
        /// set back to the total in currency units.
        /// </summary>
        public ProcessCreditCardResponse ProcessDebitCard()
        {
            _log.Info("ProcessDebitCard()");
            _parent.ShoppingCart.PaymentMethod = PaymentMethodEnums.DEBIT_CARD;
            LastAuthResponse = _tender.ChargeDebitCard(Convert.ToInt32(_parent.ShoppingCart.TotalPrice*100));
            CcDetails = new CreditCardDetails
            {
                CardNumber = LastAuthResponse.CcDetails.CardNumber,
                CardExpirationDate = LastAuthResponse.CcDetails.CardExpirationDate
            };
            LastAuthResponse.Amount = _parent.ShoppingCart.TotalPrice;
            return LastAuthResponse;
        }

        public void VoidDebitCardCharge()
        {
            _log.Info("VoidDebitCardCharge()");
            _tender.VoidDebitCardCharge(LastAuthResponse);
        }

        private int ApprovalTimeout()
        {
            // Uses the shorter of the risk and processor timeouts when the sale is small enough
            // for risk approval. For example, with a limit of 20, RiskApproveTimeout 10 and
            // CcProcessorTimeout 30, a 15.00 cart gets 10 and a 25.00 cart gets 30.
            return _parent.ShoppingCart.TotalPrice <= _parent.MachineSettings.RiskApproveUnder
                   ? Math.Min(_parent.MachineSettings.RiskApproveTimeout, _parent.MachineSettings.CcProcessorTimeout)
                   : _parent.MachineSettings.CcProcessorTimeout;
        }

        /// <summary>
        /// Sets LastAuthResponse and returns it. Results other than SUCCESS and DECLINED are logged
        /// and still returned, so callers must inspect Result.
        /// </summary>
        public ProcessCreditCardResponse AuthorizeCreditCard(string billingZipCode=null, string cvv2=null)
        {
            _log.Info("BLCreditCardMgr: AuthorizeCreditCard");

            // The TENDER_RETAIL_API reader authorizes through _tender, so it needs no processor.
            if(_processor==null && MachineSettingsMgr.CcReaderType != CCReaderTypeEnums.TENDER_RETAIL_API)
            {
                throw new Exception(String.Format("Attempt to AuthorizeCreditCard before {0} processor is instantiated", _parent.MachineSettings.CcProcessor));
            }

            // The payment method is recorded before the authorization, so it is set even when the
            // call below throws.
            _parent.ShoppingCart.PaymentMethod = PaymentMethodEnums.CREDIT_CARD;

            switch(MachineSettingsMgr.CcReaderType)
            {
                case CCReaderTypeEnums.TENDER_RETAIL_API:
                    // Sends the total in cents and then replaces CcDetails with the number and
                    // expiry from the tender response.
                    LastAuthResponse = _tender.AuthorizeCard(CcDetails, Convert.ToInt32(_parent.ShoppingCart.TotalPrice*100));
                    CcDetails = new CreditCardDetails
                                    {
                                        CardNumber = LastAuthResponse.CcDetails.CardNumber,
                                        CardExpirationDate = LastAuthResponse.CcDetails.CardExpirationDate
                                    };
                    break;
                default:

                    // _lastTranId is passed by ref, so the processor's transaction id is kept for
                    // SettleCreditCard and LastTsvCreditCardTransactionId.
                    LastAuthResponse = _processor.AuthorizeCreditCardCharge(_parent.ShoppingCart.TotalPrice, CcDetails, ref _lastTranId, ApprovalTimeout(), billingZipCode, cvv2);

                    switch (LastAuthResponse.Result)
                    {
                        case ProcessCreditCardResultEnums.SUCCESS:
                        case ProcessCreditCardResultEnums.DECLINED:
                            break;
                        default:
                            _log.InfoFormat("Credit card authorization error {0}: {1}", LastAuthResponse.Result,
                                            LastAuthResponse.ErrorMessage);
                            break;
                    }
                    break;
            }

            // Captures a frame and stops the camera that cardSwipe_CardDataChanged started. This
            // runs for every outcome that returns normally.
            if (_parent.BCameraOnCardAuth)
            {
                _parent.Webcam.StoreFrameFromLiveFeed();
                _parent.Webcam.Stop();
            }

            return LastAuthResponse;
        }

        /// <summary>
        /// Uses the TransactionId of the last response, so it needs a prior authorization.
        /// </summary>
        public void TryReverseAuthorization()
        {
            _processor.TryReverseAuthorization(LastAuthResponse.TransactionId);
        }

        /// <summary>
        /// Settles the last authorization for the cart's net total. A sale that met NO_CONNECTION
        /// goes onto the last-chance queue instead, and the worker thread authorizes and settles it
        /// later.
        /// </summary>
        internal void SettleCreditCard()
        {
            _log.Info("BLCreditCardMgr: SettleCreditCard");

            if (LastAuthResponse.Result == ProcessCreditCardResultEnums.NO_CONNECTION)
            {
                try
                {
                    // Copies the response with the net total as Amount. No Pulse is sent, so the
                    // worker picks up the item when its current wait or sleep ends.
                    ProcessCreditCardResponse failedSettle = new ProcessCreditCardResponse(LastAuthResponse) { Amount = _parent.ShoppingCart.NetTotalPrice };
                    lock (_lastChance)
                    {
                        _lastChance.Add(failedSettle);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to queue last-chance auth request", ex);
                }
            }
            else
                switch (MachineSettingsMgr.CcReaderType)
                {
                    // The tender settlement takes the net total in cents.
                    case CCReaderTypeEnums.TENDER_RETAIL_API:
                        _tender.SettleCardTransaction(CcDetails, LastAuthResponse,
                                                                                Convert.ToInt32(_parent.ShoppingCart.NetTotalPrice*100));
                        break;
                    default:
                        // Settles with the transaction id that the processor wrote into
                        // _lastTranId during authorization.
                        _processor.SettleCreditCardAmount(LastAuthResponse, _parent.ShoppingCart.NetTotalPrice, _lastTranId);
                        break;
                }
        }

        /// <summary>
        /// Switches the reader into age-verification mode through DoingAgeVerification. Only the
        /// universal reader types are also enabled at device level, and an unlisted type throws.
        /// </summary>
        public void Enable()
        {
            DoingAgeVerification = true;

            switch (MachineSettingsMgr.CcReaderType)
            {
                case CCReaderTypeEnums.MAGTEK_INSERT:
                    break;
                case CCReaderTypeEnums.MAGTEK_SWIPE:
                    break;
                case CCReaderTypeEnums.MAGTEK_INSERT_HID:
                    break;
                case CCReaderTypeEnums.TENDER_RETAIL_API:
                    // just call Tender API when transaction pending
                    break;
                case CCReaderTypeEnums.MAGTEK_STRIPE_PIC:
                    break;
                case CCReaderTypeEnums.MAGTEK_I320:
                case CCReaderTypeEnums.MAGTEK_DYNAMAG:
                    _iMagStripeReader.Enable();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Mirror of Enable: it turns age-verification mode off and disables only the universal
        /// reader types.
        /// </summary>
        public void Disable()
        {
            DoingAgeVerification = false;

            switch (MachineSettingsMgr.CcReaderType)
            {
                case CCReaderTypeEnums.MAGTEK_INSERT:
                    break;
                case CCReaderTypeEnums.MAGTEK_SWIPE:
                    break;
                case CCReaderTypeEnums.MAGTEK_INSERT_HID:
                    break;
                case CCReaderTypeEnums.TENDER_RETAIL_API:
                    // just call Tender API when transaction pending
                    break;
                case CCReaderTypeEnums.MAGTEK_STRIPE_PIC:
                    break;
                case CCReaderTypeEnums.MAGTEK_I320:
                case CCReaderTypeEnums.MAGTEK_DYNAMAG:
                    _iMagStripeReader.Disable();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public bool ProcessingCard
        { 
            get
            {
                // The getter always reads the insert reader through late binding, while the setter
                // below forwards only when the reader type is MAGTEK_INSERT.
                return _cardReader.ProcessingCard;
            }
            set
            {
                if (MachineSettingsMgr.CcReaderType == CCReaderTypeEnums.MAGTEK_INSERT)
                {
                    _cardReader.ProcessingCard = value;
                }
            }
        }

        public SensorDataType SensorDataType
        {
            get { return SensorDataType.DlMagStripe; }
        }

        public string DeviceName
        {
            get { return "magstripe"; }
        }

        public bool SupportsAgeVerification
        {
            get { return true; }
        }

        /// <summary>
        /// Forwards to whichever reader is configured. TENDER_RETAIL_API and unlisted types read as
        /// false, and unlisted types are logged. ProcessCardData and OnCardDataChanged both use
        /// this flag to choose the license path.
        /// </summary>
        public bool DoingAgeVerification
        {
            get
            {
                bool retVal = false;
                switch (MachineSettingsMgr.CcReaderType)
                {
                    case CCReaderTypeEnums.MAGTEK_INSERT:
                        retVal = _cardReader.DoingAgeVerification;
                        break;
                    case CCReaderTypeEnums.MAGTEK_SWIPE:
                        retVal = _cardSwipe.DoingAgeVerification;
                        break;
                    case CCReaderTypeEnums.TENDER_RETAIL_API:
                        break;
                    case CCReaderTypeEnums.MAGTEK_INSERT_HID:
                        retVal = _magTekInsertHid.DoingAgeVerification;
                        break;
                    case CCReaderTypeEnums.MAGTEK_I320:
                    case CCReaderTypeEnums.MAGTEK_DYNAMAG:
                        retVal = _iMagStripeReader.DoingAgeVerification;
                        break;
                   default:
                        _log.Error("Unknown CCReader Type: " + MachineSettingsMgr.CcReaderType);
                        break;
                }
                return retVal;
            }
            set
            {
                switch (MachineSettingsMgr.CcReaderType)
                {
                    case CCReaderTypeEnums.MAGTEK_INSERT:
                        _cardReader.DoingAgeVerification = value;
                        break;
                    case CCReaderTypeEnums.MAGTEK_SWIPE:
                        _cardSwipe.DoingAgeVerification = value;
                        break;
                    case CCReaderTypeEnums.TENDER_RETAIL_API:
                        break;
                    case CCReaderTypeEnums.MAGTEK_INSERT_HID:
                        _magTekInsertHid.DoingAgeVerification = value;
                        break;
                    case CCReaderTypeEnums.MAGTEK_I320:
                    case CCReaderTypeEnums.MAGTEK_DYNAMAG:
                        _iMagStripeReader.DoingAgeVerification = value;
                        break;
                    default:
                        _log.Error("Unknown CCReader Type: " + MachineSettingsMgr.CcReaderType);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Only the insert reader types report a live connection. Every other type returns false.
        /// </summary>
        public bool IsConnected()
        {
            bool result = false;
            switch (MachineSettingsMgr.CcReaderType)
            {
                case CCReaderTypeEnums.MAGTEK_INSERT:
                    result = _cardReader.IsConnected();
                    break;
                case CCReaderTypeEnums.MAGTEK_SWIPE:
                    // _cardSwipe no longer has IsConnected(), since driver remained in bad state even after reports from
                    // the device that it was inserted (when in fact, it wasn't plugged in and thus happened to match with
                    // a cached device handle).
                    break;
                case CCReaderTypeEnums.TENDER_RETAIL_API:
                    break;
                case CCReaderTypeEnums.MAGTEK_INSERT_HID:
                    result = _magTekInsertHid.IsConnected;
                    break;
                case CCReaderTypeEnums.MAGTEK_STRIPE_PIC:
                    break;
                default:
                    _log.Error("Unknown CCReader Type: " + MachineSettingsMgr.CcReaderType);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the TransactionId of the last authorization response.
        /// </summary>
        public String ApprovalCode
        {
            get { return LastAuthResponse.TransactionId; }
        }

        public int LastTsvCreditCardTransactionId
        {
            get
            {
                return _lastTranId;
            }
        }

        /// <summary>
        /// Notifies CardDataChanged listeners first, and then SimpleInput listeners in
        /// age-verification mode. Any exception is logged and rethrown to the reader callback that
        /// started the chain.
        /// </summary>
        protected virtual void OnCardDataChanged()
        {
            try
            {
                if (CardDataChanged != null)
                {
                    CardDataChanged();
                }

                // The DlMagStripe input is sent only in age-verification mode. DlDetails must be
                // set at that point.
                if (_simpleInput != null && DoingAgeVerification)
                {
                    SimpleInputArgs args = new SimpleInputArgs(SensorDataType.DlMagStripe);
                    // Formats the birth date as MMddyyyy and the expiry as MMyyyy; for example,
                    // 1990-03-07 gives "03071990" and June 2027 gives "062027".
                    args.SetValue("DateOfBirth", new DateTime(DlDetails.DobYear, DlDetails.DobMonth, DlDetails.DobDay).ToString("MMddyyyy"));
                    args.SetValue("DocumentExpirationDate", new DateTime(DlDetails.ExpYear, DlDetails.ExpMonth, 1).ToString("MMyyyy"));
                    _simpleInput(this, args);
                }
            }
            catch (Exception ex)
            {
                _log.Error("OnCardDataChanged failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Acts only when the universal magstripe reader exists and the request is for the Credit
        /// device type, and passes the requested state straight to that reader.
        /// </summary>
        private void DeviceEnableEventSink(object that, DeviceEnableEventArgs e)
        {
            if (_iMagStripeReader == null)
            {
                return;
            }

            if (e.DeviceType == DeviceType.Credit)
            {
                if (e.DeviceEnableState == DeviceEnableState.Enabled)
                {
                    _iMagStripeReader.Enable();
                }
                else
                {
                    _iMagStripeReader.Disable();
                }
            }
        }


    }
}
