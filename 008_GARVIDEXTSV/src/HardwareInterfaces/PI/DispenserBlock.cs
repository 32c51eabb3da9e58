/*
 * Plain mutable record of a dispenser's counts, status codes, addressing, serial number and value,
 * with no behaviour of its own; callers fill and read every property directly.
 */
namespace GARVIDEX.TSV.HardwareInterfaces.PI
{
    public class DispenserBlock
    {
        public int CoinCount { get; set; }

        public int CoinCountStatus { get; set; }

        public int Count { get; set; }

        public string Description { get; set; }

        public int Inhibit { get; set; }

        public int InterfaceNumber { get; set; }

        public int SerialNumber { get; set; }

        public int Status { get; set; }

        public int Unit { get; set; }

        public int UnitAddress { get; set; }

        public string Unused { get; set; }

        public int Value { get; set; }

    }
}
