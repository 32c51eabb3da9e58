/*
 * Authorizes and settles credit card charges through a TransFirst web-service client.
 * Certification or production mode, timeout and merchant credentials come from machine settings at
 * construction. AuthorizeCreditCardCharge sends the card's track 2 data and maps the gateway's
 * response class to a ProcessCreditCardResponse. It logs approved authorizations as card
 * transactions and voids the authorization after several kinds of decline. SettleCreditCardAmount
 * queues a settle request using the approval's transaction ID and the logged tranId. With DummyCc
 * set, authorization waits three seconds and succeeds, and settlement waits three seconds and
 * returns, and neither contacts the gateway.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents {
  public class TransFirst : ICCProcessor {
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    private readonly TSVMgr _tsv;
    private readonly WSTransFirst.IWsTransFirst _tf;
    /// <summary>
    /// Matches a track 2 prefix: one start character from :;&lt;=&gt;?, 12 to 19 digits, an = or D
    /// separator, then four digits.
    /// </summary>
    private Regex _matchTrack2 = new Regex(@"^[:;<=>?]\d{12,19}[=D]\d{4}");

    public TransFirst(TSVMgr parent) {
      log4net.Config.XmlConfigurator.Configure();
      _log.Debug("::TransFirst()");
      _tsv = parent;
      string merchantGatewayId, merchantRegistrationKey;
      // The gateway ID and registration key are set on the client once here, and every later
      // gateway call uses them.
      _tsv.MachineSettings.FetchProcessorSettings(out merchantGatewayId, out merchantRegistrationKey);
      _tf = new WSTransFirst.WsTransFirst(
        parent.MachineSettings.CcProcessorMode == CCProcessorMode.Certification ? WSTransFirst.WsTransFirst.Mode.Certification : WSTransFirst.WsTransFirst.Mode.Production,
        _tsv.MachineSettings.CcProcessorTimeout
      ) {
        MerchantGatewayID = merchantGatewayId,
        MerchantRegistrationKey = merchantRegistrationKey
      };
    }

    /// <summary>
    /// Attempt to get authorization to charge a credit card
    /// </summary>
    /// <param name="ccDetails">Payment Details to be authorizedd</param>
    /// <param name="tranId">Set to the logged card transaction ID when the authorization is approved.</param>
    /// <param name="approveTimeout">Give the customer a little bit of time to find another card if theirs is declined</param>
    /// <returns>The authorization response.</returns>
    public ProcessCreditCardResponse AuthorizeCreditCardCharge(decimal totalPrice, CreditCardDetails ccDetails,
      ref int tranId, int approveTimeout, string billingZipCode = null, string cvv2 = null) {
      _log.Debug("Enter AuthorizeCreditCardCharge");
      if (ccDetails == null)
        _log.Error("CCDetails = null!");

      // The response is built before any branch, so every returned response carries a
      // CreditCardDetails built from ccDetails, along with the amount, zip and CVV2.
      var result = new ProcessCreditCardResponse {
        CcDetails = new CreditCardDetails(ccDetails),
        BillingZip = billingZipCode,
        Cvv2 = cvv2,
        Amount = totalPrice
      };

      if (_tsv.MachineSettings.DummyCc) {
        _log.Debug("AuthorizeCreditCard ignored (returning success) in DummyCC mode");
        // Fake card authorizations take a noticeable amount of time
        System.Threading.Thread.Sleep(3 * 1000);
        result.Result = ProcessCreditCardResultEnums.SUCCESS;
        return result;
      }

      if (MachineSettingsMgr.Vms2) {
        // On VMS2 machines the caller's tranId is reset to -1 before the gateway call. It stays -1
        // unless the authorization is approved and a card transaction is logged.
        tranId = -1;
      }

      // Starts as UNKNOWN_ERROR, so a gateway call that throws and the InvalidAmount response both
      // return that result.
      result.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;
      // Only the last four characters of the card number are kept for the card transaction record;
      // a card number shorter than four characters makes Substring throw.
      string tmpTrackSegment = ccDetails.CardNumber.Substring(ccDetails.CardNumber.Length - 4, 4);

      // Make the TransFirst API call
      string tranNr, messageOrErrorMsg;
      WSTransFirst.WsTransFirst.AuthRespClass authResponseCode;
      try {
        // The amount is sent in whole cents, so 12.34 becomes 1234; the cast drops any fraction of
        // a cent.
        authResponseCode = _tf.AuthorizeByTrack2((uint) (totalPrice*100), ccDetails.Track2, ccDetails.CardName, approveTimeout, billingZipCode, cvv2, out tranNr, out messageOrErrorMsg);
        _log.Debug("TransFirst " + authResponseCode);
      } catch (Exception ex) {
        _log.Error("Unexpected authorization error with TransFirst", ex);
        // Error has been reported to log
        return result;
      }

      switch (authResponseCode) {
        case WSTransFirst.WsTransFirst.AuthRespClass.Approved:
          result.TransactionId = tranNr;
        // A card transaction is logged only on approval, and its ID goes back through tranId for
        // later settlement.
        tranId = _tsv.Notification.AddCardTransaction(VMSTenderType.CREDIT_CARD, tmpTrackSegment, totalPrice, true, result.TransactionId);
          _log.Debug("Wrote APPROVED Card Auth Transaction to database");
          result.Result = ProcessCreditCardResultEnums.SUCCESS;
          break;
        // A plain decline is not voided, unlike the decline cases that follow.
        case WSTransFirst.WsTransFirst.AuthRespClass.Declined:
          result.Result = ProcessCreditCardResultEnums.DECLINED;
          break;
        case WSTransFirst.WsTransFirst.AuthRespClass.DeclinedPickup:
          // The transaction number from these declines is voided. A failed void is only logged and
          // leaves the DECLINED result unchanged.
          TryVoidAuth(tranNr);
          result.Result = ProcessCreditCardResultEnums.DECLINED;
          break;
        case WSTransFirst.WsTransFirst.AuthRespClass.DeclinedInsufficientFunds:
          TryVoidAuth(tranNr);
          result.Result = ProcessCreditCardResultEnums.DECLINED;
          break;
        case WSTransFirst.WsTransFirst.AuthRespClass.InvalidAmount:
          // No Result is set here, so the caller receives UNKNOWN_ERROR.
          _log.ErrorFormat("TransFirst considers authorization amount {0:C} is invalid", totalPrice);
          break;
        case WSTransFirst.WsTransFirst.AuthRespClass.ZipMatchFailed:
          _log.Debug("Failed authorization due to zip code");
          TryVoidAuth(tranNr);
          result.Result = ProcessCreditCardResultEnums.DECLINED;
          break;
        case WSTransFirst.WsTransFirst.AuthRespClass.Cvv2MatchFailed:
          _log.Debug("Failed authorization due to CVV2");
          TryVoidAuth(tranNr);
          result.Result = ProcessCreditCardResultEnums.DECLINED;
          break;
        case WSTransFirst.WsTransFirst.AuthRespClass.CommsError:
          result.ErrorMessage = "Network connection before credit card transaction test failed";
          result.Result = ProcessCreditCardResultEnums.NO_CONNECTION;
          break;
        default:
          // Any response class not listed above reaches the caller as an exception that includes
          // the gateway's message.
          throw new NotSupportedException("Unimplemented authorization response [" + authResponseCode + "] " + messageOrErrorMsg);
        
      }
      return result;
    }

    /// <summary>
    /// Returns true only when the gateway reports Success; Failure, Busy and any exception are
    /// logged and give false. The NotSupportedException for an unknown status is caught by the same
    /// handler, so it also gives false.
    /// </summary>
    private bool TryVoidAuth(string tranNr) {
      try {
        var voidResult = _tf.VoidAuthorization(tranNr);
        switch (voidResult) {
          case WSTransFirst.VoidAuthStatus.Success:
            _log.Debug("Successfully voided authorization " + tranNr);
            break;
          case WSTransFirst.VoidAuthStatus.Failure:
            _log.Error("Failed to void authorization " + tranNr);
            break;
          case WSTransFirst.VoidAuthStatus.Busy:
            _log.Error("Failed to void authorization " + tranNr + ", BUSY.");
            break;
          default:
            throw new NotSupportedException(string.Format("{0} is not a supported status", voidResult));
        }
        return voidResult == WSTransFirst.VoidAuthStatus.Success;
      } catch (Exception ex) {
        _log.Error("Failed to void authorization of transaction #" + tranNr, ex);
        return false;
      }
    }

    /// <summary>
    /// Add the authorization for the settle to the database's credit card deposit bundle
    /// </summary>
    /// <param name="authResponse">Response from the authorization</param>
    /// <param name="settleAmount">Can be zero if dispense didn't work</param>
    public void SettleCreditCardAmount(ProcessCreditCardResponse authResponse, decimal settleAmount, int tranId) {

      // Mirrors the dummy path in authorization, so a dummy sale still spends time in both steps.
      if (_tsv.MachineSettings.DummyCc) {
        _log.Debug("Settle ignored in DummyCC mode");
        // Fake card settlements take a noticeable amount of time
        System.Threading.Thread.Sleep(3 * 1000);
        return;
      }

      _log.Debug("Write Card Settle Request");
      // Settlement here only records a request through the notification component, using the
      // gateway transaction ID and the tranId from AddCardTransaction; no gateway call is made.
      _tsv.Notification.AddCardSettleRequest(authResponse.TransactionId, settleAmount, tranId);
    }

    /// <summary>
    /// Reverse an authorization (if the ID is valid) without failing
    /// </summary>
    /// <param name="authToken">Authorization transaction ID</param>
    public void TryReverseAuthorization(string authToken) {
      _log.Debug("TryReverseAuthorization (" + authToken + ")");
      try {
        // The void status is not examined; only an exception counts as a failure, and it is logged
        // instead of rethrown.
        _tf.VoidAuthorization(authToken);
        _log.InfoFormat("Successfully reversed authorization ({0})", authToken);
      } catch (Exception ex) {
        _log.Error(string.Format("Failed to reverse authorization ({0})", authToken), ex);
      }
    }

    /// <summary>
    /// Whether the card track 2 is the correct format.
    /// </summary>
    public bool ValidCCDetails(CreditCardDetails creditCardDetails) {
      // Only the start of Track2 must match the pattern, so any characters after the four digits
      // are accepted.
      return _matchTrack2.IsMatch(creditCardDetails.Track2);
    }
  }
}
