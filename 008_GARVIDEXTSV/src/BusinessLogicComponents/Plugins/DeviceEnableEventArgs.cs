namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;

    /// <summary>
    /// Event arguments for the DMgr.DeviceEnableChanged event.
    /// </summary>
    public sealed class DeviceEnableEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the device type.
        /// </summary>
        public DeviceType DeviceType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the new enable state of the device.
        /// </summary>
        public DeviceEnableState DeviceEnableState
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceEnableEventArgs"/> class.
        /// </summary>
        /// <param name="deviceType">The device type for which the enable state applies.</param>
        /// <param name="state">The new state.</param>
        public DeviceEnableEventArgs(DeviceType deviceType, DeviceEnableState state)
        {
            // The setters are private, so the device type and state are fixed once the event
            // arguments are created.
            this.DeviceType = deviceType;
            this.DeviceEnableState = state;
        }
    }
}
