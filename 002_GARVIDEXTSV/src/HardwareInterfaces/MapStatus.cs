/*
 * Automapping progress stages, numbered 0 to 14 in the listed order and delivered with
 * MapStatusArgs through MapStatusDelegate.
 */
namespace GARVIDEX.TSV.HardwareInterfaces {
    public enum MapStatus {
        WaitIdle = 0,
        Begin,
        Checking,
        InvalidTray,
        ValidTrayChannel,
        InvalidChannel,
        Vend,
        Spinning,
        ErrorWillRetry,
        ErrorFailed,
        ErrorAbort,
        Map,
        WriteMap,
        WriteMapError,
        End
    }

    public delegate void MapStatusDelegate(object source, MapStatusArgs e);
}
