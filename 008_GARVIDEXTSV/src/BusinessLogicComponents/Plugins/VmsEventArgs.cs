namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;
    using GARVIDEX.TSV.DatabaseComponents;

    /// <summary>
    /// Event arguments for the VmsEvent.
    /// </summary>
    public class VmsEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the event type.
        /// </summary>
        public VMSEventType EventType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the exception error message.
        /// </summary>
        public string ExceptionMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the machine channel.
        /// </summary>
        public int Channel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the machine device address.
        /// </summary>
        public byte DeviceAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the merchandise coil number.
        /// </summary>
        public string CoilNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VmsEventArgs"/> class.
        /// </summary>
        /// <param name="vmsEventType">The event type that occurred.</param>
        /// <param name="exceptionMessage">The exception message if any.</param>
        public VmsEventArgs(VMSEventType vmsEventType, string exceptionMessage)
        {
            // Only the event type and message are fixed here; Channel, DeviceAddress and
            // CoilNumber stay at their defaults until the raiser sets them.
            this.EventType = vmsEventType;
            this.ExceptionMessage = exceptionMessage;
        }
    }
}
