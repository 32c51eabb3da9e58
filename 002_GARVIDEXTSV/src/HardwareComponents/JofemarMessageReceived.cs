/*
 * Event handler shape carrying a sender and JofemarMessageReceivedArgs from the HardwareInterfaces
 * namespace.
 */
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.HardwareComponents
{
    public delegate void JofemarMessageReceived(object sender, JofemarMessageReceivedArgs e);
}
