/*
 * Bridges a money-handling driver to the vend system, keeping a customer credit balance in minor
 * units (pence or cents). The constructor picks the Linux or Windows driver and starts a thread
 * that keeps retrying to open the device. Once the device is open, that thread records the
 * driver's running totals as baselines. Enable may arrive before or after the open finishes;
 * whichever happens second enables the interface and starts the 100 ms poll timer. Each poll turns
 * growth in the driver's cumulative value-in counter into new credit, then drains the driver's
 * event queue. Payout, debit and reset change the same balance under _creditBalanceCrit and raise
 * OnCreditBalanceChanged.
 */
using System;
using System.Timers;
using GARVIDEX.TSV.HardwareInterfaces;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareInterfaces.PI;
using GARVIDEX.TSV.DatabaseComponents;
using log4net;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
	//The Paylink class implements the IPaylink interface. This class serves as the interface to the Paylink hardware driver
	//and provides a common interface for the other software components of the vend system.
	//This Paylink class has responsiblilty for:
	//- Monitoring the PayLink interface event queue for new events and reporting them as notifications.
	//- Monitoring cash insertion, by polling the _paylinkDriver and reporting changes to the rest of the software
	//  via the OnCreditBalanceChanged event.
	//- Maintaining an accumulator for cash that has been inserted during a vending session.

	public class Paylink : IPaylink
	{
		#region IPaylink implementation
		/// <summary>
		/// Raised with the new balance and the change in minor units: positive for inserted cash,
		/// negative for money paid out, zero for debits and resets.
		/// </summary>
		public event CreditBalanceChangedHandler OnCreditBalanceChanged;

        /// <summary>
        /// The empty accessors discard every handler, so subscribing here never results in a
        /// callback from this class.
        /// </summary>
        public event SwitchStateChangedHandler OnSwitchStateChanged
        {
            add { }
            remove { }
        }

		public event PayoutStatusHandler OnPayoutStatus;

		public event CoinReturnHandler OnCoinReturn;
        #endregion

		#region private methods
		/// <summary>
		/// Amounts are in minor units and are divided by 100 only for logging, so 250 logs as 2.50
		/// in the current culture's currency format.
		/// </summary>
		private void InvokeOnCreditBalanceChangedHandler(int creditBalance, int inserted)
		{
			if (OnCreditBalanceChanged != null) {
				Log.Info (String.Format ("Invoking OnCashInserted, creditBalance: {0:C} (just) inserted: {1:C}", creditBalance/100.0, inserted/100.0));
				OnCreditBalanceChanged (new CreditBalanceChangedEventArgs(creditBalance, inserted, false));
			}
		}

		private void InvokeOnPayoutStatus(PayoutEventArgs e)
		{
			if (OnPayoutStatus != null) {
				OnPayoutStatus (e);
			}
		}
		/// <summary>
		/// Returns null for driver codes with no entry in _lookupEvent; the poll handler then only
		/// logs such events.
		/// </summary>
		private VMSEventType? MapToVmsEvent(Event.Code eventCode)
		{
			return !_lookupEvent.ContainsKey (eventCode) ? null : (VMSEventType?)_lookupEvent [eventCode];
		}

		#endregion


        /// <summary>
        /// Guards _creditBalance, _lastValueIn and _currentValueIn. When both locks are needed it
        /// is always taken before the _paylinkDriver lock, which keeps one lock order across the
        /// poll handler and Payout2.
        /// </summary>
        private readonly object _creditBalanceCrit = new object();
        private readonly bool[] _switchStateOpen = new bool[8];
		/// <summary>
		/// Driver's cumulative value received at the previous poll, first read when the device
		/// opens; only increases beyond it become credit.
		/// </summary>
		private int _lastValueIn;
        private int _currentValueIn;
        private int _creditBalance;
        /// <summary>
        /// Cumulative paid-out reading taken at open; only logged.
        /// </summary>
        private int _totalPayout;
        /// <summary>
        /// _deviceOpened and _enableRequested are both read and written under the _paylinkDriver
        /// lock, forming the handshake between InitDevice and Enable.
        /// </summary>
        private bool _deviceOpened;
        private bool _enableRequested;

        /// <summary>
        /// Fires on thread-pool threads. Its Elapsed handler and interval are attached in
        /// InitDevice, so starting it before the open finishes would poll nothing.
        /// </summary>
        private readonly System.Timers.Timer _pollTimer = new System.Timers.Timer();
		public readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly TSVMgr _tsv;

	    /// <summary>
	    /// Maps driver event codes to notification types reported by the poll handler. Coin return
	    /// is absent because the poll handler raises OnCoinReturn for it instead.
	    /// </summary>
	    private readonly Dictionary<Event.Code, VMSEventType> _lookupEvent = new Dictionary<Event.Code, VMSEventType>
	    {
	        {Event.Code.IMHEI_OVERFLOW, VMSEventType.BC_OVERFLOW},
	        // COIN
	        {Event.Code.IMHEI_COIN_F_FAULT, VMSEventType.BC_COIN_UNIT_REPORTED_FAULT},
	        {Event.Code.IMHEI_COIN_F_TIMEOUT, VMSEventType.BC_COIN_UNIT_TIMEOUT},
	        {Event.Code.IMHEI_COIN_F_SELFTEST, VMSEventType.BC_COIN_SELF_TEST_REFUSED},
	        
            {Event.Code.IMHEI_COIN_REJECT, VMSEventType.BC_COIN_REJECT_COIN},
	        
            {Event.Code.IMHEI_COIN_INHIBITED, VMSEventType.BC_COIN_INHIBITED_COIN},
	        
            {Event.Code.IMHEI_COIN_FRAUD, VMSEventType.BC_COIN_FRAUD_ATTEMPT},
	        {Event.Code.IMHEI_COIN_JAM, VMSEventType.BC_COIN_ACCEPTOR_JAM},
            {Event.Code.IMHEI_COIN_SORTER_JAM , VMSEventType.BC_COIN_SORTER_JAM},
	        {Event.Code.IMHEI_COIN_F_OTHER, VMSEventType.BC_COIN_INTERNAL_PROBLEM},
	        {Event.Code.IMHEI_COIN_UNSPEC_EVENT, VMSEventType.BC_COIN_UNCLASSIFIED_EVENT},


	        // NOTE
            {Event.Code.IMHEI_NOTE_F_FAULT, VMSEventType.BC_NOTE_UNIT_REPORTED_FAULT},
            {Event.Code.IMHEI_NOTE_F_TIMEOUT, VMSEventType.BC_NOTE_UNIT_TIMEOUT},
            {Event.Code.IMHEI_NOTE_F_SELFTEST, VMSEventType.BC_NOTE_SELF_TEST_REFUSED},
	        {Event.Code.IMHEI_NOTE_REJECT, VMSEventType.BC_NOTE_REJECT_NOTE},
	        {Event.Code.IMHEI_NOTE_INHIBITED, VMSEventType.BC_NOTE_INHIBITED_NOTE},
	        {Event.Code.IMHEI_NOTE_MISREAD, VMSEventType.BC_NOTE_NOTE_MISREAD},
	        {Event.Code.IMHEI_NOTE_FRAUD, VMSEventType.BC_NOTE_FRAUD_ATTEMPT},
	        {Event.Code.IMHEI_NOTE_JAM, VMSEventType.BC_NOTE_ACCEPTOR_JAM},
	        {Event.Code.IMHEI_NOTE_RETURNED, VMSEventType.BC_NOTE_NOTE_RETURNED},
	        {Event.Code.IMHEI_NOTE_STACKER_PROBLEM, VMSEventType.BC_NOTE_STACKER_PROBLEM},
	        {Event.Code.IMHEI_NOTE_F_OTHER, VMSEventType.BC_NOTE_INTERNAL_ERROR},
	        {Event.Code.IMHEI_NOTE_UNSPEC_EVENT, VMSEventType.BC_NOTE_UNCLASSIFIED_EVENT},

	        // DISP

	        {Event.Code.IMHEI_DISP_F_FAULT, VMSEventType.BC_COIN_DISPENSER_REPORTED_FAULT},
            {Event.Code.IMHEI_DISP_F_TIMEOUT, VMSEventType.BC_COIN_DISPENSER_TIMEOUT},
            {Event.Code.IMHEI_DISP_F_SELFTEST, VMSEventType.BC_COIN_DISPENSER_SELF_TEST_REFUSED},
            {Event.Code.IMHEI_DISP_FRAUD, VMSEventType.BC_COIN_DISPENSER_FRAUD_ATTEMPT},
            {Event.Code.IMHEI_MODE_CHANGE, VMSEventType.BC_COIN_DISPENSER_UPDATE}
	    };

		/// <summary>
		/// Platform matching ignores case; any other string throws before the init thread starts.
		/// The constructor returns without waiting for the device to open.
		/// </summary>
		public Paylink(TSVMgr tsv, string platform)
		{
			Log.Info ("Paylink Interface Constructor");
		    switch (platform.ToLower())
		    {
		        case "linux":
                    _paylinkDriver = new PaylinkLinuxDriver(); 
		        break;

		        case "windows":
                    _paylinkDriver = new PaylinkWindowsDriver(); 
		        break;

		        default:
                    throw new NotSupportedException("Unsupported platform: " + platform);
		    }

            ThreadStart initDeviceThreadStart = InitDevice;
            Thread initDeviceThread = new Thread(initDeviceThreadStart);
            initDeviceThread.SetApartmentState(ApartmentState.STA);
		    initDeviceThread.Start();

			_tsv = tsv;
		}

        /// <summary>
        /// Blocks until OpenMHE returns 0, retrying every 30 seconds and logging each error code
        /// with a description. Any exception ends the thread after logging, leaving _deviceOpened
        /// false, so Enable will never start polling.
        /// </summary>
        private void InitDevice()
        {
            try
            {
                // init acceptors
                int rc;
                lock (_paylinkDriver)
                    rc = _paylinkDriver.OpenMHE();

                while (rc != 0)
                {
                    Log.Error("MHE Open Error: " + rc);
                    switch (rc)
                    {
                        case 0x0014: Log.Error("  The system cannot find the device specified."); break;
                        case 0x0015: Log.Error("  The device is not ready."); break;
                        case 0x000D: Log.Error("  The DLL, application or device are at incompatible revision levels."); break;
                        case 0x001F: Log.Error("  Driver program not running. or No PCI card in system."); break;
                        case 0x0AA: Log.Error("  The USB link is in use."); break;
                        case 0x48F: Log.Error("  The device is not connected."); break;
                        default: Log.Error("  Unknown Error Code[" + rc + "]"); break;
                    }

                    Thread.Sleep(30000);
                    lock (_paylinkDriver)
                        rc = _paylinkDriver.OpenMHE();
                }
                Log.Info("MHE device opened successfully");

                // Baseline for the poll handler: if the driver reports 12000 here and 12100 on a
                // later tick, only 100 is credited, so value received before startup never becomes
                // credit.
                _lastValueIn = _paylinkDriver.CurrentValue();
                Log.Info(string.Format("Total Received: {0:C}", _lastValueIn / 100.0));

                _totalPayout = _paylinkDriver.CurrentPaid();
                Log.Info(string.Format("Total Paid out: {0:C}", _totalPayout / 100.0));

                _pollTimer.Elapsed += pollTimer_Elapsed;
                _pollTimer.Interval = 100; // ms
                // All eight switch flags start as open.
                for (int i = 0; i < 8; i++) _switchStateOpen[i] = true; // initialize to open (not in use)

                // Setting _deviceOpened and checking _enableRequested under the same lock that
                // Enable uses ensures an Enable call made during the open is never lost.
                lock (_paylinkDriver)
                {
                    _deviceOpened = true;
                    if (_enableRequested)
                    {
                        _paylinkDriver.EnableInterface();
                        _pollTimer.Enabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Crashed attempting to initialize Paylink", ex);
            }
            
        }
   
		/// <summary>
		/// Records the request; if the device is still opening, InitDevice performs the enable when
		/// it finishes.
		/// </summary>
		public void Enable () 
		{		
			Log.Info ("Enabling Paylink Interface");
			lock (_paylinkDriver) {
				_enableRequested = true;
				if (_deviceOpened) {
					_paylinkDriver.EnableInterface();
					_pollTimer.Enabled = true;
				}
			}
		}
		
		/// <summary>
		/// The timer is stopped before the driver lock is taken, so no new ticks start.
		/// DisableInterface is called whether or not the device has opened, then the method waits
		/// 200 ms before returning.
		/// </summary>
		public void Disable () 
		{
			Log.Info ("Disabling Paylink Interface");
		    _pollTimer.Enabled = false;
			lock (_paylinkDriver) {
				_enableRequested = false;
				_paylinkDriver.DisableInterface();
			}

            Thread.Sleep(200);
			Log.Info ("Disabling Paylink Interface......");
		}

		/// <summary>
		/// Discards both the paid amount and the status that Payout2 reports.
		/// </summary>
		public void Payout(int amount)
		{
			int paidOut;
			Payout2(amount, out paidOut);
		}
		
		/// <summary>
		/// Delegates to the vending component only when it implements IClearJam; otherwise it just
		/// logs.
		/// </summary>
		public void ClearJam()
		{
			if (_tsv != null && _tsv.VendManager.Vmc is IClearJam) {
				(_tsv.VendManager.Vmc as IClearJam).ClearJam();
			} else {
				Log.Error (@"The current vending component does not support the ClearJam operation.");
			}
		}
		
		/// <summary>
		/// Throws when amount exceeds the balance, leaving the balance unchanged: with 150 held, a
		/// debit of 200 throws, while a debit of 100 leaves 50 and raises the event with inserted 0
		/// outside the lock.
		/// </summary>
		public void DebitCreditBalance(int amount)
		{
			lock (_creditBalanceCrit) {
				if(amount > _creditBalance)
				{
					string msg = string.Format("Insufficient funds {0:C} to cover debit of {1:C}", _creditBalance/100.0, amount/100.0);
					Log.Error ("PaylinkInterface.DebitBalance error: " + msg);
					throw new Exception(msg);
				}

				_creditBalance -= amount;
				Log.Info (string.Format("Debited credit balance by {0:C} for item(s) sold", amount/100.0));
			}
			
			InvokeOnCreditBalanceChangedHandler(_creditBalance, 0);
		}
		
		/// <summary>
		/// The request is first clamped to the balance. The amount actually paid is measured as the
		/// growth of the driver's cumulative paid counter across the payout. Example: balance 300,
		/// request 500, so 300 is requested; if 200 is dispensed, the balance drops to 100, the
		/// change event carries -200, the fail event carries 100, and "Owe customer 100" is
		/// reported.
		/// </summary>
		public PAY_STATUS Payout2 (int amount, out int paidOut)
		{		
			InvokeOnPayoutStatus(new PayoutEventArgs(PayoutEvent.PAYOUT_START, "Starting payout of "+amount+" units", amount));
			int paidAmt;
		    PAY_STATUS status;
		    int currPaid;
		    lock (_creditBalanceCrit) {
				if(amount > _creditBalance)
				{
					Log.ErrorFormat("Requested to payout {0:C} but there is only {1:C} in the customer's credit balance", amount/100.0, _creditBalance/100.0);
					amount = _creditBalance;
				}
				
				Log.Info (string.Format("Paying Out: {0:C}", amount/100.0));
				currPaid = _paylinkDriver.CurrentPaid();
				lock (_paylinkDriver) {
					_paylinkDriver.PayOut (amount);
				    // Polls every 200 ms while the payout is ongoing, holding both locks, so poll
				    // ticks and other driver calls wait for the whole payout.
				    while ((status = _paylinkDriver.LastPayStatus()) == PAY_STATUS.PAY_ONGOING) {
						Thread.Sleep(200);
						Log.Info("Waiting for payout to complete...");
					}
					paidAmt = _paylinkDriver.CurrentPaid() - currPaid;
				}
				if (status != PAY_STATUS.PAY_FINISHED) {
					Log.Error ("Payout failed: " + status + " actually paid: " + paidAmt);
				}
				else {
					Log.Info ("Payout completed OK, paid " + paidAmt + " out of " + amount + " requested");
				}
				// Only the amount actually paid is removed, so any undispensed part stays as
				// credit.
				_creditBalance -= paidAmt;
				paidOut = paidAmt;
			}

            // When nothing was paid, no balance-change event is raised.
            if (paidOut != 0) InvokeOnCreditBalanceChangedHandler(_creditBalance, -1*paidAmt);

            var payoutStatus = amount - paidOut;
            if (payoutStatus != 0)
                InvokeOnPayoutStatus(new PayoutEventArgs(PayoutEvent.PAYOUT_COMPLETE_FAIL,"Payout was not successful", amount - paidAmt));
            else
                InvokeOnPayoutStatus(new PayoutEventArgs(PayoutEvent.PAYOUT_COMPLETE_SUCCESS, "Payout was successful", amount - paidAmt));

            // The comparison uses the clamped amount, so a request above the balance that pays out
            // the whole balance is not reported as owed.
            if (paidOut != amount)
                _tsv.Notification.ReportEvent(VMSEventType.BC_PAYOUT_FAILED, VMSEventData.DIAGNOSTIC,
                                        "Owe customer " + (amount - paidOut)); 

		    return status;
		}
		
		/// <summary>
		/// Returns the balance without taking _creditBalanceCrit.
		/// </summary>
		public int CreditBalance()
		{
			return _creditBalance;
		}
		
		/// <summary>
		/// changeReturned is the negated balance, so any nonzero balance is logged as abandoned
		/// credit: a balance of 250 logs a reset to 0 with a plug value of -2.50. The change event
		/// is raised even when the balance was already zero.
		/// </summary>
		public void ResetCreditBalance()
		{
			int changeReturned;
			lock (_creditBalanceCrit) {
				changeReturned = -1 * _creditBalance;		
				_creditBalance = 0;
				string abandonedOrReturned = changeReturned < 0 ? "Abandoned credit" : "Credit";
				string str = abandonedOrReturned +" balance reset to: {0:C}, plug value: {1:C}";
				string msg = string.Format(str,_creditBalance/100.0, changeReturned/100.0);
				Log.Info (msg);					
			}
			InvokeOnCreditBalanceChangedHandler(_creditBalance, 0);
		}

		public void SetOutput(int output, bool enabled)
		{
			lock (_paylinkDriver) {
				if (enabled)
					_paylinkDriver.IndicatorOn(output);
				else
					_paylinkDriver.IndicatorOff (output);
			}
		}
		
		public void DisableAllAcceptors()
		{			
			lock (_paylinkDriver) {
				_paylinkDriver.GarvidexInhibitAcceptors ();
			}
				
		}
		
		public void EnableAllAcceptors()
		{		
			lock (_paylinkDriver) {
				_paylinkDriver.GarvidexUninhibitAcceptors ();
			}
			
		}
		
		/// <summary>
		/// Only logs the driver's available value; nothing is returned to the caller.
		/// </summary>
		public void GetAvailableValue()
		{
			int available;
			lock (_paylinkDriver) {
				available = _paylinkDriver.AvailableValue();
			}
			Log.Info (string.Format ("Available = {0:C}", available/100.0));
		}
		
		/// <summary>
		/// Assigned once in the constructor and used as the lock for every driver call, serialising
		/// the init thread, timer ticks and public callers.
		/// </summary>
		private readonly IPaylinkDriver _paylinkDriver;
		
		#region Poll Timer Elapsed
		// Polling for events one at a time to process in a the timer elapse thread 
		private void pollTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Overlapping timer ticks serialise on these locks. The counter read and the baseline
			// update happen under _creditBalanceCrit so they move together: last 12000 and current
			// 12150 give inserted 150, and the balance grows by 150.
			try {
				bool newMoneyIn = false;
				int currentlyInserted=0;

			    lock (_creditBalanceCrit)
			    {
			        lock (_paylinkDriver)
			            _currentValueIn = _paylinkDriver.CurrentValue();
			        if (_currentValueIn != _lastValueIn)
			        {
			            currentlyInserted = _currentValueIn - _lastValueIn;
			            _lastValueIn = _currentValueIn;
			            _creditBalance += currentlyInserted;
			            newMoneyIn = true;
			        }
			    }

			    if(newMoneyIn){
				    InvokeOnCreditBalanceChangedHandler(_creditBalance, currentlyInserted);
			    }

                // Drains the queue until NextEvent returns IMHEI_NULL, taking the driver lock per
                // event so other callers can interleave between events.
                Event.Code eventCode;
                EventDetailBlock blk;
                do
                {
                    lock (_paylinkDriver)
                        eventCode = (Event.Code)_paylinkDriver.NextEvent(out blk);
                    switch (eventCode)
                    {
                        case Event.Code.IMHEI_NULL: break;
                        case Event.Code.IMHEI_COIN_COIN_RETURN:
                            Log.Info("Coin return event");
                            if (OnCoinReturn != null)
                                OnCoinReturn();
                            break;
                        default:
                            string name;
                            try
                            {
                                name = eventCode.ToString();
                            }
                            catch (Exception)
                            {
                                // The fallback name uses the raw code from the detail block, in
                                // hex.
                                name = "Unknown event: 0x" + blk.EventCode.ToString("X");
                            }
                            Log.Info("Paylink Event Code [" + name + "]");
                            var mapd = MapToVmsEvent(eventCode);
                            // Mapped events are reported as diagnostics, with the notification
                            // type's name as the text.
                            if (mapd != null) _tsv.Notification.ReportEvent(mapd.Value, VMSEventData.DIAGNOSTIC, mapd.ToString());
                            break;
                    }
                } while (eventCode != Event.Code.IMHEI_NULL);
            }
		    catch (Exception ex) { Log.Error("Caught Exception in pollTimer_Elapsed: ", ex);}
         }
 		#endregion
    }
}
