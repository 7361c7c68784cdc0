/*
 * Connects the software update feature to a cloud service. Requests go out as named commands, and
 * the service's update events come back and are republished as domain events. The constructor
 * subscribes to the service's EventReceived, so progress, failure and completion reach the domain
 * event manager without polling.
 */
using System;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{
    public class SoftwareUpdate : ISoftwareUpdate
    {
        public SoftwareUpdate(CloudService cloudService, IDomainEventManager domainEventManager)
        {
            if (cloudService == null)
                throw new ArgumentNullException("cloudService");

            if (domainEventManager == null)
                throw new ArgumentNullException("domainEventManager");

            _cloudService = cloudService;
            _domainEventManager = domainEventManager;

            cloudService.EventReceived += SeldetixEventReceived;
        }

        public string NewVersion
        {
            get
            {
                // Asks the service on every read, with no caching.
                return _cloudService.GetLatestVersion();
            }
        }

        public void StartDownload()
        {
            // Asks the service to start the update download; progress arrives later through
            // SeldetixEventReceived.
            var command = new Command("performUpdate");
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// Sends "stopUpdate" and publishes nothing itself.
        /// </summary>
        public void CancelDownload()
        {
            var command = new Command("stopUpdate");
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// False when the version text is null or cannot be parsed; for example "2.1.0" against a
        /// current 2.0.5 gives true, and an equal version gives false.
        /// </summary>
        public bool IsNewerVersionAvailable(Version current)
        {
            Version version;
            return Version.TryParse(NewVersion, out version) && version > current;
        }

        /// <summary>
        /// Other event names are dropped before any JSON parsing; the payload is read dynamically,
        /// so a missing "details" key throws here.
        /// </summary>
        private void SeldetixEventReceived(object sender, SeldetixEventArgs e)
        {
            if (e.Name != Events.SoftwareUpdateProgress && e.Name != Events.SoftwareUpdateReady)
                return;

            dynamic json = JsonConvert.DeserializeObject<object>(e.Data);

            if (e.Name == Events.SoftwareUpdateProgress)
            {
                // A status other than FAILED or IN_PROGRESS publishes nothing.
                var status = (string)json["details"]["status"].Value;
                if (status == "FAILED")
                {
                    _domainEventManager.Publish(DomainEventType.SoftwareUpdateDownloadFailed, null);
                }
                else if (status == "IN_PROGRESS")
                {
                    var total = (int)json["details"]["total"].Value;
                    var downloaded = (int)json["details"]["downloaded"].Value;
                    // Computed in floating point and truncated, e.g. 512 of 2048 gives 25. A total
                    // of 0 gives 0.
                    int percentage = total == 0 ? 0 : (int)(1.0 * downloaded / total * 100);
                    _domainEventManager.Publish(DomainEventType.SoftwareUpdateDownloadProgress, percentage);
                }
            }
            else if (e.Name == Events.SoftwareUpdateReady)
            {
                // The completion event carries the downloaded file's path as its payload.
                var updateFilePath = (string)json["details"]["updateFilePath"].Value;
                _domainEventManager.Publish(DomainEventType.SoftwareUpdateDownloadCompleted, updateFilePath);
            }
        }

        private readonly CloudService _cloudService;
        private readonly IDomainEventManager _domainEventManager;
    }
}
