namespace GARVIDEX.TSV.HardwareInterfaces
{
    using TSV.BusinessLogicComponents;

    using Command = GARVIDEX.TSV.BusinessLogicComponents.Command;


    /// <summary>
    /// Synchronous command interface to the annunciator HID controller; replies echo the command id
    /// in byte 1.
    /// </summary>
    public interface IHIDCommunication
    {
        /// <summary>
        /// Send command to the HID device.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="aux"></param>
        /// <returns>Response from the HID</returns>
        byte[] Cmd(Command cmd, byte? aux = null);

        /// <summary>
        /// Handler for management commands
        /// </summary>
        /// <param name="scmd"></param>
        /// <param name="aux"></param>
        void Manage(Subcommand scmd, byte? aux = null);

        /// <summary>
        /// Returns 0 on any failure, as well as for a real status of 0.
        /// </summary>
        byte GetAnnunciatorStatus();

        void SetNodeAddress(int pAddress);

        /// <summary>
        /// Selects an annunciator node with specified address.
        /// Doesn't seem to really make any difference.. things seem to work
        /// (although differently) if no SELECT_NODE is done first
        /// </summary>
        /// <param name="pAddress"></param>
        /// <returns></returns>
        bool SelectNodeAddress(int pAddress);

        /// <summary>
        /// Returns true only when the node's status bit is set and the reset reply confirms it.
        /// </summary>
        bool ResetNode(int pAddress);
    }
}
