/*
 * Result of parsing a licence: the birth date as a DateTime and as parts, the expiry year and
 * month, and the encoding type. The encoding type defaults to UNKNOWN and the success flag to
 * false.
 */
using System;
using log4net.Config;
using log4net.Ext.GARVIDEX;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
	public class ParseDriversLicenseResponse
	{
 		public DateTime Dob;
		public int DobYear;
		public int DobMonth;
		public int DobDay;
		public int ExpYear;
		public int ExpMonth; 
		public DLType LicenseEncodingType = DLType.UNKNOWN;
		public bool ResultSuccess = false;

		public ParseDriversLicenseResponse()
		{
		}
	}
}
