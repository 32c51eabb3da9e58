namespace GARVIDEX.TSV.HardwareInterfaces
{
    using System;
    using static GARVIDEX.TSV.HardwareInterfaces.MDBLink.Cashless;

    /// <summary>
    /// Event args for a message receieved from a device
    /// </summary>
    public class MDBMessage : EventArgs
    {
        public byte DeviceAddress;
        public byte Command;
        public byte? Subcommand;
        public byte? Response;
        public byte[] Data;
        public DateTime Timestamp;
        public string Name;
        public byte Checksum;
        public SpecialInfo? SpecialInfo;

        /// <summary>
        /// Normal message
        /// </summary>
        /// <param name="deviceAddress"></param>
        /// <param name="command"></param>
        /// <param name="checksum"></param>
        /// <param name="subcommand"></param>
        /// <param name="data"></param>
        public MDBMessage(byte deviceAddress, byte command, byte checksum, byte? subcommand = null, byte[] data = null)
        {
            DeviceAddress = deviceAddress;
            Command = command;
            Subcommand = subcommand;
            Checksum = checksum;
            if (data != null)
            {
                // Data is copied, so later reuse of the caller's array does not change a message
                // that is already queued.
                Data = new byte[data.Length];
                Buffer.BlockCopy(data, 0, Data, 0, data.Length);
            }
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Special handling of events outside normal comms for certain bus devices
        /// </summary>
        /// <param name="deviceAddress"></param>
        /// <param name="specialInfo"></param>
        public MDBMessage(byte deviceAddress, SpecialInfo specialInfo)
        {
            DeviceAddress = deviceAddress;
            SpecialInfo = specialInfo;
            Timestamp = DateTime.Now;
        }
    }

}
