/*
 * Authorizes credit card charges through the PayPal Payflow SDK and queues settlements for later.
 * The constructor turns the processor settings into a UserInfo and a PayflowConnectionData, which
 * every authorization and void reuses. AuthorizeCreditCardCharge submits an
 * AuthorizationTransaction and maps its numeric Result to a ProcessCreditCardResponse. Approvals
 * that fail a requested zip or CVV2 match are voided through TryReverseAuthorization and reported
 * as declines. Accepted approvals are recorded through _tsv.Notification, SettleCreditCardAmount
 * later writes a settle request for them, and DummyCc mode skips the gateway in both.
 */
using System;
using System.Data;
using System.Reflection;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using PayPal.Payments.DataObjects;
using PayPal.Payments.Transactions;
using PayPal.Payments.Common.Utility;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents {
  public class Payflow : ICCProcessor {
    /// <summary>
    /// Logger.
    /// </summary>
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Partner.
    /// </summary>
    private const string _partner = "Paypal";

    /// <summary>
    /// Reference to the TSVMgr.
    /// </summary>
    private readonly TSVMgr _tsv;

    /// <summary>
    /// Credentials parsed from the processor settings in the constructor; _userInfo bundles them
    /// for the SDK calls.
    /// </summary>
    private readonly string _vendorName;
    private readonly string _userName;
    private readonly string _password;
    private readonly PayflowConnectionData _payflow;
    private readonly UserInfo _userInfo;


    public Payflow(TSVMgr parent) {
      // Configures log4net from the application configuration before the first log call.
      XmlConfigurator.Configure();
      _log.Debug("::Payflow()");
      _tsv = parent;

      string ccMerchantId, ccMerchantKey;
      _tsv.MachineSettings.FetchProcessorSettings(out ccMerchantId, out ccMerchantKey);

      // The merchant id must be "vendor/user" and is split on the first '/' only, so
      // "shop/clerk/a" gives vendor "shop" and user "clerk/a". A value with no '/' throws
      // SyntaxErrorException, and construction fails.
      string[] ids = ccMerchantId.Split(new char[] { '/' }, 2);
      if (ids.Length != 2) {
        _log.Error("Format error in Gateway ID for Payflow merchant account.  <VENDOR NAME>/<USER NAME>");
        throw new SyntaxErrorException("Format error in CCMerchantID for Payflow merchant account. <VENDOR NAME>/<USER NAME>");
      }
      _vendorName = ids[0];
      _userName = ids[1];
      // The merchant key serves as the Payflow password.
      _password = ccMerchantKey;
			
      string host;
      // Certification mode selects the pilot host and Production the live host; any other mode
      // throws NotSupportedException.
      switch (parent.MachineSettings.CcProcessorMode) {
      case CCProcessorMode.Certification:
        host = "pilot-payflowpro.paypal.com";
        break;
      case CCProcessorMode.Production:
        host = "payflowpro.paypal.com";
        break;
      default:
        throw new NotSupportedException(String.Format("Unknown ccprocessor mode {0}", parent.MachineSettings.CcProcessorMode));
      }

      // Connects on port 443, with CcProcessorTimeout passed unchanged to the SDK.
      _payflow = new PayflowConnectionData(host, 443, _tsv.MachineSettings.CcProcessorTimeout);
      _userInfo = new UserInfo(_userName, _vendorName, _partner, _password);
    }

    /// <summary>
    /// Authorize a credit transaction.
    /// </summary>
    /// <param name="totalPrice">Amount to charge.</param>
    /// <param name="ccDetails">Credit card info.</param>
    /// <param name="tranId">Transaction ID to record.</param>
    /// <param name="billingZipCode">Verify billing zip code</param>
    /// <param name="cvv2">Verify CVV</param>
    /// <returns>An object describing the result.</returns>
    public ProcessCreditCardResponse AuthorizeCreditCardCharge(decimal totalPrice, CreditCardDetails ccDetails, 
      ref int tranId, string billingZipCode = null, string cvv2 = null)
    {
      _log.DebugFormat("::AuthorizeCreditCardCharge price = {0}", totalPrice);
      // Result starts at UNKNOWN_ERROR, and Amount records the requested total on every return
      // path.
      ProcessCreditCardResponse ret = new ProcessCreditCardResponse()
      {
        Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR,
        CcDetails = new CreditCardDetails(ccDetails),
        BillingZip = billingZipCode,
        Cvv2 = cvv2,
        Amount = totalPrice
      };
      
      if (_tsv.MachineSettings.DummyCc) {
        _log.Debug("AuthorizeCreditCard ignored (returning success) in DummyCC mode");
        System.Threading.Thread.Sleep(3000);
        ret.Result = ProcessCreditCardResultEnums.SUCCESS;
        return ret;
      }

      // On VMS2 machines tranId is reset to -1 and keeps that value for every outcome except a
      // recorded approval.
      if (MachineSettingsMgr.Vms2) {
        tranId = -1;
      }
      
      // Keeps only the last four digits for the transaction record; CardNumber must be at least
      // four characters for this Substring.
      string cardNumber = ccDetails.CardNumber.Substring(ccDetails.CardNumber.Length - 4, 4);
      Invoice inv = new Invoice();
      inv.Amt = new Currency(totalPrice);
      // The zip is attached only when given, matching the AVSZip check below, which also applies
      // only then.
      if (billingZipCode != null) {
        inv.BillTo = new BillTo();
        inv.BillTo.Zip = billingZipCode;
      }
      CreditCard cc;
      CardTender card;
      // In Certification mode the card number and expiry come from the test card settings instead
      // of the shopper's card, but the supplied CVV2 is still attached.
      if (_tsv.MachineSettings.CcProcessorMode == CCProcessorMode.Certification) {
        cc = new CreditCard(_tsv.MachineSettings.CcTestCardNumber, _tsv.MachineSettings.CcTestExpirationDate);
        if (cvv2 != null) cc.Cvv2 = cvv2;
        card = new CardTender(cc);
      } else {
        cc = new CreditCard(ccDetails.CardNumber, ccDetails.CardExpirationDate);
        if (cvv2 != null) cc.Cvv2 = cvv2;
        card = new CardTender(cc);
      }

      AuthorizationTransaction trans = new AuthorizationTransaction(_userInfo, _payflow, inv, card,
          PayflowUtility.RequestId);

      Response response;
      try {
        response = trans.SubmitTransaction();
      } catch (Exception) {
        ret.Result = ProcessCreditCardResultEnums.NO_CONNECTION;
        ret.ErrorMessage = "Exception on submit... failed to submit auth transaction";
        return ret;
      }

      TransactionResponse trxn = response.TransactionResponse;
      _log.InfoFormat("RESULT: {0}", trxn.Result);
      _log.InfoFormat("PnRef: {0}", trxn.Pnref);
      _log.InfoFormat("RespMsg: {0}", trxn.RespMsg);
      _log.InfoFormat("RespText: {0}", trxn.RespText);

      // A negative Result is treated as a connection failure before the code switch below.
      if (trxn.Result < 0) {
        ret.Result = ProcessCreditCardResultEnums.NO_CONNECTION;
        ret.ErrorMessage = "Connection issue; " + trxn.RespMsg;
        return ret;
      }

      switch (trxn.Result) {
        case 0: // Approved
          // An approval still fails if a zip was sent and AVSZip is not "Y" or "X";
          // String.Contains also accepts "" or "YX". The zip check runs first, so at most one void
          // is issued, and a failed check voids the authorization and reports DECLINED.
          if (billingZipCode != null && !("YX".Contains(trxn.AVSZip))) { // Zip != Match, skipped
            ret.Result = ProcessCreditCardResultEnums.DECLINED;
            ret.ErrorMessage = "Zip code did not match account";
            TryReverseAuthorization(trxn.Pnref);
          } else if (cvv2 != null && !("YX".Contains(trxn.CVV2Match))) {
            ret.Result = ProcessCreditCardResultEnums.DECLINED;
            ret.ErrorMessage = "CVV2 code did not match account";
            TryReverseAuthorization(trxn.Pnref);
          } else {
            // Only this path stores the Pnref as TransactionId and writes the card transaction.
            // Unlike the VMS2 guard above, this happens on every machine type, and the returned id
            // goes into tranId for settlement.
            ret.TransactionId = trxn.Pnref;
            tranId = _tsv.Notification.AddCardTransaction(VMSTenderType.CREDIT_CARD,
              cardNumber,
              totalPrice,
              true,
              ret.TransactionId);
            _log.Debug("APPROVED PayFlow Card Auth Transaction to database");
            ret.Result = ProcessCreditCardResultEnums.SUCCESS;        
          }
          break;
        case 12: // Plain decline
          ret.Result = ProcessCreditCardResultEnums.DECLINED;
          ret.ErrorMessage = trxn.RespMsg;
          break;
        case 112: // VOID
        case 114: // CVV2
        case 126: // AVS/CVV2 declined
          // These codes void the authorization by Pnref before reporting DECLINED with the gateway
          // message.
          TryReverseAuthorization(trxn.Pnref);
          ret.Result = ProcessCreditCardResultEnums.DECLINED;
          ret.ErrorMessage = trxn.RespMsg;
          break;
        case 113: // Accepted for processing
        default: //Error
          // 113 and any unlisted code give UNKNOWN_ERROR with the code appended, e.g. RespMsg
          // "Failed" with Result 104 becomes "Failed [104]".
          ret.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;
          ret.ErrorMessage = trxn.RespMsg + String.Format(" [{0}]", trxn.Result);
          break;
      }
      return ret;
    }

    /// <summary>
    /// Finish a credit card authorization by actually charging the card.
    /// </summary>
    /// <param name="authResponse">Previously created authorization.</param>
    /// <param name="settleAmount">Amount to charge.</param>
    public void SettleCreditCardAmount(ProcessCreditCardResponse authResponse, decimal settleAmount, int tranId) {
      if (_tsv.MachineSettings.DummyCc) {
        _log.Debug("Settle ignored in DummyCC mode");
        System.Threading.Thread.Sleep(3000);
        return;
      }
      
      _log.Debug("Write Card Settle Request");
      // Writes a settle request with the authorization's Pnref, the final amount and tranId; no
      // gateway call is made here.
      _tsv.Notification.AddCardSettleRequest(authResponse.TransactionId,
        settleAmount, tranId);
    }

    /// <summary>
    /// Submits a VoidTransaction for the given Pnref and only logs the outcome. Exceptions are
    /// caught and logged, so a failed void never alters the decline the caller already set.
    /// </summary>
    public void TryReverseAuthorization(string authToken) {
      try {
        VoidTransaction trans = new VoidTransaction(authToken, _userInfo, _payflow,
                                                    PayflowUtility.RequestId);

        Response resp = trans.SubmitTransaction();
        TransactionResponse t = resp.TransactionResponse;

        switch (t.Result) {
        case 0: // Approved
          _log.InfoFormat("Payflow authorization {0} successfully reversed", authToken);
          break;
        default:
          _log.InfoFormat("Failed to reverse PayFlow authorization {0}", authToken);
          break;
        }
      } catch (Exception e) {
        _log.Error(String.Format("Failed to reverse PayFlow authorization {0}: ", authToken) + e.Message, e);
      }
    }

    /// <summary>
    /// approveTimeout is ignored; the SDK timeout set in the constructor still applies.
    /// </summary>
    public ProcessCreditCardResponse AuthorizeCreditCardCharge(decimal totalPrice, CreditCardDetails ccDetails, ref int tranId,
      int approveTimeout, string billingZipCode = null, string cvv2 = null)
    {
      return AuthorizeCreditCardCharge(totalPrice, ccDetails, ref tranId, billingZipCode, cvv2);
    }

    /// <summary>
    /// Only the card number is validated.
    /// </summary>
    public bool ValidCCDetails(CreditCardDetails creditCardDetails) {
      return Helpers.ValidateCreditCardNumber(creditCardDetails.CardNumber);
    }
  }
}
