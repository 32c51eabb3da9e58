/*
 * Defines the payout status codes and the low-level driver contract for a Paylink cash unit. The
 * driver reads current, paid and available values, enables the interface and pays out. It also
 * drives indicators, reads events and dispenser details, and inhibits acceptors.
 */
namespace GARVIDEX.TSV.HardwareInterfaces.PI
{
    public enum PAY_STATUS
    {
        PAY_ONGOING     = 0,
        PAY_FINISHED    = 1,
        /// <summary>
        /// Only PAY_ONGOING (0) and PAY_FINISHED (1) are non-negative; each failure outcome is
        /// negative, so status &lt; 0 picks out failures.
        /// </summary>
        PAY_EMPTY       = -1,
        PAY_JAMMED      = -2,
        PAY_US          = -3,
        PAY_FRAUD       = -4,
        PAY_FAILED_BLOCKED = -5,
        PAY_NO_HOPPER   = -6,
        PAY_INHIBITED   = -7,
        PAY_SECURITY_FAIL = -8,
    };
  
    internal interface IPaylinkDriver
    {
        int CurrentValue();
        int OpenMHE();
        int CurrentPaid();

        void EnableInterface();
        void DisableInterface();
        void PayOut( int amount );
       
        PAY_STATUS LastPayStatus();
        void IndicatorOn( int output );
        void IndicatorOff( int output );
        int NextEvent( out EventDetailBlock edb );
        bool ReadDispenserDetails( int unit, out DispenserBlock dispensor );
        void WriteDispenserDetails( int unit, DispenserBlock dispensor );
        void GarvidexInhibitAcceptors();
        void GarvidexUninhibitAcceptors();
        int AvailableValue();
    }
}
