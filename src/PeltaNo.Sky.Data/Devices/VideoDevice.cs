namespace PeltaNo.Sky.Data.Devices
{
    /// <summary>
    /// SeldetixDeviceId is the id that is passed to the engine.
    /// </summary>
    public class VideoDevice
    {
        public string Name { get; set; }

        public string SeldetixDeviceId { get; set; }

        public bool Removable { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
