/*
 * Watches the Win32_VideoController WMI class and writes video adapter details and change events
 * to the VideoService log. The constructor starts a ManagementEventWatcher. Each modification
 * event it reports is formatted into one line and posted to the WPF dispatcher for logging.
 * CaptureWMIVideoAdapterInfo queries all adapters once and logs each adapter's description, driver
 * date, version and RAM. The watcher field is the shared state: Start creates it only when null,
 * Cleanup stops, disposes and nulls it, and a failure on either path calls Cleanup, so the next
 * capture call tries to start it again.
 */
namespace PeltaNo.Sky.Data.Video
{
    using System;
    using System.Globalization;
    using System.Management;
    using System.Text;
    using System.Windows;

    using NLog;

    internal class WmiHelper : IDisposable
    {
        /// <summary>
        /// Static NLog logger named after the class; it receives only watcher and query failures,
        /// while adapter details go to videoService.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger(typeof(WmiHelper).Name);

        private readonly VideoService videoService;

        /// <summary>
        /// Null whenever nothing is being watched; only Start assigns it and only Cleanup clears
        /// it.
        /// </summary>
        private ManagementEventWatcher watcher;

        public WmiHelper(VideoService videoService)
        {
            if (videoService == null)
            {
                throw new ArgumentNullException("videoService");
            }

            this.videoService = videoService;

            // Start logs and swallows WMI failures instead of throwing, so construction still
            // succeeds, with watcher left null.
            this.Start();
        }

        public void Dispose()
        {
            this.Cleanup();
        }

        private bool Start()
        {
            // Makes Start idempotent: a second call keeps the watcher that is already running.
            if (this.watcher != null)
            {
                return true;
            }

            // In WQL, WITHIN 3 makes WMI poll every 3 seconds; an event fires when any property of
            // any video controller instance changes.
            this.watcher = new ManagementEventWatcher(@"SELECT * FROM __InstanceModificationEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_VideoController'");
            // EventArrived is raised on a WMI thread, not the UI thread, which is why the handler
            // marshals its log call to the dispatcher.
            this.watcher.EventArrived += new EventArrivedEventHandler(this.Win32VideoControllerModified);

            try
            {
                this.watcher.Start();
            }
            catch (Exception ex)
            {
                logger.Warn("Could not start ManagementEventWatcher, exception text = '{0}'. Check to see that Windows Management Instrumentation is correctly configured and started.", ex.Message);
                // Disposes the half-built watcher and resets the field to null, so a later
                // CaptureWMIVideoAdapterInfo call retries Start.
                this.Cleanup();
                return false;
            }

            return true;
        }

        private void Cleanup()
        {
            if (this.watcher != null)
            {
                // Removing a newly created delegate for the same method and instance still
                // unsubscribes the original, since delegates compare equal by target and method.
                this.watcher.EventArrived -= new EventArrivedEventHandler(this.Win32VideoControllerModified);
                this.watcher.Stop();
                this.watcher.Dispose();
                this.watcher = null;
            }
        }
        
