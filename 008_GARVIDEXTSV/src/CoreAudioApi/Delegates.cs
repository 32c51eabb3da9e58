/*
 * Declares the callback type that receives endpoint volume notification data.
 */
namespace CoreAudioApi
{
    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);
}
