namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Funds a cashless reader reports at the start of a session. The reader sends whole units;
    /// the value is units x scale factor / 10^decimal places, so 250 units with scale 1 and 2
    /// places is 2.50.
    /// </summary>
    public class FundsAvailable
    {
        public enum CategoryType
        {
            Undetermined = 0,
        }

        public FundsAvailable(uint units, int scaleFactor, int decimalPlaces)
        {
            Funds = units * (decimal) scaleFactor;
            for (var i = 0; i < decimalPlaces; i++)
                Funds /= 10;
        }

        public decimal Funds { get; private set; }

        public CategoryType Category { get; private set; }
    }
}
