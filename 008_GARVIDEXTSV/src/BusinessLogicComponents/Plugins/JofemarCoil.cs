namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// JofemarCoil is used to describe the coil used in a drive system for merchandise data
    /// </summary>
    public class JofemarCoil
    {
        /// <summary>
        /// coil number used in a tray row
        /// </summary>
        public string CoilNumber;

        /// <summary>
        /// Tray ID
        /// </summary>
        public string TrayID;

        /// <summary>
        /// device address
        /// </summary>
        public byte DeviceAddress;

        /// <summary>
        /// Jofemar channel
        /// </summary>
        public int JofemarChannel = 0;

        /// <summary>
        /// Jofemar tray
        /// </summary>
        public int JofemarTray = 0;
    }
}
