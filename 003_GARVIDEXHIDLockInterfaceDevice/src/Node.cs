using System.Collections.Generic;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.HID.LockInterfaceDevice
{
    public enum BeamStatus
    {
        // The beam is blocked
        Blocked = 0,
        // The beam is not blocked
        Open = 1
    }

    public enum LockStatus
    {
        // The lock is open
        Open = 0,
        // The lock is closed
        Closed = 1,
        // The lock is engaged (closed) or released (open)
        Enabled = Closed,
        Disabled = Open
    }

    /// <summary>
    /// A class representation of a node address of a lock interface device encapsulating its properties.
    /// </summary>
    public class Node
    {
        private readonly LID _lid;

        private readonly int _address;

        public int NodeAddress
        {
            get { return _address; }
        }

        internal Node( LID pLid, int pAddress )
        {
            _lid = pLid;
            _address = pAddress;
        }

        /// <summary>
        /// Selects the node to be the active node.
        /// </summary>
        public void Select()
        {
            // Each per-node operation selects first because the lock, unlock and status commands
            // carry no address and act on whichever node was last selected.
            _lid.SelectNode( _address );
        }

        /// <summary>
        /// Resets a specific node.
        /// </summary>
        public void Reset()
        {
            Select();
            _lid.ResetNode();
            // A release is sent to all nodes after the reset. If the reset throws, the release is
            // never sent.
            _lid.GlobalRelease();
        }

        /// <summary>
        /// Locks a specific node.
        /// </summary>
        public void Lock()
        {
            Select();
            _lid.Lock();
        }

        /// <summary>
        /// Unlocks a specific node.
        /// </summary>
        public void Unlock()
        {
            Select();
            _lid.Unlock();
        }

        public LockStatus GetLockStatus()
        {
            Select();
            // If selection fails, a SelectNodeException is thrown before any status command is
            // sent.
            var lockStatus = _lid.GetLockStatus();            

            return lockStatus;
        }

        public List<BeamStatus> GetBeamStatus()
        {
            Select();
            var beamStatus = _lid.GetBeamStatus();           

            return beamStatus;
        }

        /// <summary>
        /// Gets the latched beam status of specific node.
        /// </summary>
        /// <returns>Returns list of status of each beam</returns>
        public List<BeamStatus> GetLatchedBeamStatus()
        {
            Select();
            var latchedStatus = _lid.GetLatchedBeamStatus();           

            return latchedStatus;
        }

        /// <summary>
        /// Gets the poll status of specified node.
        /// </summary>
        public byte PollStatus()
        {
            Select();
            var status = _lid.PollStatus();            

            return status;
        }

        /// <summary>
        /// Gets the firmware info of the specified node.
        /// </summary>
        /// <returns>Firmware file information</returns>
        public FirmwareInfo GetFirmwareInfo()
        {
            Select();
            var firmwareInfo = _lid.GetFirmwareInfo();            

            return firmwareInfo;
        }
    }

    public class FirmwareInfo
    {
        public string Checksum { get; set; }

        public string Revision { get; set; }
    }
}
