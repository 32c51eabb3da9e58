/*
 * Declares a Jofemar message handler; HardwareInterfaces declares a delegate with the same name.
 */
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.HardwareComponents
{
    public delegate void JofemarMessageReceived(object sender, JofemarMessageReceivedArgs e);
}
