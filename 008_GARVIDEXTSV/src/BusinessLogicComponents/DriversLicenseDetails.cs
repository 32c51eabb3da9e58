/*
 * Public fields for a licence's birth date parts, expiry year and month, and the birth date as
 * text.
 */
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
	public class DriversLicenseDetails
	{
		public int DobYear;
		public int DobMonth;
		public int DobDay;
		public int ExpYear;
		public int ExpMonth; 
        public string Dob; // string representation of date of birth

		public DriversLicenseDetails()
		{
            
		}
    }
}
