/*
 * Drives a serial PIN pad through a command-and-acknowledge protocol. Each request is framed as
 * STX, a three-character command code and fields separated by FS, then ETX and an XOR check byte.
 * SendString sends the request and then polls a result that the byte-by-byte receive handler
 * OnRxChar sets. OnRxChar runs a small state machine that acknowledges the device, resends once on
 * NAK and collects the reply into one shared buffer, from which the Parse methods cut fields after
 * the two-digit response code. The debit path is S95 for the chip serial number (cached and used
 * in the terminal ID), then S70 for card, PIN and tip, then S66 for a MAC over a string rebuilt
 * with the final amount and account, while S71 carries host keys and codes back and marks the
 * device busy for a few seconds. The send, wait and receive steps all share the same instance
 * fields, so commands on one instance must not overlap.
 */
using System;
using System.Threading;

namespace TelveVan
{
internal sealed class CPPApiObj : CPPSerial.IPPSerial
{
	/// <summary>
	/// Pause that SendString always takes after its wait, before it reads the result, so
	/// consecutive commands are at least this far apart.
	/// </summary>
	private const int SENDSTRING_MIN_INTERVAL_MSEC		= 50;

	/// <summary>
	/// Fixed field widths used when building MAC strings and slicing replies; the terminal ID is
	/// space-padded up to 22 characters and the keys must be exactly 16.
	/// </summary>
	private const int LENGTH_MERCHANT_TERMINAL_ID		= 22;
	private const int LENGTH_MERCHANT_ID				= 15;
	private const int LENGTH_TRANSACTION_DATE			= 6;
	private const int LENGTH_TRANSACTION_TIME			= 6;
	private const int LENGTH_RESPONSE_CODE				= 3;
	private const int LENGTH_RESPONSE_KEY				= 16;	
	private const int LENGTH_APPROVAL_CODE				= 8;

	/// <summary>
	/// States of the receive state machine in OnRxChar: SendString sets CMD_SENT; an ACK moves to
	/// ADDL_DATA for commands with a reply; ETX moves to EXPECTING_LRC; the byte after that returns
	/// to IDLE.
	/// </summary>
	private const int SERIAL_STATE_IDLE					= 0;
	private const int SERIAL_STATE_CMD_SENT				= 1;
	private const int SERIAL_STATE_ADDL_DATA			= 2;
	private const int SERIAL_STATE_EXPECTING_LRC		= 3;

	/// <summary>
	/// Protocol control bytes: STX opens and ETX closes a frame, ACK and NAK acknowledge it, and FS
	/// separates fields inside it.
	/// </summary>
	private const int SERIAL_COMMAND_CHARACTER_STX		= 0x02;
	private const int SERIAL_COMMAND_CHARACTER_ETX		= 0x03;
	private const int SERIAL_COMMAND_CHARACTER_ACK		= 0x06;
	private const int SERIAL_COMMAND_CHARACTER_NAK		= 0x15;
	private const int SERIAL_COMMAND_CHARACTER_FS		= 0x1C;

	/// <summary>
	/// The numeric codes go into the MAC string, while the S70 reply reports the account as the
	/// letter codes.
	/// </summary>
	private const string ACCOUNT_TYPE_CHECKING			= "1";
	private const string ACCOUNT_TYPE_SAVINGS			= "2";
	private const string ACCOUNT_TYPE_CHECKING_ALPHA	= "A";
	private const string ACCOUNT_TYPE_SAVINGS_ALPHA		= "B";

	/// <summary>
	/// Fixed pieces of the MAC string, concatenated by BuildMACString in the order device type,
	/// transmission number, terminal ID, date, time, message type, transaction code, flags,
	/// response code.
	/// </summary>
	private const string MAC_STRING_DEVICE_TYPE					= "9.";
	private const string MAC_STRING_TRANSMISSION_NUMBER			= "00";
	private const string MAC_STRING_MESSAGE_TYPE				= "MO";
	private const string MAC_STRING_TRANSACTION_CODE_PURCHASE	= "00";
	private const string MAC_STRING_TRANSACTION_CODE_REFUND		= "04";
	private const string MAC_STRING_PROCESSING_FLAGS			= "000";
	private const string MAC_STRING_RESPONSE_CODE				= "000";
	private const string MAC_STRING_POS_SEQUENCE_NUM_BEGIN		= "001001";
	private const string MAC_STRING_POS_SEQUENCE_NUM_END		= "0";

	private const string TRANS_NAME_PURCHASE					= "0";
	private const string TRANS_NAME_REFUND						= "1";
	private const string TRANS_NAME_BALANCE_INQUIRY				= "2";
	private const string TRANS_NAME_PURCHASE_CORRECTION			= "3";
	private const string TRANS_NAME_REFUND_CORRECTION			= "4";

	/// <summary>
	/// Prefixed to the chip serial number to form the terminal ID in the MAC string.
	/// </summary>
	private const string TERMINAL_ID_PREFIX						= "70";

	private const string TRACK_DATA_START_SENTINEL				= ";";
	private const string TRACK_DATA_END_SENTINEL				= "?";

	// ******************* API Ctor context ******************
	private string m_strReceived;
	/// <summary>
	/// Last framed command sent, kept so that OnRxChar can resend it unchanged after a NAK.
	/// </summary>
	private string m_strCommand;
	private string m_strSecurityChipSerialNumber;	// i.e. lot number of the VFI security chip's full serial # (as is), e.g. "700100 008E"
	private string m_strConfigurationFile;
	/// <summary>
	/// Counts NAK resends for the current command; only one resend is made, and a second NAK fails
	/// the command.
	/// </summary>
	private int m_nRetryCount;
	private int m_nState;
	/// <summary>
	/// Written by OnRxChar on the receive side and polled by SendString; IDLE means no outcome yet.
	/// </summary>
	private int m_nCommandResult;
	private int m_nWaitForMilliseconds;
	/// <summary>
	/// Runs 1 to 999 through the increment and decrement helpers and is formatted to three digits
	/// in every MAC string, so both ends must agree on it.
	/// </summary>
	private int m_nSequenceNumber;
	private bool m_bWaitingForResult;
	private bool m_bExpectingAddlData;
	private bool m_bIsOpen;	// is the CPP API library open for comms?

	/// <summary>
	/// Set by the S71 send; WaitUntilReady blocks until this moment has passed.
	/// </summary>
	private System.DateTime TimeReady = System.DateTime.Now;	// the CPP is not ready for the next command before this time

	/// <summary>
	/// Static, so every instance shares one settings object; setting SerialPort on any instance
	/// changes the port for all of them.
	/// </summary>
	public static CPPApiObj.CPPSerialSettingsApi m_objSettings						= new CPPSerialSettingsApi ();
	
