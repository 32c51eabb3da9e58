/*
 * Holds one compile-time boolean constant, CHECK_DELIVERY_LIMIT_SWITCHES, set to true.
 */
using System.Runtime.CompilerServices;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
	public class Constants
	{
        public const bool CHECK_DELIVERY_LIMIT_SWITCHES = true;
    }
}
