/*
 * Byte-backed command codes that mix hex and decimal literals: 129 equals 0x81, 140 equals 0x8C
 * and 146 equals 0x92.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum Command : byte
    {
        MANAGE_ADDRESS = 0x80,
        GET_CTRL_BOARD_STATUS = 129,
        POLL_STATUS = 0x84,
        SELECT_NODE = 0x85,
        RESET_ACTIVE_NODE = 0x88,
        GET_LATCHED_STATUS = 140,
        GET_XY_MATRIX_INPUTS = 141,
        VEND = 0x90,
        ANNUNCIATOR_LEDS = 146,
        CLEAR_COIN_JAM = 147,
    }
}
