using System;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Status bits from POLL_STATUS; being Flags, a status may combine several bits.
    /// </summary>
    [Flags]
    public enum NodeStatus : byte
    {
        //
        // Status values returned to the POLL_STATUS command
        //
        EMPTY = 0x0001,
    }
}
