/*
 * Reads raw magnetic-stripe track strings from a driver's license and pulls out the birth date and
 * the expiry year and month into a ParseDriversLicenseResponse. Track 1 is checked only for its
 * '%', '$' and '?' delimiters and for the two characters after '%', which choose between the CA
 * and AAMVA types. Track 2 is then checked for ';', '=' and '?', and the digits after '=' are read
 * as fixed-width fields. Track 3 is only logged. Exceptions are caught and logged, so callers
 * receive a response object and read LicenseEncodingType and ResultSuccess to learn whether
 * parsing worked.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Holds no state other than its logger; each parse call works only on its arguments and a
    /// fresh response.
    /// </summary>
    internal class AgeVerificationMgr
    {
        private readonly IAVTLog _log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // code pulled out of TSVmgr on Jan 12 and preserved for future reference
        public ParseDriversLicenseResponse ParseDriversLicenseData(string track1Data, string track2Data, string track3Data)
        {
            // Sets LicenseEncodingType to CA or AAMVA, fills the date fields and sets
            // ResultSuccess true only when track 1 named a type and track 2 gave a valid date;
            // every other outcome reports UNKNOWN. Track 1 must be non-null and fully delimited,
            // because a null track 1 leaves the type UNKNOWN and neither track 2 layout branch
            // then runs.
            _log.Info("ParseDriversLicenseData()");
            var response = new ParseDriversLicenseResponse();
            try
            {
                // UNKNOWN means track 1 has given no verdict yet; PARSE_FAILED means a track was
                // present but malformed, and it stops track 2 from being read.
                var dlType = DLType.UNKNOWN;

                // These stay zero until track 2 is parsed, and they are copied to the response
                // only when a type was found.
                int dobYear = 0;
                int dobMonth = 0;
                int dobDay = 0;

                int expYear = 0;
                int expMonth = 0;

                if (track1Data == null)
                {
                    _log.Info("Track1 is null");
                }
                else
                {
                    _log.Info("Track1 [non-null]");

                    var gotStart = false;
                    var gotMiddle = false;
                    var gotEnd = false;

                    var track = track1Data;
                    // The length test guards the index reads, so a one-character track is never
                    // treated as delimited.
                    if (track.Length > 1)
                        if (track[0] == '%')
                            gotStart = true;
                    // The search is ordinal, and a '$' in the first position does not count, so
                    // the separator must follow at least one character.
                    if (track.IndexOf("$", StringComparison.Ordinal) > 0)
                        gotMiddle = true;
                    if (track.Length > 1)
                        if (track[track.Length - 1] == '?')
                            gotEnd = true;

                    // OK, this is a DL using the standard.
                    // for now we don't actually care about the license fields on this track
                    // since we only need the date region
                    if (gotStart && gotMiddle && gotEnd)
                    {
                        // With all three delimiters present the track has at least three
                        // characters, so the two-character state read after '%' cannot run past
                        // the end; for "%$?" it reads "$?" and falls through to AAMVA.
                        _log.Info("Found all three delimiters(%$?). DL is AAMVA or CA");

                        // get state
                        var state = track.Substring(1, 2);
                        _log.Info("State [" + state + "]");
                        // Only the exact code "CA" selects the CA type; every other value,
                        // including non-letters, is treated as AAMVA.
                        if (state == "CA")
                        {
                            _log.Info("DLType = CA");
                            dlType = DLType.CA;
                        }
                        else
                        {
                            _log.Info("DLType = AAMVA");
                            dlType = DLType.AAMVA;
                        }
                    }
                    else
                    {
                        _log.Info("We have track1 data - but none of the delimiters I'm looking for. Call it unknown.");
                        // PARSE_FAILED here makes the track 2 block skip its parsing entirely.
                        dlType = DLType.PARSE_FAILED;
                    }
                }

                if (track2Data == null)
                {
                    _log.Info("Track2 is null");
                }
                else
                {
                    _log.Info("Track2 [non-null]");

                    // When track 1 is null the delimiter checks below still run, but the type is
                    // still UNKNOWN, so neither layout branch matches.
                    if (dlType != DLType.PARSE_FAILED)
                    {
                        var gotStart = false;
                        var gotMiddle = false;
                        var gotEnd = false;

                        var track = track2Data;
                        if (track.Length > 1)
                            if (track[0] == ';')
                                gotStart = true;
                        if (track.IndexOf("=", StringComparison.Ordinal) > 0)
                            gotMiddle = true;
                        if (track.Length > 1)
                            if (
                                track[track.Length - 1] ==
                                '?')
                                gotEnd = true;

                        // A track 2 that lacks any of its delimiters marks the whole card as
                        // failed, even when track 1 identified it.
                        if (gotStart && gotMiddle && gotEnd)
                        {
                            // After '=' the layout is four digits of expiry as yyMM, four of birth
                            // year, two of birth month and two of birth day. For example
                            // "=310519850607" gives expiry 2031-05 and birth date 1985-06-07.
                            if (dlType == DLType.CA)
                            {
                                // This is a primitive parse, we'll do more complex parsing later,
                                // if we choose to use it

                                //; 600XXXXXXXB75xxxxxDRIXXXXXXDRXXXXXXDAADRDXXXXXXXXXXXXDBA1234567DBC1DBD2005
                                // should find =
                                var eqstart =
                                    track.IndexOf('=');
                                // The delimiter check already found '=' past index 0, so this else
                                // path is not reached from here.
                                if (eqstart > 0)
                                {
                                    eqstart++; // advance past the equal sign
                                    // Substring throws when fewer characters remain than a field
                                    // needs, and the outer catch then reports UNKNOWN.
                                    var s = track.Substring(eqstart, 4);
                                    // The two-digit year is one of 2000-2099, so "31" becomes
                                    // 2031 and not 1931.
                                    var exp = DateTime.ParseExact(s, "yyMM",
                                        System.Globalization.CultureInfo.InvariantCulture);
                                    expYear = 2000 + exp.Year % 100;
                                    _log.Info("EXP Year [" + expYear + "]");
                                    expMonth = exp.Month;
                                    _log.Info("EXP Month [" + expMonth + "]");
                                    eqstart += 4;
                                    // Convert.ToInt32 throws on non-digit text, which also ends in
                                    // the catch block.
                                    dobYear = Convert.ToInt32(track.Substring(eqstart, 4));
                                    _log.Info("DOB Year [" + dobYear + "]");
                                    eqstart += 4;
                                    dobMonth = Convert.ToInt32(track.Substring(eqstart, 2));
                                    _log.Info("DOB Month [" + dobMonth + "]");
                                    eqstart += 2;
                                    dobDay = Convert.ToInt32(track.Substring(eqstart, 2));
                                    _log.Info("DOB Day [" + dobDay + "]");

                                    // A birth month of 99 is replaced by the expiry month, so with
                                    // expiry "3105" and birth month 99 the month becomes 5.
                                    if (dobMonth == 99)
                                    {
                                        _log.Info("DOB Month = 99 so substituting ExpMonth [" + expMonth + "]");
                                        dobMonth = expMonth;
                                    }
                                }
                                else dlType = DLType.PARSE_FAILED;
                            }

                            // The AAMVA branch reads the same fixed-width fields after '=' as the
                            // CA branch.
                            if (dlType == DLType.AAMVA)
                            {
                                // This is a primitive parse, we'll do more complex parsing later,
                                // if we choose to use it

                                //; 600XXXXXXXB75xxxxxDRIXXXXXXDRXXXXXXDAADRDXXXXXXXXXXXXDBA1234567DBC1DBD2005
                                // should find =
                                var eqstart =
                                    track.IndexOf('=');
                                if (eqstart > 0)
                                {
                                    eqstart++; // advance past the equal sign
                                    var s = track.Substring(eqstart, 4);
                                    var exp = DateTime.ParseExact(s, "yyMM",
                                        System.Globalization.CultureInfo.InvariantCulture);
                                    expYear = 2000 + exp.Year % 100;
                                    _log.Info("EXP Year [" + expYear + "]");
                                    expMonth = exp.Month;
                                    _log.Info("EXP Month [" + expMonth + "]");
                                    eqstart += 4;
                                    dobYear = Convert.ToInt32(track.Substring(eqstart, 4));
                                    _log.Info("DOB Year [" + dobYear + "]");
                                    eqstart += 4;
                                    dobMonth = Convert.ToInt32(track.Substring(eqstart, 2));
                                    _log.Info("DOB Month [" + dobMonth + "]");
                                    eqstart += 2;
                                    dobDay = Convert.ToInt32(track.Substring(eqstart, 2));
                                    _log.Info("DOB Day [" + dobDay + "]");

                                    if (dobMonth == 99)
                                    {
                                        _log.Info("DOB Month = 99 so substituting ExpMonth [" + expMonth + "]");
                                        dobMonth = expMonth;
                                    }
                                }
                                else dlType = DLType.PARSE_FAILED;
                            }
                        }
                        else
                        {
                            dlType = DLType.PARSE_FAILED;
                        }
                    }
                }

                // Track 3 is logged when null and is otherwise not read.
                if (track3Data == null)
                {
                    _log.Info("Track3 is null");
                }

                // Both UNKNOWN and PARSE_FAILED reach the caller as UNKNOWN, and ResultSuccess is
                // left as it was.
                if (dlType == DLType.UNKNOWN || dlType == DLType.PARSE_FAILED)
                {
                    // can't tell if this is correct
                    response.LicenseEncodingType = DLType.UNKNOWN;
                }
                else
                {
                    // The plain fields are set before the DateTime is built. If the date is
                    // invalid, such as day 31 in month 6, the constructor throws and the catch
                    // resets the type to UNKNOWN, but these copied numbers stay in the response
                    // and ResultSuccess is not set.
                    response.LicenseEncodingType = dlType;
                    response.DobYear = dobYear;
                    response.DobMonth = dobMonth;
                    response.DobDay = dobDay;

                    response.ExpYear = expYear;
                    response.ExpMonth = expMonth;

                    // we'll keep DOB as a date
                    response.Dob = new DateTime(dobYear, dobMonth, dobDay);

                    response.ResultSuccess = true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a malformed card never reaches the
                // caller as an exception.
                _log.Error("Caught Exception in ParseDriversLicenseData [" + ex.Message + "]", ex);
                response.LicenseEncodingType = DLType.UNKNOWN;
            }
            finally
            {
                _log.Info("~ParseDriversLicenseData()");
            }
            // The response is returned on every path, including after a caught exception.
            return response;
        }
    }
}
