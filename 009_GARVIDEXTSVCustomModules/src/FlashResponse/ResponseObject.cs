/*
 * Two classes turn a call's outcome into an object markup string, where each field becomes a
 * property element tagged string or number, in a fixed order.
 */
using System;
using System.Globalization;

namespace GARVIDEX.TSV.CustomModules.FlashResponse
{
    /// <summary>
    /// Holds the result, numeric code and error message. ToString puts them out in that order
    /// inside one object element.
    /// </summary>
    class ResponseObject
    {
        public string Result = "";
        public Int32 ResultCode = 0;
        public string ErrorMessage = "";

        public override string ToString()
        {
            return
            "<object>" +
            "<property id='result'><string>" + Result + "</string></property>" +
            "<property id='resultCode'><number>" + ResultCode + "</number></property>" +
            "<property id='errorMessage'><string>" + ErrorMessage + "</string></property>" +
            "</object>";
        }
    }

    /// <summary>
    /// Starts with the same three properties as ResponseObject, then adds price and product name.
    /// </summary>
    class ValidateCoilResponseObject
    {
        public string Result = "";
        public Int32 ResultCode = 0;
        public string ErrorMessage = "";
        public decimal Price = 0.0M;
        public string ProductName = "";

        public override string ToString()
        {
            string s =
            "<object>" +
            "<property id='result'><string>" + Result + "</string></property>" +
            "<property id='resultCode'><number>" + ResultCode + "</number></property>" +
            "<property id='errorMessage'><string>" + ErrorMessage + "</string></property>";
            // Format ".00" gives two decimals and no leading zero below one: 0.5M gives ".50",
            // 12.3M gives "12.30". The separator is always a period (invariant culture).
            s += string.Format(CultureInfo.InvariantCulture, "<property id='price'><number>{0:.00}</number></property>", Price);
            s += "<property id='productName'><string>" + ProductName + "</string></property>";
            s += "</object>";

            return s;
        }

    }
}
