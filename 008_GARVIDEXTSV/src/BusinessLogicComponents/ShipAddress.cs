/*
 * Holds the five string parts of a shipping address and checks whether its zip code fits its
 * state. ValidateZip picks an inclusive range of zip prefixes by two-letter state code, and
 * ZipInRange compares the zip's leading digits to that range as numbers. Validate returns that
 * check as is. An unknown state throws NotSupportedException, and a zip shorter than the prefix
 * throws InvalidDataException, so callers of Validate must be ready for exceptions as well as true
 * and false.
 */
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;
    using System.Reflection;
    using System.IO;

    /// <summary>
    /// Holds a ShipAddress.
    /// </summary>
    public class ShipAddress
    {
        /// <summary>
        /// Logger keyed to this class, found by reflection from the declaring type of the running
        /// method.
        /// </summary>
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private string _line1;
        private string _line2;
        private string _city;
        private string _state;
        private string _zip;

        /// <summary>
        /// Initialize ShipAddress.
        /// </summary>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="city"></param>
        /// <param name="state"></param>
        /// <param name="zip"></param>
        public ShipAddress(string line1, string line2, string city, string state, string zip)
        {
            // Runs on every construction, so each new address reloads the log4net settings from
            // the application's config file before the fields are set.
            log4net.Config.XmlConfigurator.Configure();
            this.Line1 = line1;
            this.Line2 = line2;
            this.City = city;
            this.State = state;
            this.Zip = zip;
        }

        /// <summary>
        /// Line1 Prop.
        /// </summary>
        public string Line1
        {
            get { return _line1; }
            set { _line1 = value; }
        }

        /// <summary>
        /// Line 2 Prop.
        /// </summary>
        public string Line2
        {
            get { return _line2; }
            set { _line2 = value; }
        }

        /// <summary>
        /// City Prop.
        /// </summary>
        public string City
        {
            get { return _city; }
            set { _city = value; }
        }

        /// <summary>
        /// State Prop.
        /// </summary>
        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Zip Prop.
        /// </summary>
        public string Zip
        {
            get { return _zip; }
            set { _zip = value; }
        }

        /// <summary>
        /// Cuts the zip to the length of the prefixes and tests it against both bounds as numbers,
        /// inclusive at each end. For example, with bounds "716" and "729" and zip "72201", the cut
        /// is "722" and 716 &lt;= 722 &lt;= 729 gives true. A null Zip fails at Zip.Length, and a
        /// cut with non-digits makes Convert.ToUInt32 throw FormatException rather than return
        /// false.
        /// </summary>
        private bool ZipInRange(string firstPrefix, string lastPrefix) {

            // Both bounds must have the same number of digits because the zip is cut to the length
            // of firstPrefix only.
            if (firstPrefix.Length != lastPrefix.Length)
                throw new ArgumentException("Prefix lengths don't match");
            // A short zip throws instead of returning false; "12" against the three-digit bounds
            // for CA would throw here.
            if (Zip.Length < firstPrefix.Length)
                throw new InvalidDataException(string.Format("Zip code '{0}' is shorter than the prefix '{1}'", Zip, firstPrefix));
            string prefix = Zip.Substring(0, firstPrefix.Length);
            // Leading zeros are lost in the number, so "039" becomes 39. For ME, zip "04401" gives
            // "044", which is 44 and lies in 39..49.
            var z = Convert.ToUInt32(prefix);
            var low = Convert.ToUInt32(firstPrefix);
            var hi = Convert.ToUInt32(lastPrefix);
            return z >= low && z <= hi;
        }

        /// <summary>
        /// Performs validation on the address
        /// </summary>
        /// <returns>TRUE if the address is valid, otherwise FALSE</returns>
        public bool Validate()
        {
            // Only the zip is checked; exceptions from ValidateZip pass through to the caller.
            return ValidateZip();
        }

        /// <summary>
        /// Validates the zip code (based on the state of the address) and returns
        /// TRUE if it is valid, otherwise FALSE.
        /// </summary>
        /// <returns>TRUE if the zip code is valid, otherwise FALSE.</returns>
        public bool ValidateZip()
        {
            // Codes must match exactly: "ca" or "CA " matches no case, and neither does null, so
            // each of these reaches the throw at the end.
            switch (this.State)
            {
                case "AL":
                    return this.ZipInRange("35", "36");
                case "AK":
                    return this.ZipInRange("995", "999");
                case "AZ":
                    return this.ZipInRange("85", "86");
                case "AR":
                    return this.ZipInRange("716", "729");
                case "CA":
                    return this.ZipInRange("900", "961");
                case "CO":
                    return this.ZipInRange("80", "81");
                case "CT":
                    // Equal bounds accept a single prefix, so only zips beginning "06" pass for
                    // CT.
                    return this.ZipInRange("06", "06");
                case "DE":
                    return this.ZipInRange("197", "199");
                case "DC":
                    return this.ZipInRange("200", "205");
                case "FL":
                    return this.ZipInRange("32", "34");
                case "GA":
                    return this.ZipInRange("30", "31");
                case "HI":
                    return this.ZipInRange("967", "968");
                case "ID":
                    return this.ZipInRange("832", "839");
                case "IL":
                    return this.ZipInRange("60", "62");
                case "IN":
                    return this.ZipInRange("46", "47");
                case "IA":
                    return this.ZipInRange("50", "52");
                case "KS":
                    return this.ZipInRange("66", "67");
                case "KY":
                    return this.ZipInRange("40", "42");
                case "LA":
                    return this.ZipInRange("700", "715");
                case "ME":
                    return this.ZipInRange("039", "049");
                case "MD":
                    return this.ZipInRange("206", "219");
                case "MA":
                    return this.ZipInRange("010", "027");
                case "MI":
                    return this.ZipInRange("48", "49");
                case "MN":
                    return this.ZipInRange("550", "567");
                case "MS":
                    return this.ZipInRange("386", "399");
                case "MO":
                    return this.ZipInRange("63", "65");
                case "MT":
                    return this.ZipInRange("59", "59");
                case "NE":
                    return this.ZipInRange("68", "69");
                case "NV":
                    return this.ZipInRange("889", "899");
                case "NH":
                    return this.ZipInRange("030", "038");
                case "NJ":
                    return this.ZipInRange("07", "08");
                case "NM":
                    return this.ZipInRange("870", "884");
                case "NY":
                    return this.ZipInRange("10", "14");
                case "NC":
                    return this.ZipInRange("27", "28");
                case "ND":
                    return this.ZipInRange("58", "58");
                case "OH":
                    return this.ZipInRange("43", "45");
                case "OK":
                    return this.ZipInRange("73", "74");
                case "OR":
                    return this.ZipInRange("97", "97");
                case "PA":
                    return this.ZipInRange("150", "196");
                case "RI":
                    return this.ZipInRange("028", "029");
                case "SC":
                    return this.ZipInRange("29", "29");
                case "SD":
                    return this.ZipInRange("57", "57");
                case "TN":
                    return this.ZipInRange("370", "385");
                case "TX":
                    return this.ZipInRange("75", "79");
                case "UT":
                    return this.ZipInRange("84", "84");
                case "VT":
                    return this.ZipInRange("05", "05");
                case "VA":
                    return this.ZipInRange("220", "246");
                case "WA":
                    return this.ZipInRange("980", "994");
                case "WV":
                    // The VA range ends at 246 and this range starts there, so a zip beginning
                    // "246" passes for either state.
                    return this.ZipInRange("246", "269");
                case "WI":
                    return this.ZipInRange("53", "54");
                case "WY":
                    return this.ZipInRange("820", "831");
            }

            // Reached only when no state case matched; the message shows the unmatched code in
            // brackets.
            throw new NotSupportedException($"Unknown state code [{this.State}]");
        }
    }
}
