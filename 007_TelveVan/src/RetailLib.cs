using System;
using System.Web;
using System.Threading;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace TelveVan
{
	/// <summary>
	///   RetailLib provides utilities for validating credit and debit cards, for
	///   interpreting track two card data, and the like.
	///   
	///   The details of how credit card validation is accomplished is a bit off
	///   topic. If you require credit-card validity checking it is optional, and your 
	///   merchant processor may be able to do this task for you as well. However,
	///   we feel it is valuable to make this functionality available to merchants
	///   making use of our software development kit.
	/// </summary>
	public sealed class RetailLib
	{
		/// <summary>
		/// Both serial checks accept exactly 12 characters, because each minimum equals its
		/// maximum.
		/// </summary>
		private const int HTML_SERIAL_MIN_LENGTH = 12;
		private const int HTML_SERIAL_MAX_LENGTH = 12;
		private const int DEVELOPER_SERIAL_MIN_LENGTH = 12;
		private const int DEVELOPER_SERIAL_MAX_LENGTH = 12;

		// Make sure that none of these can be instantiated.
		private RetailLib()
		{
		}

		/// <summary>
		/// The numeric order matters: GetCardType walks these values from MasterCard up to Unknown
		/// and returns the first match.
		/// </summary>
		public enum CardType 
		{
			MasterCard = 0, 
			BankCard = 1, 
			Visa = 2, 
			Debit = 3, 
			AmericanExpress = 4, 
			Discover = 5, 
			DinersClub = 6, 
			JCB = 7,
			Unknown = 8
		};

		/// <summary>
		///   <p>Validate that the card represented by the provided track two data string
		///   is of the specified card type.</p>
		/// </summary>
		/// 
		/// <param name="cardType">
		///   The <c>CardType</c> to validate against. 
		/// </param>
		/// 
		/// <param name="trackTwoData">
		///   A string containing the track two data from the swiped card.</param>
		/// 
		/// <returns>
		///   <c>true</c> if the card is valid for the specified card type. Note that if
		///   the <c>cardType</c> parameter indicates <c>CardType.Debit</c> any conforming,
		///   issued debit card is a valid debit card.
		/// 
		///   <c>false</c> otherwise.
		/// </returns>
		public static bool Validate(RetailLib.CardType cardType, string trackTwoData)
		{
			// Track two is parsed as ';' + account digits + '=' + YYMM + a three-digit service
			// code + more data + '?'.
			string cardNumber;
			string trackTwoDataB;
			string accountNumber;
			string serviceCode;

			// Track Two
			try
			{
				// Index 1 skips the leading ';' sentinel. If '=' or '?' is missing, Substring
				// throws and the catch below returns false.
				cardNumber = trackTwoData.Substring(1, trackTwoData.IndexOf("=") - 1);
				trackTwoDataB = trackTwoData.Substring(trackTwoData.IndexOf("=") + 1, trackTwoData.IndexOf("?") - trackTwoData.IndexOf("=") - 1);
				// The first four characters after '=' are the YYMM expiry, so the service code is
				// at offset 4 to 6.
				serviceCode = trackTwoDataB.Substring(4, 3);
			}
			catch (Exception) 
			{
				// Any input that is null, short or out of order ends here as "not valid" rather
				// than throwing.
				return false;
			}

			// Extract the account number
			byte[] accountDigits = new byte[20];
			// count ends as the number of digits in the account number. Non-digit characters in
			// the account field are skipped, not rejected.
			int count = 0;
			accountNumber = "";

			for (int i = 0; i < cardNumber.Length; i++)
				if (Char.IsDigit(cardNumber, i))
				{
					// Track 2 shouldn't allow for more than 19 digits in the first place,
					// but reject the card just in case.
					if (count == 20)
						return false;

					// accountDigits holds numeric digit values 0-9 for the prefix and checksum
					// tests. accountNumber keeps the same digits as text for the range tests.
					accountDigits[count++] = Byte.Parse(cardNumber[i].ToString());
					accountNumber += cardNumber[i];
				}

			// DEBIT - We're done
			if (serviceCode.Equals("120") || serviceCode.Equals("220"))
				if (count >= 13 && count <= 19)
					return (cardType == CardType.Debit);

			// Each brand branch checks only the digit count and the leading digits. The shared
			// checksum after the chain still has to pass.
			if (cardType == CardType.MasterCard)
			{
				// mastercard cards always have 16 digits
				if (count != 16)
					return false;
				if (accountDigits[0] != 5)
					return false;
				// Requires the second digit to be 1-5, so the prefixes run from 51 to 55.
				if (accountDigits[1] == 0 || accountDigits[1] > 5)
					return false;
			}
			else if (cardType == CardType.Visa)
			{
				// visa cards always have 16 or 13 digits
				if (count != 16 && count != 13)
					return false;
				if (accountDigits[0] != 4)
					return false;
			}
			else if (cardType == CardType.AmericanExpress)
			{
				// amex cards always have 15 digits
				if (count != 15)
					return false;
				// Requires the prefix 34 or 37.
				if (accountDigits[0] != 3 || (accountDigits[1] != 4 && accountDigits[1] != 7))
					return false;
			}
			else if (cardType == CardType.Discover)
			{
				// discover cards always have 16 digits
				if (count != 16)
					return false;
				// Discover cards start with one of:
				if (	(Int32.Parse(accountNumber.Substring(0, 8)) < 60110000 || Int32.Parse(accountNumber.Substring(0, 8)) > 60119999) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 65000000 || Int32.Parse(accountNumber.Substring(0, 8)) > 65999999) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 62212600 || Int32.Parse(accountNumber.Substring(0, 8)) > 62292599) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 62451800 || Int32.Parse(accountNumber.Substring(0, 8)) > 62451899) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 63888800 || Int32.Parse(accountNumber.Substring(0, 8)) > 63888899) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 68580000 || Int32.Parse(accountNumber.Substring(0, 8)) > 68580099) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 94007800 || Int32.Parse(accountNumber.Substring(0, 8)) > 94007899) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 95555400 || Int32.Parse(accountNumber.Substring(0, 8)) > 95555999) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 95559000 || Int32.Parse(accountNumber.Substring(0, 8)) > 95559399) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 95599800 || Int32.Parse(accountNumber.Substring(0, 8)) > 95599899) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 96880000 || Int32.Parse(accountNumber.Substring(0, 8)) > 96880599) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 98430200 || Int32.Parse(accountNumber.Substring(0, 8)) > 98430399) &&
					   (Int32.Parse(accountNumber.Substring(0, 8)) < 99880100 || Int32.Parse(accountNumber.Substring(0, 8)) > 99880299))
					return false;
			}
			else if (cardType == CardType.DinersClub)
			{
				// diners cards always have 14 digits
				if (count != 14)
					return false;
				// Diners cards start with 36, 38, or 300-305
				if (accountDigits[0] != 3)
					return false;
				// Accepts 36 and 38 on the second digit. For a second digit of 0, the third digit
				// must be 0-5, giving 300-305.
				if ((accountDigits[1] != 0 && accountDigits[1] != 6 && accountDigits[1] != 8) ||
					(accountDigits[1] == 0 && accountDigits[2] > 5))
					return false;
			}
			else if (cardType == CardType.JCB)
			{
				// JCB cards always have 16 or 15 digits
				if (count != 16 && count != 15)
					return false;
				// JCB cards start with 35
				if (accountDigits[0] != 3 || accountDigits[1] != 5)
					return false;
			}
			else
			{
				// no idea, has to be one of the above
				return false;
			}

			if (cardType == CardType.Debit)
				return true;
			else
			{
				// This is the Luhn checksum. Counting from the rightmost digit, every second digit
				// is doubled. For count 16, the even indices 0, 2 … 14 are doubled and index 15 is
				// left as it is.
				int sum = 0;
				for (int i = count - 1; i >= 0; i--)
					if (i % 2 == count % 2)
					{
						int x = accountDigits[i] * 2;
						// A doubled digit above 9 adds its two digits. For example, 7 doubles to
						// 14, which adds 1 + 4 = 5.
						sum += (x / 10) + (x % 10);
					}
					else
						sum += accountDigits[i];

				return ((sum % 10) == 0);
			}
		}

		/// <summary>
		/// Returns the first type in enum order that validates, or Unknown if none do. A debit
		/// service code is tested inside Validate, so such a card returns Debit before any credit
		/// brand is tried.
		/// </summary>
		public static RetailLib.CardType GetCardType(string trackTwoData)
		{
			for (RetailLib.CardType cardType = RetailLib.CardType.MasterCard; cardType < RetailLib.CardType.Unknown; cardType++)
				if (Validate(cardType, trackTwoData))
				{
					SJLogger.strWrite(4, cardType.ToString() + ": true");
					return cardType;
				}

			return RetailLib.CardType.Unknown;
		}

		/// <summary>
		///   <p>From the supplied raw track data, extract and return the track two data.</p>
		///   
		///   <p>This function does not perform any kind of track two format validation.</p>
		/// </summary>
		/// 
		/// <param name="trackData">
		///   A string of raw track data from the card reader.
		/// </param>
		/// 
		/// <returns>
		///   The track two part of the raw track data supplied. If the track data does not
		///   have the standard format, returns <c>null</c> and logs an error message.
		/// </returns>
		public static string GetTrackTwo(string trackData)
		{
			if (trackData == null)
				return trackData;

			// The regex is anchored at the end, so track two must be the last thing in the raw
			// data. The returned text keeps its ';' and '?' sentinels, which Validate and
			// GetCardInfo expect.
			Regex rx = new Regex(@"(;\d+=\d+\?)$");
			Match match = rx.Match(trackData);

			if (match.Success)
			{
				// Card data is passed through SJLogger.Mask before logging, here and below.
				SJLogger.strWrite(5, "RetailLib**** GetTrackTwo: '" + SJLogger.Mask(match.Groups[1].ToString()) + "'");
				return match.Groups[1].ToString();
			}
			else
			{
				SJLogger.strWrite(0, "RetailLib****: Could not parse Track Two" +
					" data out of '" + SJLogger.Mask(trackData) + "'");
				return null;
			}
		}

		/// <summary>
		///   <p>From the supplied track two data, extract and return the card number, expiration
		///   month, and expiration year.</p>
		///   
		///   <p>This function does not validate card data in any way.</p>
		/// </summary>
		/// 
		/// <param name="trackTwoData">
		///   The track two data to parse for card number and expiration month
		///   and year.
		/// </param>
		/// 
		/// <param name="account">
		///   An out reference to the card number. If parsing the track two data fails,
		///   <c>account</c> will be set to an empty string. 
		/// </param>
		/// 
		/// <param name="expMonth">
		///   An out reference to the card expiration month. If parsing the track two data fails,
		///   <c>expMonth</c> will be set to an empty string.
		/// </param>
		/// 
		/// <param name="expYear">
		///   An out reference to the card expiration year. If parsing the track two data fails,
		///   <c>expYear</c> will be set to an empty string.
		/// </param>
		/// 
		/// <returns>
		///   <c>true</c> if the track two data is successfully parsed; <c>false</c> otherwise.
		/// </returns>
		public static bool GetCardInfo(string trackTwoData, out string account, out string expMonth,
			out string expYear)
		{
			if (trackTwoData == null)
			{
				SJLogger.strWrite(0, "RetailLib**** GetCardInfo: NULL track 2 data");
				account = expMonth = expYear = "";
				return false;
			}

			// The two digits after '=' are the year, then the month. For example, ";4000…=2512…?"
			// gives expYear "25" and expMonth "12".
			Regex rx = new Regex(@";(\d+)=(\d\d)(\d\d)\d*\?$");
			Match match = rx.Match(trackTwoData);

			if (match.Success)
			{
				account = match.Groups[1].ToString();
				expYear = match.Groups[2].ToString();
				expMonth = match.Groups[3].ToString();
				SJLogger.strWrite(4, "RetailLib**** GetCardInfo: account=" + 
					SJLogger.Mask(account) + " year=" + SJLogger.Mask(expYear) + " month=" + 
					SJLogger.Mask(expMonth));
				return true;
			}
			else
			{
				SJLogger.strWrite(4, "RetailLib****: GetCardInfo: could not parse Account, Month and Year data out of '" + SJLogger.Mask(trackTwoData) + "'");
				account = expMonth = expYear = "";
				return false;
			}
		}

		/// <summary>
		///   Convert a monetary value of the Lorvelin representation to a 
		///   human readable and manipulable value.
		/// </summary>
		/// 
		/// <param name="cents">
		///   The monetary value expressed in cents, an <c>int</c> value.
		/// </param>
		/// 
		/// <returns>
		///   The same monetary value, again expressed in cents, but as a human
		///   readable string with a <c>-</c> sign for negative values.
		/// </returns>
		public static string CentsToDollarString(int cents)
		{
			string s;
			int intLength;

			// The sign is removed before the digits are formatted and put back at the end, so the
			// decimal point is placed on the magnitude only.
			if (cents < 0)
			{
				intLength = -cents;
				s = intLength.ToString();
			}
			else
			{
				s = cents.ToString();
			}
			// Format this to dollar & cents, do not use anything that requires a specific locale

			intLength = s.Length;
			// The string is padded so there are always at least two decimal digits. For example, 5
			// gives "0.05", 42 gives "0.42" and 12345 gives "123.45".
			switch (intLength)
			{
				case 1:
					s = "0.0" + s;
					break;
				case 2:
					s = "0." + s;
					break;
				default:
					// This only inserts '.' by string position, so the result has no
					// locale-dependent separators.
					s = s.Substring(0, s.Length - 2) + "." + s.Substring(s.Length - 2);
					break;
			}
			if (cents < 0)
			{
				s = "-" + s;
			}
			return s;
		}

		/// <summary>
		///   <p>Generate a unique order number that conforms to Lorvelin specifications.</p>
		///   
		///   <p>This method currently returns 12 character alphanumeric order numbers,
		///   suitable for normal credit-based sale requests.</p>
		/// </summary>
		/// 
		/// <returns>
		///   A new unique order number valid for use in as a Lorvelin order
		///   number in credit-based sale requests.
		/// </returns>
		public static string GenerateUniqueOrderNumber()
		{
			// Waits for the tick counter to move on, so two calls never build their key from the
			// same tick value.
			string now = (DateTime.Now.Ticks).ToString();
			while (now == (DateTime.Now.Ticks).ToString())
				Thread.Sleep(1);
			
			Regex rx = new Regex(@"[A-Z][A-Z][A-Z]");

			string key;
			do 
			{
				// A random number from 0 to 9999 is put in front of 14 tick digits, leaving out
				// the last two digits. That is at most 18 decimal digits, which fits in a long and
				// needs no more than 12 base-36 digits. Short results are padded on the left with
				// 'Z'.
				key = PositiveNumberToBase36(Convert.ToInt64(random.Next(10000).ToString() + now.Substring(now.Length - 16, 14))).PadLeft(12, 'Z').Substring(0, 12);
				Thread.Sleep(1);
			}
			while (rx.Match(key).Success);
			
			return key;
		}

		private static string PositiveNumberToBase36(long NumericValue)
		{
			// Recursion writes the most significant digit first. For example, 36 gives "10" and 71
			// gives "1Z".
			if (NumericValue < 36)
				return NumberToBase36Digit((byte)NumericValue).ToString();
			return PositiveNumberToBase36(NumericValue / 36) + NumberToBase36Digit((byte)(NumericValue % 36)).ToString();
		}

		private static char NumberToBase36Digit(byte NumericValue)
		{
			if (NumericValue > 35)
				throw new Exception(NumericValue + ">" + 35);

			if (NumericValue <= 9)
				return NumericValue.ToString()[0];
			// 55 is 'A' minus 10, so 10 maps to 'A' and 35 maps to 'Z'.
			return (char)(NumericValue + 55);	// + 'A'
		}

		internal static bool ValidHtmlSerial(string sn)
		{
			if (sn == null)
				return false;

			if (sn.Length < HTML_SERIAL_MIN_LENGTH || sn.Length > HTML_SERIAL_MAX_LENGTH)
				return false;

			return true;
		}
		
		internal static bool ValidDeveloperSerial(string sn)
		{
			if (sn == null)
				return false;

			if (sn.Length < DEVELOPER_SERIAL_MIN_LENGTH || sn.Length > DEVELOPER_SERIAL_MAX_LENGTH)
				return false;

			return true;
		}

		public static bool ValidMerchantNameAddress(string merchantNameAddress)
		{
			if (merchantNameAddress == null)
				return false;

			// At least ten ASCII letters or digits are required. Spaces and punctuation do not
			// count toward the ten.
			if (Regex.Matches(merchantNameAddress, @"[0-9a-zA-Z]").Count < 10)
				return false;

			return true;	
		}

		public static string APIVersion
		{
			get 
			{	// Developer helper function -- Dump the C# assembly file version
				AssemblyName an;
							
				string s = "";

				an = Assembly.GetExecutingAssembly().GetName();

				s += an.Name;

				System.Diagnostics.FileVersionInfo versionInfo =
					System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

				s = s + " " + versionInfo.FileMajorPart.ToString() + "." + versionInfo.FileMinorPart.ToString() + "." + versionInfo.FileBuildPart.ToString() + "." + versionInfo.FilePrivatePart;

				return s;
			}
		}
		
		private static Random random = new Random();
	} // class RetailLib
}
