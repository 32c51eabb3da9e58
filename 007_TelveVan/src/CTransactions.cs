using System;
using System.Net;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace TelveVan
{
	/// <summary>
	///   Represents Lorvelin transaction records for 'find' and 'set' requests.
	/// </summary>
	public class CTransactions
	{
		private const string POST_LOCATION_GET_DEV = "https://developer.ixtabex.com/scripts/evolvcc.dll?SJAPI_TransactionStatusRequest";
		private const string POST_LOCATION_CHANGE_DEV = "https://developer.ixtabex.com/scripts/evolvcc.dll?SJAPI_TransactionChangeStatusRequest";
		private const string POST_LOCATION_GET_PROD = "https://www.ixtabex.com/scripts/evolvcc.dll?SJAPI_TransactionStatusRequest";
		private const string POST_LOCATION_CHANGE_PROD = "https://www.ixtabex.com/scripts/evolvcc.dll?SJAPI_TransactionChangeStatusRequest";

		/// <summary>
		/// Unless isProduction is true, requests go to the developer endpoints.
		/// </summary>
		private string m_sPostLocationGet = POST_LOCATION_GET_DEV;
		private string m_sPostLocationChange = POST_LOCATION_CHANGE_DEV;
		private string m_lastError = "";
		private string htmlSerialNumber;
		private string developerSerialNumber;

		/// <summary>
		///   Instantiates a Lorvelin transactions object. Invoke <c>GetByDate</c>
		///   or <c>GetByOrdedNumber</c> on the constructed object to retrieve transaction
		///   information.
		/// </summary>
		/// 
		/// <param name="htmlSerialNumber">
		///   A valid Lorvelin HTML serial number, as assigned by the SJPR 'Create a
		///   serial Number' utility.
		/// </param>
		/// 
		/// <param name="developerSerialNumber">
		///   A valid developer serial number, as obtained from Lorvelin 
		///   Developer Support.
		/// </param>
		/// 
		/// <param name="isProduction">
		///   <c>true</c> you are using a live, production Lorvelin account, <c>false</c> 
		///   if <c>developerSerialNumber</c> has been obtained. 
		/// 
		///   Passing NULL for <c>developerSerialNumber</c> and <c>true</c> for
		///   <c>isProduction</c> is appropriate for 'Builder HTML' clients.
		/// </param>
		public CTransactions(string htmlSerialNumber, string developerSerialNumber, bool isProduction)
		{
			this.htmlSerialNumber = htmlSerialNumber;
			this.developerSerialNumber = developerSerialNumber;
			if (isProduction)
			{
				m_sPostLocationGet = POST_LOCATION_GET_PROD;
				m_sPostLocationChange = POST_LOCATION_CHANGE_PROD;
			}
			// Records build up across Get calls until Clear is called.
			TransactionRecords = new Hashtable();
		}

		/// <summary>
		///   Clears the object of cached transaction information, if any, from a prior 
		///   request to perform a <c>GetByDate</c> or <c>GetByOrderNumber</c> operation. 
		/// </summary>
		public void Clear()
		{
			TransactionRecords.Clear();
		}

		/// <summary>
		///   This is the commonly used query operation. In operation, the Lorvelin
		///   commerce server returns records relating to the indicated order number, and
		///   then fills the record set in the transactions object.
		/// </summary>
		/// 
		/// <param name="orderNumber">
		///   A valid Lorvelin order number, identifying a previously processed Lorvelin
		///   transaction.
		/// </param>
		/// 
		/// <returns>
		///   An integer value indicating the number of transaction records
		///   added to the record set, or a return code indicating the error that was
		///   encountered.
		/// </returns>
		public RETURN_CODES GetByOrderNumber(string orderNumber)
		{
			// A non-negative result is the record count cast to RETURN_CODES. Only negative values
			// are real error codes.
			return Get(orderNumber, null);
		}

		/// <summary>
		///   Queries the Lorvelin commerce server for the transaction records of the
		///   indicated date and fills the record set in the transactions object.
		/// </summary>
		public RETURN_CODES GetByDate(string date)
		{
			return Get(null, date);
		}

		private RETURN_CODES Get(string orderNumber, string date)
		{
			NameValueCollection m_formSpecs = new NameValueCollection();

			m_formSpecs.Add("szSerialNumber", htmlSerialNumber);
			m_formSpecs.Add("szDeveloperSerialNumber", developerSerialNumber);

			if (orderNumber != null)
				m_formSpecs.Add("szOrderNumber", orderNumber);

			if (date != null)
				m_formSpecs.Add("szDate", date);

			WebClient wcClient = new WebClient();
			byte[] requestBytes;
			String sResult = "";
			try
			{
				SJLogger.strWrite(3);
				// The first line of the response has its leading quoted digits replaced with
				// asterisks before logging.
				SJLogger.strWrite(3, "**CTransactions.Get: Posting to** " + m_sPostLocationGet + ":", m_formSpecs);
				requestBytes = wcClient.UploadValues(m_sPostLocationGet, "POST", m_formSpecs);
				sResult = Encoding.ASCII.GetString(requestBytes);
				SJLogger.strWrite(3, "**CTransactions.Get: Received** " + Regex.Replace(sResult, @"^""\d*""", @"""************""", RegexOptions.Singleline));
			}
			catch (Exception e)
			{
				SJLogger.strWriteResponse(0, "**CTransactions.Get: Response parsing problems* ", e.Message);
				return RETURN_CODES.NETWORK_PROBLEMS;
			}

			int recordCount;
			int detailCount;

			try
			{
				// The first line is "serial","status","count", and one record line per count
				// follows. A reply that names a different serial is treated as unparseable.
				string[] recordSet = Regex.Split(sResult, "\r\n");
				Regex rx = new Regex(@"""([^""]*)"",""([^""]*)"",""([^""]*)""");
				Match match = rx.Match(recordSet[0]);
				if (!match.Success || match.Groups[1].Captures[0].ToString() != htmlSerialNumber)
					return RETURN_CODES.RESPONSE_PARSING_PROBLEMS; 

				if (match.Groups[2].Captures[0].ToString() != "0")
				{
					if (recordSet.Length >= 2)
						m_lastError = recordSet[1];
					else
						m_lastError = "";
					RETURN_CODES code;
					try
					{
						code = (RETURN_CODES)Convert.ToInt32(match.Groups[2].Captures[0].ToString());
					}
					catch (Exception)
					{
						code = RETURN_CODES.RESPONSE_PARSING_PROBLEMS;
					}
					// Any status outside -8 to -1 is reported as UNKNOWN_ERROR. This includes
					// values that do not parse and the -5x change codes.
					if ((int)code < (int)RETURN_CODES.UNKNOWN_ERROR || (int)code >= 0)
						code = RETURN_CODES.UNKNOWN_ERROR;
					return code;
				}
				else
				{
					// number of transaction records that follow
					recordCount = Convert.ToInt32(match.Groups[3].Captures[0].ToString());

					// get out if we have problems with the data size
					if (recordSet.Length - 1 < recordCount)
					{
						return RETURN_CODES.RESPONSE_PARSING_PROBLEMS; 
					}

					rx = new Regex(@"""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)""");

					for (detailCount = 1; detailCount <= recordCount; detailCount++)
					{
						match = rx.Match(recordSet[detailCount]);

						if (! match.Success)
							return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;

						// Records are keyed by transaction id (field 7), so a repeated id replaces
						// the earlier record.
						TransactionRecords[match.Groups[7].ToString()] = new CRecord(match.Groups[1].ToString(), 
							StringToCents(match.Groups[2].ToString()), match.Groups[3].ToString(), match.Groups[4].ToString(),
							match.Groups[5].ToString(), match.Groups[6].ToString(), match.Groups[7].ToString(), match.Groups[8].ToString(), 
							match.Groups[9].ToString());
					}
				}
			}
			catch (Exception e)
			{
				SJLogger.strWriteResponse(0, "**CTransactions.Get: Response parsing problems* ", e.Message);
				return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;
			}

			// recordCount is returned as a count cast to the enum, so 0 means the request
			// succeeded with no records.
			return (RETURN_CODES)recordCount;
		}


		/// <summary>
		///   This enumeration enumerates the possible return codes from a call to
		///   <c>CTransactions.GetByOrderNumber</c>.
		/// </summary>
		public enum RETURN_CODES { 
			// This should never be returned from anything but Change
			CHANGE_NOT_ALLOWED = -52, CHANGE_UNSUCCESSFUL = -51, 
			INVALID_COMMAND = -1, PARAMETER_MISSING = -2, NO_RECORDS_FOUND = -3, INVALID_STATUS = -4, SECURITY_FLAGS = -5,
			SERIAL_NOT_FOUND = -6, SERIAL_INVALID = -7, UNKNOWN_ERROR = -8, NETWORK_PROBLEMS = -100, 
			RESPONSE_PARSING_PROBLEMS = -101 };
		
		/// <summary>
		///   The <c>CRecord</c> class encapsulates a transaction record obtained from a request
		///   to <c>CTransactions.GetByDate</c> or <c>CTransactions.GetByOrderNumber</c>.
		///   
		///   The constructor is private, as this class is not user instantiable.
		/// </summary>
		public class CRecord
		{
			private CRecord()
			{
			}

			internal CRecord(string serialNumber, int amountCents, string transactionStatusCode,
				string transactionStatusMessage, string orderNumber, string transactionDate, string transactionId,
				string approvalCode, string batchNumber)
			{
				m_serialNumber = serialNumber;
				m_amountCents = amountCents;
				m_transactionStatusCode = transactionStatusCode;
				m_transactionStatusMessage = transactionStatusMessage;
				m_orderNumber = orderNumber;
				m_transactionDate = transactionDate;
				m_transactionId = transactionId;
				m_approvalCode = approvalCode;
				m_batchNumber = batchNumber;
			}

			/// <summary>Transaction serial number</summary>
			public string SerialNumber			{ get { return m_serialNumber; } }
			/// <summary>Transaction amount in cents</summary>
			public int AmountCents				{ get { return m_amountCents; } }
			/// <summary>Transaction status (eg, Success)</summary>
			public string TransactionStatusCode	{ get { return m_transactionStatusCode; } }
			/// <summary>Describes the transaction status code</summary>
			public string TransactionStatusMessage	{ get { return m_transactionStatusMessage; } }
			/// <summary>The order number</summary>
			public string OrderNumber			{ get { return m_orderNumber; } }
			/// <summary>The date the transaction succeeded or failed.</summary>
			public string TransactionDate		{ get { return m_transactionDate; } }
			/// <summary>The unique transaction identifier</summary>
			public string TransactionId			{ get { return m_transactionId; } }
			/// <summary>The approval code</summary>
			public string ApprovalCode			{ get { return m_approvalCode; } }
			/// <summary>The batch number for settlement requests.</summary>
			public string BatchNumber			{ get { return m_batchNumber; } }
				
			private string m_serialNumber;
			private int m_amountCents;
			private string m_transactionStatusCode;
			private string m_transactionStatusMessage;
			private string m_orderNumber;
			private string m_transactionDate;
			private string m_transactionId;
			private string m_approvalCode;
			private string m_batchNumber;
		}

		public Hashtable TransactionRecords;

		/// <summary>
		///   The last error message returned from the Lorvelin server.
		/// </summary>
		public string LastError
		{
			get { return m_lastError; }
		}

		private static int StringToCents(string str)
		{
			// Leading '-' sets the sign, and the integer part is multiplied by 100 and added to
			// the first two decimal digits. For example, "-12.34" gives -1234 and ".50" gives 50.
			str = str.Trim(" ".ToCharArray());
			bool bNegative;

			if (str.IndexOf('-') == 0)
			{
				bNegative = true;
				str = str.Substring(1);
			}
			else
			{
				bNegative = false;
			}
			int iResult;
			if (str.IndexOf('.') < 0)
			{
				iResult = Convert.ToInt32(str) * 100;
			}
			else if (str.IndexOf('.') == 0)
			{
				iResult = Convert.ToInt32(str.Substring(1, 2));
			}
			else if (str.IndexOf('.') == (str.Length - 1))
			{
				iResult = Convert.ToInt32(str.Substring(0, str.Length - 1)) * 100;
			}
			else
			{
				iResult = Convert.ToInt32(str.Substring(0, str.IndexOf('.'))) * 100 +
					Convert.ToInt32(str.Substring(str.IndexOf('.') + 1, 2));
			}
			if (bNegative)
			{
				return - iResult;
			}
			else
			{
				return iResult;
			}
		}

		private RETURN_CODES Change(ref string orderNumber, ref string transactionId, string DesiredStatus, ref int amountCents, bool ForceSettlement, string NewOrderNumber)
		{
			// m_lastError is reset so a successful change does not report text from an earlier
			// call.
			m_lastError = "";

			NameValueCollection m_formSpecs = new NameValueCollection();
			m_formSpecs.Add("szSerialNumber", htmlSerialNumber);
			m_formSpecs.Add("szDeveloperSerialNumber", developerSerialNumber);

			// Empty strings and a zero amount are left out of the form. Settle and Delete pass 0,
			// so no szAmount is sent for them.
			if (orderNumber != "")
				m_formSpecs.Add("szOrderNumber", orderNumber);
			if (transactionId != "")
				m_formSpecs.Add("szTransactionId", transactionId);
			if (DesiredStatus != "")
				m_formSpecs.Add("szDesiredStatus", DesiredStatus);
			if (amountCents != 0)
				m_formSpecs.Add("szAmount", RetailLib.CentsToDollarString(amountCents));
			// The flag is sent only as "0". When ForceSettlement is true the field is left out.
			if (ForceSettlement == false)
				m_formSpecs.Add("szForceSettlement", "0");
			if (NewOrderNumber != "")
				m_formSpecs.Add("szNewOrderNumber", NewOrderNumber);

			WebClient wcClient = new WebClient();
			byte[] requestBytes;
			String sResult = "";
			try
			{
				SJLogger.strWrite(3);
				SJLogger.strWrite(3, "**CTransactions.Change: Posting to** " + m_sPostLocationChange + ":", m_formSpecs);
				requestBytes = wcClient.UploadValues(m_sPostLocationChange, "POST", m_formSpecs);
				sResult = Encoding.ASCII.GetString(requestBytes);
				SJLogger.strWrite(3, "**CTransactions.Change: Received** " + Regex.Replace(sResult, @"^""\d*""", @"""************""", RegexOptions.Singleline));
			}
			catch (Exception e)
			{
				SJLogger.strWrite(0, "**CTransactions.Change: Network problems** " + e.Message);
				return RETURN_CODES.NETWORK_PROBLEMS;
			}

			// transaction count number
			int temp;
			
			try
			{
				string[] recordSet = Regex.Split(sResult, "\r\n");
				Regex rx = new Regex(@"""([^""]*)"",""([^""]*)"",""([^""]*)""");
				Match match = rx.Match(recordSet[0]);
				if (!match.Success || match.Groups[1].Captures[0].ToString() != htmlSerialNumber)
					return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;

				if (match.Groups[2].Captures[0].ToString() != "0")
				{
					if (recordSet.Length > 1)
						m_lastError = recordSet[1];
					RETURN_CODES code;
					try
					{
						code = (RETURN_CODES)Convert.ToInt32(match.Groups[2].Captures[0].ToString());
					}
					catch (Exception)
					{
						code = RETURN_CODES.RESPONSE_PARSING_PROBLEMS;
					}
					if ((int)code < (int)RETURN_CODES.UNKNOWN_ERROR || (int)code >= 0)
						code = RETURN_CODES.UNKNOWN_ERROR;
					return code;
				}
				else
				{
					// number of transaction records that follow
					temp = Convert.ToInt32(match.Groups[3].Captures[0].ToString());

					// get out if we have problems with the data size
					if (recordSet.Length - 1 < temp)
					{
						return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;
					}

					// Change records have seven fields: field 2 is the amount, 4 the result word,
					// 5 the message, 6 the order number and 7 the transaction id.
					rx = new Regex(@"""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)"",""([^""]*)""");

					for (int detailCount = 1; detailCount <= temp; detailCount++)
					{
						match = rx.Match(recordSet[detailCount]);

						if (! match.Success)
							return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;

						// pass back the order number, transaction id and the amount
						// that the command was actually performed upon
						switch (match.Groups[4].ToString())
						{
							case "NOTALLOWED":
								m_lastError = match.Groups[5].ToString();
								return RETURN_CODES.CHANGE_NOT_ALLOWED;
							case "UNSUCCESSFUL":
								m_lastError = match.Groups[5].ToString();
								return RETURN_CODES.CHANGE_UNSUCCESSFUL;
							case "SUCCESSFUL":

								orderNumber     = match.Groups[6].ToString();
								transactionId   = match.Groups[7].ToString();
								amountCents      = StringToCents(match.Groups[2].ToString());
								// A successful change always returns 1, no matter how many records
								// the server announced.
								return (RETURN_CODES)1;
							default:
								return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;
						}
					}
				}
			}
			catch (Exception)
			{
				return RETURN_CODES.RESPONSE_PARSING_PROBLEMS;
			}

			// This is reached only when the server announced zero records, so it returns 0.
			return (RETURN_CODES)temp;
		}

		public RETURN_CODES Authorize(ref string orderNumber, ref string transactionId, ref int amountCents)
		{
			return Change(ref orderNumber, ref transactionId, "AUTHORIZE", ref amountCents, true, null);
		}

		public RETURN_CODES AuthorizeAdditional(ref string orderNumber, ref string transactionId, ref int amountCents, 
			string newOrderNumber)
		{
			return Change(ref orderNumber, ref transactionId, "AUTHORIZEADDITIONAL", ref amountCents, true, newOrderNumber);
		}

		public RETURN_CODES Settle(ref string orderNumber, ref string transactionId, bool forceSettlement)
		{
			int amount = 0;
			return Change(ref orderNumber, ref transactionId, "SETTLE", ref amount, forceSettlement, null);
		}

		public RETURN_CODES Credit(ref string orderNumber, ref string transactionId, ref int amountCents,
			bool forceSettlement)
		{
			return Change(ref orderNumber, ref transactionId, "CREDIT", ref amountCents, forceSettlement, null);
		}

		public RETURN_CODES Delete(ref string orderNumber, ref string transactionId)
		{
			int amount = 0;
			return Change(ref orderNumber, ref transactionId, "DELETE", ref amount, true, null);
		}
	}
}
