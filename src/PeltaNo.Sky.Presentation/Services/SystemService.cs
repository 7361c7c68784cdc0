using System;
using System.Collections.Generic;
using System.Management;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// Reads the video controllers from WMI (Win32_VideoController). A failed query throws to the
    /// caller; a missing driver date gives DateTime.MinValue.
    /// </summary>
    public class SystemService : ISystemService
    {
        public IEnumerable<VideoController> GetVideoControllers()
        {
            var controllers = new List<VideoController>();
            using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_VideoController"))
            {
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    var driverDate = managementObject.Properties["DriverDate"].Value as string;
                    controllers.Add(new VideoController
                    {
                        Description = managementObject.Properties["Description"].Value as string,
                        Version = managementObject.Properties["DriverVersion"].Value as string,
                        DriverDate = driverDate == null ? DateTime.MinValue : ManagementDateTimeConverter.ToDateTime(driverDate)
                    });
                }
            }

            return controllers;
        }
    }
}
