/*
 * Validation outcomes numbered 0 to 3: KNOWN, UNKNOWN, VALID and INVALID.
 */
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum ValidationType
    {
        KNOWN,
        UNKNOWN,
        VALID,
        INVALID
    }
}
