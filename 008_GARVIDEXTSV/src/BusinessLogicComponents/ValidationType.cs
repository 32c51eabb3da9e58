using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.BusinessLogicComponents.Properties;
using GARVIDEX.TSV.DoorComponent;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using GARVIDEX.TSV.Configuration;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Result categories of a shopper check: KNOWN and UNKNOWN come from an id-only check, VALID
    /// and INVALID from a check with a secret.
    /// </summary>
    public enum ValidationType
    {
        KNOWN,
        UNKNOWN,
        VALID,
        INVALID
    }
}
