using System;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    /// <summary>
    /// Wrapper for the data that is to be sent with the event.
    /// </summary>
    public class SecuritySensorArgs : EventArgs
    {
        /// <summary>
        /// Contains the data that is being passed through the event.
        /// </summary>
        private SecurityEvent _eventData;

        private DoorLockState _doorLockState;

        private TiltState _tiltState;

        /// <summary>
        /// Each property reads and writes its backing field directly, so args never assigned report
        /// each enum's zero value.
        /// </summary>
        public SecurityEvent SecurityEvent { get => _eventData; set => _eventData = value; }
        public DoorLockState DoorLockState { get => _doorLockState; set => _doorLockState = value; }
        public TiltState TiltState { get => _tiltState; set => _tiltState = value; }
    }
}
