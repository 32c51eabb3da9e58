/*
 * Same handler shape as the HardwareComponents delegate of the same name, but a distinct type.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
    public delegate void JofemarMessageReceived(object sender, JofemarMessageReceivedArgs e);
}
