using System;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// A display adapter and its driver.
    /// </summary>
    public class VideoController
    {
        public string Description { get; set; }

        public string Version { get; set; }

        public DateTime DriverDate { get; set; }
    }
}
