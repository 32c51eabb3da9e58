using System;

namespace GARVIDEX.TSV.HardwareInterfaces.PI
{
    /// <summary>
    /// Holds event information.
    /// </summary>
    public class EventDetailBlock
    {
        /// <summary>
        /// Get/Set the dispenser event.
        /// </summary>
        public int DispenserEvent { get; set; }

        /// <summary>
        /// Get/Set the DWP-Link event.
        /// </summary>
        public Event.Code EventCode { get; set; }

        ///<summary>
        /// Get/Set the Index.
        ///</summary>
        public int Index { get; set; }

        /// <summary>
        /// Get/Set the raw event.
        /// </summary>
        public int RawEvent { get; set; }
    }
}
