using System;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Arguments of IPaylink.OnSwitchStateChanged, which Paylink never raises.
    /// </summary>
    public class SwitchEventArgs : EventArgs
    {
    }
}
