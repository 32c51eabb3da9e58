/*
 * Authorizes credit card charges against a payment web host with an HTTP GET and queues
 * settlements for later. AuthorizeCreditCardCharge builds the query string twice through
 * AuthUrlMeritusParams: once in full to send, and once masked for the debug log. It then parses
 * the ampersand-separated key=value reply into a ProcessCreditCardResponse. On VMS2 machines a
 * successful authorization is recorded through _tsv.Notification and its id is returned in tranId.
 * SettleCreditCardAmount later passes that id, with the transaction id, to a settle request.
 * DummyCc mode skips the network in both calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Web;

using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents {
  public class Meritus : ICCProcessor {
    /// <summary>
    /// Logger.
    /// </summary>
    private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()
      .DeclaringType);

    /// <summary>
    /// Reference to the TSVMgr.
    /// </summary>
    private readonly TSVMgr _tsv;

    /// <summary>
    /// Merchant id and key are read once in the constructor. The id appears in clear in both query
    /// copies, while the key is masked in the logged copy.
    /// </summary>
    private readonly string _ccMerchantId;
    private readonly string _ccMerchantKey;
    
    
    public Meritus(TSVMgr tsv) {
      _tsv = tsv;
      // FetchProcessorSettings fills both readonly fields through out parameters, which the
      // language allows only inside a constructor.
      _tsv.MachineSettings.FetchProcessorSettings(out _ccMerchantId, out _ccMerchantKey);
    }  
 
    #region private methods
    /// <summary>
    /// Build the query string to send to Meritus for authorization.
    /// </summary>
    /// <param name="scrub">Is the call being done for logging purposes? If so, we want to blank out any dangerous data.</param>
    /// <param name="transactionAmount">How much money is being moved?</param>
    /// <param name="ccDetails">Credit card details.</param>
    /// <param name="verifyZipCode">Zip code to check against credit card.</param>
    /// <param name="cvv2">Optional card CVV to verify.</param>
    /// <returns>The building query string.</returns>
    private string AuthUrlMeritusParams(
        bool scrub,
        string transactionAmount,
        CreditCardDetails ccDetails,
        string verifyZipCode,
        string cvv2
      )
    {
      // Collects "name=value" pairs in call order, and that order is the order they take in the
      // query.
      List<string> parms = new List<String>();
      // Adds one URL-encoded pair unless the value is null, so CVV2 or BillingZipCode drop out of
      // the query when not given. With scrub set and the pair marked secure, the value becomes
      // asterisks of the same length, e.g. a three-digit CVV2 logs as "***".
      Action<string, string, bool> alu = delegate(string name, string value, bool secure) {
        if( value != null)
          parms.Add(string.Format("{0}={1}", name, 
            HttpUtility.UrlEncodeUnicode((scrub && secure) ? new string('*', value.Length) : value)));
      };
      
      alu("MerchantID"                , _ccMerchantId, false);
      alu("MerchantKey"               , _ccMerchantKey, true);
      // The card field carries Track2. For the logged copy it is twelve asterisks plus the last
      // four characters: a 20-character Track2 keeps characters 16 to 19, and the Max/Min clamps
      // make a 3-character one keep all three.
      alu("CardNumber"                , scrub
                                          ? ((new string('*', 12)) + ccDetails.Track2.Substring(Math.Max(ccDetails.Track2.Length - 4, 0), Math.Min(4, ccDetails.Track2.Length))) 
                                          : ccDetails.Track2, false);
      alu("ExpirationDateMMYY"        , ccDetails.CardExpirationDate, false);
      // Spaces in the machine serial number become underscores, e.g. "KIOSK 07" is sent as
      // "KIOSK_07".
      alu("ClerkID"                   , _tsv.MachineSettings.MachineSerialNumber
                                            .Replace(' ', '_'), false);
      alu("TransactionAmount"         , transactionAmount, false);
      alu("CVV2"                      , cvv2, true);
      alu("BillingZipCode"            , verifyZipCode, false);
      
      // Joins the pairs with '&', e.g. "MerchantID=m1&TransactionAmount=12.50". An empty list
      // returns an empty string.
      bool first = true;
      string ret = "";
      foreach(string p in parms) {
        if(!first)
          ret += "&";
        else
          first = false;
        ret += p;
      }
      return ret;
    }
    #endregion private methods

    #region ICCProcessor members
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
      _log.Debug("AuthorizeCreditCardChargeViaMeritusWebHost()");
      
      // The returned object carries a copy of the card details, the zip and the CVV2 on every
      // return path.
      ProcessCreditCardResponse ret = new ProcessCreditCardResponse()
      {
        CcDetails = new CreditCardDetails(ccDetails),
        BillingZip = billingZipCode,
        Cvv2 = cvv2
      };

      // In DummyCc mode the call waits three seconds and reports SUCCESS without contacting the
      // host. It leaves tranId unchanged and TransactionId unset.
      if (_tsv.MachineSettings.DummyCc) {
        _log.Debug("AuthorizeCreditCard ignored (returning success) in DummyCC mode");
        System.Threading.Thread.Sleep(3000);
        ret.Result = ProcessCreditCardResultEnums.SUCCESS;
        return ret;
      }

      // On VMS2 machines tranId is reset to -1 before the request, so every non-success return
      // leaves -1 for the caller.
      if (MachineSettingsMgr.Vms2) {
        tranId = -1;
      }

      // Result defaults to UNKNOWN_ERROR and becomes SUCCESS or DECLINED only when the reply holds
      // a recognised ResponseMessage. The raw card number, not Track2, supplies the last four
      // digits for the VMS2 record.
      ret.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;
      string cardNumber = ccDetails.CardNumber;
      // The amount is sent as decimal.ToString() with the invariant culture, e.g. 12.50m gives
      // "12.50" whatever the kiosk's culture.
      String transactionAmount = totalPrice.ToString(System.Globalization.CultureInfo.InvariantCulture);

      // baseUrl already ends with '&', so the parameter string is appended directly.
      string baseUrl = "https://webservice.paymentxp.com/wh/WebHost.aspx?" +
        "TransactionType=" + "CreditCardAuthorization" + "&";
      string requestUrl = baseUrl + AuthUrlMeritusParams(false, transactionAmount, ccDetails, billingZipCode, cvv2);
      
      // Only this masked copy is logged; requestUrl with the real values is used solely for the
      // request.
      string scrubbedUrl = baseUrl + AuthUrlMeritusParams(true, transactionAmount, ccDetails, billingZipCode, cvv2);
      string responseString = "";

      _log.Debug("RequestString: " + scrubbedUrl);      
      HttpWebRequest request = null;
      HttpWebResponse response = null;

      try {
        try {
          request = (HttpWebRequest)WebRequest.Create((requestUrl));
          // CcProcessorTimeout is in seconds and HttpWebRequest.Timeout in milliseconds, e.g. 30
          // becomes 30000.
          request.Timeout = _tsv.MachineSettings.CcProcessorTimeout * 1000;
          response = (HttpWebResponse)request.GetResponse();
        } catch (Exception e1) {
          _log.Error("Network connection before credit card transaction test failed", e1);
          ret.ErrorMessage = "Network connection before credit card transaction test failed";
          ret.Result = ProcessCreditCardResultEnums.NO_CONNECTION;
        }

        if (response != null && response.StatusCode == HttpStatusCode.OK) {
          Stream resStream = response.GetResponseStream();
          // A null stream is turned into an exception so the outer catch reports UNKNOWN_ERROR.
          if (resStream == null)
            throw new NullReferenceException();

          var encode = System.Text.Encoding.GetEncoding("utf-8");
          var readStream = new StreamReader(resStream, encode);
          // Reads the body 256 characters at a time until Read returns 0, concatenating the
          // chunks.
          const int SIZE = 256;
          char[] read = new Char[SIZE];
          int count = readStream.Read(read, 0, SIZE);
          while (count > 0) {
            String str = new String(read, 0, count);
            responseString += str;
            count = readStream.Read(read, 0, SIZE);
          }
          response.Close();
          readStream.Close();
          
          _log.Debug("  ResponseString: " + responseString);
          // Each pair is split on its first '=' only, so "TransactionID=ab=1" keeps "ab=1" as the
          // value. For example, "ResponseMessage=APPROVED&TransactionID=991" yields SUCCESS and
          // TransactionId "991", while unknown keys are only logged.
          foreach (string pair in responseString.Split('&')) {
            string[] keyVal = pair.Split(new char[]{'='}, 2);
            string val = "";
            if(keyVal.Length == 2) {
              val = keyVal[1];
            }
            switch(keyVal[0]) {
              case "ResponseMessage":
              // Only the exact strings APPROVED and DECLINED map to a result; any other message is
              // logged and leaves UNKNOWN_ERROR.
              switch(keyVal[1]) {
                case "APPROVED":
                  ret.Result = ProcessCreditCardResultEnums.SUCCESS;
                  break;
                  case "DECLINED":
                  ret.Result = ProcessCreditCardResultEnums.DECLINED;
                  break;
                default:
                  _log.Error("Unknown ResponseMessage in Meritus response: " + keyVal[1]);
                  ret.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;
                  break;
              }
              break;
              
              case "TransactionID":
              if(keyVal.Length == 2) {
                ret.TransactionId = keyVal[1];
                _log.Info("TransactionID = " + ret.TransactionId);
              }
              break;
            }
            _log.Debug(String.Format("  {0}:{1}", keyVal[0], val));
          }
        } else {
          _log.Error("Test transaction before auth connected but failed");
          ret.Result = ProcessCreditCardResultEnums.NO_CONNECTION;
          ret.ErrorMessage = "Test transaction before auth connected but failed";
        }        
      } catch (Exception ex) {
        // Any exception while reading or parsing becomes UNKNOWN_ERROR, with the exception message
        // appended to ErrorMessage.
        _log.Error("Caught Exception in AuthorizeCreditCardChargeViaMeritusWebHost(): " + ex.Message, ex);
        ret.Result = ProcessCreditCardResultEnums.UNKNOWN_ERROR;
        ret.ErrorMessage = "Caught Exception in AuthorizeCreditCardChargeViaMeritusWebHost(): " + ex.Message;
      } finally {
        // On every path the finally closes the response again and aborts the request, including
        // the success path where both streams were already closed.
        if (response != null)
          response.Close();
        if (request != null)
          request.Abort();
      }

      // Only VMS2 machines record the authorization, and only on success. The returned id replaces
      // the -1 in tranId and is what SettleCreditCardAmount later receives.
      if (MachineSettingsMgr.Vms2) {
        if (ret.Result == ProcessCreditCardResultEnums.SUCCESS) {          
          _log.Debug("Write Card Auth Transaction");
          tranId = _tsv.Notification.AddCardTransaction(VMSTenderType.CREDIT_CARD,
            cardNumber.Substring(cardNumber.Length - 4, 4), 
            totalPrice,
            ret.Result == ProcessCreditCardResultEnums.SUCCESS,
            ret.TransactionId);
        } else {
          _log.Debug("Not writing Card Auth Transaction");          
        }
      }

      return ret;
    }

    /// <summary>
    /// Finish a credit card authorization by actually charging the card.
    /// </summary>
    /// <param name="authResponse">Previously created authorization.</param>
    /// <param name="settleAmount">Amount to charge.</param>
    public void SettleCreditCardAmount(ProcessCreditCardResponse authResponse, decimal settleAmount, int tranId) {
      _log.Info("BLCreditCardMgr: SettleCreditCardAmount");
      // Settlement makes no host call here; the helper writes a settle request through
      // _tsv.Notification, keyed by the authorization's TransactionId and tranId.
      SettleCreditCardChargeViaMeritusWebHost(authResponse, settleAmount, tranId);
    }

    private void SettleCreditCardChargeViaMeritusWebHost(ProcessCreditCardResponse authResponse, decimal netTotalPrice, int tranId) {
      _log.Debug("SettleCreditCardChargeViaMeritusWebHost()");
      // In DummyCc mode nothing is written, so a dummy authorization never produces a settle
      // request.
      if (_tsv.MachineSettings.DummyCc) {
        _log.Debug("Settle ignored in DummyCC mode");
        System.Threading.Thread.Sleep(3000);
        return;
      }
      
      _log.Debug("Write Card Settle Request");
      _tsv.Notification.AddCardSettleRequest(authResponse.TransactionId, netTotalPrice, tranId);
    }

    /// <summary>
    /// Reversal only logs; nothing is sent to the host.
    /// </summary>
    public void TryReverseAuthorization(string authToken) {
      _log.Debug("Reverse Authorization not supported by Meritus driver");
    }

    /// <summary>
    /// Only the card number is checked, through Helpers.ValidateCreditCardNumber; expiry and Track2
    /// are not examined.
    /// </summary>
    public bool ValidCCDetails(CreditCardDetails creditCardDetails) {
      return Helpers.ValidateCreditCardNumber(creditCardDetails.CardNumber);
    }    

    /// <summary>
    /// approveTimeout is ignored and the call forwards to the overload above, so the request
    /// timeout still comes from CcProcessorTimeout.
    /// </summary>
    public ProcessCreditCardResponse AuthorizeCreditCardCharge(decimal totalPrice, CreditCardDetails ccDetails,
      ref int tranId, int approveTimeout, string billingZipCode = null, string cvv2 = null)
    {
      return AuthorizeCreditCardCharge(totalPrice, ccDetails, ref tranId, billingZipCode, cvv2);
    }
    #endregion ICCProcessor Members
  }
}
