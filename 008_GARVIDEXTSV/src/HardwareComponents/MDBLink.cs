/*
 * Declares the handler type for received MDB messages, taking a sender and arguments.
 */
namespace GARVIDEX.TSV.HardwareComponents
{
    public delegate void MessageReceived(object sender, RAM4000Tools.MessageReceivedArgs e);
}
