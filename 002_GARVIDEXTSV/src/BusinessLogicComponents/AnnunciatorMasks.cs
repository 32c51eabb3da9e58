/*
 * Byte-sized single-bit masks for testing annunciator status bits with bitwise AND.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum AnnunciatorMasks : byte
    {
        Lock1 = 0x01,
        Lock2 = 0x02,
        TamperSwitch = 0x08,
        Tilt = 0x10,
    }
}