	public const int SERIAL_COMMAND_RESULT_IDLE								=  0;
	public const int SERIAL_COMMAND_RESULT_SUCCESS							=  1;		
	public const int SERIAL_COMMAND_RESULT_FAILED							= -1;
	public const int SERIAL_COMMAND_RESULT_TIMEOUT							= -2;		// user hasn't interacted with the CPP for TB seconds
	public const int SERIAL_COMMAND_RESULT_CANCELLED						= -3;		// user hit the CANCEL key on the CPP faceplate
	public const int SERIAL_COMMAND_RESULT_INVALID_TERMINAL_ID				= -4;
	public const int SERIAL_COMMAND_RESULT_INVALID_TRANSACTION_DATE			= -5;		// must be yymmdd
	public const int SERIAL_COMMAND_RESULT_INVALID_TRANSACTION_TIME			= -6;		// must be hhmmss
	public const int SERIAL_COMMAND_RESULT_INVALID_RESPONSE_CODE			= -7;		// acquirer field response code
	public const int SERIAL_COMMAND_RESULT_INVALID_APPROVAL_CODE			= -8;		// approval code (from bank response)
	public const int SERIAL_COMMAND_RESULT_INVALID_MAC_KEY					= -9;		// must always be 16 decimal ASCII characters
	public const int SERIAL_COMMAND_RESULT_INVALID_FIELD_DATA_KEY			= -10;		// must always be 16 decimal ASCII characters
	public const int SERIAL_COMMAND_RESULT_INVALID_PIN_KEY					= -11;		// must always be 16 decimal ASCII characters
	public const int SERIAL_COMMAND_RESULT_INVALID_TRACK_DATA				= -12;		// timed out or invalid card, try again
	public const int SERIAL_COMMAND_RESULT_INVALID_TIP_TYPE					= -13;		// 0 = tips disabled, 1-99 = tips enabled %
	public const int SERIAL_COMMAND_RESULT_CORR_KEY_PRESSED					= -14;
	public const int SERIAL_COMMAND_RESULT_INVALID_ACCOUNT_NUMBER			= -15;
	public const int SERIAL_COMMAND_RESULT_MAC_DID_NOT_VERIFY				= -16;		// the MAC block did not verify

	public const int SERIAL_COMMAND_RESULT_NO_MAC_BLOCK						= -17;		// pinpad sent us something wrong
	public const int SERIAL_COMMAND_KEY_LOAD_FAILED							= -18;		// key load error
	public const int SERIAL_COMMAND_INCORRECT_DATA_PREFIX					= -19;		// bad command format for terminal (e.g., incorrect key data block)
	public const int SERIAL_COMMAND_DECRYPTION_KEY_ERROR					= -20;		// error decrypting a key block at the terminal
	public const int SERIAL_COMMAND_INVALID_KEY_LOCATION					= -21;		// trying to load a key to an invalid register
	public const int SERIAL_COMMAND_MTK_NOT_SELECTED						= -22;		// the MTK has not been selected
																				
	/// <summary>
	/// Each value is sent by S02 as its ordinal formatted to three digits (PLEASE_WAIT is "006"),
	/// so inserting or reordering members changes the message the pad shows.
	/// </summary>
	public enum SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES
	{
		BLANK,
		PURCHASE,
		REFUND,
		BALANCE_INQUIRY,
		PURCH_CORRECTION,
		REF_CORRECTION,
		PLEASE_WAIT,
		OBTAIN_CARD,
		DOLLAR_AVAILABLE,
		RECEIPT_NOT,
		AVAILABLE_QUESTION,
		SWIPE_CARD,
		NOT_COMPLETED,
		TIMED_OUT,
		CANCELLED,
		ENTER_TIP_AMT,
		TOTAL_AMOUNT,
		ENTER_PIN_AND_OK,
		SELECT_ACCOUNT,
		REENTER_PIN_AND_OK,
		ENTER_TIP,
		CHQ_SAV,
		MAXVALUE
	}

	// The outcomes CAuthorize tells apart after S70: a timeout is reported as ERROR.
	public enum RESPONSE_QUERYRESULTS
	{
		SUCCESS	= SERIAL_COMMAND_RESULT_SUCCESS,
		ERROR	= SERIAL_COMMAND_RESULT_TIMEOUT,
		CANCEL	= SERIAL_COMMAND_RESULT_CANCELLED
	}

	// ------------ Command Definitions -------------
		// messages to pinpad (CPP) to request a status update
	private const string SERIAL_COMMAND_QUERY_AND_INIT_IDLE_PROMPT			= "S01";

		// display general messages on the pinpad (CPP) display 
	private const string SERIAL_COMMAND_DISPLAY_BANK_RESPONSE_MESSAGE		= "S09";
	private const string SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGE				= "S02";

		// obtain the track data
	private const string SERIAL_COMMAND_OBTAIN_TRACK_DATA					= "S20";

		// request MAC block on data
	private const string SERIAL_COMMAND_REQUEST_MAC_ON_DATA					= "S66";

		// perform the interac / purchase event at the CPP
	private const string SERIAL_COMMAND_PERFORM_INTERAC_REQUEST				= "S70";

		// send the bank response back at the CPP for PIN validation and key load
	private const string SERIAL_COMMAND_PERFORM_INTERAC_RESPONSE_ANALYSIS	= "S71";

		// perform a working key set load operation on the CPP
	private const string SERIAL_COMMAND_REQUEST_WORKING_KEY_SET_LOAD		= "S84";

		// obtain a serial number for the device
	private const string SERIAL_COMMAND_REQUEST_SERIAL_NUM_BLOCK			= "S95";

	internal const string CAN_DEBIT_BANK_RESPONSE_CODE_HOST_ERROR_BANK		= "099";
	internal const string CAN_DEBIT_BANK_RESPONSE_CODE_HOST_ERROR_ISO		= "14";

	// ------------ Private Members ---------------
	private const string CONFIG_TOKEN_SEQUENCE_NUM							= "SEQUENCENUM=";	// this is the ctr that stores the nSequenceNumber between API Open/Close calls
	private const string VERSION											= "v.1.0.1";

	/// <summary>
	/// Polls every 100 ms, so it can return up to about 100 ms after TimeReady; it returns at once
	/// if no S71 has been sent since the object was created.
	/// </summary>
	public void WaitUntilReady()
	{
		while (TimeReady > System.DateTime.Now)
		{
			System.Threading.Thread.Sleep (100);
		}
	}

	public string version
	{
		get
		{
			return VERSION;
		}
	}

	/// <summary>
	/// The sequence number starts at 1 and is then overwritten from the configuration file if a
	/// SEQUENCENUM= entry can be read; any failure to read is ignored and 1 is kept.
	/// </summary>
	public CPPApiObj(string configFile)
	{
    	m_strReceived = "";
		m_strCommand = "";
		m_strSecurityChipSerialNumber = "";
		m_strConfigurationFile = configFile;
		m_nRetryCount = 0;
		m_nState = SERIAL_STATE_IDLE;
		m_nCommandResult = SERIAL_COMMAND_RESULT_IDLE;	// initialized to idle state
		m_nSequenceNumber = 1;

        m_bWaitingForResult = false;
		m_bExpectingAddlData = false;
		m_bIsOpen = false;
		ProcessConfigurationFile (false);	// read the sequence number saved from the last time this thing ran
	}
	
	/// <summary>
	/// m_bIsOpen is set only after base.Open succeeds, so a failed open leaves the object marked
	/// closed and a later Open call tries again.
	/// </summary>
	public override bool Open()
	{
		try
		{
			if (false == m_bIsOpen)
			{
				if (false == base.Open ())
				{
					return false;
				}
				m_bIsOpen = true;
			}
			else
			{
				return true;
			}
		}
		catch (CPPSerial.CommPortException)
		{
            return false;
		}
		return true;
	}

	/// <summary>
	/// The flag is cleared before base.Close, so the object counts as closed even when the close
	/// throws and the exception is swallowed.
	/// </summary>
	public override void Close()
	{
		try
		{
			if (true == m_bIsOpen)
			{
				m_bIsOpen = false;
				base.Close();
			}
		}
		catch (CPPSerial.CommPortException)
		{
		}
	}

