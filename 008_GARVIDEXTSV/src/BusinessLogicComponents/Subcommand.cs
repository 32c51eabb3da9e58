namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// The byte values go on the wire with MANAGE_ADDRESS.
    /// </summary>
    public enum Subcommand : byte
    {
        //
        // Subcommands for MANAGE_ADDRESS command
        //
        GLOBAL_UNLOCK = 1,
        SET_NEW_ADDRESS = 2,
        RESET = 3,
        RELEASE = 4,
        GET_ID = 5,
        GLOBAL_LOCK = 6,
        SET_CTRL_BOARDS = 7,		/* same as RELEASE except also sets control board count */
        // UNLOCK ends a select-and-command sequence, as RELEASE does after the annunciator poll
        // (HIDAddressHandler.GetAnnunciatorStatus); the door latch codes take free values.
        UNLOCK = RELEASE,
        UNLATCH_DOOR = 8,
        RELATCH_DOOR = 9
    }
}
