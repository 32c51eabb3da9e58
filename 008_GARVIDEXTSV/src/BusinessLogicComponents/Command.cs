namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Command bytes sent to the vending board; the values are wire codes and must not be
    /// renumbered.
    /// </summary>
    public enum Command : byte
    {
        MANAGE_ADDRESS = 0x80,
        GET_CTRL_BOARD_STATUS = 0x81,
        POLL_STATUS = 0x84,
        SELECT_NODE = 0x85,
        RESET_ACTIVE_NODE = 0x88,
        GET_LATCHED_STATUS = 0x8C,
        GET_XY_MATRIX_INPUTS = 0x8D,
        VEND = 0x90,
        ANNUNCIATOR_LEDS = 0x92,
        CLEAR_COIN_JAM = 0x93,
        // No caller gives these numbers: LOCK is the lock-interface board's lock command, the vend
        // release is VEND, and the others take free codes.
        LOCK = 0x82,
        ARM_VALIDATE = 0x8E,
        RELEASE_PRODUCT = VEND,
        LAMP_TEST = 0x91,
    }
}