	// ********************* Public Methods **************************
	public int SerialPort
	{
		get
		{
			// Reads the single character after "COM", so "COM3:" yields 3; this relies on the
			// setter's format with a one-digit port.
			return Convert.ToInt32 (m_objSettings.port.Substring (3, 1), 10);
		}

		set
		{
			// Any port outside 0 to 9 is replaced with 1 rather than rejected.
			if ((value < 0) || (value > 9))
				value = 1;

			m_objSettings.port = "COM" + value + ":";
		}
	}

	/// <summary>
	/// Returns the two characters after the first STX in the buffer as a number, e.g. STX "07"
	/// gives 7; with no STX it returns FAILED (-1).
	/// </summary>
	public int ResponseCode	// last known response code
	{
		get
		{
			int nPos = m_strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_STX).ToString());

			if (nPos < 0)
				return SERIAL_COMMAND_RESULT_FAILED;

			return Convert.ToInt32 (m_strReceived.Substring (nPos + 1, 2));
		}
	}

	/// <summary>
	/// With a timeout of 0 the command carries no timeout digits, so the frame is just STX "S01"
	/// ETX plus the check byte.
	/// </summary>
	internal int SendInitS01(int RetailLibTimeout)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		string strMessage;						// the message we send to the CPP device
		int nTransactionResult = (int) SERIAL_COMMAND_RESULT_IDLE;	// initialise result code

		strMessage = "";
		BuildCommand (SERIAL_COMMAND_QUERY_AND_INIT_IDLE_PROMPT, 0, ref strMessage);	// 0 == don't want to pass a pinpad message timeout
		nTransactionResult = SendString (strMessage, false, true, false, RetailLibTimeout);
		switch (nTransactionResult)
		{
			case SERIAL_COMMAND_RESULT_SUCCESS:
				return SERIAL_COMMAND_RESULT_SUCCESS;	// success (terminal has responded in a timely fashion with an updated status)
			case SERIAL_COMMAND_RESULT_FAILED:
				return SERIAL_COMMAND_RESULT_FAILED;
			// IDLE after SendString means nothing arrived before the wait ran out, which callers
			// see as a timeout.
			case SERIAL_COMMAND_RESULT_IDLE:
				return SERIAL_COMMAND_RESULT_TIMEOUT;
			default:
				return nTransactionResult;
		}
	}

	/// <summary>
	/// The frame is STX "S09", language code, response code, FS, ISO code, "X", ETX and the check
	/// byte; the reply is only acknowledged, so no fields are parsed.
	/// </summary>
	public int SendRequestDisplayMessageS09(string strLanguageCode, string strResponseCode, string strISOCode)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		int nResult = (int) SERIAL_COMMAND_RESULT_IDLE;	// initialise result code
		string strMessage = ""; // the message we send to the CPP device

		BuildCommand (SERIAL_COMMAND_DISPLAY_BANK_RESPONSE_MESSAGE, strLanguageCode, strResponseCode, strISOCode, ref strMessage);
		nResult = SendString (strMessage, false, true, false, 5000);
		switch (nResult)
		{
			case SERIAL_COMMAND_RESULT_IDLE:
				return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:
				return SERIAL_COMMAND_RESULT_FAILED;
			default:
				return nResult;
			case SERIAL_COMMAND_RESULT_SUCCESS:
				return nResult;
		}
	}

	public int SendRequestDisplayGeneralMessageS02(string strLanguageCode, SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES msgIDTop, SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGES msgIDBottom)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		int nTransactionResult = (int) SERIAL_COMMAND_RESULT_IDLE;	// initialise result code
		string strMessage = ""; // the message we send to the CPP device

		// Example: top PURCHASE and bottom PLEASE_WAIT give the fields "001" and "006", which are
		// sent back to back with no FS because this is S02.
		BuildCommand (CPPApiObj.SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGE, strLanguageCode, ((int) msgIDTop).ToString ("000"), ((int) msgIDBottom).ToString ("000"), ref strMessage);
		nTransactionResult = SendString (strMessage, false, true, false, 5000);

		// Results other than the three listed, such as the mapped device errors, fall through
		// unchanged.
		switch (nTransactionResult)
		{
			case CPPApiObj.SERIAL_COMMAND_RESULT_IDLE:		nTransactionResult = SERIAL_COMMAND_RESULT_TIMEOUT;		break;
			case CPPApiObj.SERIAL_COMMAND_RESULT_FAILED:	nTransactionResult = SERIAL_COMMAND_RESULT_FAILED;		break;
			case CPPApiObj.SERIAL_COMMAND_RESULT_SUCCESS:	break;
		}
		return nTransactionResult;
	}

	/// <summary>
	/// The same timeout value is sent to the pad in seconds and doubled for the host-side wait: 30
	/// becomes "030" in the frame and a 60000 ms wait.
	/// </summary>
	internal int ObtainTrackDataS20(ref string strTrackData, int timeout)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		string msg; // the message we send to the CPP device
		int nRetval = SERIAL_COMMAND_RESULT_IDLE;

		msg = "";
		BuildCommand(SERIAL_COMMAND_OBTAIN_TRACK_DATA, timeout, ref msg);
		nRetval = SendString(msg, false, true, true, timeout * 2 * 1000);	// it might take a while to swipe a card, wait patiently
		switch (nRetval)
		{
			case SERIAL_COMMAND_RESULT_IDLE:
				return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:
				return SERIAL_COMMAND_RESULT_FAILED;
			default:
				return nRetval;
			case SERIAL_COMMAND_RESULT_SUCCESS:
				break;
		}
		return ParseResponseS20(m_strReceived, ref strTrackData);
	}

	/// <summary>
	/// Expects STX, a two-digit response code, the track data and then ETX; for STX "00abc" ETX,
	/// STX is at 0 and ETX at 6, so Substring(3, 3) gives "abc".
	/// </summary>
	private int ParseResponseS20(String strReceived, ref String strTrackData)
	{
		if (strReceived.Length <= 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		int nStartPos		= (int) strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_STX).ToString());
		int nStopPos		= (int) strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_ETX).ToString());

		if (nStartPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		// Ensures there is room for the two code digits; ETX directly after them gives empty track
		// data but still succeeds.
		if (nStopPos < nStartPos + 3)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		strTrackData		= strReceived.Substring (nStartPos + 3, nStopPos - nStartPos - 3);
		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	/// <summary>
	/// Sends STX "S66", the MAC string and ETX; because the reply carries data, the result depends
	/// on OnRxChar reading it through to the check byte.
	/// </summary>
	internal int SendRequestMACDataS66(string strMACString)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		int nResult = (int) SERIAL_COMMAND_RESULT_IDLE;	// initialise result code
		string strMessage = ""; // the message we send to the CPP device

		BuildCommand (SERIAL_COMMAND_REQUEST_MAC_ON_DATA, strMACString, ref strMessage);
		nResult = SendString (strMessage, false, true, true, 5000);
		switch (nResult)
		{
			case SERIAL_COMMAND_RESULT_IDLE:
				return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:
				return SERIAL_COMMAND_RESULT_FAILED;
			default:
				return nResult;
			case SERIAL_COMMAND_RESULT_SUCCESS:
				return nResult;
		}
	}

	/// <summary>
	/// Reads the shared receive buffer rather than a parameter, so it must run before any other
	/// command replaces the buffer.
	/// </summary>
	internal int ParseResponseS66(ref string strMACBlock)
	{
		if (m_strReceived.Length <= 0)
			return SERIAL_COMMAND_RESULT_FAILED;
				
		int nStartPos		= (int) m_strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_STX).ToString());
		int nStopPos		= (int) m_strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_ETX).ToString());

		if (nStartPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < nStartPos + 3)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		string strData = "";
		strData = m_strReceived.Substring (nStartPos + 3, nStopPos - nStartPos - 3);
	
		// A block shorter than eight characters counts as a failure; otherwise everything between
		// the response code and ETX is returned as the MAC block.
		if (strData.Length < LENGTH_APPROVAL_CODE)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		// there is a MAC block present
		strMACBlock		= strData;

		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	/// <summary>
	/// Takes the amount in cents and returns account type, tip, PIN block, key serial number and
	/// MAC block through the ref parameters; it issues S95 (first call only), then S70, then S66,
	/// and stops at the first step that fails.
	/// </summary>
	internal int SendPerformInteracRequestS70(int amountCents, bool bIsPurchase, string strLanguageCode, int nTipType, ref int tipAmountCents, string strTrackData, ref bool bIsChecking, ref string strPINBlock, ref string strKeySerialNumber, ref string strMACBlock)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		string strMACString = "";
		int nRetval			= SERIAL_COMMAND_RESULT_IDLE;

		// Tip type 0 disables tips and 1 to 99 enables them; it is sent as two digits, so 5
		// becomes "05".
		if (nTipType < 0 || nTipType > 99) // check tip validity
			return SERIAL_COMMAND_RESULT_INVALID_TIP_TYPE;

		// S95: request the serial number from the PP the first time it is needed; this requires the device to be open
		if (m_strSecurityChipSerialNumber.Length <= 0)
		{
			// pull the key serial number from the device
			nRetval = SendRequestSerialNumberBlockS95 (ref m_strSecurityChipSerialNumber);
			if (nRetval != SERIAL_COMMAND_RESULT_SUCCESS)
				return nRetval;
		}
		// The cached serial number also forms the terminal ID inside BuildMACString, which is why
		// it must be fetched before the MAC string is built.
		strKeySerialNumber = m_strSecurityChipSerialNumber;

		// The first MAC string is built as a request with no host fields, so date, time and
		// response code become zeros, and the account is assumed to be checking.
		nRetval				= BuildMACString (amountCents, bIsPurchase, true, true, "", "", "", "", "", "", "",
								strTrackData, ref strMACString);
		if (nRetval != SERIAL_COMMAND_RESULT_SUCCESS)
			return nRetval;
		
		string msg						= "";									// command to give to SendString
		BuildCommand(strTrackData, strLanguageCode, strMACString, !bIsPurchase, amountCents, nTipType, ref msg);
		// The 165 s wait covers the time the customer needs to confirm, pick an account and enter
		// a PIN.
		nRetval							= SendString(msg, false, true, true, 165000);	// send the purchase/refund request to the CPP

		switch (nRetval)
		{
			case SERIAL_COMMAND_RESULT_IDLE:			return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:			return SERIAL_COMMAND_RESULT_FAILED;
			default:									return nRetval;
			case SERIAL_COMMAND_RESULT_SUCCESS:			break;
		}

		string strAccountType				= "";
		strMACBlock							= "";					// empty the data to send back
		strPINBlock							= "";

		string strVFISerialNumBlock			= "";
		string strTipAmount					= "";
		nRetval								= ParseResponseS70 (m_strReceived, ref strAccountType, ref strMACBlock, ref strPINBlock, ref strVFISerialNumBlock, ref strTipAmount);
		if (nRetval != SERIAL_COMMAND_RESULT_SUCCESS)
			return nRetval;

		bIsChecking = true;
		// Only "B" selects savings; ParseResponseS70 has already rejected anything other than "A"
		// or "B".
		if (strAccountType.CompareTo (ACCOUNT_TYPE_SAVINGS_ALPHA) == 0)
		{
			bIsChecking	= false;
		}

		tipAmountCents					= 0;
		// The tip field is read only when tips are enabled; text that does not convert leaves the
		// tip at 0 without failing the call.
		if (nTipType > 0)
		{
			try
			{
				tipAmountCents			= Convert.ToInt32 (strTipAmount);	// cents
			}
			catch (Exception)
			{
			}
		}

		// The MAC string is rebuilt with the tip added and the account the customer chose, so the
		// MAC requested next covers the final values instead of the first string's assumed
		// checking account.
		nRetval							= BuildMACString(amountCents + tipAmountCents, bIsPurchase, bIsChecking, true, "", "", "", "", "", "", "", strTrackData, ref strMACString);

		// let the CPP know that we're able to match the MAC key because we built the same string
		nRetval							= SendRequestMACDataS66 (strMACString);
		if (nRetval != SERIAL_COMMAND_RESULT_SUCCESS)
			return nRetval;

		// ... in which case we'd get the MAC block back for the bank
		nRetval							= ParseResponseS66 (ref strMACBlock);
		if (nRetval != SERIAL_COMMAND_RESULT_SUCCESS)
			return nRetval;
		
		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	/// <summary>
	/// Data after STX and the two-digit code is laid out as account type (1), MAC block (8), PIN
	/// block (16), serial number block (6) and the tip amount (the rest), so at least 31 characters
	/// plus 3 for the tip are required.
	/// </summary>
	private int ParseResponseS70 (String strReceived, ref String strAccountType, ref String strMACBlock, ref String strPINBlock, ref String strVFISerialNumBlock, ref String strTipAmount)
	{
		if (strReceived.Length <= 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
				
		int nStartPos		= (int) strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_STX).ToString());
		int nStopPos		= (int) strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_ETX).ToString());

		if (nStartPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < nStartPos + 3)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		string strData = "";
		strData = strReceived.Substring (nStartPos + 3, nStopPos - nStartPos - 3);

		if (strData.Length < (1 + 8 + 16 + 6 + 3))
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		strAccountType			= strData.Substring (0, 1);
		strMACBlock				= strData.Substring (1, 8);
		strPINBlock				= strData.Substring (9, LENGTH_RESPONSE_KEY);
		strVFISerialNumBlock	= strData.Substring (25, 6);
		strTipAmount			= strData.Substring (31);

		// account type must be checking or savings
		if ((strAccountType.CompareTo (ACCOUNT_TYPE_CHECKING_ALPHA) != 0) && (strAccountType.CompareTo (ACCOUNT_TYPE_SAVINGS_ALPHA) != 0))
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	/// <summary>
	/// The key fields go into the frame in the order field key, PIN key, MAC key, which differs
	/// from the parameter order, and are followed by the ISO code, the SPDH code and the MAC
	/// string.
	/// </summary>
	internal int SendPerformInteracResponseAnalysisS71(string strMACBlock, string strLanguageCode, string strMACKey, string strPINKey, string strFieldKey, string strISORespCode, string strSPDHRespCode, string strMACString)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		string msg		= "";
		int nRetval		= SERIAL_COMMAND_RESULT_IDLE;

		BuildCommand (strMACBlock, strLanguageCode, strMACKey, strPINKey, strFieldKey, strISORespCode, strSPDHRespCode, strMACString, ref msg);
		nRetval			= SendString (msg, false, true, true, 30000);

		// Set whatever the send result, so after any S71 the next caller of WaitUntilReady holds
		// off for 5.7 seconds.
		TimeReady		= System.DateTime.Now + System.TimeSpan.FromSeconds (5.700);

		switch (nRetval)
		{
			case SERIAL_COMMAND_RESULT_IDLE:	return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:	return SERIAL_COMMAND_RESULT_FAILED;
			default:							return nRetval;
			case SERIAL_COMMAND_RESULT_SUCCESS:	break;
		}

		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	internal int SendRequestWorkingKeySetLoadS84(string strMACKey, string strPINKey, string strFieldKey)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		string msg		= "";
		int nRetval		= SERIAL_COMMAND_RESULT_IDLE;

		// The S84 frame carries only the three keys, with no language code or timeout field.
		BuildCommand(strMACKey, strPINKey, strFieldKey, ref msg);	// no timeout for this command
		nRetval			= SendString(msg, false, true, true, 30000);

		switch (nRetval)
		{
			case SERIAL_COMMAND_RESULT_IDLE:	return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:	return SERIAL_COMMAND_RESULT_FAILED;
			default:							return nRetval;
			case SERIAL_COMMAND_RESULT_SUCCESS:	break;
		}
		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	internal int SendRequestSerialNumberBlockS95(ref String strSecurityChipSerialNumber)
	{
		if (m_bIsOpen != true)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		String msg; // the message we send to the CPP device
		int nRetval = SERIAL_COMMAND_RESULT_IDLE;

		msg = "";
		BuildCommand(SERIAL_COMMAND_REQUEST_SERIAL_NUM_BLOCK, 0, ref msg);	// no timeout for this command
		nRetval = SendString(msg, false, true, true, 5000);
		switch (nRetval)
		{
			case SERIAL_COMMAND_RESULT_IDLE:
				return SERIAL_COMMAND_RESULT_TIMEOUT;
			case SERIAL_COMMAND_RESULT_FAILED:
				return SERIAL_COMMAND_RESULT_FAILED;
			default:
				return nRetval;
			case SERIAL_COMMAND_RESULT_SUCCESS:
				break;
		}
		return ParseResponseS95(m_strReceived, ref strSecurityChipSerialNumber);
	}

	/// <summary>
	/// Slices fixed offsets of the data block: PIN block at 0 (16), MAC block at 17 (8), serial
	/// number at 46 (6), key load flags at 52 (4), so the block must hold at least 56 characters.
	/// </summary>
	private int ParseResponseS95(String strReceived, ref string strSecurityChipSerialNumber)
	{
		if (strReceived.Length <= 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		int nStartPos = (int) strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_STX).ToString ());
		int nStopPos = (int) strReceived.IndexOf (((char) SERIAL_COMMAND_CHARACTER_ETX).ToString ());

		if (nStartPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < 0)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		if (nStopPos < nStartPos + 3)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		string strDataBlock = "";
		strSecurityChipSerialNumber = "";

		strDataBlock = strReceived.Substring (nStartPos + 3, nStopPos - nStartPos - 3);
		
		string strPINBlock = strDataBlock.Substring (0, LENGTH_RESPONSE_KEY);
		string strMACBlock = strDataBlock.Substring (17, 8);
		strSecurityChipSerialNumber = strDataBlock.Substring (46, 6);
		string strKeyLoadFlags = strDataBlock.Substring (52, 4);

		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	/// <summary>
	/// Resets the shared state for a new command, writes the frame, then waits up to nWaitForMilli
	/// for OnRxChar to post a result, sleeps the minimum interval and maps device response codes to
	/// this class's negative result codes.
	/// </summary>
	private int SendString (String strValue, bool bRetrying, bool bWaitForResult, bool bAcceptsAddlData, int nWaitForMilli)
	{
		DateTime timeAPICallStart;
		DateTime timeAPICallCheckPointBeforeSleep;
		DateTime timeAPICallEnd;

		m_nState			= SERIAL_STATE_CMD_SENT;
		m_strCommand		= strValue;
		// A resend from OnRxChar passes true so the NAK count survives; every new command starts
		// it from zero.
		if (bRetrying == false)
		{
			m_nRetryCount	= 0;
		}

		m_bWaitingForResult = bWaitForResult;
		m_bExpectingAddlData= bAcceptsAddlData;
		m_nWaitForMilliseconds = nWaitForMilli;

		m_nCommandResult = SERIAL_COMMAND_RESULT_IDLE;

		// dispatch the message to the PP
		try
		{
			byte[] data		= new byte[strValue.Length];	// convert this string to a bunch of chars

			for (int nLoop = 0; nLoop < strValue.Length; nLoop++)
			{
				// Each character is cast to a byte, keeping only its low eight bits, which is
				// enough for the ASCII frame and the check byte.
				data[nLoop] = (byte) strValue[nLoop];
			}
			
			// Only the first four characters (STX and the command code) are logged as they are;
			// the rest goes through the logger's mask because it can hold card and key data.
			if (strValue.Length > 4)
			{
				SJLogger.strWrite(SJLogger.SJ_LOG_DEBUG, "Sending '" + strValue.Substring(0, 4) + SJLogger.Mask(strValue.Substring(4)) + "' to PinPAD");
			}
			else
			{
				SJLogger.strWrite(SJLogger.SJ_LOG_DEBUG, "Sending '" + strValue + "' to PinPAD");
            }
			
			Send(data);
		}
		catch (CPPSerial.CommPortException)
		{
			SJLogger.strWrite (SJLogger.SJ_LOG_CRITICAL, "CPP: FAILED with SERIAL_COMMAND_RESULT_FAILED");
			return SERIAL_COMMAND_RESULT_FAILED;
		}

		timeAPICallStart = DateTime.Now;
		System.TimeSpan passedTime = new System.TimeSpan (0, 0, 0, 0, m_nWaitForMilliseconds);
		timeAPICallEnd			= timeAPICallStart + passedTime;

		int nCount				= 0;

		// wait for up to nWaitForMilli milliseconds
		if (bWaitForResult == true)
		{
			while ((m_nCommandResult == SERIAL_COMMAND_RESULT_IDLE) && (DateTime.Now < timeAPICallEnd))
			{
				nCount++;
				Thread.Sleep(1);
			}
		}

		timeAPICallCheckPointBeforeSleep = DateTime.Now;

		System.Threading.Thread.Sleep (CPPApiObj.SENDSTRING_MIN_INTERVAL_MSEC);

		// For commands without a reply, OnRxChar clears the buffer on ACK, so ResponseCode finds
		// no STX and returns -1, which matches no case and leaves SUCCESS in place.
		if (m_nCommandResult == SERIAL_COMMAND_RESULT_SUCCESS)
		{
			int nRespCode = ResponseCode;

			// Codes 0, 8, 10, 12 and 15, and any code not listed, leave the result at SUCCESS; the
			// others replace it with the matching negative code.
			switch (nRespCode)
			{
				case 1:		m_nCommandResult = SERIAL_COMMAND_RESULT_FAILED;					break;
				case 2:		m_nCommandResult = SERIAL_COMMAND_RESULT_TIMEOUT;					break;
				case 3:		m_nCommandResult = SERIAL_COMMAND_RESULT_CANCELLED;					break;
				case 4:		m_nCommandResult = SERIAL_COMMAND_RESULT_CORR_KEY_PRESSED;			break;
				case 5:		m_nCommandResult = SERIAL_COMMAND_INCORRECT_DATA_PREFIX;			break;
				case 6:		m_nCommandResult = SERIAL_COMMAND_RESULT_INVALID_ACCOUNT_NUMBER;	break;
				case 7:		m_nCommandResult = SERIAL_COMMAND_RESULT_MAC_DID_NOT_VERIFY;		break;
				case 8:		break;	// don't care in any of these cases
				case 9:		m_nCommandResult = SERIAL_COMMAND_RESULT_NO_MAC_BLOCK;				break;
				case 10:	break;
				case 11:	m_nCommandResult = SERIAL_COMMAND_DECRYPTION_KEY_ERROR;				break;
				case 12:	break;
				case 13:	m_nCommandResult = SERIAL_COMMAND_INVALID_KEY_LOCATION;				break;
				case 14:	m_nCommandResult = SERIAL_COMMAND_MTK_NOT_SELECTED;					break;
				case 15:	break;
				case 16:	m_nCommandResult = SERIAL_COMMAND_KEY_LOAD_FAILED;					break;
				case 98:	m_nCommandResult = SERIAL_COMMAND_KEY_LOAD_FAILED;					break;
				case 0:		break;
			}

			if (m_bWaitingForResult == true)
				SJLogger.strWrite(SJLogger.SJ_LOG_DEBUG, 
					(timeAPICallCheckPointBeforeSleep.Second).ToString() + ":" + (timeAPICallCheckPointBeforeSleep.Millisecond).ToString() + 
					" Returned " + m_nCommandResult.ToString() + " after " + (timeAPICallCheckPointBeforeSleep-timeAPICallStart).TotalMilliseconds + "ms, nCount=" + nCount + ", waitlimit=" + m_nWaitForMilliseconds + "ms, the data received: " + SJLogger.Mask(m_strReceived));
		}
		else
			SJLogger.strWrite(nWaitForMilli > 200? SJLogger.SJ_LOG_CRITICAL : SJLogger.SJ_LOG_DEBUG, 
				(timeAPICallCheckPointBeforeSleep.Second).ToString() + ":" + (timeAPICallCheckPointBeforeSleep.Millisecond).ToString() + 
                " No response after " + (timeAPICallCheckPointBeforeSleep-timeAPICallStart).TotalMilliseconds + "ms.");

		return m_nCommandResult;
	}

	/// <summary>
	/// Returns 0 on success or FAILED when the port throws; OnRxChar ignores the returned value.
	/// </summary>
	private int SendChar (byte c)
	{
		try
		{
			Send (c);
		}
		catch (CPPSerial.CommPortException)
		{
			return SERIAL_COMMAND_RESULT_FAILED;
		}
		return 0;
	}
	
	/// <summary>
	/// For a request only the amount, account, sequence number and track data matter, and the empty
	/// host fields become zeros; for a response the host fields are first checked for length and
	/// then appended along with the keys.
	/// </summary>
	internal int BuildMACString (int amountCents, bool bIsPurchase, bool bIsChecking, bool bIsRequest,
								 string strRetTransactionDate, string strRetTransactionTime, string strRetResponseCode,
								 string strRetApprovalCode, string strMACKey, string strFieldDataKey, string strPINKey, string strTrackData, ref string strMACString)
	{
		if (false == bIsRequest)														// a response: check the returned fields
		{
			if (strRetTransactionDate.Length != LENGTH_TRANSACTION_DATE)
			{
				return SERIAL_COMMAND_RESULT_INVALID_TRANSACTION_DATE;
			}

			if (strRetTransactionTime.Length != LENGTH_TRANSACTION_TIME)
			{
				return SERIAL_COMMAND_RESULT_INVALID_TRANSACTION_TIME;
			}
			if (strRetResponseCode.Length != LENGTH_RESPONSE_CODE)
			{
				return SERIAL_COMMAND_RESULT_INVALID_RESPONSE_CODE;
			}
			if ((strRetApprovalCode.Length < 0) || (strRetApprovalCode.Length > LENGTH_APPROVAL_CODE))
			{
				return SERIAL_COMMAND_RESULT_INVALID_APPROVAL_CODE;
			}
			if ((strMACKey.Length > 0) && (strMACKey.Length != LENGTH_RESPONSE_KEY))	// non-empty key values must be of the right length
			{
				return SERIAL_COMMAND_RESULT_INVALID_MAC_KEY;
			}
			if ((strFieldDataKey.Length > 0) && (strFieldDataKey.Length != LENGTH_RESPONSE_KEY))
			{
				return SERIAL_COMMAND_RESULT_INVALID_FIELD_DATA_KEY;
			}
			if ((strPINKey.Length > 0) && (strPINKey.Length != LENGTH_RESPONSE_KEY))
			{
				return SERIAL_COMMAND_RESULT_INVALID_PIN_KEY;
			}
		}
		
		string strTerminalID	= "";
		strMACString			= "";

		strMACString			= strMACString + MAC_STRING_DEVICE_TYPE;
		strMACString			= strMACString + MAC_STRING_TRANSMISSION_NUMBER;		// always 00
		// With a six-character serial the terminal ID is eight characters and gets 14 spaces of
		// padding; a serial longer than 20 characters makes it exceed 22 and empties the output.
		strTerminalID			= TERMINAL_ID_PREFIX + m_strSecurityChipSerialNumber;
		if (strTerminalID.Length > LENGTH_MERCHANT_TERMINAL_ID)
		{
			strMACString = "";
			return SERIAL_COMMAND_RESULT_INVALID_TERMINAL_ID;
		}

		strMACString			= strMACString + strTerminalID;
		if (strTerminalID.Length < LENGTH_MERCHANT_TERMINAL_ID)
		{
			strMACString		= strMACString + new String (' ', LENGTH_MERCHANT_TERMINAL_ID - strTerminalID.Length);	// pad the terminal ID with whitespace
		}
																						
		if (strRetTransactionDate.Length <= 0)
		{
			strMACString		= strMACString + new String ('0', LENGTH_TRANSACTION_DATE);
		}
		else
		{
			strMACString		= strMACString + strRetTransactionDate;
		}
		if (strRetTransactionTime.Length <= 0)
		{
			strMACString		= strMACString + new String ('0', LENGTH_TRANSACTION_TIME);
		}
		else
		{
			strMACString		= strMACString + strRetTransactionTime;
		}
		strMACString			= strMACString + MAC_STRING_MESSAGE_TYPE;
		if (bIsPurchase == true)
		{
			strMACString		= strMACString + MAC_STRING_TRANSACTION_CODE_PURCHASE;
		}
		else
		{
			strMACString		= strMACString + MAC_STRING_TRANSACTION_CODE_REFUND;
		}
		strMACString			= strMACString + MAC_STRING_PROCESSING_FLAGS;
		if (strRetResponseCode.Length <= 0)
		{
			strMACString		= strMACString + MAC_STRING_RESPONSE_CODE;
		}
		else
		{
			strMACString		= strMACString + strRetResponseCode;
		}
		// Example request: 1234 cents, checking and sequence 7 end the string with "1234", "1",
		// "001001007", "0" and then the raw track data.
		if (bIsRequest == true)
		{
			strTerminalID			= amountCents.ToString();
			strMACString		= strMACString + strTerminalID;
			if (bIsChecking == true)
			{
				strMACString	= strMACString + ACCOUNT_TYPE_CHECKING;
			}
			else
			{
				strMACString	= strMACString + ACCOUNT_TYPE_SAVINGS;
			}
			strMACString		= strMACString + MAC_STRING_POS_SEQUENCE_NUM_BEGIN + m_nSequenceNumber.ToString ("d3");
			strMACString		= strMACString + MAC_STRING_POS_SEQUENCE_NUM_END + strTrackData;
		}
		else
		{
			strMACString		= strMACString + strRetApprovalCode;
			// A short approval code is right-padded with spaces to eight characters so that the
			// fields after it stay at fixed offsets.
			if (strRetApprovalCode.Length < LENGTH_APPROVAL_CODE)
			{
				strMACString	= strMACString + new String (' ', LENGTH_APPROVAL_CODE - strRetApprovalCode.Length);
			}
			strMACString		= strMACString + strMACKey;
			strMACString		= strMACString + strFieldDataKey;
			strMACString		= strMACString + strPINKey;
			strMACString		= strMACString + MAC_STRING_POS_SEQUENCE_NUM_BEGIN + m_nSequenceNumber.ToString ("d3");
			strMACString		= strMACString + MAC_STRING_POS_SEQUENCE_NUM_END;
		}
		return SERIAL_COMMAND_RESULT_SUCCESS;
	}

	/// <summary>
	/// Used for S02 and S09: STX, command, language code, first field, an FS except for S02, second
	/// field, a literal "X", ETX and the check byte; an empty command leaves strCommand untouched.
	/// </summary>
	private void BuildCommand(string strIn, string strLanguageCode, string strData, string strData1, ref string strCommand)		// Build from VFI FD  6936 rev 1.00
	{
		if ( strIn.Length <= 0 )
		{
			return;
		}
		else
		{
			strCommand = "";

			strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_STX).ToString();
			strCommand = strCommand + strIn;
			strCommand = strCommand + strLanguageCode;
			strCommand = strCommand + strData;
			if (strIn != SERIAL_COMMAND_DISPLAY_GENERAL_MESSAGE)
			{
				strCommand = strCommand +	((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();	// field separator, not used for S02
			}
	
			strCommand = strCommand +		strData1;
			strCommand = strCommand +		"X";
			strCommand = strCommand +	((char) SERIAL_COMMAND_CHARACTER_ETX).ToString ();
		
			int LRC	= 0;
			LRC = BuildLRC (strCommand);
			strCommand = strCommand + ((char) LRC).ToString();
		}
	}

	/// <summary>
	/// Builds the S70 frame: STX, "S70", language, "1" for refund or "0" for purchase, the amount
	/// as formatted by RetailLib.CentsToDollarString, FS, two-digit tip type, an empty cash-back
	/// field closed by FS, the MAC string, ETX and the check byte.
	/// </summary>
	private void BuildCommand(string strTrackData, string strLanguageCode, string strMACString, bool bIsRefund, int amountCents, int nTipType, ref string strCommand)
	{
		strCommand = "";
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_STX).ToString ();
		strCommand = strCommand + SERIAL_COMMAND_PERFORM_INTERAC_REQUEST;
		strCommand = strCommand + strLanguageCode;
		if (bIsRefund)
			strCommand = strCommand + "1";
		else
			strCommand = strCommand + "0";
		strCommand = strCommand + RetailLib.CentsToDollarString(amountCents).ToString();
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + nTipType.ToString ("d2");
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();	// no cash back processing
		strCommand = strCommand + strMACString;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_ETX).ToString ();
		
		int nLRC	= 0;
		nLRC = BuildLRC (strCommand);
		strCommand = strCommand + ((char) nLRC).ToString();
	}

	/// <summary>
	/// Builds the S71 frame; every field is separated by FS, so an empty key still keeps its slot
	/// and the fields after it keep their positions.
	/// </summary>
	private void BuildCommand(string strMACBlock, string strLanguageCode, string strMACKey, string strPINKey, string strFieldKey, string strISORespCode, string strSPDHRespCode, string strMACString, ref string strCommand)
	{
		strCommand = "";

		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_STX).ToString ();
		strCommand = strCommand + SERIAL_COMMAND_PERFORM_INTERAC_RESPONSE_ANALYSIS;
		strCommand = strCommand + strLanguageCode;
		strCommand = strCommand + strMACBlock;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strFieldKey;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strPINKey;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strMACKey;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strISORespCode;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strSPDHRespCode;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strMACString;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_ETX).ToString ();
		
		int LRC = 0;
		LRC = BuildLRC (strCommand);
		strCommand = strCommand + ((char) LRC).ToString();
	}

	/// <summary>
	/// Example: "S20" with timeout 30 gives STX "S20030" ETX plus the check byte; a timeout of 0 or
	/// less omits the digits entirely.
	/// </summary>
	private void BuildCommand(string strIn, int nTimeout, ref string strCommand)
	{
		if ( strIn.Length <= 0 )
		{
			return;
		}
		else
		{
			strCommand = "";

			strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_STX).ToString();

			strCommand = strCommand + strIn;

			String strTimeout;
			if (nTimeout > 0 )
			{
				strTimeout = nTimeout.ToString ("d3");
				strCommand = strCommand + strTimeout;
			}

			strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_ETX).ToString();

			int LRC	= 0;
			LRC = BuildLRC (strCommand);
			strCommand = strCommand + ((char) LRC).ToString();
		}
	}

	/// <summary>
	/// Used for S66: the data is appended right after the command code with no separator.
	/// </summary>
	private void BuildCommand(string strIn, string strData, ref string strCommand)
	{
		if ( strIn.Length <= 0 )
		{
			return;
		}
		else
		{
			strCommand = "";
			strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_STX).ToString();
			
			strCommand = strCommand + strIn;

			strCommand = strCommand + strData;
			strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_ETX).ToString();

			int LRC	= 0;
			LRC = BuildLRC (strCommand);
			strCommand = strCommand + ((char) LRC).ToString();
		}
	}

	private void BuildCommand(string strMACKey, string strPINKey, string strFieldKey, ref string strCommand)
	{
		strCommand = "";

		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_STX).ToString ();
		strCommand = strCommand + SERIAL_COMMAND_REQUEST_WORKING_KEY_SET_LOAD;
		strCommand = strCommand + strFieldKey;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strPINKey;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_FS).ToString ();
		strCommand = strCommand + strMACKey;
		strCommand = strCommand + ((char) SERIAL_COMMAND_CHARACTER_ETX).ToString ();
		
		int LRC	= 0;
		LRC = BuildLRC (strCommand);
		strCommand = strCommand + ((char) LRC).ToString();

	}

	public int InitializePinPad (int timeout)
	{
		int retval = SERIAL_COMMAND_RESULT_SUCCESS;

		retval = SendInitS01(timeout);

		return retval;
	}

	/// <summary>
	/// Fills only the caller's string; the serial cached for S70 and the terminal ID is left as it
	/// was.
	/// </summary>
	public int SecurityChipSerialNumber (ref string strSecurityChipSerialNumber)
	{
		int retval = SERIAL_COMMAND_RESULT_SUCCESS;
		retval = SendRequestSerialNumberBlockS95(ref strSecurityChipSerialNumber);

		return retval;
	}

	public int TrackData (ref string strTrackData)
	{
		int retval = SERIAL_COMMAND_RESULT_SUCCESS;

		// this is just a S20 with a 30 second timeout
		retval = ObtainTrackDataS20 (ref strTrackData, 30);

		return retval;
	}

	/// <summary>
	/// XOR of every character after the leading STX, up to and including ETX; for STX "S01" ETX:
	/// 0x53 ^ 0x30 = 0x63, then ^ 0x31 = 0x52, then ^ 0x03 = 0x51.
	/// </summary>
	private int BuildLRC (string strIn) // Build from VFI FD  6936 rev 1.00
	{
		int nRetVal = 0;

		//Calculate LRC, skipping over the first character which is always STX
		for(int i=1; i<strIn.Length; i++) 
			nRetVal ^= strIn[i];

		return nRetVal;
	}
	
	internal void IncrementSequenceNumber ()
	{
		// Wraps from 999 back to 1, so in normal use the value stays within 1 to 999 and fits the
		// three-digit format.
		m_nSequenceNumber = (m_nSequenceNumber >= 999 ? 1 : m_nSequenceNumber + 1);
	}

	internal int giveNextSequenceNumber ()
	{
		return m_nSequenceNumber;
	}

	internal void DecrementSequenceNumber ()
	{
		// Goes one step lower while the value is above 0, and wraps 0 or less to 999, so 1 becomes
		// 0 and 0 becomes 999.
		m_nSequenceNumber = (m_nSequenceNumber <= 0 ? 999 : m_nSequenceNumber - 1);
	}

	/// <summary>
	/// Stores the value unchecked; a value above 999 formats as more than three digits in the MAC
	/// string.
	/// </summary>
	internal void SetSequenceNumber(int newSequenceNumber)
	{
		m_nSequenceNumber = newSequenceNumber;
	}

	/// <summary>
	/// Returns 0 on success and -1 for an empty path or any I/O or parse error; a read that fails
	/// partway can already have changed the sequence number.
	/// </summary>
	internal int ProcessConfigurationFile (bool bIsWriting)
	{
		if (m_strConfigurationFile.Length <= 0)
		{
			return -1;	// illegal
		}

		try
		{
			string strValue = "";

			if (true == bIsWriting)
			{
				// Writing replaces the whole file with the single entry SEQUENCENUM= followed by
				// the number, e.g. "SEQUENCENUM=042".
				System.IO.StreamWriter ConfigWriter = new System.IO.StreamWriter (m_strConfigurationFile);
				strValue = m_nSequenceNumber.ToString ("d3");							// at least 3 digits, zero-padded

				ConfigWriter.Write (CONFIG_TOKEN_SEQUENCE_NUM);
				ConfigWriter.Write (strValue);

				ConfigWriter.Close ();
			}
			else
			{
				int nPos = -1;
				System.IO.StreamReader ConfigReader = new System.IO.StreamReader (m_strConfigurationFile);

				// Every line is scanned and each match overwrites the number, so the last
				// SEQUENCENUM= entry in the file wins; a file with no entry leaves the number
				// unchanged.
				while ((strValue = ConfigReader.ReadLine ()) != null)
				{
					nPos = strValue.IndexOf (CONFIG_TOKEN_SEQUENCE_NUM, 0);
					if (nPos >= 0)
					{
						strValue = strValue.Substring (nPos + CONFIG_TOKEN_SEQUENCE_NUM.Length);
						m_nSequenceNumber = Convert.ToInt32 (strValue, 10);
					}
				}
				
				ConfigReader.Close();
			}
		}
		catch (Exception)
		{
			return -1;
		}
		
		return 0;
	}

	// ******************** CommPort abstract implementations ************************
	protected override CPPSerial.IPPSerial.CPPSerialSettings CommSettings()
	{
		return m_objSettings;
	}

	/// <summary>
	/// Called once per received byte; the byte is appended to m_strReceived before the state
	/// switch, so the buffer holds the raw reply including STX, ETX and LRC until an ACK in the
	/// CMD_SENT state clears it.
	/// </summary>
	protected override void OnRxChar(byte c)
	{
		m_strReceived = m_strReceived + ((char) c).ToString();

		// Bytes that arrive in CMD_SENT other than ACK and NAK are only appended to the buffer,
		// and they are dropped when the next ACK clears it.
		switch (m_nState)
		{
			default:
				break;
			case SERIAL_STATE_IDLE:
				
				SJLogger.strWrite(SJLogger.SJ_LOG_CRITICAL, "CPP OnRxChar: '" + (char) c + "' received in idle state");

				break;
			case SERIAL_STATE_CMD_SENT:
				byte b = c;
				switch (b)
				{
					case SERIAL_COMMAND_CHARACTER_ACK:
						// For commands that return data the buffer is cleared here, so the reply
						// that follows starts with its STX at index 0, which the parsers and the
						// digit check below rely on.
						if (m_bExpectingAddlData)
						{
							m_nState = SERIAL_STATE_ADDL_DATA;
							m_strReceived = "";
						}
						else
						{
							// Commands without a reply are answered with ACK and completed
							// immediately on the device's ACK.
							SendChar(SERIAL_COMMAND_CHARACTER_ACK);
							m_nState = SERIAL_STATE_IDLE;
							m_strReceived = "";
							m_nCommandResult = SERIAL_COMMAND_RESULT_SUCCESS;
						}
						break;

					case SERIAL_COMMAND_CHARACTER_NAK:

						// The resend calls SendString, which overwrites the wait flag and wait
						// time, so they are saved here and restored afterwards; it also sets the
						// result back to IDLE, so the outer wait keeps polling.
						if (0 == m_nRetryCount)
						{
							m_nRetryCount++;
							// This resend runs on the receive callback without waiting, so it blocks
							// it only for the 50 ms pause, while the outer SendString keeps
							// polling the same m_nCommandResult.
							bool bWaiting = m_bWaitingForResult;
							int nWaitMilli = m_nWaitForMilliseconds;
							SendString(m_strCommand, true, false, m_bExpectingAddlData, 0);
							m_bWaitingForResult = bWaiting;
							m_nWaitForMilliseconds = nWaitMilli;
						}
						else
						{
							m_nCommandResult = SERIAL_COMMAND_RESULT_FAILED;
						}
						
						break;
				}
				break;
			case SERIAL_STATE_ADDL_DATA:
				// Bytes are collected until ETX; the byte after ETX is the check byte and is
				// handled in the next state.
				if (c == SERIAL_COMMAND_CHARACTER_ETX)
				{
					m_nState = SERIAL_STATE_EXPECTING_LRC;
				}
				break;

			case SERIAL_STATE_EXPECTING_LRC:
				// The check byte is accepted and acknowledged straight away; success then only
				// requires the buffer to be longer than three characters with two digits right
				// after STX.
				SendChar (SERIAL_COMMAND_CHARACTER_ACK);
				m_nState = SERIAL_STATE_IDLE;
				if (m_strReceived.Length > 3)
				{
					System.Text.RegularExpressions.Regex dataVerify = new System.Text.RegularExpressions.Regex ("\\d\\d");
					if (true == dataVerify.Match(m_strReceived.Substring(1,2)).Success)
					{
						m_nCommandResult = SERIAL_COMMAND_RESULT_SUCCESS;
					}
					else
					{
						m_nCommandResult = SERIAL_COMMAND_RESULT_FAILED;
					}
				}
				else
				{
					m_nCommandResult = SERIAL_COMMAND_RESULT_FAILED;
				}
				break;
		}
	}
	
	protected override void OnBreak()
	{
	}

	protected override bool AfterOpen()
	{
		return true;
	}

	protected override void BeforeClose(bool FromError)
	{
	}

	protected override void OnStatusChange(CPPSerial.IPPSerial.ModemStatus c, CPPSerial.IPPSerial.ModemStatus v)
	{
	}

	/// <summary>
	/// Settings type for this port; its LoadFromXML hides the base one and casts the base loader's
	/// result when it is called with this type.
	/// </summary>
	public class CPPSerialSettingsApi : CPPSerial.IPPSerial.CPPSerialSettings
	{
		// Templates: load from xml
		public new static CPPApiObj.CPPSerialSettingsApi LoadFromXML(System.IO.Stream s)
		{
			return (CPPApiObj.CPPSerialSettingsApi) CPPSerial.IPPSerial.CPPSerialSettings.LoadFromXML(s, typeof (CPPApiObj.CPPSerialSettingsApi));
		}
	}
}	// CppApiObj
}	// TelveVan namespace
