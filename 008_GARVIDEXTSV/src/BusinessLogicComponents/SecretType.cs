/*
 * Secret kinds. The only member, FOUR_DIGIT_PIN, is 1, so the default value 0 matches no member.
 */
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum SecretType
    {
        FOUR_DIGIT_PIN = 1
    }
}
