/*
 * Byte-backed [Flags] status; test for EMPTY with (status & NodeStatus.EMPTY) != 0 rather than
 * with equality.
 */
using System;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
    [Flags]
    public enum NodeStatus : byte
    {
        EMPTY = 0x01,
    }
}
