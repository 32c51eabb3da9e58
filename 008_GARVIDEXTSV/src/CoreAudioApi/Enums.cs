/*
 * Mirrors Windows Core Audio enumerations for data flow, device state, device roles, session
 * state, session disconnect reasons and endpoint hardware support.
 */
namespace CoreAudioApi
{
    public enum EDataFlow
    {
        eRender,
        eCapture,
        eAll,
        /// <summary>
        /// EDataFlow_enum_count is 3, the number of flows before it, and is not a flow itself.
        /// </summary>
        EDataFlow_enum_count
    }

    [System.Flags]
    public enum EDeviceState : uint
    {
        DEVICE_STATE_ACTIVE = 0x00000001,
        DEVICE_STATE_UNPLUGGED = 0x00000002,
        DEVICE_STATE_NOTPRESENT = 0x00000004,
        /// <summary>
        /// The mask is 0x7, the OR of the three state bits (1 | 2 | 4), so it selects every state
        /// listed here.
        /// </summary>
        DEVICE_STATEMASK_ALL = 0x00000007
    }

    public enum ERole
    {
        eConsole,
        eMultimedia,
        eCommunications,
        /// <summary>
        /// ERole_enum_count is 3, the number of roles before it, and is not a role itself.
        /// </summary>
        ERole_enum_count
    }
    
    public enum AudioSessionState
    {
        AudioSessionStateInactive = 0,
        AudioSessionStateActive = 1,
        AudioSessionStateExpired = 2
    }

    public enum AudioSessionDisconnectReason
    {
        DisconnectReasonDeviceRemoval,
        DisconnectReasonServerShutdown,
        DisconnectReasonFormatChanged,
        DisconnectReasonSessionLogoff,
        DisconnectReasonSessionDisconnected,
        DisconnectReasonExclusiveModeOverride
    }

    [System.Flags]
    public enum EEndpointHardwareSupport
    {
        Volume = 0x00000001,
        Mute = 0x00000002,
        Meter = 0x00000004
    }
}
