/*
 * Runs checkout and payment for the vending machine. The constructor calls Start, which reads
 * machine settings and brings up a Paylink bill/coin device, SMS/NFC managers when the
 * alternative-payment flag is set, and one cashless device: an MDB reader when an MDB COM port is
 * configured, otherwise a BluKey device. Paylink and alternative-payment callbacks keep Balance in
 * pennies, and the refund and change logic reads it. A card vend is synchronous: VendRequest sends
 * the request and blocks on an AutoResetEvent that CashlessDeviceEvent signals, then VendComplete
 * reports the outcome. StartMultiVendTimer needs the timer that Start creates; the timer callback
 * vends, settles cash or ends the card session, and reports the result to the GUI.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net.Ext.GARVIDEX;
using System.Diagnostics;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using static GARVIDEX.TSV.HardwareInterfaces.MDBLink;
using Cashless = GARVIDEX.TSV.HardwareInterfaces.MDBLink.Cashless;
using System.Management;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Holds the payment-device state for one TSVMgr owner; the IClearJam member forwards to
    /// Paylink.
    /// </summary>
    public class BLCheckoutMgr : IClearJam
    {
        #region Privates
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly TSVMgr _parent;
        /// <summary>
        /// Passed to PayRangeUSB as its device id when no MDB COM port is configured.
        /// </summary>
        private const byte BluKeyDeviceID = 32;
        /// <summary>
        /// Set, not added to, by the Paylink, SMS and NFC callbacks and reset to 0 by
        /// ResetCreditBalance; refunds and change payouts read it.
        /// </summary>
        public int Balance = 0;                // in pennies
        /// <summary>
        /// Funds reported by the cashless device when a real session begins, in the device's own
        /// units.
        /// </summary>
        public decimal CashlessBalance = 0;
        public bool BHasBillCoin;
        private bool _bCashPaymentEnabled = false;

		private IPaylink _pi;
		private SMSCodeManager _sms;
		private NFCCardManager _nfc;

        /// <summary>
        /// Gates SMS/NFC creation in Start and their disabling in DisablePaymentDevice; only its
        /// initial value is set here.
        /// </summary>
        private bool _bUsingAlternativePaymentTechnologies = false;
        /// <summary>
        /// True after ResetMDB completes or a real BeginSession arrives. Cleared when Init/Enable
        /// throws, when ending a session fails, or when a RESET is reported mid-session. While
        /// false, enabling credit-card payment retries ResetMDB.
        /// </summary>
        public bool MdbReady = false;
        public ICashlessDevice CashlessDevice = null;
        private string _mdbComPort = null;

        /// <summary>
        /// Created at the end of Start with no due time, so it stays null if Start throws earlier.
        /// </summary>
        private Timer _startVendTimer;
        /// <summary>
        /// VendRequest resets this event and waits on it; CashlessDeviceEvent sets it on approve,
        /// deny or end-session. Auto-reset means each signal releases one wait only.
        /// </summary>
        private AutoResetEvent _vendCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Written before _vendCompleteEvent.Set, so the thread woken in VendRequest reads the
        /// outcome of the signal it received.
        /// </summary>
        private bool _vendApproved = false;

        /// <summary>
        /// Re-raised from Paylink payout status through pi_PayoutStatus.
        /// </summary>
        public event PayoutStatusHandler PayoutStatus;
 
        private bool _bCreditCardPaymentEnabled = false;
        /// <summary>
        /// Cleared by DisablePaymentDevice; while true, a second credit-card enable is ignored.
        /// </summary>
        public bool BCreditCardPaymentEnabled
        {
            get { return _bCreditCardPaymentEnabled; }
            set { _bCreditCardPaymentEnabled = value; }
        }
        private bool _bCreditCardAuthOnDemand = false;
        /// <summary>
        /// True only when the credit-card enable request carried the exact modifier AUTH_ON_DEMAND.
        /// </summary>
        public bool BCreditCardAuthOnDemand
        {
            get { return _bCreditCardAuthOnDemand; }
            set { _bCreditCardAuthOnDemand = value; }
        }

        #endregion
        /// <summary>
        /// Exceptions from Start are logged and not rethrown, so the object can exist with some
        /// devices or the vend timer not created.
        /// </summary>
        public BLCheckoutMgr(TSVMgr owner)
        {
            try
            {
                _parent = owner;
                // Loads the log4net XML configuration before Start writes its first log lines.
                log4net.Config.XmlConfigurator.Configure();
                Start();

                _log.Debug("::BLCheckoutMgr()");

            }
            catch (Exception exception)
            {
                _log.Error("Caught Exception in ::BLCheckoutMgr[" + exception.Message + "]", exception);
            }
        }

        public void Start()
        {
            // bool.Parse accepts only true/false in any letter case; another value throws here and
            // skips every later step of Start.
            BHasBillCoin = bool.Parse(_parent.CustomMachineSettings.FetchSettingByKey("HasBillCoin", "false"));
            // if we have bill/coin, start the device
            if (BHasBillCoin)
            {
                try
                {
                    _log.Info("Initializing Paylink");

                    // The platform string passed to Paylink comes from Helpers.IsWindows.
                    _pi = new Paylink(_parent, Helpers.IsWindows ? "windows" : "linux");
                    // The handlers are attached before ResetCreditBalance and Enable, so they are
                    // already in place when polling starts.
                    _pi.OnCreditBalanceChanged += new CreditBalanceChangedHandler(pi_CreditBalanceChanged);
                    _pi.ResetCreditBalance();
                    _pi.OnCoinReturn += new CoinReturnHandler(pi_OnCoinReturn);
                    _pi.OnPayoutStatus += new PayoutStatusHandler(pi_PayoutStatus);
                    _pi.Enable(); // Start polling thread
                    _log.Info("pi.Enable()");
                }
                catch (Exception exception)
                {
                    _log.Error("Failed to initialize paylink", exception);
                }
            }
            else
            {
                _log.Info("No Bill/Coin. Not initializing Paylink");
            }

			// if we're using SMS/QR/NFC, start the devices
			if (_bUsingAlternativePaymentTechnologies)
			{
				_log.Info("Using Alternative Payment Technologies");

				try
				{
                    // Returns an empty string when no matching modem is found or the WMI query
                    // fails.
                    var zteServicePort = GetZteServicePort();
                    _sms = new SMSCodeManager(zteServicePort);
                    _sms.OnSMSMessageReceived += sms_OnSMSMessageReceived;
                }
				catch (Exception ex)
				{
					_log.Error("Caught Exception initializing SMS Manager:" + ex.Message);
				}

				try
				{
                    _nfc = new NFCCardManager();
                    _nfc.OnNFCPaymentReceived += nfc_OnNFCPaymentReceived;
				}
				catch (Exception ex)
				{
					_log.Error("Caught Exception initializing NFC Manager:" + ex.Message);
				}
			} else {
				_log.Info("Not Using Alternative Payment Technologies");
			}

            /* If we have MDB, bring it up */

            _mdbComPort = _parent.CustomMachineSettings.FetchSettingByKey("MDBCOMPort", null);
            // An MDB port takes precedence; the BluKey id is only used when no MDB port is
            // configured.
            String bluKeyId = _parent.MachineSettings.BluKeyDevice;
            _log.Debug("BluKeyDevice = " + bluKeyId);
			// Only a non-blank value is tested here; the MDB reader talks through _parent.MDBLink
			// rather than this port string.
			if (_mdbComPort != null && _mdbComPort.Trim().Length > 0)
			{
                try
                {
                    string addrStr = _parent.CustomMachineSettings
                                        .FetchSettingByKey("MDBCashlessAddress", null);
                    // A missing address gives a null string and an exception, which the catch
                    // logs, leaving CashlessDevice null. A one- or two-digit hex string parses, so
                    // "1F" becomes 31.
                    byte deviceAdress = HexToByte(addrStr);

                    CashlessDevice = new CashlessMDB(deviceAdress, 
                        _parent.MDBLink, _parent.MachineSettings);
                    CashlessDevice.CashlessEvent += CashlessDeviceEvent;
                }
                catch (Exception ex)
                {
                    _log.Error("Caught Exception bringing up GARVIDEX MDB:" + ex.Message, ex);
                }
	        }
            else if (bluKeyId != null && (bluKeyId = bluKeyId.Trim()).Length != 0)
            {
                try
                {
                    CashlessDevice = new PayRangeUSB(bluKeyId, BluKeyDeviceID);
                    CashlessDevice.CashlessEvent += CashlessDeviceEvent;
                }
                catch (Exception ex)
                {
                    _log.Error("Caugh exception bringing up BluKey device", ex);
                }
            }

            // An Init or Enable failure here is logged and leaves MdbReady false; the next
            // credit-card enable retries ResetMDB.
            if (CashlessDevice != null)
            {
                try
                {
                    ResetMDB();
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to reset MDB " + ex.Message, ex);
                }
            }

            // No due time is given, so the callback runs only after StartMultiVendTimer schedules
            // it.
            _startVendTimer = new Timer(startVendTimer_Elapsed);
        }

        public void StartMultiVendTimer()
        {
            // Fires once after 200 ms; an infinite period means it does not repeat, and a second
            // call reschedules the pending run.
            _startVendTimer.Change(200, Timeout.Infinite);
        }


        /// <summary>
        /// Opens the product door when there is one, then delegates to the owner. SUCCESS and
        /// UNKNOWN both count as success, and any exception yields false.
        /// </summary>
        public bool Vend()
        {
            _log.Info("Vend()");
            var vendSuccess = false;

            try
            {
                if (_parent.DoorManager != null) {
                    _parent.DoorManager.OpenProductDoor();
                }

                VendResultEnums vendResult = _parent.Vend();
                _log.Debug("VendResult:" + vendResult);
                if (VendResultEnums.SUCCESS == vendResult || VendResultEnums.UNKNOWN == vendResult)
                {
                    vendSuccess = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Vend failed", ex);
            }

            return vendSuccess;
        }
        /// <summary>
        /// Same as Vend but uses the owner's single-item vend and does not log the result.
        /// </summary>
        public bool VendSingleItem()
        {
            _log.Info("VendSingleItem()");
            var vendSuccess = false;

            try
            {
                if (_parent.DoorManager != null) {
                    _parent.DoorManager.OpenProductDoor();
                }

                VendResultEnums vendResult = _parent.VendSingleItem();
                if (VendResultEnums.SUCCESS == vendResult || VendResultEnums.UNKNOWN == vendResult)
                {
                    vendSuccess = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Vend failure", ex);
            }

            return vendSuccess;
        }

        /// <summary>
        /// Queries WMI for a named modem and returns its AttachedTo port. If several match, the
        /// last one wins; a ManagementException is logged and the empty string is returned.
        /// </summary>
        string GetZteServicePort()
        {
            string comPort = "";
            //get the ZTE COM Port dynamically
            try
            {
                ManagementObjectSearcher s = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_POTSModem WHERE NAME = 'ZTE USB Modem FFEA'");
                foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
                {
                    comPort = mo["AttachedTo"].ToString();
                }
            }
            catch (ManagementException e)
            {
                _log.Error("Caught Exception resolving COM Port:" + e.Message);
            }
            return comPort;
        }

        #region PaymentCallbacks
        void nfc_OnNFCPaymentReceived(NFCPaymentReceivedEventArgs e)
		{
			_log.Info("nfc_OnNFCPaymentReceived()");

			// Converts currency to pennies; the int cast truncates, so 2.50 becomes 250.
			this.Balance = (int)(e.balance * 100);
			_log.Info(string.Format("NFC Payment: {0:C} Credit Balance = {1:C}", e.amountScanned, e.balance));

			HandleNfcPayment((int)(e.balance * 100), (int)(e.amountScanned * 100));
		}

		void sms_OnSMSMessageReceived(SMSMessageReceivedEventArgs e)
		{
			_log.Info("sms_OnSMSMessageReceived()");

			this.Balance = (int)(e.balance * 100);
			_log.Info(string.Format("SMS Payment: {0:C} Credit Balance = {1:C}", e.amountScanned, e.balance));

			HandleSmsPayment((int)(e.balance * 100), (int)(e.amountScanned * 100));
		}

		/// <summary>
		/// Only notifies the GUI; callers set Balance themselves beforehand.
		/// </summary>
		public void HandleNfcPayment(int balance, int credit)
		{
			_log.Info("HandleNFCPayment(" + balance + "," + credit + ")");
			// Update Balance and report payment received on UI
            _parent.GuiManager.Gui.HandlePayment(balance, credit, "NFC_CODE");
		}
		public void HandleSmsPayment(int balance, int credit)
		{
			_log.Info("HandleSMSPayment(" + balance + "," + credit + ")");
			// Update Balance and report payment received on UI
			_parent.GuiManager.Gui.HandlePayment(balance, credit, "SMS_CODE");
		}
        /// <summary>
        /// Unlike the NFC and SMS paths, nothing in this class sets Balance before this is called.
        /// </summary>
        public void HandleQrCodePayment(int balance, int credit)
        {
            _log.Info("HandleQRCodePayment(" + balance + "," + credit + ")");
            // Update Balance and report payment received on UI
            _parent.GuiManager.Gui.HandlePayment(balance, credit, "QR_CODE");
        }
		#endregion // PaymentCallbacks

		public void ResetCreditBalance()
		{
			// StackFrame(1) names the calling method for the log only.
			_log.Info("GUIControl.ResetCreditBalance(), called by: " + (new StackFrame(1)).GetMethod().Name);
			this.Balance = 0;
			// _pi exists only when bill/coin is configured, so the Paylink reset is skipped
			// otherwise.
			if (BHasBillCoin)
				_pi.ResetCreditBalance();
		}

		/// <summary>
		/// Returns the amount Paylink reports as paid, or 0 without bill/coin. Balance is not
		/// changed here; it changes only through Paylink's balance event.
		/// </summary>
		public int Payout(int amount)
		{
			_log.Info("Payout(" + amount + "), called by " + (new StackFrame(1)).GetMethod().Name);
			int paid_amount = 0;

			if (BHasBillCoin)
			{
				_pi.Payout2(amount, out paid_amount);
			}

			return paid_amount;
		}

        /// <summary>
        /// Uses _pi without checking BHasBillCoin, so callers guard it, as startVendTimer_Elapsed
        /// does.
        /// </summary>
        public void DebitCreditBalance(int amount)
        {
            _pi.DebitCreditBalance(amount);
        }

		/// <summary>
		/// Each payment type raises its enable event or enables its device. Unknown types are only
		/// logged.
		/// </summary>
		public void EnablePaymentDevice(string paymentType, string modifier=null)
		{
			_log.Info("EnablePaymentDevice(" + paymentType + ")");

			switch (paymentType)
			{
				case "PAYMENT_TYPE_CASH":
					{
						try
						{
							_parent.OnPaymentDeviceEnableEvent(
								new DeviceEnableEventArgs(DeviceType.Cash, DeviceEnableState.Enabled));
						}
						catch (Exception e)
						{
							_log.Error("Failed sending cash device enable event", e);
						}

						// Set after the enable event, even if raising the event failed.
						_bCashPaymentEnabled = true;
						// Trigger response from PayLink with status and balance
						if (BHasBillCoin && _pi != null)
						{
                            _pi.EnableAllAcceptors();
							_log.Info("pi.EnableAllAcceptors() " + "bCashPaymentEnabled=" + _bCashPaymentEnabled);
						}
						break;
					}
				case "PAYMENT_TYPE_CREDIT_CARD":
					{
						// Blocks repeat enables until DisablePaymentDevice clears the flag.
						if (BCreditCardPaymentEnabled)
						{
							_log.Info("Attempt to double-enable credit card reader discarded");
							break;
						}
						// Retries bringing up the cashless device when Start or an earlier session
						// failure left it not ready; a failure is logged and the enable still
						// proceeds.
						if (CashlessDevice != null && !MdbReady)
						{
						    try
						    {
						        ResetMDB();
						    }
						    catch (Exception e)
						    {
						        _log.Error("Failed to reset MDB " + e.Message, e);
						    }
						}
					    try
						{
							_parent.OnPaymentDeviceEnableEvent(
								new DeviceEnableEventArgs(DeviceType.Credit, DeviceEnableState.Enabled));
						}
						catch (Exception e)
						{
							_log.Error("Failed sending credit reader device enable event", e);
						}

						BCreditCardPaymentEnabled = true;
						// The comparison is exact and case-sensitive; a null modifier means no
						// auth-on-demand.
						BCreditCardAuthOnDemand = modifier != null && modifier.Equals("AUTH_ON_DEMAND");
						// Each credit-card enable starts with age verification off.
						_parent.CreditCard.DoingAgeVerification = false;
						break;
					}
				case "PAYMENT_TYPE_SMS":
					{
						if (_sms != null)
						{
							_sms.Enable();
						}
						break;
					}
				case "PAYMENT_TYPE_NFC":
					{
						if (_nfc != null)
						{
							_nfc.Enable();
						}
						break;
					}
				default:
					{
						_log.Info("Enable unknown pay type " + paymentType);
						break;
					}
			}
		}

		public void DisablePaymentDevice()
		{
			_log.Info("DisablePaymentDevice().");

			// The flags are cleared first so the state reads disabled even if a later step throws.
			_bCashPaymentEnabled = false;
			BCreditCardPaymentEnabled = false;
			BCreditCardAuthOnDemand = false;

		    try
		    {
		        // Each event is raised in its own try, so a failure on the cash event does not
		        // skip the credit event.
		        try
		        {
		            _parent.OnPaymentDeviceEnableEvent(
		                new DeviceEnableEventArgs(DeviceType.Cash, DeviceEnableState.Disabled));
		        }
		        catch (Exception e)
		        {
		            _log.Error("Failed on sending cash device enable event", e);
		        }

		        try
		        {
		            _parent.OnPaymentDeviceEnableEvent(
		                new DeviceEnableEventArgs(DeviceType.Credit, DeviceEnableState.Disabled));
		        }
		        catch (Exception e)
		        {
		            _log.Error("Failed on sending credit device enable event", e);
		        }

				if (_bUsingAlternativePaymentTechnologies)
				{
					if (_sms != null)
					{
						_log.Info("Disable SMS device");
						_sms.Disable();
					}
					if (_nfc != null)
					{
						_log.Info("Disable NFC device");
						_nfc.Disable();
					}
				}

		        if (BHasBillCoin && _pi != null)
		        {
		            _pi.DisableAllAcceptors();
		            _log.Info("pi.DisableAllAcceptors()");
		        }

		    }
		    catch (Exception e)
		    {
		        _log.Error("Error while trying to disable payment device", e);
		    }
        }
		/// <summary>
		/// Pays out the whole current Balance unless the vend manager reports a vend in progress.
		/// </summary>
		public void DoRefund()
		{
			_log.Info("DoRefund()");

			if (!_parent.VendManager.Vending)
			{
				_log.Info("Not vending. Pay Refund");
				try
				{
					Payout(Balance);
				}
				catch (Exception ex)
				{
					_log.Error("Failed to pay out " + Balance, ex);
				}
			}
			else
			{
				_log.Info("Vend In Progress. Do not refund");
			}
		}

	    /// <summary>
	    /// If completing the session throws, the reader is marked not ready and disabled. The next
	    /// credit-card enable then runs ResetMDB again.
	    /// </summary>
	    public void EndCashlessSession()
	    {
	        try
	        {
	            CashlessDevice.SessionComplete();
            }
	        catch (Exception ex)
	        {
	            MdbReady = false;
	            _log.Error("Failed to complete cashless session" + ex.Message, ex);
	            DisableCashless();
	        }
	    }
	    private void DisableCashless()
	    {
	        try
	        {
	            CashlessDevice.Disable();
	        }
	        catch (Exception ex)
	        {
	            _log.Error("Failed to disable cashless" + ex.Message, ex);
	        }
	    }

        #region Cashless Event Handler
        // Handle events from the Cashless device
        private void CashlessDeviceEvent(Object o, CashlessEventArgs e)
        {
            // A LinkInfo value marks an interface reset notice, which is only logged; no response
            // is processed.
            if (e.LinkInfo.HasValue)
            {
                _log.Debug("Cashless MDB interface has RESET");
                return;
            }

            switch (e.Response)
            {
                case Cashless.Response.BeginSession:
                    // With SimulateSwipe on, a session start is turned into card-processing events
                    // instead of only recording funds.
                    if (_parent.MachineSettings.SimulateSwipe) BeginSessionFakeSwipe(e);
                    else BeginSession(e);
                    break;
                case Cashless.Response.VendApproved:
                    _log.Info("Got VEND_APPROVED");
                    _vendApproved = true;
                    _vendCompleteEvent.Set();
                    break;
                case Cashless.Response.VendDenied:
                    _log.Info("Got VEND_DENIED");
                    _vendApproved = false;
                    _vendCompleteEvent.Set();
                    break;
                case Cashless.Response.SessionCancelRequest:
                    // A cancel request is honored only when no vend is in progress, so an approved
                    // vend is not cut off mid-dispense.
                    if (!CashlessDevice.IsVend())
                    {
                        _log.Debug("Ending cashless session on request from cashless device (not vending)");
                        CashlessDevice.SessionComplete();
                    }
                    else _log.Debug("Not cancelling session... not idle.");
                    break;
                case Cashless.Response.EndSession:
                    // Treated as a denial so a waiting VendRequest returns false instead of timing
                    // out.
                    _log.Info("Got EndSession rather than Approved/Denied (Nayax?)");
                    _vendApproved = false;
                    _vendCompleteEvent.Set();
                    break;
                case Cashless.Response.JustReset:
                    // Only a JustReset answering a RESET command during an idle session or a vend
                    // marks the reader not ready.
                    if (e.Command == (byte)(int)Cashless.Command.RESET &&
                        (CashlessDevice.IsSessionIdle() || CashlessDevice.IsVend()))
                        MdbReady = false;
                    break;
                default:
                    _log.Info("UnHandled CashlessEvent Response = " + e.Response);
                    break;
            }
        }

        /// <summary>
        /// Emulates card events from a session start when credit-card payment is enabled. Approval
        /// follows when the funds category is Undetermined or funds cover NetTotalPrice, so 5.00
        /// against 3.50 is approved and 2.00 against 3.50 is declined. If credit-card payment is
        /// not enabled, the session is ended.
        /// </summary>
        private void BeginSessionFakeSwipe(CashlessEventArgs e)
        {
            _log.Info("Got BEGIN_SESSION");
            _vendApproved = false;

            if (BCreditCardPaymentEnabled)
            {
                _log.DebugFormat("Cashless swipe: approved for ${0:C} Category: {1}", e.FundsAvailable.Funds,
                    e.FundsAvailable.Category);

                _parent.ShoppingCart.PaymentMethod = PaymentMethodEnums.PRIVATE_DEBIT_CARD;
                _parent.CreditCard.OnCardProcessingEvent(CardEventId.CARD_INSERTED);
                _parent.CreditCard.OnCardProcessingEvent(CardEventId.CARD_PROCESSING);

                if (e.FundsAvailable.Category == FundsAvailable.CategoryType.Undetermined
                    || e.FundsAvailable.Funds >= _parent.ShoppingCart.NetTotalPrice)
                    _parent.CreditCard.OnCardProcessingEvent(CardEventId.CARD_APPROVED);
                else _parent.CreditCard.OnCardProcessingEvent(CardEventId.CARD_DECLINED);
            }
            else
            {
                _log.DebugFormat("IGNORE cashless swipe: approved for ${0:C}", e.FundsAvailable.Funds);
                EndCashlessSession();
            }
        }

        /// <summary>
        /// Records the session funds and marks the reader ready; approval arrives later through
        /// VendRequest.
        /// </summary>
        private void BeginSession(CashlessEventArgs e)
        {
            _parent.ShoppingCart.PaymentMethod = PaymentMethodEnums.PRIVATE_DEBIT_CARD;
            CashlessBalance = e.FundsAvailable.Funds;
            MdbReady = true;
        }
        #endregion
        #region Payment Service Event Handlers
		private void pi_OnCoinReturn()
		{
			_log.Info("User requested refund");
			// A coin-return request is refused while a vend is in progress, through DoRefund's
			// check.
			DoRefund();
		}

		private void pi_PayoutStatus(PayoutEventArgs e)
		{
			_log.InfoFormat("PayoutStatus {0} {1} {2}", e.EventType, e.UnpaidBalance, e.ExceptionMessage);
			if (PayoutStatus != null)
			{
				PayoutStatus(e);
			}
		}

		private void pi_CreditBalanceChanged(CreditBalanceChangedEventArgs e)
		{
			_log.Info("pi_CreditBalanceChanged()");

			// Paylink reports the total credit, so Balance is replaced, not incremented;
			// AmountInserted is only the latest insertion.
			this.Balance = e.Balance;
            
            _log.Info(string.Format("Cash Inserted: {0:C} Credit Balance = {1:C}", (double)e.AmountInserted / 100.0,
                (double)e.Balance / 100.0));

			_parent.GuiManager.Gui.HandleCreditBalanceChanged(e.Balance, e.AmountInserted);
        }

        #endregion
        /// <summary>
        /// Runs on a timer thread after StartMultiVendTimer. It vends, then pays change or refunds
        /// cash, or ends the card session, and finally reports VEND_SUCCESS or VEND_FAILURE to the
        /// GUI. Exceptions are logged, so one failure can leave the GUI without a result.
        /// </summary>
        private void startVendTimer_Elapsed(System.Object owner)
        {
            _log.Debug("startVendTimer_Elapsed()");
            try
            {
                // Keep track of credit balance from PayLink (etc) as a reference. 
                // Vend() will use NetPrice and attempt to reconcile if short.
                this._parent.ShoppingCart.CashBalance = (decimal) this.Balance/100M;

                // Process vend
                bool vendSuccess = Vend();

                // Convert.ToBoolean(null) yields false, so a missing setting means false; the
                // value is only logged.
                var camOn = Convert.ToBoolean(_parent.CustomMachineSettings.FetchSettingByKey("bCamOnVend", null));
                _log.Info("cam on" + camOn);
                if (vendSuccess)
                {
                    // Dispense change
                    if (BHasBillCoin && Balance!=0 && this._parent.ShoppingCart.PaymentMethod == PaymentMethodEnums.CASH)
                    {
                        _log.Info("Successful Vend - Pay Change?");
                        // Net total in pennies, truncated by ToInt32, so 3.50 becomes 350.
                        int ammountToDebit = Decimal.ToInt32(_parent.ShoppingCart.NetTotalPrice*100);
                        if (BHasBillCoin && Balance != 0)
                        {
                            try
                            {
                                DebitCreditBalance(ammountToDebit);
                            }
                            catch (Exception e)
                            {
                                _log.Error("Failed to debit credit balance " + ammountToDebit + " for vended items: " + e.Message, e);
                            }
                        }

                        // DebitCreditBalance does not set Balance itself. This value is whatever
                        // the last Paylink balance event reported, for example 500 inserted minus
                        // 350 debited gives 150 once that event has arrived.
                        int changeAmount = Balance;
                        _log.Info(String.Format("  NetTotal {0:C} balance after debit {1:C} ChangeAmount {2:C}",
                            ammountToDebit/100.0, Balance/100.0, changeAmount/100.0));
                        if (changeAmount > 0)
                        {
                            _log.Info(String.Format("  Yes. Attempt payout of {0:C}", changeAmount / 100.0));
                            _parent.GuiManager.Gui.NotifyPayingOut(changeAmount);
                            try
                            {
                                Payout(changeAmount);
                            }
                            catch(Exception e)
                            {
                                _log.Error("Failed to payout " + changeAmount, e);
                            }
                            _log.Info(String.Format("  Credit balance after payout: {0:C}", Balance / 100.0));
                        }
                        else
                        {
                            _log.Info("  No change to pay.");
                        }
                    }
                    else
                    {
                        _log.Info("Non cash transaction - no payout attempted");
                    }

					// The card session is ended after every vend so the reader returns to idle.
					if (_parent.ShoppingCart.PaymentMethod == PaymentMethodEnums.PRIVATE_DEBIT_CARD)
	                {
	                    EndCashlessSession();
	                }

                    _parent.GuiManager.Gui.ReportVendResult("VEND_SUCCESS");
                }
                else // Dispense all change
                {
                    // On failure, all inserted cash is returned for cash payments.
                    if (BHasBillCoin && this._parent.ShoppingCart.PaymentMethod == PaymentMethodEnums.CASH)
                    {
                        _log.Info("Vend failed. Refund:" + Balance);
                        _parent.GuiManager.Gui.NotifyPayingOut(Balance);
                        try
                        {
                            Payout(Balance);
                        }
                        catch (Exception e)
                        {
                            _log.Error("Failed to payout " + Balance, e);
                        }
                    }
                    else
                    {
                        _log.Info("Non cash transaction - no payout");
                    }
                    // Typically would reverse a card transaction here but its too late. 
                    // The final vend result was already sent to GUI

                    if (_parent.ShoppingCart.PaymentMethod == PaymentMethodEnums.PRIVATE_DEBIT_CARD)
                    {
                        EndCashlessSession();
                    }
                    _parent.GuiManager.Gui.ReportVendResult("VEND_FAILURE");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed on timer " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads Paylink's balance in pennies and converts it, so 275 becomes 2.75; it needs _pi,
        /// which exists only with bill/coin.
        /// </summary>
        public decimal CreditBalance()
        {
          return (decimal)this._pi.CreditBalance() / 100M;
        }

        /// <summary>
        /// Accepts one or two characters; a non-hex string throws a FormatException from
        /// byte.Parse.
        /// </summary>
        private static byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
            {
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            }
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }
        #region IClearJam Members

        public void ClearJam()
        {
            // Forwards to Paylink, so it needs the bill/coin device to have been created.
            _pi.ClearJam();
        }

        #endregion

        public void ResetMDB()
        {
            // Cleared first so that if Init or Enable throws, MdbReady stays false and the enable
            // path retries later.
            MdbReady=false;
            CashlessDevice.Init();
            CashlessDevice.Enable();
            MdbReady = true;
        }

        /// <summary>
        /// Cashless works in USD cents - needs to be same value as what is in the product record. 
        /// GUI must ensure it is in USD cents. Otherwise do a conversion here. 
        /// </summary>
        public bool CheckoutByItem()
        {
            // A non-null device alone is not enough; the cart must also be set to debit-card
            // payment, which BeginSession does.
            return CashlessDevice != null && _parent.ShoppingCart.PaymentMethod == PaymentMethodEnums.PRIVATE_DEBIT_CARD;
        }


        // return true if vend is approved
        public bool VendRequest(ProductRecord productRecord, int vendRequestToutMsec)
        {
            // A free item is approved without contacting the reader. If the session is not idle,
            // such as mid-vend or with no session, the request is refused.
            if (productRecord.Price <= 0) return true;
            if (!CashlessDevice.IsSessionIdle()) return false;

            // Clears any leftover signal so an earlier approve/deny cannot satisfy this wait.
            _vendCompleteEvent.Reset();
            var start = DateTime.Now;

            try
            {
                CashlessDevice.VendRequest(productRecord.Price, Convert.ToUInt16(productRecord.CoilNumber));
            }
            catch (Exception ex)
            {
                _log.Error("VendRequest failed " + ex.Message, ex);
                // If sending fails, the session is ended when one is active. The method still
                // waits, and an end-session or deny event then returns false.
                if (CashlessDevice.IsSessionIdle() || CashlessDevice.IsVend()) EndCashlessSession();
            }

            // Waits only for the time left in the budget: 5000 ms with 1200 ms spent waits 3800
            // ms, and a spent budget waits 0. Without a signal it throws TimeoutException.
            var timeout = (int) Math.Max(0, vendRequestToutMsec - (DateTime.Now - start).TotalMilliseconds);
            if (!_vendCompleteEvent.WaitOne(timeout))
                throw new TimeoutException("Never received approve/deny for vend request");
            return _vendApproved;
        }

        public void VendComplete(bool vendSuccess, ProductRecord productRecord, int vendCompleteToutMsec)
        {
            _log.Debug("Cashless VendComplete()");
            // Free items skipped VendRequest, so there is nothing to report to the reader.
            if (productRecord.Price <= 0) return;

            try
            {
                if (vendSuccess) CashlessDevice.VendSuccess(Convert.ToUInt16(productRecord.CoilNumber));
                else CashlessDevice.VendFailure();
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Failed to convey Vend{0} {1}",
                    vendSuccess ? "Success" : "Failure", ex.Message), ex);
                EndCashlessSession();
            }
        }

        public bool InCashlessMDBSession()
        {
            // Counts an idle session as well as an active vend.
            if (CashlessDevice == null) return false;
            return CashlessDevice.IsSessionIdle() || CashlessDevice.IsVend();
        }

        public bool InCashlessVend()
        {
            if (CashlessDevice == null) return false;
            return CashlessDevice.IsVend();
        }
    }
}
