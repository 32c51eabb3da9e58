/*
 * Runs a card payment from start to finish: it collects request fields in a case-insensitive
 * string dictionary, reads card data from a swipe device or PIN pad, posts the fields with
 * WebClient to a remote authorization endpoint, and parses the two-line quoted reply into
 * CResponseData. FinancialRequest is the main entry point. It checks the configuration, loops on
 * the swipe, and splits into a debit path (PIN pad S70, post, MAC, S71, sequence number upkeep) or
 * a credit path (post, optional S09). Both paths share the private Authorize, and both can use
 * CReversals to save the request before posting, reverse it on failure and remove it on success.
 * Every exit calls FinancialRequestReturn, which masks the card number, track data and PIN block
 * in RequestData, so these fields must be added again before another request. KeyExchange is a
 * separate PIN pad key-loading flow that reuses the same fields, endpoint and response parser.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Net;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TelveVan
{
	/// <summary>
	/// Holds one transaction: the outgoing fields in RequestData, the parsed reply in ResponseData,
	/// and the ordered items that make up the order string. The transaction type, tip and reversal
	/// state also live here, and FinancialRequest changes them as it runs.
	/// </summary>
	[Serializable()]
	public sealed class CAuthorize
	{
		#region Commands & Responses (Supplementary Reference II: PC API - CAuthorize-enabled POST String)
		/// <summary>
		/// FinancialRequest passes Convert.ToInt32(Language).ToString() to every PIN pad call, so
		/// the declaration order sets the digit the device receives (English 0, French 1).
		/// </summary>
		public enum LANGUAGES
		{
			English,
			French
		}
		/// <summary>
		/// Default (-1) tells FinancialRequest to take the value from posConfiguration.Settings.
		/// FromCard is treated as English until a debit swipe, where the track data decides the
		/// language.
		/// </summary>
		public enum LANGUAGE_TYPES
		{
			Default = -1,
			FromCard,
			English,
			French
		}
        /// <summary>
        /// Cast to int and passed to the PIN pad S70 request as the tip mode. FinancialRequest
        /// sends 0 instead whenever the transaction amount is negative.
        /// </summary>
        public enum TIP_TYPES
        {
            NOTIP = 0,
            TIPAMT = 1,
            TIPPCT = 2
        }
        /// <summary>
        /// FinancialRequest casts these values straight to CPOSConfiguration.OPTIONS and
        /// CPOSConfiguration.SWIPE_DEVICES, so their numbers must line up with those enums. DEFAULT
        /// (-1) is replaced from the settings before use, and EXTERNALDATA takes track data already
        /// placed in the trackdata field instead of reading a device.
        /// </summary>
        public enum SWIPE_DEVICES
        {
            DEFAULT = -1,
            PINPAD = 0,
            SWIPEKEYBOARD = 1,
            MINIMICR = 2,
            EXTERNALDATA = 3
        }
        /// <summary>
        /// Set only in the debit path, from the chequing flag the PIN pad returns. The same flag is
        /// sent as customercode "0" (chequing) or "1" (savings).
        /// </summary>
        public enum DEBIT_ACCOUNT_TYPES
        {
            Chequing = 0,
            Savings
        }
        /// <summary>
        /// AUTO_SWIPE becomes DEBIT_SWIPE or CREDIT_SWIPE after the swipe, depending on whether
        /// RetailLib validates the track as debit. CREDIT skips the swipe entirely and uses the
        /// accountnumber, month and year fields the caller supplied.
        /// </summary>
        public enum TRANS_TYPES
        {
            DEBIT_SWIPE = 0,
            CREDIT = 1,
            CREDIT_SWIPE = 2,
            AUTO_SWIPE = 3
        }

		// Required fields
		public enum FIELDS_REQUIRED
		{
			/// <summary>
			/// Each member name, through ToString(), is the exact request key. The declaration
			/// order is the order in which ToNameValueCollection posts these fields, right after
			/// the serial numbers and the amount. VerifyRequest always checks the first eight,
			/// checks accountnumber, month and year only for CREDIT, and checks trackdata only for
			/// external data.
			/// </summary>
			sjname,
			email,
			streetaddress,
			city,
			state,
			zipcode,
			shiptophone,
			ordernumber,

			accountnumber,
			month,
			year,

			trackdata
		};
		// Optional fields
		public enum FIELDS_OPTIONAL
		{
			/// <summary>
			/// Posted after all required fields, in this order. invoicenumber is also the key
			/// behind IDENTIFIER_SEQUENCE_NUMBER, so the debit path's three-digit sequence number
			/// is sent in this slot.
			/// </summary>
			streetaddress2,
			streetaddress3,
			streetaddress4,
			country,
			phone,
			fax,
			shiptoname,
			shiptostreetaddress,
			shiptostreetaddress2,
			shiptostreetaddress3,
			shiptostreetaddress4,
			shiptocity,
			shiptostate,
			shiptozipcode,
			shiptocountry,
			shiptofax,
			cvv2,
			comment,
			invoicenumber
		};

		/// <summary>
		/// Key for the concatenated CItem strings. It is in neither field enum, so
		/// ToNameValueCollection posts it in the trailing section with the other custom keys.
		/// </summary>
		private const string ORDER_STRING_IDENTIFIER = "orderstring";
		#endregion
		/// <summary>
		/// m_sPostLocation starts at the development endpoint. FinancialRequest and KeyExchange
		/// switch it to the production one when posConfiguration.IsProduction is set.
		/// </summary>
		private const string POST_LOCATION_DEV = "https://developer.lorvelinic.com/scripts/EvolvCC.dll?Authorizeapi";
		private const string POST_LOCATION_PROD ="https://www.lorvelinic.com/scripts/EvolvCC.dll?Authorizeapi";

		/// <summary>
		/// Compared with ResponseData.AVSResponseCode in the debit path. A declined reply with this
		/// code resyncs the PIN pad sequence number from ACI instead of incrementing it.
		/// </summary>
		private const int CAN_DEBIT_BANK_RESPONSE_CODE_SEQUENCE_NUM_ERROR = 899;
		/// <summary>
		/// These three texts are written into ResponseData.AuthorizationDeclinedMessage when
		/// Authorize stops before, or during, the post.
		/// </summary>
		private const string AUTHORIZATION_DECLINED_NETWORK_ERROR_MESSAGE = "Authorization failed, network problems.";
		private const string AUTHORIZATION_DECLINED_REVERSALS_ERROR_MESSAGE = "Authorization failed, Reversals File error.";
		private const string AUTHORIZATION_DECLINED_NOT_UNIQUE_ORDER_NUMBER_ERROR_MESSAGE = "Authorization failed, not unique order number.";

		#region Identifiers For lstAllFields
		/// <summary>
		/// The key sent often differs from the constant name: the account type goes out as
		/// customercode, cashback as discountamount, the sequence number as invoicenumber and the
		/// reversal id as unqtransactionid. StringDictionary stores keys in lowercase, so
		/// SwipeDevice is actually posted as swipedevice.
		/// </summary>
		internal const string IDENTIFIER_TRACK_DATA					= "trackdata";
		internal const string IDENTIFIER_RESPONSE_FLAGS				= "responseflags";
		internal const string IDENTIFIER_KEY_SERIAL_NUMBER			= "keyserialnumber";
		internal const string IDENTIFIER_ACCOUNT_TYPE				= "customercode";
		internal const string IDENTIFIER_CASHBACK_AMOUNT			= "discountamount";
		internal const string IDENTIFIER_PIN_BLOCK					= "pinblock";
		internal const string IDENTIFIER_MAC_VALUE					= "macblock";
		internal const string IDENTIFIER_SEQUENCE_NUMBER = "invoicenumber";
		internal const string IDENTIFIER_REVERSAL_TRANS_ID			= "unqtransactionid";
		internal const string IDENTIFIER_SERIAL_NUMBER				= "serialnumber";
		internal const string IDENTIFIER_DEVELOPER_SERIAL_NUMBER	= "developerserialnumber";
		internal const string IDENTIFIER_TRANSACTION_AMOUNT			= "transactionamount";
		internal const string IDENTIFIER_AUTH_OPTIONS				= "authoptions";
		internal const string IDENTIFIER_PINPAD_SERIAL_NUMBER		= "pinpadserialnumber";
		internal const string IDENTIFIER_SWIPE_DEVICE				= "SwipeDevice";
		internal const string IDENTIFIER_RETAIL_API					= "retailapi";
		#endregion
        #region Open-scope.
		/// <summary>
		/// Overwritten by FinancialRequest from LanguageType. For a debit swipe it is overwritten
		/// again from the track data before the PIN pad is used.
		/// </summary>
		public LANGUAGES Language = LANGUAGES.English;
		public LANGUAGE_TYPES LanguageType = LANGUAGE_TYPES.Default;
        private DEBIT_ACCOUNT_TYPES m_DebitAccountType = DEBIT_ACCOUNT_TYPES.Chequing;
        /// <summary>
        /// The setter ignores assignments; m_DebitAccountType changes only in the debit path.
        /// XmlSerializer includes only public read/write properties, so empty setters like this one
        /// put the value into ToString and ToXml output.
        /// </summary>
        public DEBIT_ACCOUNT_TYPES DebitAccountType
        {
            get{ return m_DebitAccountType; }
            set { }
        }

		/// <summary>
		/// Set by Authorize: from the track data for swipes, or for a forced credit from the
		/// account number wrapped in track-two framing.
		/// </summary>
		public RetailLib.CardType CardType = RetailLib.CardType.Unknown;
		public TIP_TYPES TipType = TIP_TYPES.NOTIP;
        /// <summary>
        /// Assignments through this property are dropped. The constructor and the AUTO_SWIPE
        /// resolution in FinancialRequest write m_TransactionType directly.
        /// </summary>
        public TRANS_TYPES TransactionType
        {
            get
            { return m_TransactionType; }
            set { }
        }
		public SWIPE_DEVICES SwipeDevice = SWIPE_DEVICES.DEFAULT;
		private string m_sPostLocation = POST_LOCATION_DEV;
		/// <summary>
		/// When true, a swipe whose card type RetailLib cannot identify is stored in
		/// AdditionalCards and the customer is asked to swipe again.
		/// </summary>
		public bool AllowAdditionalCards = true;
        /// <summary>
        /// The sign is meaningful. The PIN pad S70 and BuildMACString calls receive the absolute
        /// value plus a flag that is true for zero or positive amounts, and tips are turned off for
        /// negative amounts.
        /// </summary>
        private int m_TransactionAmountCents;
        /// <summary>
        /// The PIN pad writes this through ref m_TipAmountCents during S70. Authorize then adds it
        /// to the posted amount and, when positive, adds a TIP item.
        /// </summary>
        public int TipAmountCents
        {
            get
            {
                return m_TipAmountCents;
            }
            set {}
        }
        internal TRANS_TYPES m_TransactionType;
        internal int m_TipAmountCents;
        /// <summary>
        /// Set to true when a network failure occurs, or when the PIN pad fails after the gateway
        /// replied, so a reversal is needed. It is never reset on this instance.
        /// </summary>
        private bool m_bReversalAttempted = false;
        public bool ReversalAttempted
        {
            get { return m_bReversalAttempted; }
            set { }
        }
        /// <summary>
        /// Starts as "Unknown error" when a reversal is needed. It becomes the CReversals record's
        /// ReversalError if that is non-empty, null if no record remains for the order number, or
        /// "Reversals disabled".
        /// </summary>
        private string m_sReversalAttemptError = null;
        public string ReversalAttemptError
        {
            get { return m_sReversalAttemptError; }
            set { }
        }
        /// <summary>
        /// The ToString() of the RETURN_CODES value last passed to FinancialRequestReturn, for
        /// example "PINPAD_TRANSACTION_CANCELLED".
        /// </summary>
        private string m_sFinancialRequestReturnCode = null;
        public string FinancialRequestReturnCode
        {
            get { return m_sFinancialRequestReturnCode; }
            set { }
        }

        /// <summary>
        /// When false on a debit swipe, Authorize posts authoptions "2". Otherwise the authoptions
        /// field is removed.
        /// </summary>
        public bool DebitFilterEnabled = true;
        /// <summary>
        /// Checked by FinancialRequest. An invalid value here is replaced by the configuration's
        /// value, and the request fails only if both are invalid.
        /// </summary>
        public string MerchantNameAddress = "";
        /// <summary>
        /// DateTime.MinValue until FinancialRequest runs. Authorize sets it again at the moment of
        /// posting.
        /// </summary>
        private DateTime m_TransactionDateTime = DateTime.MinValue;
        public DateTime TransactionDateTime
        {
            get { return m_TransactionDateTime; }
        }
        public string TransactionDateTimeString
        {
            // Pattern pieces: abbreviated day name, abbreviated month name, two-digit day, 12-hour
            // hh, minutes, seconds, four-digit year.
            get { return m_TransactionDateTime.ToString("ddd MMM dd hh:mm:ss yyyy"); }
            set { }
        }
        
		public CRequestData	RequestData;
		public CResponseData ResponseData;
        /// <summary>
        /// Tells XmlSerializer what element type these ArrayLists contain, so ToString and ToXml
        /// can serialize them.
        /// </summary>
        [XmlElement(Type = typeof(string))]
        public ArrayList AdditionalCards;

        [XmlElement(Type = typeof(CItem))]
        public ArrayList OrderedItems;

		/// <summary>
		/// The collections must exist before Initialize runs, because Initialize clears them. The
		/// transaction type is stored afterwards and Initialize does not touch it.
		/// </summary>
		public CAuthorize(TRANS_TYPES transType)
		{
			ResponseData				= new CResponseData();
			RequestData					= new CRequestData();
			OrderedItems				= new ArrayList();
			AdditionalCards				= new ArrayList();
			Initialize();
			m_TransactionType			= transType;
		}

		/// <summary>
		/// With no argument, the card type is worked out from the swipe (AUTO_SWIPE).
		/// </summary>
		public CAuthorize() : this(TRANS_TYPES.AUTO_SWIPE) { }

		/// <summary>
		/// Clears the response, the ordered items and all request fields. AdditionalCards, the
		/// transaction type, the tip and the reversal flags keep their values.
		/// </summary>
		public void Initialize()
		{
			// reinitialization of a serial request data structure.
			ResponseData.Initialize();
			OrderedItems.Clear();
			RequestData.RequestFields.Clear();
		}
		/// <summary>
		/// Called only by KeyExchange. It replaces all request fields with fixed placeholder
		/// customer data, a new unique order number and an amount of "1.00", which KeyExchange then
		/// prefixes with "*".
		/// </summary>
		private void InitializeWithDefaults()
		{
			// required
			RequestData.RequestFields.Clear();
			AddField(FIELDS_REQUIRED.sjname, "Test Customer");
			AddField(FIELDS_REQUIRED.email, "transaction@merchant.example");
			AddField(FIELDS_REQUIRED.streetaddress, "1234 Somewhere St");
			AddField(FIELDS_REQUIRED.city, "Somewhere");
			AddField(FIELDS_REQUIRED.state, "TX");
			AddField(FIELDS_REQUIRED.zipcode, "12345");
			AddField(FIELDS_REQUIRED.ordernumber, RetailLib.GenerateUniqueOrderNumber());
            RequestData.RequestFields[IDENTIFIER_TRANSACTION_AMOUNT] = "1.00";

			AddField(FIELDS_REQUIRED.shiptophone, "1231234123");
		}

		/// <summary>
		/// Chooses the first value for the credit-swipe S09 PIN pad message. A debit reply that
		/// carries both AVSResponseCode and TransId returns the AVS code itself; otherwise the
		/// result is the fixed approval or decline code, based on IsApproved.
		/// </summary>
		internal string BankCode()
		{
			if (TransactionType == TRANS_TYPES.DEBIT_SWIPE)
			{
				if (ResponseData.AVSResponseCode != "" && ResponseData.TransId != "")
				{
					return ResponseData.AVSResponseCode;
				}
                else if (ResponseData.IsApproved)
                {
                    return "001";
                }
                else
                {
                    return "050";
                }
			}
			if (ResponseData.IsApproved)
			{
				return "001";
			}
			return "050";
		}

		/// <summary>
		/// Companion to BankCode. For debit with both codes present it returns TransId. Otherwise
		/// it returns "00" when approved; a decline gives "050" for debit and "96" for other types.
		/// </summary>
		internal string ISOCode()
		{
			if (TransactionType == TRANS_TYPES.DEBIT_SWIPE)
			{
				if (ResponseData.AVSResponseCode != "" && ResponseData.TransId != "")
				{
					return ResponseData.TransId;
				}
                else if (ResponseData.IsApproved)
                {
                    return "00";
                }
                else
                {
                    return "050";
                }
			}
			if (ResponseData.IsApproved)
			{
				return "00";
			}
            return "96";
		}

		/// <summary>
		/// Finishes the field set and posts it once. Steps: amount plus tip, order string, card
		/// type, authoptions, an optional save to the reversal store, then the post. SUCCESS only
		/// means a reply arrived and was parsed; approval is in ResponseData.IsApproved.
		/// </summary>
		private RETURN_CODES Authorize(CReversals SJR)
		{
			// Clears results from any earlier attempt, so a failure here cannot leave old approval
			// data behind.
			ResponseData.Initialize();
			string orderItems = "";
			// The tip is included in the posted amount: 1000 cents plus a 150 cent tip sends
			// CentsToDollarString(1150).
			AddField(IDENTIFIER_TRANSACTION_AMOUNT, RetailLib.CentsToDollarString(m_TransactionAmountCents + TipAmountCents));
			// Runs on every call, so calling Authorize twice on one instance adds two TIP items.
			if (TipAmountCents > 0)
			{
				AddItem("TIP", "TIP", TipAmountCents, 1, false);
			}
			// With no items, a blank CItem supplies the default "0001~Default Item~", a zero cost,
			// quantity 1 and "N".
			if (OrderedItems.Count == 0)
			{
				CItem c = new CItem();
				orderItems += c.BuildOrderString();
			}
			else
			{
				for (int i = 0; i < OrderedItems.Count; i++)
				{
					CItem item = (CItem) OrderedItems[i];
					orderItems += item.BuildOrderString();
				}
			}

			AddField(ORDER_STRING_IDENTIFIER, orderItems);


            // Swipes take their card type from the real track data. A forced credit removes
            // trackdata and wraps the typed account number as ";<number>=00000000?" so GetCardType
            // can read it like track two.
            switch (TransactionType)
            {
                case TRANS_TYPES.DEBIT_SWIPE:
                case TRANS_TYPES.CREDIT_SWIPE:
                    CardType = RetailLib.GetCardType(RequestData.RequestFields[IDENTIFIER_TRACK_DATA]);
                    break;

                default:
                    RequestData.RequestFields.Remove(IDENTIFIER_TRACK_DATA);
                    CardType = RetailLib.GetCardType(";" + RequestData.RequestFields[FIELDS_REQUIRED.accountnumber.ToString()] + "=00000000?");
                    break;
            }

            // Removed every time so a value from an earlier debit cannot carry over; it is added
            // back only for debit with the filter turned off.
            RequestData.RequestFields.Remove(IDENTIFIER_AUTH_OPTIONS);
            if (TransactionType == TRANS_TYPES.DEBIT_SWIPE)
            {
                if (DebitFilterEnabled == false)
                    AddField(IDENTIFIER_AUTH_OPTIONS, "2");
            }

			CReversals.RETURN_CODES retVal;
			// With reversals on, the full request is saved under its order number before posting,
			// so a lost reply can be reversed later. A duplicate order number or a store failure
			// returns early, and nothing is posted.
			if (SJR != null)
			{
				retVal = SJR.LoadAddSave(RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()], RequestData.ToNameValueCollectionEncoded());
				if (retVal == CReversals.RETURN_CODES.NOT_UNIQUE_ORDER_NUMBER)
				{
					ResponseData.AuthorizationDeclinedMessage = CAuthorize.AUTHORIZATION_DECLINED_NOT_UNIQUE_ORDER_NUMBER_ERROR_MESSAGE;
					return RETURN_CODES.NOT_UNIQUE_ORDER_NUMBER;
				}
				else if (retVal != CReversals.RETURN_CODES.SUCCESS)
				{
					ResponseData.AuthorizationDeclinedMessage = CAuthorize.AUTHORIZATION_DECLINED_REVERSALS_ERROR_MESSAGE;
					return RETURN_CODES.REVERSAL_FILE_ERROR;
				}
			}
			// The timestamp records when the post was sent, replacing the one FinancialRequest set
			// at the start.
			m_TransactionDateTime = DateTime.Now;
			WebClient w = new WebClient();
			string strResponse = "";
			// The reply bytes are decoded as ASCII and parsed inside the try. A parse exception
			// (for example, a reply with no CRLF) is therefore also reported as NETWORK_PROBLEMS
			// with the network message.
			try
			{
				SJLogger.strWrite(SJLogger.LoggingLevels.Verbose, "**Authorize: Posting to** " + m_sPostLocation + ":", RequestData.ToNameValueCollectionEncoded());
				byte[] rString = w.UploadValues(m_sPostLocation, "POST", RequestData.ToNameValueCollectionEncoded());
				strResponse = System.Text.Encoding.ASCII.GetString(rString);
				SJLogger.strWriteResponse(SJLogger.LoggingLevels.Verbose, "**Authorize: Received**", strResponse);

				ResponseData.ParseAuthorizeApiResponse(strResponse);
			}
			catch (Exception ex)
			{
				ResponseData.AuthorizationDeclinedMessage = CAuthorize.AUTHORIZATION_DECLINED_NETWORK_ERROR_MESSAGE;
				SJLogger.strWriteResponse(SJLogger.LoggingLevels.Normal, "Authorize: Network problems - ", ex.Message);
				return RETURN_CODES.NETWORK_PROBLEMS;
			}
			return RETURN_CODES.SUCCESS;
		}

		/// <summary>
		/// Stateless variant for a field collection the caller has already built. It never reports
		/// failure through a return code: on any exception the result keeps IsApproved false and
		/// carries the network-problem declined message.
		/// </summary>
		internal static CResponseData Authorize(NameValueCollection lstAll, bool isProduction)
		{
			string postLocation;
			if (isProduction) 
			{
				postLocation = POST_LOCATION_PROD;
			} 
			else 
			{
				postLocation = POST_LOCATION_DEV;
			}
			WebClient w = new WebClient();
			string strResponse = "";
			CResponseData ResponseData = new CResponseData();
			try
			{
				SJLogger.strWrite(SJLogger.LoggingLevels.Verbose, "**Authorize: Posting to** " + postLocation + ":", lstAll);
				byte[] rString = w.UploadValues(postLocation, "POST", lstAll);
				strResponse = System.Text.Encoding.ASCII.GetString(rString);
				SJLogger.strWrite(SJLogger.LoggingLevels.Verbose, "**Authorize: Received** " + strResponse);

				ResponseData.ParseAuthorizeApiResponse(strResponse);
			}
			catch (Exception ex)
			{
				ResponseData.AuthorizationDeclinedMessage = CAuthorize.AUTHORIZATION_DECLINED_NETWORK_ERROR_MESSAGE;
				SJLogger.strWriteResponse(SJLogger.LoggingLevels.Normal, "Authorize: Network problems - ", ex.Message);
			}
			return ResponseData;
		}

		/// <summary>
		/// Called on every exit of FinancialRequest and KeyExchange. The card number, track data
		/// and PIN block are masked in the request. The response's CAVV, auth source, validation
		/// and CVV2 codes are masked only when the current type is DEBIT_SWIPE.
		/// </summary>
		private void MaskFields()
		{
			MaskCardNumber(FIELDS_REQUIRED.accountnumber.ToString());
			MaskField(FIELDS_REQUIRED.trackdata.ToString());
			MaskField(CAuthorize.IDENTIFIER_PIN_BLOCK.ToString());

			if (TransactionType == TRANS_TYPES.DEBIT_SWIPE)
			{
				ResponseData.MaskFields();
			}
		}
		/// <summary>
		/// Writes SJLogger.Mask's result back under the same key, so the real value is gone from
		/// RequestData afterwards.
		/// </summary>
		private void MaskField(string fieldname)
		{
			RequestData.RequestFields[fieldname] = SJLogger.Mask(RequestData.RequestFields[fieldname]);
		}
		/// <summary>
		/// Debit keeps the start of the number and stars out the last six: a 16-digit number keeps
		/// the first 10 and ends in "******", and six digits or fewer become exactly "******".
		/// Other types keep only the last four, e.g. "************5678"; four digits or fewer stay
		/// unchanged. A null or empty field is left alone.
		/// </summary>
		private void MaskCardNumber(string fieldname)
		{
			string cn = RequestData.RequestFields[fieldname];
			if (cn == null)
			{
				return;
			}
			if (cn == "")
			{
				return;
			}

			if (m_TransactionType == TRANS_TYPES.DEBIT_SWIPE)
			{
				if (cn.Length <= 6)
				{
					cn = "******";
				}
				else
				{
					cn = cn.Substring(0, cn.Length -6).PadRight(cn.Length, '*');
				}
			}
			else
			{
				if (cn.Length > 4)
				{
					cn = cn.Substring(cn.Length - 4).PadLeft(cn.Length, '*');
				}
			}
			RequestData.RequestFields[fieldname] = cn;
		}
		/// <summary>
		/// Every return in FinancialRequest goes through here first. It masks sensitive fields,
		/// shows the outcome when the splash level is high enough (2 and up for failures, 3 and up
		/// for approved or declined), closes the splash window and records the return code's name.
		/// </summary>
		private void FinancialRequestReturn(RETURN_CODES rc)
		{
			MaskFields();

			if (rc != RETURN_CODES.SUCCESS)
			{
				if (EnableSplashWindowLevel >= 2)
				{
					Splashform.Say(3000, "Transaction failed due to " + rc.ToString());
				}
			}
			else
			{
				if (EnableSplashWindowLevel >= 3)
				{
					if (ResponseData.IsApproved)
					{
						Splashform.Say(3000, "Approved");
					}
					else
					{
						Splashform.Say(3000, "Declined");
					}
				}
			}
			Splashform.SoftClose();

			m_sFinancialRequestReturnCode = rc.ToString();
		}

		/// <summary>
		/// Copied from the settings at the start of FinancialRequest and KeyExchange, and used only
		/// by the two *Return methods. Progress messages inside FinancialRequest read the settings
		/// directly.
		/// </summary>
		private int EnableSplashWindowLevel;
		private SJSplashWindow Splashform;

		/// <summary>
		/// Runs one payment. It checks merchant data, serial numbers and the reversal store;
		/// resolves language and device; swipes (except for forced credit); then runs the debit or
		/// credit path. The returned code describes how the process ended; whether the payment was
		/// approved is in ResponseData.IsApproved. Fields the caller added beforehand are posted
		/// along with those added here.
		/// </summary>
		public RETURN_CODES FinancialRequest(int transactionAmountCents, CPOSConfiguration posConfiguration)
		{
			m_TransactionAmountCents					= transactionAmountCents;
			string   strSwipedData						= "";

			AddField(IDENTIFIER_RETAIL_API, RetailLib.APIVersion);

			m_TransactionDateTime						= DateTime.Now;

			// Set early with the tip known so far. Authorize recomputes it after the PIN pad may
			// have changed the tip.
			AddField(IDENTIFIER_TRANSACTION_AMOUNT, RetailLib.CentsToDollarString(m_TransactionAmountCents + TipAmountCents));

			EnableSplashWindowLevel						= posConfiguration.Settings.EnableSplashWindowLevel;
			Splashform									= new SJSplashWindow();
            // Fails only when both the instance value and the configured value are invalid. A
            // valid instance value is kept; otherwise the configured one is copied in.
            if (!RetailLib.ValidMerchantNameAddress(MerchantNameAddress)
                && !RetailLib.ValidMerchantNameAddress(posConfiguration.Settings.MerchantNameAddress))
			{
				FinancialRequestReturn(RETURN_CODES.MISSING_MERCHANT_NAMEADDRESS);
				return RETURN_CODES.MISSING_MERCHANT_NAMEADDRESS;
			}
			if (!RetailLib.ValidMerchantNameAddress(MerchantNameAddress))
			{
                MerchantNameAddress						= posConfiguration.Settings.MerchantNameAddress;
            }
			// These checks only need one complete credit pair or one complete debit pair. For
			// example, a complete debit pair with a half-filled credit pair passes here, and the
			// credit path later fails on its own missing serial.
			if (posConfiguration.DeveloperSerialCredit == null && posConfiguration.DeveloperSerialDebit == null)
			{
				FinancialRequestReturn(RETURN_CODES.MISSING_DEVELOPER_SERIAL);
				return RETURN_CODES.MISSING_DEVELOPER_SERIAL;
			}
			if (posConfiguration.HtmlSerialCredit == null && posConfiguration.HtmlSerialDebit == null)
			{
				FinancialRequestReturn(RETURN_CODES.MISSING_HTML_SERIAL);
				return RETURN_CODES.MISSING_HTML_SERIAL;
			}
			if (posConfiguration.HtmlSerialCredit == null || posConfiguration.DeveloperSerialCredit == null)
			{
				if (posConfiguration.HtmlSerialDebit == null || posConfiguration.DeveloperSerialDebit == null)
				{
					FinancialRequestReturn(RETURN_CODES.MISSING_HTML_SERIAL);
					return RETURN_CODES.MISSING_HTML_SERIAL;
				}
			}

			// Only checks that the reversal store can be loaded. The checking object is discarded,
			// and the debit and credit paths create new CReversals instances for the real save,
			// reverse and remove calls.
			if (posConfiguration.Settings.EnableReversals == true)
			{
				// check if reversal file can be written to
				CReversals SJR = new CReversals(posConfiguration);

				if (SJR.IsLoadable() != CReversals.RETURN_CODES.SUCCESS)
				{
					FinancialRequestReturn(RETURN_CODES.REVERSAL_FILE_ERROR);
					return RETURN_CODES.REVERSAL_FILE_ERROR;
				}
				SJR							= null;

				// reversals will be set later, and only saved if the pinpad side also went good
			}

			int		cashbackAmountCents		= 0;

			if (posConfiguration.IsProduction)
			{
				m_sPostLocation				= POST_LOCATION_PROD;
			}
			else 
			{
				m_sPostLocation				= POST_LOCATION_DEV;
			}

			#region Source Language & Swipe Device
			// Instance values of Default override nothing; they are filled in from the settings
			// and stay filled in for later calls on this instance.
			if (LanguageType == LANGUAGE_TYPES.Default)
			{
				LanguageType				= posConfiguration.Settings.LanguageType;
			}
			if (SwipeDevice == CAuthorize.SWIPE_DEVICES.DEFAULT)
			{
				SwipeDevice					= (SWIPE_DEVICES) posConfiguration.Settings.SwipeDevice;
			}

			// FromCard falls through to English here. Only the debit path reads the real language
			// from the card, so a credit swipe with FromCard runs in English.
			switch (LanguageType)
			{
				case LANGUAGE_TYPES.FromCard:   // no break
				case LANGUAGE_TYPES.English:
					this.Language			= LANGUAGES.English;
					break;

				case LANGUAGE_TYPES.French:
					this.Language			= LANGUAGES.French;
					break;
			}
			#endregion
		
			// proceed with Financial Request
			CPPApiObj PinPadPort			= posConfiguration.SwipePINPadObj;

			// all except forced credit - TRANS_TYPES.CREDIT
			if (TransactionType != TRANS_TYPES.CREDIT)
			{
				// Everything up to the end of this block applies to swiped types only. Forced
				// CREDIT keeps the accountnumber, month and year the caller supplied.
				if (posConfiguration.Settings.EnableChangeCursor == true)
				{
					SJCursor.Push(SJCursor.CURSORS.WAIT);
				}
				// whether required (for debit swipe) or not (card swipe)
				// check if device is available
				if (posConfiguration.IsAvailable((CPOSConfiguration.OPTIONS) SwipeDevice) == false)
				{
					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Pop();
					}
					FinancialRequestReturn(RETURN_CODES.NO_AVAILABLE_DEVICE);
					return RETURN_CODES.NO_AVAILABLE_DEVICE;
				}
				if (posConfiguration.IsAvailable(CPOSConfiguration.OPTIONS.PINPAD))
				{
					// The S01 init is sent whenever a PIN pad is present, even if the swipe will
					// come from another device.
					posConfiguration.SwipePINPadObj.SendInitS01(1000);
				}
				if (posConfiguration.Settings.EnableChangeCursor == true)
				{
					SJCursor.Pop();
				}
				// from here on
				if (posConfiguration.Settings.EnableChangeCursor == true)
				{
					SJCursor.Push(SJCursor.CURSORS.WAIT_SWIPE);
				}
				// and start swiping			
				RequestData.RequestFields.Remove(FIELDS_REQUIRED.accountnumber.ToString());
				// Together with accountnumber removed just before, month and year are cleared so
				// values from an earlier request cannot outlive this swipe. All three are rebuilt
				// from the track data after the loop.
				RequestData.RequestFields.Remove(FIELDS_REQUIRED.month.ToString());
				RequestData.RequestFields.Remove(FIELDS_REQUIRED.year.ToString());
				// Leaves the loop after one read when the data is external or AdditionalCards is
				// off. Otherwise it leaves only on a recognised card type. An unrecognised swipe
				// is saved to AdditionalCards, shown as "Non-payment card", and followed by a 2000
				// ms pause and a new read. An empty read returns SWIPE_TIMEOUT.
				while (true)
				{
					if (SwipeDevice != SWIPE_DEVICES.EXTERNALDATA)
					{
						if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
						{
							Splashform.Say(0, "Please swipe card through " + SwipeDevice.ToString());
						}
						strSwipedData = posConfiguration.ReadTrackTwoData(30, (CPOSConfiguration.SWIPE_DEVICES) SwipeDevice);
                        if (strSwipedData == "" || strSwipedData == null)
                        {
                            ResponseData.AuthorizationDeclinedMessage = "Transaction timeout.";
                            FinancialRequestReturn(RETURN_CODES.SWIPE_TIMEOUT);
                            return RETURN_CODES.SWIPE_TIMEOUT;
                        }
						if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
						{
							Splashform.Say(0, "Please wait");
						}
					}
					else
					{
						// External data must already be in the trackdata field. It is read once,
						// and VerifyRequest reports it as missing when empty.
						strSwipedData = RequestData.RequestFields[IDENTIFIER_TRACK_DATA];
						if (strSwipedData == "" || strSwipedData == null)
						{
							FinancialRequestReturn(RETURN_CODES.NO_EXTERNAL_TRACKDATA);
							return RETURN_CODES.NO_EXTERNAL_TRACKDATA;
						}
					}
					// Overwritten on each pass, so the posted value always matches the device used
					// for the last read.
					AddField(IDENTIFIER_SWIPE_DEVICE, SwipeDevice.ToString());
						
					// Only the masked form of the track data is written to the log.
					SJLogger.strWrite(SJLogger.LoggingLevels.Debug, SwipeDevice.ToString() + "'s TRACKDATA: " + SJLogger.Mask(strSwipedData) + "\r\n");
					if (AllowAdditionalCards == false || SwipeDevice == SWIPE_DEVICES.EXTERNALDATA)
					{
						break;
					}
					else
					{
						if (RetailLib.GetCardType(strSwipedData) != RetailLib.CardType.Unknown)
						{
							if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
							{
								Splashform.Say(0, RetailLib.GetCardType(strSwipedData).ToString() + " card");
							}
							break;
						}
					}
					AdditionalCards.Add(strSwipedData);

					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Push(SJCursor.CURSORS.WAIT);
					}
					if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
					{
						Splashform.Say(0, "Non-payment card");
					}
					System.Threading.Thread.Sleep(2000);
					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Pop();
					}
				}

				// adjust TRANS_TYPES depending on trackdata
				if (TransactionType == TRANS_TYPES.AUTO_SWIPE)
				{
                    // The resolved type is written to the backing field because the
                    // TransactionType setter drops values. It controls the switch below, masking,
                    // BankCode and ISOCode.
                    if (RetailLib.Validate(RetailLib.CardType.Debit, strSwipedData))
						m_TransactionType			= TRANS_TYPES.DEBIT_SWIPE;
					else
						m_TransactionType			= TRANS_TYPES.CREDIT_SWIPE;
				}

				string swipeCardNumber, swipeMonth, swipeYear;
				// Account number, month and year come from track two. AddField skips null values,
				// so a part GetCardInfo leaves null stays absent. ToNameValueCollection drops all
				// three again whenever trackdata is non-empty.
				RetailLib.GetCardInfo(RetailLib.GetTrackTwo(strSwipedData), out swipeCardNumber, out swipeMonth, out swipeYear);
				AddField("accountnumber", swipeCardNumber);
				AddField("month", swipeMonth);
				AddField("year", swipeYear);
				if (posConfiguration.Settings.EnableChangeCursor == true)
				{
					SJCursor.Pop();
				}
			}

			switch (TransactionType)
			{
				case TRANS_TYPES.DEBIT_SWIPE:
					// The language digit is the character just before the first "?": a track
					// ending in "2?" selects French, and any other character selects English. With
					// no "?" (index -1) or a "?" at position 0, the index goes below zero and the
					// request fails as INVALID_TRACKDATA.
					int languageIndex			= strSwipedData.IndexOf("?") -1;
					if (languageIndex < 0)
					{
						FinancialRequestReturn(RETURN_CODES.INVALID_TRACKDATA);
						return RETURN_CODES.INVALID_TRACKDATA;
					}
					if (strSwipedData.Substring(languageIndex, 1) == "2")
					{
						this.Language		= LANGUAGES.French;
					}
					else
					{
						this.Language		= LANGUAGES.English;
					}

					// The debit path needs both debit serials and a PIN pad, whatever device read
					// the card.
					if (posConfiguration.HtmlSerialDebit == null)
					{
						FinancialRequestReturn(RETURN_CODES.MISSING_HTML_SERIAL);
						return RETURN_CODES.MISSING_HTML_SERIAL;
					}
					if (posConfiguration.DeveloperSerialDebit == null)
					{
						FinancialRequestReturn(RETURN_CODES.MISSING_DEVELOPER_SERIAL);
						return RETURN_CODES.MISSING_DEVELOPER_SERIAL;
					}
					if (posConfiguration.IsAvailable(CPOSConfiguration.OPTIONS.PINPAD) == false)
					{
						FinancialRequestReturn(RETURN_CODES.NO_AVAILABLE_DEVICE);
						return RETURN_CODES.NO_AVAILABLE_DEVICE;
					}

					AddField(IDENTIFIER_SERIAL_NUMBER, posConfiguration.HtmlSerialDebit);
					AddField(IDENTIFIER_DEVELOPER_SERIAL_NUMBER, posConfiguration.DeveloperSerialDebit);
						
					bool	isChequingAccount		= false;
					string	debitKeySN = "", encryptedPinBlockString = "", macString = "";
                    int     pinpadReturnCode		= 0;
					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Push(SJCursor.CURSORS.WAIT_PIN);
					}
					if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
					{
						Splashform.Say(0, "Waiting for customer input (PINpad)");
					}
                    // S70 collects tip and PIN on the device and fills the ref arguments: tip
                    // cents, the chequing flag, the encrypted PIN block, the key serial number and
                    // the MAC string. All are posted below.
                    pinpadReturnCode = PinPadPort.SendPerformInteracRequestS70(
                                        Math.Abs(m_TransactionAmountCents),
                                        m_TransactionAmountCents >= 0,
                                        Convert.ToInt32(this.Language).ToString(),
                                        m_TransactionAmountCents >= 0 ? (int)TipType : 0,    //Prevent tips on reversals.
										ref m_TipAmountCents,
										strSwipedData, ref isChequingAccount,
										ref encryptedPinBlockString, ref debitKeySN, ref macString);
                    // A raw -14 is folded into CANCEL, so it shows "cancelled" and returns
                    // PINPAD_TRANSACTION_CANCELLED.
                    if (pinpadReturnCode == -14)
                    {
                        pinpadReturnCode = (int)CPPApiObj.RESPONSE_QUERYRESULTS.CANCEL;
                    }

                    if (pinpadReturnCode != (int)CPPApiObj.RESPONSE_QUERYRESULTS.SUCCESS)
                    {
                        if (pinpadReturnCode == (int)CPPApiObj.RESPONSE_QUERYRESULTS.CANCEL ||
                            pinpadReturnCode == (int)CPPApiObj.RESPONSE_QUERYRESULTS.ERROR)
                        {
                            for (int i = 0; i < 1; ++i)
                            {
                                if (pinpadReturnCode == (int)CPPApiObj.RESPONSE_QUERYRESULTS.CANCEL)
                                {
                                    PinPadPort.SendRequestDisplayGeneralMessageS02(Convert.ToInt32(this.Language).ToString(), CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.CANCELLED, CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.BLANK);
                                    ResponseData.AuthorizationDeclinedMessage = "Transaction cancelled.";
                                }
                                else if (pinpadReturnCode == (int)CPPApiObj.RESPONSE_QUERYRESULTS.ERROR)
                                { 
                                    PinPadPort.SendRequestDisplayGeneralMessageS02(Convert.ToInt32(this.Language).ToString(), CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.TIMED_OUT, CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES.BLANK);
                                    ResponseData.AuthorizationDeclinedMessage = "Transaction timeout.";
                                }
                            }
                        }

					    if (posConfiguration.Settings.EnableChangeCursor == true)
					    {
						    SJCursor.Pop();
					    }

                        // CANCEL maps to PINPAD_TRANSACTION_CANCELLED and ERROR to
                        // PINPAD_TRANSACTION_TIMEOUT, matching the message already shown on the
                        // device. Any other failure becomes PINPAD_COMMUNICATION_ERROR.
                        if (pinpadReturnCode == (int)CPPApiObj.RESPONSE_QUERYRESULTS.CANCEL)
                        {
						    FinancialRequestReturn(RETURN_CODES.PINPAD_TRANSACTION_CANCELLED);
						    return RETURN_CODES.PINPAD_TRANSACTION_CANCELLED;
                        }
                        else if (pinpadReturnCode == (int)CPPApiObj.RESPONSE_QUERYRESULTS.ERROR)
                        {
						    FinancialRequestReturn(RETURN_CODES.PINPAD_TRANSACTION_TIMEOUT);
						    return RETURN_CODES.PINPAD_TRANSACTION_TIMEOUT;
                        }
						FinancialRequestReturn(RETURN_CODES.PINPAD_COMMUNICATION_ERROR);
						return RETURN_CODES.PINPAD_COMMUNICATION_ERROR;
					}
					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Pop();
					}

					if (isChequingAccount)
					{
						m_DebitAccountType		= DEBIT_ACCOUNT_TYPES.Chequing;
					}
					else
					{
						m_DebitAccountType		= DEBIT_ACCOUNT_TYPES.Savings;
					}

					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Push(SJCursor.CURSORS.WAIT_LORVELIN);
					}
					if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
					{
						Splashform.Say(0, "Waiting for authorization");
					}

					string tempField			= "";

					// Track data is posted as-is. Its presence makes ToNameValueCollection drop
					// accountnumber, month and year. The key serial number from S70 is sent under
					// both keyserialnumber and pinpadserialnumber.
					AddField(IDENTIFIER_TRACK_DATA, strSwipedData);
					AddField(IDENTIFIER_RESPONSE_FLAGS, "1");

					AddField(IDENTIFIER_KEY_SERIAL_NUMBER, debitKeySN);
					AddField(IDENTIFIER_PINPAD_SERIAL_NUMBER, debitKeySN);

					if (isChequingAccount)
					{
						tempField				= "0";
					}
					else
					{
						tempField				= "1";
					}
					AddField(IDENTIFIER_ACCOUNT_TYPE, tempField);

                    // cashbackAmountCents is still 0 at this point; AddCashBack only adds an order
                    // item. The decimal point is stripped, so a dollar string like 12.50 would be
                    // sent as 1250.
                    tempField				= RetailLib.CentsToDollarString(cashbackAmountCents);
                    tempField				= tempField.Replace(".", "");
					AddField(IDENTIFIER_CASHBACK_AMOUNT, tempField);

					AddField(IDENTIFIER_PIN_BLOCK, encryptedPinBlockString);
					AddField(IDENTIFIER_MAC_VALUE, macString);
					// Formatted with "d3", so 7 becomes "007"; values of 1000 and above keep all
					// their digits.
					tempField				= PinPadPort.giveNextSequenceNumber().ToString("d3");
					AddField(IDENTIFIER_SEQUENCE_NUMBER, tempField);

					ResponseData.AdditionalSettlementResponse = true;
					// Read before Authorize and masking, so the success path can later remove the
					// matching saved reversal record.
					string orderNumberToReverse	= RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()];
					RETURN_CODES returnCode		= Authorize((posConfiguration.Settings.EnableReversals == true ? new CReversals(posConfiguration) : null));

                    #region Sequence number resync
                    // A declined reply carrying the sequence-number error code sets the device's
                    // number from ACI characters 6 to 8 (an ACI with "123" at those positions sets
                    // 123) and saves the configuration. ACI must be at least nine characters long.
                    if (!ResponseData.IsApproved
                        && ResponseData.AVSResponseCode.Length != 0
                        && Convert.ToInt32(ResponseData.AVSResponseCode, 10) == CAuthorize.CAN_DEBIT_BANK_RESPONSE_CODE_SEQUENCE_NUM_ERROR)
                    {
                        tempField = ResponseData.ACI;
                        tempField = tempField.Substring(6, 3);
                        posConfiguration.SwipePINPadObj.SetSequenceNumber(Convert.ToInt32(tempField, 10));
                        posConfiguration.SwipePINPadObj.ProcessConfigurationFile(true);
                    }
                    #endregion

					#region BuildMACString() parameters.
					// ResponseCode is split at its first "::", so "AB::Some text" gives "AB" and
					// "Some text". Without "::" both parts stay empty.
					string buildResponseCode = "", buildMessage = "";
					    tempField					= ResponseData.ResponseCode;

                        int idx = tempField.IndexOf("::");
                        if (idx >= 0)
                        {
                            buildResponseCode = tempField.Substring(0, idx);
                            buildMessage = tempField.Substring(idx + 2);
                        }

					    tempField					= "";

                    // The MAC for the response is built into tempField, which S71 checks below.
                    // The return code stored here is replaced by the next PIN pad call.
                    pinpadReturnCode = posConfiguration.SwipePINPadObj.BuildMACString(
                                        Math.Abs(m_TransactionAmountCents),
                                        m_TransactionAmountCents >= 0,
                                        isChequingAccount,
                                        false,
                                        buildResponseCode,
                                        buildMessage,
                                        ResponseData.AVSResponseCode,
                                        ResponseData.ApprovalCode,
                                        ResponseData.ValidationCode,
                                        ResponseData.AuthorizationSourceCode,
                                        ResponseData.CVV2ResponseCode,
                                        strSwipedData, ref tempField);
					#endregion
					// An empty AVS code means no gateway answer. The PIN pad then gets a fixed S09
					// message instead of the S71 response analysis, and its return code decides
					// the reversal test.
					if (ResponseData.AVSResponseCode.Length == 0)
					{
						// gateway proper didn't respond
						pinpadReturnCode		= PinPadPort.SendRequestDisplayMessageS09(Convert.ToInt32(this.Language).ToString(), "099", "14");
					}
					else
					{
						pinpadReturnCode		= PinPadPort.SendPerformInteracResponseAnalysisS71(ResponseData.CAVVResponseCode, Convert.ToInt32(this.Language).ToString(),
							ResponseData.ValidationCode, ResponseData.CVV2ResponseCode,
							ResponseData.AuthorizationSourceCode, ResponseData.TransId,
							ResponseData.AVSResponseCode, tempField);
					}
					#region increment the sequence number
                    // The sequence number advances after any real gateway answer except the resync
                    // code. The configuration is then saved either way.
                    if (ResponseData.AVSResponseCode.Length != 0
                    && Convert.ToInt32(ResponseData.AVSResponseCode, 10) != CAuthorize.CAN_DEBIT_BANK_RESPONSE_CODE_SEQUENCE_NUM_ERROR)
                    {
                        PinPadPort.IncrementSequenceNumber();
                        SJLogger.strWrite(SJLogger.LoggingLevels.Debug, "Incremening Sequence Number");
                    }
					#endregion

					// sequence number is now changed on the BILR device for multiple Sxx requests
					// when BILR device restarts (soft reset), a sequence number can retrieved
					// S95 (Serial Request Block) does this job
					posConfiguration.SwipePINPadObj.ProcessConfigurationFile(true); // save the new sequence number


					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Pop();
					}

					// Either failure happened before the post, so there is nothing to reverse and
					// no saved record to remove.
					if (returnCode == RETURN_CODES.REVERSAL_FILE_ERROR || returnCode == RETURN_CODES.NOT_UNIQUE_ORDER_NUMBER)
					{//Return without a save operation.
						FinancialRequestReturn(returnCode);
						return returnCode;
					}

					// A reversal is needed when the post failed, or when the gateway approved but
					// the PIN pad did not accept the result. LoadReverseSave(0) processes the
					// store, and the record for this order number is then checked to report the
					// outcome.
					if (returnCode == RETURN_CODES.NETWORK_PROBLEMS || (pinpadReturnCode != (int)CPPApiObj.RESPONSE_QUERYRESULTS.SUCCESS && ResponseData.IsApproved == true))
					{
                        // need reversal
						this.m_bReversalAttempted	= true;
						this.m_sReversalAttemptError = "Unknown error";	// will be true upon attempt

						if (posConfiguration.Settings.EnableReversals == true)
						{
							if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
							{
								Splashform.Say(0, "Performing Reversal");
							}
							CReversals SJR			= new CReversals(posConfiguration);
							SJR.LoadReverseSave(0);
							// No record left means ReversalAttemptError becomes null. A record
							// with a non-empty ReversalError copies it. A record with an empty
							// error keeps "Unknown error".
							if (SJR.Show(RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()]) != null)
							{
								string reversalError	= SJR.Show(RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()]).ReversalError;
                                if (!(reversalError == null || reversalError == ""))
                                {
								    m_sReversalAttemptError					= reversalError;
								}
							}
							else
							{
								m_sReversalAttemptError					= null;
							}
						}
						else
						{
							m_sReversalAttemptError						= "Reversals disabled";
						}
						// Forced to false so the caller never treats an approval that had to be
						// reversed as a completed payment.
						ResponseData.IsApproved								= false;

                        if (pinpadReturnCode != (int)CPPApiObj.RESPONSE_QUERYRESULTS.SUCCESS)
                        {
                            ResponseData.AuthorizationDeclinedMessage = "No connection to PINpad";
                        }

                        if (returnCode == RETURN_CODES.NETWORK_PROBLEMS)
                        {
						    FinancialRequestReturn(RETURN_CODES.NETWORK_PROBLEMS);
						    return RETURN_CODES.NETWORK_PROBLEMS;
                        }
                        else
                        {
						FinancialRequestReturn(RETURN_CODES.PINPAD_COMMUNICATION_ERROR);
						return RETURN_CODES.PINPAD_COMMUNICATION_ERROR;
					}
					}

					// potential additional value-added services, namely reversals
					if (posConfiguration.Settings.EnableReversals == true)
					{
						// Reached only after a gateway answer and no reversal. The saved request
						// is removed using the order number captured before posting.
						CReversals SJR				= new CReversals(posConfiguration);
						SJR.LoadRemoveSave(orderNumberToReverse); // only removes when the ordernumber' found
					}
                    // A PIN pad failure on a declined reply lands here: no reversal, the record is
                    // already removed, and the code is still returned as an error.
                    if (pinpadReturnCode != (int)CPPApiObj.RESPONSE_QUERYRESULTS.SUCCESS)
					{
						FinancialRequestReturn(RETURN_CODES.PINPAD_COMMUNICATION_ERROR);
						return RETURN_CODES.PINPAD_COMMUNICATION_ERROR;
					}
					FinancialRequestReturn(RETURN_CODES.SUCCESS);
					return RETURN_CODES.SUCCESS;

				// Forced credit and credit swipe share this path. For forced credit, strSwipedData
				// is empty, and Authorize removes the empty trackdata so the typed account fields
				// are posted.
				case TRANS_TYPES.CREDIT:
				case TRANS_TYPES.CREDIT_SWIPE:
					if (posConfiguration.HtmlSerialCredit == null)
					{
						FinancialRequestReturn(RETURN_CODES.MISSING_HTML_SERIAL);
						return RETURN_CODES.MISSING_HTML_SERIAL;
					}
					if (posConfiguration.DeveloperSerialCredit == null)
					{
						FinancialRequestReturn(RETURN_CODES.MISSING_DEVELOPER_SERIAL);
						return RETURN_CODES.MISSING_DEVELOPER_SERIAL;
					}

					AddField(IDENTIFIER_SERIAL_NUMBER, posConfiguration.HtmlSerialCredit);
					AddField(IDENTIFIER_DEVELOPER_SERIAL_NUMBER, posConfiguration.DeveloperSerialCredit);

					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Push(SJCursor.CURSORS.WAIT_LORVELIN);
					}
					if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
					{
						Splashform.Say(0, "Waiting for authorization");
					}

					AddField(IDENTIFIER_TRACK_DATA, strSwipedData);
					ResponseData.AdditionalSettlementResponse	= true;
					// Preset to 1 and compared with SUCCESS in the reversal test below. This value
					// is what the test sees whenever no S09 is sent (forced credit, or a swipe not
					// made on the PIN pad).
					pinpadReturnCode							= 1;
					returnCode									= Authorize((posConfiguration.Settings.EnableReversals == true ? new CReversals(posConfiguration) : null));
					// Only a credit swipe read on the PIN pad gets an S09 result message, using
					// BankCode and ISOCode.
					if (TransactionType == TRANS_TYPES.CREDIT_SWIPE && SwipeDevice == SWIPE_DEVICES.PINPAD)
					{
						pinpadReturnCode						= PinPadPort.SendRequestDisplayMessageS09(Convert.ToInt32(this.Language).ToString(), BankCode(), ISOCode());
					}
					if (posConfiguration.Settings.EnableChangeCursor == true)
					{
						SJCursor.Pop();
					}

					if (returnCode == RETURN_CODES.REVERSAL_FILE_ERROR || returnCode == RETURN_CODES.NOT_UNIQUE_ORDER_NUMBER)
					{//Return without a save operation.
						FinancialRequestReturn(returnCode);
						return returnCode;
					}

					// Unlike the debit path, this test uses a non-empty AVS code rather than
					// IsApproved, and IsApproved is not cleared when a reversal runs.
					if (returnCode == RETURN_CODES.NETWORK_PROBLEMS || (pinpadReturnCode != (int)CPPApiObj.RESPONSE_QUERYRESULTS.SUCCESS && ResponseData.AVSResponseCode.Length != 0))
					{
                        // need reversal
						this.m_bReversalAttempted	= true;
						this.m_sReversalAttemptError = "Unknown error";	// will be true upon attempt
						if (posConfiguration.Settings.EnableReversals == true)
						{
							if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
							{
								Splashform.Say(0, "Performing Reversal");
							}
							CReversals SJR			= new CReversals(posConfiguration);
							SJR.LoadReverseSave(0);
							if (SJR.Show(RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()]) != null)
							{
								string reversalError	= SJR.Show(RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()]).ReversalError;
                                if (!(reversalError == null || reversalError == ""))
                                {
								    m_sReversalAttemptError					= reversalError;
								}
							}
							else
							{
								m_sReversalAttemptError					= null;
							}
						}
						else
						{
							m_sReversalAttemptError						= "Reversals disabled";
						}

                        if (returnCode == RETURN_CODES.NETWORK_PROBLEMS)
                        {
						FinancialRequestReturn(RETURN_CODES.NETWORK_PROBLEMS);
						return RETURN_CODES.NETWORK_PROBLEMS;
                        }
                        else
                        {
						        FinancialRequestReturn(RETURN_CODES.PINPAD_COMMUNICATION_ERROR);
						        return RETURN_CODES.PINPAD_COMMUNICATION_ERROR;
					        }
					}

					// potential additional value-added services, namely reversals
					if (posConfiguration.Settings.EnableReversals == true)
					{
						CReversals SJR				= new CReversals(posConfiguration);
						SJR.LoadRemoveSave(RequestData.RequestFields[FIELDS_REQUIRED.ordernumber.ToString()]);
					}
					FinancialRequestReturn(RETURN_CODES.SUCCESS);
					return RETURN_CODES.SUCCESS;

				default:
					// this shouldn't happen - enum'ed already
					FinancialRequestReturn(RETURN_CODES.UNKNOWN_ERROR);
					return RETURN_CODES.UNKNOWN_ERROR;
			}
		}

		/// <summary>
		/// ToString() of these names is stored in FinancialRequestReturnCode. SUCCESS means the
		/// flow finished, not that the card was approved.
		/// </summary>
		public enum RETURN_CODES
		{
			SUCCESS,
			REVERSAL_FILE_ERROR,
			NOT_UNIQUE_ORDER_NUMBER,
			NETWORK_PROBLEMS,
			NO_AVAILABLE_DEVICE,
			FAILED_TO_LOAD_KEYS,
            SWIPE_TIMEOUT,
			NO_EXTERNAL_TRACKDATA,
			PINPAD_TRANSACTION_TIMEOUT,
			PINPAD_TRANSACTION_CANCELLED,
			PINPAD_COMMUNICATION_ERROR,
			MISSING_HTML_SERIAL,
			MISSING_DEVELOPER_SERIAL,
			MISSING_MERCHANT_NAMEADDRESS,
			INVALID_TRACKDATA,
			UNKNOWN_ERROR
		}
		/// <summary>
		/// Same masking and splash handling as FinancialRequestReturn, with key-exchange wording.
		/// It does not set FinancialRequestReturnCode. Response codes are masked only if the
		/// instance's type is DEBIT_SWIPE, and KeyExchange does not change that type.
		/// </summary>
		private void KeyExchangeReturn(RETURN_CODES rc)
		{
			MaskFields();

			if (rc != RETURN_CODES.SUCCESS)
			{
				if (EnableSplashWindowLevel >= 2)
				{
					Splashform.Say(3000, "Key Exchange failed due to " + rc.ToString());
				}
			}
			else
			{
				if (EnableSplashWindowLevel >= 3)
				{
					if (ResponseData.IsApproved)
					{
						Splashform.Say(3000, "Key Exchange completed");
					}
					else
					{
						Splashform.Say(3000, "Key Exchange declined");
					}
				}
			}
			Splashform.SoftClose();
		}
		/// <summary>
		/// Reads the key serial block from the PIN pad (S95), posts a placeholder request, and on
		/// approval advances and saves the sequence number, then loads the working keys (S84) from
		/// the reply's validation, CVV2 and auth-source values. A declined reply still returns
		/// SUCCESS, so callers must check ResponseData.IsApproved.
		/// </summary>
		public RETURN_CODES KeyExchange(CPOSConfiguration posConfiguration)
		{
			EnableSplashWindowLevel						= posConfiguration.Settings.EnableSplashWindowLevel;
			Splashform									= new SJSplashWindow();

			if (posConfiguration.HtmlSerialDebit == null)
			{
				KeyExchangeReturn(RETURN_CODES.MISSING_HTML_SERIAL);
				return RETURN_CODES.MISSING_HTML_SERIAL;
			}
			if (posConfiguration.Settings.EnableSplashWindowLevel >= 1)
			{
				Splashform.Say(0, "Performing Key Exchange");
			}
			if (posConfiguration.IsProduction)
			{
				m_sPostLocation							= POST_LOCATION_PROD;
			}
			else
			{
				m_sPostLocation							= POST_LOCATION_DEV;
			}
			if (posConfiguration.IsAvailable(CPOSConfiguration.OPTIONS.PINPAD) == false)
			{
				KeyExchangeReturn(RETURN_CODES.NO_AVAILABLE_DEVICE);
				return RETURN_CODES.NO_AVAILABLE_DEVICE;
			}
			string keySerialNumber							= "";
            int pinpadReturnCode = 1;
			// S95 counts as successful only when it returns exactly 1, and it fills
			// keySerialNumber through ref.
			pinpadReturnCode								= posConfiguration.SwipePINPadObj.SendRequestSerialNumberBlockS95(ref keySerialNumber);
			if (pinpadReturnCode != 1)
			{
				KeyExchangeReturn(RETURN_CODES.FAILED_TO_LOAD_KEYS);
				return RETURN_CODES.FAILED_TO_LOAD_KEYS;
			}

			// Clears every request field first, so anything the caller added before KeyExchange is
			// not posted. DeveloperSerialDebit is not checked; if it is null, AddField skips it.
			InitializeWithDefaults();		// so that only necessary field are index-registered
			AddField(IDENTIFIER_SERIAL_NUMBER, posConfiguration.HtmlSerialDebit);
			AddField(IDENTIFIER_DEVELOPER_SERIAL_NUMBER, posConfiguration.DeveloperSerialDebit);

			AddField(IDENTIFIER_KEY_SERIAL_NUMBER, keySerialNumber);
			AddField(IDENTIFIER_RESPONSE_FLAGS, "1");

			ResponseData.AdditionalSettlementResponse		= true;
			string orderItems								= "";
			// The placeholder amount gets a "*" prefix: "1.00" becomes "*1.00".
			AddField(IDENTIFIER_TRANSACTION_AMOUNT, "*" + RequestData.RequestFields[IDENTIFIER_TRANSACTION_AMOUNT]);
			CItem item										= new CItem();
			orderItems										+= item.BuildOrderString();
			AddField(ORDER_STRING_IDENTIFIER, orderItems);
			WebClient w										= new WebClient();
			string strResponse								= "";
			try
			{
				SJLogger.strWrite(SJLogger.LoggingLevels.Verbose, "**CanadianPinBasedDebitKeyExchange: Posting to** " + m_sPostLocation + ":", RequestData.ToNameValueCollectionEncoded());
				byte[] rString = w.UploadValues(m_sPostLocation, "POST", RequestData.ToNameValueCollectionEncoded());
				strResponse = System.Text.Encoding.ASCII.GetString(rString);
				SJLogger.strWriteResponse(SJLogger.LoggingLevels.Verbose, "**KeyExchange: Received** ", strResponse);

				ResponseData.ParseAuthorizeApiResponse(strResponse);
			}
			catch (Exception ex)
			{
				ResponseData.AuthorizationDeclinedMessage	= CAuthorize.AUTHORIZATION_DECLINED_NETWORK_ERROR_MESSAGE;
				SJLogger.strWriteResponse(SJLogger.LoggingLevels.Normal, "KeyExchange: Network problems - ", ex.Message);
				KeyExchangeReturn(RETURN_CODES.NETWORK_PROBLEMS);
				return RETURN_CODES.NETWORK_PROBLEMS;
			}

			if (ResponseData.IsApproved)
			{
				// sequence number is now changed on the BILR device for multiple Sxx requests
				// when BILR device restarts(soft reset), a sequence number can retrieved
				// S95 (Serial Request Block) does this job
				posConfiguration.SwipePINPadObj.ProcessConfigurationFile(false);
				posConfiguration.SwipePINPadObj.IncrementSequenceNumber();
				posConfiguration.SwipePINPadObj.ProcessConfigurationFile(true);

				pinpadReturnCode							= posConfiguration.SwipePINPadObj.SendRequestWorkingKeySetLoadS84(
					ResponseData.ValidationCode, ResponseData.CVV2ResponseCode, ResponseData.AuthorizationSourceCode);
				if (pinpadReturnCode != 1)
				{
					KeyExchangeReturn(RETURN_CODES.FAILED_TO_LOAD_KEYS);
					return RETURN_CODES.FAILED_TO_LOAD_KEYS;
				}
			}

			KeyExchangeReturn(RETURN_CODES.SUCCESS);
			return RETURN_CODES.SUCCESS;
		}

		/// <summary>
		/// Returns the missing field names, each followed by ", ". For example, missing email and
		/// city gives "email, city, ", and an empty string means nothing is missing. It resolves
		/// the device like FinancialRequest but does not write the result back, and it checks
		/// nothing specific to debit.
		/// </summary>
		public string VerifyRequest(CPOSConfiguration posConfig)
		{
			string strMissing							= "";
			CPOSConfiguration.SWIPE_DEVICES sd;
			if (SwipeDevice == SWIPE_DEVICES.DEFAULT)
			{
				sd										= posConfig.Settings.SwipeDevice;
			}
			else
			{
				sd										= (CPOSConfiguration.SWIPE_DEVICES) SwipeDevice;
			}
		
			if (notvalid(FIELDS_REQUIRED.sjname.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.sjname.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.email.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.email.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.streetaddress.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.streetaddress.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.city.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.city.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.state.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.state.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.zipcode.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.zipcode.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.ordernumber.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.ordernumber.ToString() + ", ";
			}
			if (notvalid(FIELDS_REQUIRED.shiptophone.ToString()))
			{
				strMissing								+= FIELDS_REQUIRED.shiptophone.ToString() + ", ";
			}

			if (TransactionType == TRANS_TYPES.CREDIT) // forced credit
			{
				if (notvalid(FIELDS_REQUIRED.accountnumber.ToString()))
				{
					strMissing							+= FIELDS_REQUIRED.accountnumber.ToString() + ", ";
				}
				if (notvalid(FIELDS_REQUIRED.month.ToString()))
				{
					strMissing							+= FIELDS_REQUIRED.month.ToString() + ", ";
				}
				if (notvalid(FIELDS_REQUIRED.year.ToString()))
				{
					strMissing							+= FIELDS_REQUIRED.year.ToString() + ", ";
				}
			}
			else if (sd == CPOSConfiguration.SWIPE_DEVICES.EXTERNALDATA)
			{
				if (notvalid(FIELDS_REQUIRED.trackdata.ToString()))
				{
					strMissing							+= FIELDS_REQUIRED.trackdata.ToString() + ", ";
				}
			}
			return strMissing;
		}
		/// <summary>
		/// Only null or a zero-length string counts as missing; whitespace passes.
		/// </summary>
		private bool notvalid(string key)
		{
			string value								= RequestData.RequestFields[key];
			if (value == null ||
				value.Length == 0)
			{
				return true;
			}
			return false;
		}
      		
		/// <summary>
		/// A null name or value is ignored without any error. The name loses "&amp;" and "=", and
		/// the value loses "&amp;" only, so ("a&amp;b=c", "x&amp;y") is stored as abc = xy. Keys
		/// are case-insensitive, so adding a key again overwrites it.
		/// </summary>
		public void AddField(string fieldName, string fieldValue)
		{
			if (fieldName == null)
			{
				return;
			}
			if (fieldValue == null)
			{
				return;
			}
			fieldName										= fieldName.Replace("&", "").Replace("=", "");
			fieldValue										= fieldValue.Replace("&", "");
			RequestData.RequestFields[fieldName]			= fieldValue;
		}
		public void AddField(FIELDS_REQUIRED field, string fieldValue)
		{
			AddField(field.ToString(), fieldValue);
		}
		public void AddField(FIELDS_OPTIONAL field, string fieldValue)
		{
			AddField(field.ToString(), fieldValue);
		}

		/// <summary>
		/// Adds information for each item in "ORDERSTRING"
		/// Default "[item]||[item]||...||[item]"
		/// Where "[item]" could be "0001~Non Descript Item~10.00~1~N"
		/// Explaining [itemnumber]~[itemDescription]~[itemcost]~[itemquantity]
		/// *** It is stripped of '|' and '~'
		/// </summary>
		/// <param name="itemNumber"></param>
		/// <param name="itemDescription"></param>
		/// <param name="itemCostCents"></param>
		/// <param name="quantity"></param>
		/// <param name="taxable"></param>
		public void AddItem(string itemNumber, string itemDescription, Int32 itemCostCents, Int32 quantity, bool taxable)
		{
			// "|", "~" and "&" are removed from the number and description, since "~" and "||"
			// delimit the order string. Cost and quantity are stored unchanged.
			CItem item									= new CItem();
			item.ItemNumber								= itemNumber.Replace("|", "").Replace("~", "").Replace("&", "");
			item.ItemDescription						= itemDescription.Replace("|", "").Replace("~", "").Replace("&", "");
			item.Quantity								= quantity;
			item.ItemCostCents							= itemCostCents;
			item.IsTaxable								= taxable;
			OrderedItems.Add(item);
		}
		public void AddShipping(string shippingMethod, Int32 shippingCostCents)
		{
			// Shipping, service charge and cash back all become quantity-1, non-taxable items.
			// Their cost appears only in the order string and is not added to the posted
			// transaction amount.
			AddItem("SHIPPING", shippingMethod, shippingCostCents, 1, false);
		}
		public void AddServiceCharge(Int32 amountCents)
		{
			AddItem("SERVICECHARGE", "Service Charge", amountCents, 1, false);
		}
		public void AddCashBack(Int32 amountCents)
		{
			AddItem("CASHBACK", "Cash Back", amountCents, 1, false);
		}
		/// <summary>
		/// Placeholder item with quantity 0; BuildOrderString turns that quantity into 1 when the
		/// string is built.
		/// </summary>
		internal void AddItem()
		{
			AddItem("ABCD0001", "n/a", 0, 0, false);
		}
        #endregion

		#region Tostringization
		/// <summary>
		/// Serializes the whole object with XmlSerializer into memory and rewinds the stream, so
		/// ToString and ToXml read from the start.
		/// </summary>
		private MemoryStream ToMS()
		{
			XmlSerializer serializer				= new XmlSerializer(GetType());
			MemoryStream ms							= new MemoryStream();
			serializer.Serialize(ms, this);
			ms.Position								= 0;
			return ms;
		}
		public override string ToString()
		{
			StreamReader sr							= new StreamReader(ToMS());
			return sr.ReadToEnd();
		}
		public XmlDocument ToXml()
		{
			XmlDocument doc							= new XmlDocument();                         
			doc.Load(ToMS());    
			return doc;
		}
		#endregion

		/// <summary>
		/// Parsed results of one gateway reply. Most properties are read-only in effect; only
		/// AdditionalSettlementResponse, AuthorizationDeclinedMessage and IsApproved can be changed
		/// from outside.
		/// </summary>
		[Serializable]
        public sealed class CResponseData
        {
			public CResponseData()
			{
				Initialize();
			}
			/// <summary>
			/// Resets every field, including AdditionalSettlementResponse. Authorize and
			/// ParseAuthorizeApiResponse both call this, so a flag set before Authorize is cleared
			/// again.
			/// </summary>
			internal void Initialize()
			{
				m_strApprovalCode							= "";
				m_strSerialNumber							= "";
				m_strTransactionAmount						= "";
				m_strAuthorizationDeclinedMessage			= "";
				m_strAVSResponseCode						= "";
				m_strAVSResponseMessage						= "";
				m_strOrderNumber							= "";
				m_strAuthorizationResponseCode				= "";
				m_bIsApproved								= false;
				m_strCVV2ResponseCode						= "";
				m_strCVV2ResponseMessage					= "";
				m_nReturnCode								= 0;
				m_strTransactionFileName					= "";
				m_strACI									= "";
				m_strTransId								= "";
				m_strValidationCode							= "";
				m_strAuthSourceCode							= "";
				m_strResponseCode							= "";
				m_strCAVVResponseCode						= "";
				m_bIsAdditionalResponse						= false;
			}
            /// <summary>
            /// The first CRLF-terminated line holds quoted field names and the rest holds quoted
            /// values. Names and values are paired by position until either list runs out, and
            /// unknown names are ignored. For example, names "szIsApproved","AUTHCODE" with values
            /// "1","EMPTY" give IsApproved true and ApprovalCode "". A reply without CRLF throws at
            /// Substring.
            /// </summary>
            internal void ParseAuthorizeApiResponse(string strResponse)
            {
			    // Response Structure
			    // strResponse = fieldNamesString" + "\r\n" + fieldValuesString + "\r\n";
			    Initialize();

				string					fieldNamesLine		= strResponse.Substring(0, strResponse.IndexOf("\r\n"));
				string					fieldValuesLine		= strResponse.Substring(strResponse.IndexOf("\r\n") + 2);
				// Matches one double-quoted field and an optional comma after it. Quotes cannot
				// appear inside a value, and unquoted text between fields is skipped.
				Regex					quotedField			= new Regex("\"([^\"]*)\",?", RegexOptions.IgnoreCase);
				string					fieldName, fieldValue;

			    // Parse response data based on response fields
			    for (Match nameMatch = quotedField.Match(fieldNamesLine), valueMatch = quotedField.Match(fieldValuesLine);
					nameMatch.Success && valueMatch.Success;
					nameMatch = nameMatch.NextMatch(), valueMatch = valueMatch.NextMatch())
			    {
				    fieldName							= nameMatch.Groups[1].Captures[0].ToString();
				    fieldValue							= valueMatch.Groups[1].Captures[0].ToString();
					switch (fieldName)
					{
						case "AUTHCODE":
							// The literal "EMPTY" is stored as an empty approval code.
							if (fieldValue == "EMPTY")
							{
								m_strApprovalCode		= "";
							}
							else
                            {
								m_strApprovalCode		= fieldValue;
							}
							break;

						case "szSerialNumber":
							m_strSerialNumber			= fieldValue;
							break;
						case "szTransactionAmount":
							m_strTransactionAmount		= fieldValue;
							break;
						case "szAuthorizationDeclinedMessage":
							m_strAuthorizationDeclinedMessage = fieldValue;
							break;
						case "szAVSResponseCode":
							m_strAVSResponseCode		= fieldValue;
							break;
						case "szAVSResponseMessage":
							m_strAVSResponseMessage		= fieldValue;
							break;
						case "szOrderNumber":
							m_strOrderNumber			= fieldValue;
							break;
						case "szAuthorizationResponseCode":
							m_strAuthorizationResponseCode = fieldValue;
							break;
						// Approved only when the value parses as the integer 1; "0", non-numeric
						// text or an empty value all give false.
						case "szIsApproved":
							try
							{
								m_bIsApproved			= (Convert.ToInt32(fieldValue, 10) == 1);
							}
							catch (System.Exception)
							{
								m_bIsApproved			= false;
							}
							break;
						case "szCVV2ResponseCode":
							m_strCVV2ResponseCode		= fieldValue;
							break;
						case "szCVV2ResponseMessage":
							m_strCVV2ResponseMessage	= fieldValue;
							break;
						// A non-numeric return code is stored as 0.
						case "szReturnCode":
							try
							{
								m_nReturnCode			= Convert.ToInt32(fieldValue, 10);
							}
							catch (System.Exception)
							{
								m_nReturnCode			= 0;
							}
							break;
						case "szTransactionFileName":
							m_strTransactionFileName	= fieldValue;
							break;
						case "szCAVVResponseCode":
							m_strCAVVResponseCode		= fieldValue;
							break;
						case "szACI":
							m_strACI					= fieldValue;
							break;
						case "szTransId":
							m_strTransId				= fieldValue;
							break;
						case "szValidationCode":
							m_strValidationCode			= fieldValue;
							break;
						case "szAuthSourceCode":
							m_strAuthSourceCode			= fieldValue;
							break;
						case "szResponseCode":
							m_strResponseCode			= fieldValue;
							break;
					}
				}
			}

			/// <summary>
			/// Replaces four verification codes with SJLogger.Mask output. After this,
			/// BuildMACString and S71 would receive masked values, so it must run only after the
			/// PIN pad calls.
			/// </summary>
			internal void MaskFields()
			{
				m_strCAVVResponseCode					= SJLogger.Mask(m_strCAVVResponseCode);
				m_strAuthSourceCode						= SJLogger.Mask(m_strAuthSourceCode);
				m_strValidationCode						= SJLogger.Mask(m_strValidationCode);
				m_strCVV2ResponseCode					= SJLogger.Mask(m_strCVV2ResponseCode);
			}

			private bool m_bIsAdditionalResponse;
			public bool AdditionalSettlementResponse
			{
				get { return m_bIsAdditionalResponse; }
				set { m_bIsAdditionalResponse = value; }
			}
			private string m_strApprovalCode;
			public string ApprovalCode
			{
				get { return m_strApprovalCode; }
				set { }
			}
			private string m_strSerialNumber;
			public string SerialNumber
			{
				get { return m_strSerialNumber; }
				set { }
			}
			private string m_strTransactionAmount;
			public string TransactionAmount
			{
				get { return m_strTransactionAmount; }
				set { }
			}
			private string m_strAuthorizationDeclinedMessage;
			public string AuthorizationDeclinedMessage
			{
				get { return m_strAuthorizationDeclinedMessage; }
				set { m_strAuthorizationDeclinedMessage = value; } //for network exception handlers
			}
			private string m_strAVSResponseCode;
			public string AVSResponseCode
			{
				get { return m_strAVSResponseCode; }
				set { }
			}
			private string m_strAVSResponseMessage;
			public string AVSResponseMessage
			{
				get { return m_strAVSResponseMessage; }
				set { }
			}
			private string m_strOrderNumber;
			public string OrderNumber
			{
				get { return m_strOrderNumber; }
				set { }
			}
			private string m_strAuthorizationResponseCode;
			public string AuthorizationResponseCode
			{
				get { return m_strAuthorizationResponseCode; }
				set { }
			}

			private bool m_bIsApproved;
			public bool IsApproved
			{
				get { return m_bIsApproved; }
				set { m_bIsApproved = value; }
			}
			private string m_strCVV2ResponseCode;
			public string CVV2ResponseCode
			{
				get { return m_strCVV2ResponseCode; }
				set { }
			}
			private string m_strCVV2ResponseMessage;
			public string CVV2ResponseMessage
			{
				get { return m_strCVV2ResponseMessage; }
				set { }
			}
			private int m_nReturnCode;
			public Int32 ReturnCode
			{
				get { return m_nReturnCode; }
				set { }
			}
			private string m_strTransactionFileName;
			public string TransactionFileName
			{
				get { return m_strTransactionFileName; }
				set { }
			}
			private string m_strACI;
			public string ACI
			{
				get { return m_strACI; }
				set { }
			}
			private string m_strTransId;
			public string TransId
			{
				get { return m_strTransId; }
				set { }
			}
			private string m_strValidationCode;
			public string ValidationCode
			{
				get { return m_strValidationCode; }
				set { }
			}
			private string m_strAuthSourceCode;
			public string AuthorizationSourceCode
			{
				get { return m_strAuthSourceCode; }
				set { }
			}
			private string m_strResponseCode;
			public string ResponseCode
			{
				get { return m_strResponseCode; }
				set { }
			}
			private string m_strCAVVResponseCode;
			public string CAVVResponseCode
			{
				get { return m_strCAVVResponseCode; }
				set { }
			}
			#region Tostringization
			private MemoryStream ToMS()
			{
				XmlSerializer serializer				= new XmlSerializer(GetType());
				MemoryStream ms							= new MemoryStream();
				serializer.Serialize(ms, this);
				ms.Position								= 0;
				return ms;
			}
			public override string ToString()
			{
				StreamReader sr							= new StreamReader(ToMS());
				return sr.ReadToEnd();
			}
			public XmlDocument ToXml()
			{
				XmlDocument doc							= new XmlDocument();                         
				doc.Load(ToMS());    
				return doc;
			}
			#endregion
		}

		/// <summary>
		/// Writes each field as an XML attribute through IXmlSerializable. ReadXml reads nothing,
		/// so deserializing produces no fields.
		/// </summary>
		[Serializable]
		public sealed class CRequestData : IXmlSerializable
		{
			/// <summary>
			/// "Dynamic Expandable Collection of Fields submitted to the webserver for processing"
			/// </summary>
			public StringDictionary RequestFields;

			/// <summary>
			/// StringDictionary stores keys in lowercase and compares them without regard to case.
			/// </summary>
			public CRequestData()
			{
				RequestFields							= new StringDictionary();
			}

			public XmlSchema GetSchema()					{ return null; }
			public void ReadXml(XmlReader r)				{}
			public void WriteXml(XmlWriter w)
			{
				string value;
				foreach (string key in RequestFields.Keys)
				{
					value								= RequestFields[key];
					w.WriteAttributeString(key, value);
				}
			}
			/// <summary>
			/// Builds the posted collection in a fixed order: serialnumber, developerserialnumber,
			/// transactionamount, required fields in enum order, optional fields in enum order,
			/// then every other key in the dictionary's own order. Working on a copy leaves
			/// RequestFields untouched. For example, {orderstring, comment, trackdata,
			/// accountnumber, transactionamount} is sent as transactionamount, trackdata, comment,
			/// orderstring.
			/// </summary>
			private NameValueCollection ToNameValueCollection()
			{
				//Normalize a case-insensitive dictionary for key-value pairs of various case.
				StringDictionary TmpDict				= new StringDictionary();
				foreach (string tmpKey in RequestFields.Keys)
				{
					TmpDict[tmpKey]						= RequestFields[tmpKey];
				}

				//Then construct a new key-value set to a sequence of our choosing.
				NameValueCollection nvc					= new NameValueCollection(TmpDict.Count);

				// Non-empty track data takes precedence over typed card details, so accountnumber,
				// month and year are left out of the post.
				if(TmpDict.ContainsKey(CAuthorize.IDENTIFIER_TRACK_DATA)
					&& TmpDict[CAuthorize.IDENTIFIER_TRACK_DATA].Length > 0)//Not null and not empty.
				{
					TmpDict.Remove(FIELDS_REQUIRED.accountnumber.ToString());
 					TmpDict.Remove(FIELDS_REQUIRED.month.ToString());
					TmpDict.Remove(FIELDS_REQUIRED.year.ToString());
				}

				if (TmpDict.ContainsKey(CAuthorize.IDENTIFIER_SERIAL_NUMBER))
				{
					nvc.Set(CAuthorize.IDENTIFIER_SERIAL_NUMBER,
						TmpDict[CAuthorize.IDENTIFIER_SERIAL_NUMBER]);
					TmpDict.Remove(CAuthorize.IDENTIFIER_SERIAL_NUMBER);
				}
				if (TmpDict.ContainsKey(CAuthorize.IDENTIFIER_DEVELOPER_SERIAL_NUMBER))
				{
					nvc.Set(CAuthorize.IDENTIFIER_DEVELOPER_SERIAL_NUMBER,
						TmpDict[CAuthorize.IDENTIFIER_DEVELOPER_SERIAL_NUMBER]);
					TmpDict.Remove(CAuthorize.IDENTIFIER_DEVELOPER_SERIAL_NUMBER);
				}
				if (TmpDict.ContainsKey(CAuthorize.IDENTIFIER_TRANSACTION_AMOUNT))
				{
					nvc.Set(CAuthorize.IDENTIFIER_TRANSACTION_AMOUNT,
						TmpDict[CAuthorize.IDENTIFIER_TRANSACTION_AMOUNT]);
					TmpDict.Remove(CAuthorize.IDENTIFIER_TRANSACTION_AMOUNT);
				}

				//++++++++++|Required|+|Fields|++++++++
				foreach (FIELDS_REQUIRED field in Enum.GetValues(typeof(FIELDS_REQUIRED)))
				{
					if (TmpDict.ContainsKey(field.ToString()))
					{
						nvc.Set(field.ToString(), TmpDict[field.ToString()]);
						TmpDict.Remove(field.ToString());
					}
				}
				//+++++++++++++++|Optional|+|Fields|++++++++++++++++++++++
				foreach (FIELDS_OPTIONAL field in Enum.GetValues(typeof(FIELDS_OPTIONAL)))
				{
					if (TmpDict.ContainsKey(field.ToString()))
					{
						nvc.Set(field.ToString(), TmpDict[field.ToString()]);
						TmpDict.Remove(field.ToString());
					}
				}
				//++++++++|External|Additional|Order|Custom|+|Fields|+++
				foreach (string key in TmpDict.Keys)
				{
					nvc.Set(key, TmpDict[key]);
				}
				return nvc;
			}
			/// <summary>
			/// Returns ToNameValueCollection's result unchanged. Every post and request log in
			/// CAuthorize gets its fields through this method.
			/// </summary>
			internal NameValueCollection ToNameValueCollectionEncoded()
			{
				NameValueCollection nvc					= ToNameValueCollection();
				return nvc;
			}
			#region Tostringization

			private MemoryStream ToMS()
			{
				XmlSerializer serializer				= new XmlSerializer(GetType());
				MemoryStream ms							= new MemoryStream();
				serializer.Serialize(ms, this);
				ms.Position								= 0;
				return ms;
			}
			public override string ToString()
			{
				StreamReader sr							= new StreamReader(ToMS());
				return sr.ReadToEnd();
			}
			public XmlDocument ToXml()
			{
				XmlDocument doc							= new XmlDocument();                         
				doc.Load(ToMS());    
				return doc;
			}
			#endregion
		}
		/// <summary>
		/// One order line. Only the non-extended form produces text; when m_bIsLevel3Extended is
		/// true, BuildOrderString returns an empty string.
		/// </summary>
		[Serializable]
		public sealed class CItem
		{
			private const string ITEM_FIELD_DELIMITER = "~";
			private const string ITEM_DELIMITER = "||";

			private bool m_bIsLevel3Extended				= false;
			private string m_strItemNumber					= "";
			private string m_strItemDescription				= "";
			private int m_ItemCostCents						= 0;
			private int m_nQuantity							= 0;
			private bool m_bIsTaxable						= false;

			public CItem()
			{
				m_bIsLevel3Extended							= false;
				m_strItemNumber								= "";
				m_strItemDescription						= "";
				m_ItemCostCents								= 0;
				m_nQuantity									= 0;
				m_bIsTaxable								= false;
			}

			/// <summary>
			/// Fills defaults back into the item itself, then joins the fields with "~" and ends
			/// the line with "~||". For example, number "SHIPPING", description "Ground", 1500
			/// cents, quantity 1, not taxable gives "SHIPPING~Ground~" + CentsToDollarString(1500)
			/// + "~1~N~||". Concatenated items are therefore separated by "||", with a trailing
			/// "||".
			/// </summary>
			internal string BuildOrderString()
			{
				string strResult							= "";
				string taxableFlag							= "";

				if (m_bIsTaxable)
				{
					taxableFlag								= "Y";
				}
				else
				{
					taxableFlag								= "N";
				}
				// simple cases: 0001~Non Descript Item~10.00~1~N
				if (!m_bIsLevel3Extended)
				{
					if (m_strItemNumber.Length <= 0)
					{
						m_strItemNumber						= "0001";
					}
					if (m_strItemDescription.Length <= 0)
					{
						m_strItemDescription				= "Default Item";
					}
					// Only a quantity of exactly 0 becomes 1; negative quantities are kept.
					if (m_nQuantity == 0)
					{
						m_nQuantity							= 1;
					}
					strResult								= m_strItemNumber
						+ ITEM_FIELD_DELIMITER
						+ m_strItemDescription
						+ ITEM_FIELD_DELIMITER
						+ RetailLib.CentsToDollarString(m_ItemCostCents)
						+ ITEM_FIELD_DELIMITER
						+ m_nQuantity
						+ ITEM_FIELD_DELIMITER
						+ taxableFlag + ITEM_FIELD_DELIMITER
						+ ITEM_DELIMITER;
				}
				return strResult;
			}

			private bool IsLevel3Extended
			{
				get { return m_bIsLevel3Extended; }
				set { m_bIsLevel3Extended = value; }
			}
			public string ItemNumber
			{
				get { return m_strItemNumber; }
				set { m_strItemNumber = value; }
			}
			public string ItemDescription
			{
				get { return m_strItemDescription; }
				set { m_strItemDescription = value; }
			}
			public Int32 ItemCostCents
			{
				get { return m_ItemCostCents; }
				set { m_ItemCostCents = value; }
			}
			public Int32 Quantity
			{
				get { return m_nQuantity; }
				set { m_nQuantity = value; }
			}
			public bool IsTaxable
			{
				get { return m_bIsTaxable; }
				set { m_bIsTaxable = value; }
			}
		}
	}
}
