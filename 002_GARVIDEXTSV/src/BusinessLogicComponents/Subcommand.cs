/*
 * Byte-backed subcommand codes, one per member, running from 0x01 to 0x07 with no gaps.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum Subcommand : byte
    {
        GLOBAL_UNLOCK = 0x01,
        SET_NEW_ADDRESS = 0x02,
        RESET = 0x03,
        RELEASE = 0x04,
        GET_ID = 0x05,
        GLOBAL_LOCK = 0x06,
        SET_CTRL_BOARDS = 0x07,
    }
}