        private void Win32VideoControllerModified(object sender, EventArrivedEventArgs e)
        {
            // TargetInstance holds the controller's state after the change; the event's
            // PreviousInstance is not read.
            var newManagementBaseObject = (ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value;

            var sb = new StringBuilder();

            // Each property is appended only when non-null. If a read or conversion throws
            // partway, the parts already appended are still logged.
            try
            {
                object value;
        
                value = newManagementBaseObject["Name"];
                if (value != null)
                {
                    sb.AppendFormat("Name='{0}' ", value);
                }
        
                value = newManagementBaseObject["Availability"];
                if (value != null)
                {
                    // Example: an Availability of 3 appends "Availability=3 (Running or Full
                    // Power) ".
                    sb.AppendFormat("Availability={0} ({1}) ", value, GetAvailabilityDescription(Convert.ToUInt16(value)));
                }

                value = newManagementBaseObject["ConfigManagerErrorCode"];
                if (value != null)
                {
                    // Example: code 22 appends "ConfigManagerErrorCode=22 (Device is disabled) ".
                    sb.AppendFormat("ConfigManagerErrorCode={0} ({1}) ", value, GetConfigManagerErrorDescription(Convert.ToUInt32(value)));
                }
                
                value = newManagementBaseObject["Status"];
                if (value != null)
                {
                    sb.AppendFormat("Status='{0}' ", value);
                }
        
                value = newManagementBaseObject["StatusInfo"];
                if (value != null)
                {
                    sb.AppendFormat("StatusInfo='{0}' ", value);
                }

                value = newManagementBaseObject["LastErrorCode"];
                if (value != null)
                {
                    sb.AppendFormat("LastErrorCode={0} ", value);
                }
            }
            catch (Exception)
            {
            }

            // BeginInvoke queues the log call on the WPF UI dispatcher and returns without
            // waiting; this relies on a running WPF Application.
            Application.Current.Dispatcher.BeginInvoke((Action)(() => this.videoService.Log(string.Format("WMI --> Event received: {0}", sb), LogLevel.Info)));
        }

        internal void CaptureWMIVideoAdapterInfo()
        {
            // Restarts the watcher if an earlier failure cleared it. If that start also fails, no
            // adapter query is made.
            if (this.watcher == null && !this.Start())
            {
                return;
            }

            try
            {
                // Queries every adapter once; the searcher and the result collection are both
                // disposed when the block ends.
                using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_VideoController"))
                using (ManagementObjectCollection adapters = searcher.Get())
                {
                    foreach (ManagementObject managementObject in adapters)
                    {
                        var driverDate = managementObject.Properties["DriverDate"].Value;
                        string driverDateString = null;
                        if (driverDate != null)
                        {
                            try
                            {
                                // DriverDate is a CIM datetime string that begins with yyyyMMdd.
                                // Only those first 8 characters are parsed and then printed in
                                // invariant English as month name, day and year. On any parse
                                // failure driverDateString stays null and formats as empty text.
                                string driverDateRaw = driverDate.ToString();
                                int year = Convert.ToInt32(driverDateRaw.Substring(0, 4));
                                int month = Convert.ToInt32(driverDateRaw.Substring(4, 2));
                                int day = Convert.ToInt32(driverDateRaw.Substring(6, 2));
                                driverDateString = new DateTime(year, month, day).ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // Stays 0 when the conversion throws, for example if the value does not
                        // fit in a UInt32.
                        var adapterRAM = 0u;
                        try
                        {
                            adapterRAM = Convert.ToUInt32(managementObject.Properties["AdapterRAM"].Value);
                        }
                        catch (Exception)
                        {
                        }

                        // Example: an AdapterRAM of 2147483648 bytes logs 2048 megabytes. Integer
                        // division by 1,048,576 drops any fraction.
                        string managementObjectText = string.Format(
                            "WMI --> Found adapter '{0}', driver date='{1}' ({2}), version='{3}', RAM='{4}' ({5} megabytes))",
                            managementObject.Properties["Description"].Value,
                            driverDate,
                            driverDateString,
                            managementObject.Properties["DriverVersion"].Value,
                            adapterRAM,
                            adapterRAM / (1024 * 1024));

                        this.videoService.Log(managementObjectText, LogLevel.Info);
                        managementObject.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Warn(exception, @"CaptureWMIVideoAdapterInfo() failed");
                // A query failure also tears down the watcher, so change events stop until the
                // next call restarts it.
                this.Cleanup();
                this.videoService.LogToDebugConsole(@"CaptureWMIVideoAdapterInfo() failed, see log for details");
            }
        }


        /// <summary>
        /// Maps the Availability value to its text for the event line; any value outside 1 to 17
        /// gets the generic default text.
        /// </summary>
        private static string GetAvailabilityDescription(ushort availability)
        {
            switch (availability)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "Running or Full Power";
                case 4: return "Warning";
                case 5: return "In Test";
                case 6: return "Not Applicable";
                case 7: return "Power Off";
                case 8: return "Offline";
                case 9: return "Off Duty";
                case 10: return "Degraded";
                case 11: return "Not Installed";
                case 12: return "Install Error";
                case 13: return "Power Save - Unknown";
                case 14: return "Power Save - Low Power Mode";
                case 15: return "Power Save - Standby";
                case 16: return "Power Cycle";
                case 17: return "Power Save - Warning";
                default: return "Unknown availability code";
            }
        }

        /// <summary>
        /// Maps ConfigManagerErrorCode to its text for the event line; any code above 31 falls to
        /// the default text.
        /// </summary>
        private static string GetConfigManagerErrorDescription(uint code)
        {
            switch (code)
            {
                case 0: return "Device is working properly";
                case 1: return "Device is not configured correctly";
                case 2: return "Windows cannot load the driver for this device";
                case 3: return "Driver for this device might be corrupted, or the system may be low on memory or other resources";
                case 4: return "Device is not working properly. One of its drivers or the registry might be corrupted";
                case 5: return "Driver for the device requires a resource that Windows cannot manage";
                case 6: return "Boot configuration for the device conflicts with other devices";
                case 7: return "Cannot filter";
                case 8: return "Driver loader for the device is missing";
                case 9: return "Device is not working properly. The controlling firmware is incorrectly reporting the resources for the device";
                case 10: return "Device cannot start";
                case 11: return "Device failed";
                case 12: return "Device cannot find enough free resources to use";
                case 13: return "Windows cannot verify the device's resources";
                case 14: return "Device cannot work properly until the computer is restarted";
                case 15: return "Device is not working properly due to a possible re-enumeration problem";
                case 16: return "Windows cannot identify all of the resources that the device uses";
                case 17: return "Device is requesting an unknown resource type";
                case 18: return "Device drivers must be reinstalled";
                case 19: return "Failure using the VxD loader";
                case 20: return "Registry might be corrupted";
                case 21: return "System failure. If changing the device driver is ineffective, see the hardware documentation. Windows is removing the device";
                case 22: return "Device is disabled";
                case 23: return "System failure. If changing the device driver is ineffective, see the hardware documentation";
                case 24: return "Device is not present, not working properly, or does not have all of its drivers installed";
                case 25: return "Windows is still setting up the device";
                case 26: return "Windows is still setting up the device";
                case 27: return "Device does not have valid log configuration";
                case 28: return "Device drivers are not installed";
                case 29: return "Device is disabled. The device firmware did not provide the required resources";
                case 30: return "Device is using an IRQ resource that another device is using";
                case 31: return "Device is not working properly. Windows cannot load the required device drivers";
                default: return "Unknown error code";
            }
        }
    }
}
