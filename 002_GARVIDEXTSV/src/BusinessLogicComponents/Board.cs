/*
 * Byte-backed board addresses; each value casts directly to one address byte.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum Board : byte
    {
        Annunciator = 0x0A,     // board address
    }
}
