/*
 * Describes one audio endpoint: name, id, form factor, removability and NAudio DataFlow direction;
 * ToString returns Name, null until set.
 */
using NAudio.CoreAudioApi;

namespace PeltaNo.Sky.Data.Devices
{
    public class AudioDevice
    {
        public string Name { get; set; }

        public string DeviceId { get; set; }

        public EndpointFormFactor FormFactor { get; set; }

        public bool Removable { get; set; }

        public DataFlow Type { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
