namespace GARVIDEX.TSV.HardwareInterfaces
{
    using System;
    using GARVIDEX.TSV.BusinessLogicComponents;
    using GARVIDEX.HID;


    /// <summary>
    /// A singleton HID link to the annunciator controller (VID 0x04D8, PID 0xF7BD); constructing it
    /// connects at once.
    /// </summary>
    public sealed class HIDAddressHandler : DeviceHandler, IHIDCommunication
    {
        private static readonly HIDAddressHandler _instance = new HIDAddressHandler(0x04D8, 0xF7BD, false);

        public static HIDAddressHandler Instance
        {
            get { return _instance; }
        }

        public HIDAddressHandler(int vendorID, int productID, bool isReadAsynch)
        {
            if (this == null)
            {
                throw new Exception("Failed to instantiate HID driver");
            }
            // Class variables
            IsReadAsynchronously = false;
            VendorID = vendorID;
            ProductID = productID;
            Connect();
        }


        // Disconnects the device via DeviceHandler
        ~HIDAddressHandler()
        {
            Disconnect();
        }


        // Issue a command, synchronously
        public byte[] Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command cmd, byte? aux = null)
        {
            // Byte 0 is the report ID; the command goes in byte 1, and an optional aux byte goes
            // in byte 2.
            byte[] req = aux == null
                             ? new byte[] {0x00, (byte) cmd}
                             : new byte[] {0x00, (byte) cmd, aux.Value};

            SendData(req);
            byte[] resp = ReadData();

            // Make sure we have a response
            if (resp == null)
                throw new NullReferenceException();

            // Make sure the response we are returning is the same as the command
            // that was sent
            if (resp[1] != (byte) cmd)
            {
                throw new Exception(
                    string.Format("Command {0} got unexpected reply cmd id: {1}.",
                        cmd, resp[1]));
            }


            return resp;
        }


        /// <summary>
        /// The sub-command goes out as MANAGE_ADDRESS's aux byte, followed by the aux argument
        /// when one is given.
        /// </summary>
        public void Manage(Subcommand scmd, byte? aux = null)
        {
            // Manage with subcommand
            if (aux == null)
            {
                Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command.MANAGE_ADDRESS, (byte) scmd);
                return;
            }

            SendData(new byte[] {0x00, (byte) GARVIDEX.TSV.BusinessLogicComponents.Command.MANAGE_ADDRESS, (byte) scmd, aux.Value});
            byte[] resp = ReadData();
            if (resp == null || resp[1] != (byte) GARVIDEX.TSV.BusinessLogicComponents.Command.MANAGE_ADDRESS)
                throw new Exception("MANAGE_ADDRESS got an unexpected reply.");
        }


        public byte GetAnnunciatorStatus()
        {
            // Any failure, including a short reply, is swallowed, and the method returns 0, so 0
            // cannot be told apart from an error.
            try
            {
                // Locks on the instance so that the select, query and manage steps of two callers
                // do not interleave.
                lock (this)
                {
                    //Send select device via DeviceHandler
                    Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command.SELECT_NODE, (byte) 10);

                    // Synchronously send command and get response back, through DeviceHandler
                    byte[] resp = Cmd((GARVIDEX.TSV.BusinessLogicComponents.Command) 0x84);

                    // That command is not documented :( but in the tests I think
                    // we saw reverting to 3-byte LAMP_STATUS response unless we
                    // sent this, so overall the command seems to be more like
                    // "indicate receiving the LAMP_STATUS response" rather than
                    // "execute the command the previous command specified". Hence
                    // we always send the "post-command-thingie" irrespective of
                    // the outcome of the request!
                    Manage((GARVIDEX.TSV.BusinessLogicComponents.Subcommand) 4);

                    return resp[2];
                }
            
            }
            catch
            { 
            
            }

            return 0;
        }


        public void SetNodeAddress(int pAddress)
        {
            // Failures are swallowed, so the caller cannot tell whether the address was set.
            try
            {

                lock (this)
                {
                    Manage(
                        GARVIDEX.TSV.BusinessLogicComponents.Subcommand.SET_NEW_ADDRESS,
                        (byte) pAddress);
                    Cmd((GARVIDEX.TSV.BusinessLogicComponents.Command) 0x81);
                }
            }
            catch
            {
            
            }
        }


        // Selects an annunciator node with specified address.
        // (Doesn't seem to really make any difference.. things seem to work
        //  (although differently) if no SELECT_NODE is done first)
        public bool SelectNodeAddress(int pAddress)
        {
            byte nodeaddress = (byte) pAddress;

            // The address is cast to a byte, so values above 255 wrap.
            Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command.SELECT_NODE, nodeaddress);

            // Request and read device status for selected annunciator
            byte[] resp = Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command.POLL_STATUS, nodeaddress);
               
            // Bit 0 of byte 2 in the status reply decides the result: when it is set, the node is
            // acknowledged and false is returned.
            if( ( resp[2] & 1 ) != 0 ) 
            {
                // Manage with subcommand
                Manage((GARVIDEX.TSV.BusinessLogicComponents.Subcommand) 4, null);
                return false;
            }
            else 
                return true;
        }


        public bool ResetNode(int pAddress)
        {
            byte nodeaddress = (byte) pAddress;

            //Send reset command to HID device
            Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command.SELECT_NODE, nodeaddress);

            byte[] resp = Cmd(GARVIDEX.TSV.BusinessLogicComponents.Command.POLL_STATUS, nodeaddress);
            // The reset is sent only when the status bit 0 is set, and it succeeds only when the
            // reply to the reset also has bit 0 set.
            if( ( resp[2] & 1 ) != 0 ) 
            {
                // Reset command to node  
                resp = Cmd((GARVIDEX.TSV.BusinessLogicComponents.Command) 0x88);
                if( ( resp[2] & 1 ) != 0 ) 
                {
                    return true;
                }
            }

            return false;
        }
    }
}
