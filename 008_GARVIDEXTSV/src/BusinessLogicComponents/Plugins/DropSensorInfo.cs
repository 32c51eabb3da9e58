namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Encapsulates information about the drop sensor.
    /// </summary>
    public class DropSensorInfo
    {
        /// <summary>
        /// Gets or sets a value indicating whether a drop sensor is present.
        /// </summary>
        /// <value>
        /// <c>true</c> if a drop sensor is present; otherwise, <c>false</c>.
        /// </value>
        public bool HasDropSensor { get; set; }
        /// <summary>
        /// Gets or sets the timeout associated with dropping a product (in milliseconds).
        /// </summary>
        /// <remarks>The timeout is ignored if <c>HasDropSensor</c> is <c>false</c>.</remarks>
        public int MsecTimeout { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether multi dispense is used.
        /// </summary>
        public bool MultiDispense { get; set; }
        /// <summary>
        /// Gets or sets the multi dispense timeout value in milliseconds.
        /// </summary>
        public uint MultiDispenseTimeout { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="DropSensorInfo"/> class.
        /// </summary>
        public DropSensorInfo()
        {
            // By default there is no drop sensor and no multi-dispense, so both timeouts stay at 0
            // until they are set.
            HasDropSensor = false;
            MsecTimeout = 0;
            MultiDispense = false;
            MultiDispenseTimeout = 0;
        }
    }
}
