/*
 * Sends a command with an optional auxiliary byte and returns the response bytes.
 */
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    internal interface IHIDCommunication
    {
        byte[] Cmd(Command cmd, byte? aux = null);
    }
}
