/*
 * Members number from 0 in order, so an unset FormFactor reads as RemoteNetworkDevice;
 * UnknownFormFactor is 10.
 */
namespace PeltaNo.Sky.Data.Devices
{
    public enum EndpointFormFactor
    {
        RemoteNetworkDevice,
        Speakers,
        LineLevel,
        Headphones,
        Microphone,
        Headset,
        Handset,
        UnknownDigitalPassthrough,
        SPDIF,
        DigitalAudioDisplayDevice,
        UnknownFormFactor
    }
}
