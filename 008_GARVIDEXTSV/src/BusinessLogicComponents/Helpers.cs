namespace GARVIDEX.TSV.BusinessLogicComponents
{
    #region Business Logic Components Assembly Helpers.cs

    using System;
    using System.Text.RegularExpressions;
	
	/// <summary>
	/// Helper class for miscellaneous things.
	/// </summary>
	public class Helpers
	{
		/// <summary>
        /// Method to validate credit cards with mod10 algorithm.
		/// </summary>
		/// <param name="creditCardNumber">The credit card number.</param>
        /// <returns>True for valid , false otherwise.</returns>
        public static bool ValidateCreditCardNumber(string creditCardNumber)
        {
            try
            {
                // Removes every character that is not a digit, so spaces and dashes are accepted;
                // a null argument throws and is caught below as invalid.
                creditCardNumber = Regex.Replace(creditCardNumber, "[^0-9]", "");

                var nNumTotal = creditCardNumber.Length;
                // Only 13 to 16 digits are accepted once separators are removed.
                if (nNumTotal < 13 || 16 < nNumTotal) return false;

                var digitEvenSum = 0;
                var digitOddSum = 0;
                var chCreditCardNumber = creditCardNumber.ToCharArray();

                // Reversing puts the check digit at index 0, so the even indexes keep their value
                // and the odd indexes are doubled.
                Array.Reverse(chCreditCardNumber, 0, nNumTotal);
                for (var number = 0; number < nNumTotal; number++)
                {
                    if (number % 2 == 0)
                    {
                        // Subtracting 48 converts the ASCII digit character to its numeric value.
                        digitEvenSum = digitEvenSum + (Convert.ToInt32(chCreditCardNumber.GetValue(number)) - 48);
                    }
                    else
                    {
                        var tempOdd = (Convert.ToInt32(chCreditCardNumber[number]) - 48)*2;
                        if ((tempOdd > 9))
                        {
                            // A doubled digit above 9 has 9 subtracted, which equals the sum of
                            // its digits: 7 doubled is 14, and 14 - 9 = 5, the same as 1 + 4.
                            tempOdd = tempOdd - 9;
                        }
                        digitOddSum = digitOddSum + tempOdd;
                    }
                }

                // The number is valid when the total is a multiple of 10; for 4111111111111111 the
                // total is 30.
                return (digitEvenSum + digitOddSum) % 10 == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True on both the Win9x and NT platform families, and false for Unix and macOS platform
        /// IDs.
        /// </summary>
        public static bool IsWindows
        {
            get
            {
                PlatformID os = Environment.OSVersion.Platform;
                return os == PlatformID.Win32Windows || os == PlatformID.Win32NT;
            }
        }

        /// <summary>
        /// Formats a 32-bit unsigned integer in a byte array using big-endian (network) byte-order.
        /// </summary>
        /// <param name="value">The 32-bit unsigned integer to format as bytes.</param>
        /// <param name="msg">The byte array for the formatted <paramref name="value"/>.</param>
        /// <param name="offset">The offset into <paramref name="msg"/> to format the bytes.</param>
        /// <returns>The next unused offset into the byte array.</returns>
        public static int FormatBE32(uint value, byte[] msg, int offset)
        {
            // The returned offset is one past the four written bytes, so calls can be chained to
            // build a message.
            int next = offset + 4;
            offset += 3;

            // Bytes are written from last to first, so 0x01020304 becomes 01 02 03 04 in the
            // array.
            msg[offset--] = (byte)(value & 0xff);
            value >>= 8;
            msg[offset--] = (byte)(value & 0xff);
            value >>= 8;
            msg[offset--] = (byte)(value & 0xff);
            value >>= 8;
            msg[offset] = (byte)(value & 0xff);

            return next;
        }

        /// <summary>
        /// Formats a 16-bit unsigned integer in a byte array using big-endian (network) byte-order.
        /// </summary>
        /// <param name="value">The 16-bit unsigned integer to format as bytes.</param>
        /// <param name="msg">The byte array for the formatted <paramref name="value"/>.</param>
        /// <param name="offset">The offset into <paramref name="msg"/> to format the bytes.</param>
        /// <returns>The next unused offset into the byte array.</returns>
        public static int FormatBE16(ushort value, byte[] msg, int offset)
        {
            // The high byte is written first, so 0x1234 becomes 12 34 in the array.
            msg[offset++] = (byte)((value >> 8) & 0xff);
            msg[offset++] = (byte)(value & 0xff);

            return offset;
        }

        /// <summary>
        /// Converts a sequence of four bytes beginning at a specified position of an array to a 32-bit unsigned integer
        /// using big-endian (network) byte-order.
        /// </summary>
        /// <param name="buf">An array of bytes.</param>
        /// <param name="offset">The position of the first byte in <paramref name="buf"/> to convert.</param>
        /// <returns>A 32-bit unsigned integer composed of the four bytes beginning at position <paramref name="offset"/> of <paramref name="buf"/>.</returns>
        public static uint Get32BE(byte[] buf, int offset)
        {
            // Bytes 01 02 03 04 read as 0x01020304. The buffer needs four bytes from the offset,
            // or an index exception is thrown.
            uint value = buf[offset++];
            value <<= 8;
            value |= buf[offset++];
            value <<= 8;
            value |= buf[offset++];
            value <<= 8;
            value |= buf[offset];

            return value;
        }

        /// <summary>
        /// Converts a sequence of two bytes beginning at a specified position of an array to a 16-bit unsigned integer
        /// using big-endian (network) byte-order.
        /// </summary>
        /// <param name="buf">An array of bytes.</param>
        /// <param name="offset">The position of the first byte in <paramref name="buf"/> to convert.</param>
        /// <returns>A 16-bit unsigned integer composed of the two bytes beginning at position <paramref name="offset"/> of <paramref name="buf"/>.</returns>
        public static ushort Get16BE(byte[] buf, int offset)
        {
            // Bytes 12 34 read as 0x1234.
            return (ushort)((buf[offset] << 8) | buf[offset + 1]);
        }
	}
    #endregion
}
