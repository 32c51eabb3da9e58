// Stand-in for the MMDeviceEnumerator, MMDevice and AudioVolumeNotificationData classes of
// CoreAudioApi, the outside Windows Core Audio wrapper whose other files are in the kiosk's
// CoreAudioApi folder; written from the kiosk's Module. It gives a default device that does
// nothing. EDataFlow and ERole are declared in that folder, which this project cannot reference.
using System;

namespace CoreAudioApi
{
    public class AudioVolumeNotificationData
    {
    }

    public class MMDevice
    {
    }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(Enum dataFlow, Enum role)
        {
            return new MMDevice();
        }
    }
}
