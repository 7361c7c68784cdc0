/*
 * Lists and selects the camera, microphone and speaker. Cameras are asked of the engine through
 * CloudService, and audio endpoints are enumerated with NAudio's MMDeviceEnumerator. A selection
 * is first written to the settings object, then sent to the engine as a saved "setCoreSettings"
 * command, and then announced as a DeviceChanged domain event. Engine notifications that the
 * device lists changed, or that the local PTZ capability changed, are turned into domain events.
 * The subscription made in the constructor is removed in Dispose. After Dispose, _cloudService is
 * null, so the members that call the engine must not be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using PeltaNo.Sky.Data.Devices;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{
    /// <summary>
    /// Cameras come from the call engine, microphones and speakers from Windows Core Audio. The
    /// container starts this before the settings are loaded, so the saved choices are only read
    /// when a device is asked for.
    /// </summary>
    public class DeviceRepository : IDeviceRepository, IDisposable
    {
        /// <summary>
        /// Not readonly, so that Dispose can drop the reference after unsubscribing.
        /// </summary>
        private CloudService _cloudService;
        private readonly IDomainEventManager _domainEventManager;
        private readonly ISettingsRepository _settingsRepository;
        /// <summary>
        /// Cached from the most recent PTZStatus event. It stays false until such an event arrives.
        /// </summary>
        private bool _localPtzEnabled;

        public DeviceRepository(CloudService cloudService, IDomainEventManager domainEventManager, ISettingsRepository settingsRepository)
        {
            if (cloudService == null)
                throw new ArgumentNullException("cloudService");
            if (domainEventManager == null)
                throw new ArgumentNullException("domainEventManager");
            if (settingsRepository == null)
                throw new ArgumentNullException("settingsRepository");

            _cloudService = cloudService;
            _domainEventManager = domainEventManager;
            _settingsRepository = settingsRepository;

            // Subscribed here and removed only in Dispose. Without Dispose, the cloud service
            // keeps this instance alive through the handler.
            cloudService.EventReceived += SeldetixEventReceived;
        }

        public void Dispose()
        {
            // The null check makes a second Dispose call do nothing.
            if (_cloudService != null)
            {
                _cloudService.EventReceived -= SeldetixEventReceived;
                _cloudService = null;
            }
        }

        #region Available Devices

        /// <summary>
        /// The list is rebuilt on every call and nothing is cached. Any type that is neither
        /// VideoCapture nor AudioCapture, including AudioPlayback, falls to the render (speaker)
        /// endpoints.
        /// </summary>
        public List<Device> GetAvailableDevices(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.VideoCapture:
                    // For cameras, the engine's device name doubles as the id (see
                    // GetVideoDevices).
                    return GetVideoDevices().Select(x => new Device(x.SeldetixDeviceId, x.Name)).ToList();
                case DeviceType.AudioCapture:
                    // Audio devices use the Core Audio endpoint ID, which survives renames of the
                    // friendly name.
                    return GetAudioDevices(DataFlow.Capture).Select(x => new Device(x.DeviceId, x.Name)).ToList();
                default:
                    return GetAudioDevices(DataFlow.Render).Select(x => new Device(x.DeviceId, x.Name)).ToList();
            }
        }

        /// <summary>
        /// An empty device id leaves the choice to the engine (as "setCoreSettings" with an empty
        /// cameraDevice does).
        /// </summary>
        public string AutoDeviceId
        {
            get { return string.Empty; }
        }

        #endregion

        #region Selected Devices

        public Device VideoCaptureDevice
        {
            // The saved id is resolved against the live list on every read. A camera that was
            // unplugged therefore falls back to the first one present.
            get { return FindDevice(DeviceType.VideoCapture, _settingsRepository.Settings.VideoCaptureDeviceId); }
        }

        public Device AudioCaptureDevice
        {
            get { return FindDevice(DeviceType.AudioCapture, _settingsRepository.Settings.AudioCaptureDeviceId); }
        }

        public Device AudioPlaybackDevice
        {
            get { return FindDevice(DeviceType.AudioPlayback, _settingsRepository.Settings.AudioPlaybackDeviceId); }
        }

        public string VideoCaptureDeviceFormat
        {
            // Asked of the engine on every read and not stored in the settings.
            get { return _cloudService.GetCurrentVideoFormat(); }
        }

        public int AudioCaptureVolume
        {
            get { return _settingsRepository.Settings.AudioCaptureDeviceVolume; }
            // The value is stored first and then pushed to the engine as "setMicLevel". No range
            // is checked here, so whatever the caller passes is sent unchanged.
            set
            {
                _settingsRepository.Settings.AudioCaptureDeviceVolume = value;
                var command = new Command("setMicLevel");
                command.AddParameter("level", value);
                _cloudService.SendCommand(command);
            }
        }

        public bool LocalPtzEnabled
        {
            get { return _localPtzEnabled; }
        }

        /// <summary>
        /// The three setters differ only in the settings field, the engine key and the device type
        /// given to the DeviceChanged event.
        /// </summary>
        public void SetVideoCaptureDevice(string deviceId)
        {
            _settingsRepository.Settings.VideoCaptureDeviceId = deviceId;
            SetCoreSettingsDevice("cameraDevice", deviceId, DeviceType.VideoCapture);
        }

        public void SetAudioCaptureDevice(string deviceId)
        {
            _settingsRepository.Settings.AudioCaptureDeviceId = deviceId;
            SetCoreSettingsDevice("micDevice", deviceId, DeviceType.AudioCapture);
        }

        public void SetAudioPlaybackDevice(string deviceId)
        {
            _settingsRepository.Settings.AudioPlaybackDeviceId = deviceId;
            SetCoreSettingsDevice("speakerDevice", deviceId, DeviceType.AudioPlayback);
        }

        public void StartCapturingLocalVideo()
        {
            _cloudService.SendCommand(new Command("StartCapturerVideo"));
        }

        public void StopCapturingLocalVideo()
        {
            _cloudService.SendCommand(new Command("stopCapturerVideo"));
        }

        public void StartMicLevelNotifications()
        {
            EnableMicSignalPowerNotification(true);
        }

        public void StopMicLevelNotifications()
        {
            EnableMicSignalPowerNotification(false);
        }

        public bool NoCameraAvailable
        {
            // This queries the engine on each read, so it reflects the current device list rather
            // than a cached one.
            get { return !GetVideoDevices().Any(); }
        }

        public void SendLocalCameraCommand(CameraCommand command)
        {
            var cmd = new Command("moveLocalCamera");
            // The enum name is turned into an action token. For example, MoveLeft becomes "Left",
            // then "LEFT", then "FECC_ACTION_LEFT". ZoomIn has no "Move" and becomes
            // "FECC_ACTION_ZOOMIN".
            cmd.AddParameter("action", "FECC_ACTION_" + command.Action.ToString().Replace("Move", string.Empty).ToUpperInvariant());
            cmd.AddParameter("active", command.Active);
            _cloudService.SendCommand(cmd);
        }

        #endregion

        private IEnumerable<VideoDevice> GetVideoDevices()
        {
            // A null answer from the engine is treated as no cameras, so callers always get a
            // sequence.
            string[] names = _cloudService.GetVideoCaptureDevices() ?? new string[0];
            return names.Select(x => new VideoDevice { Name = x, SeldetixDeviceId = x });
        }

        /// <summary>
        /// Only endpoints in the Active state are listed, so disabled or unplugged devices never
        /// appear.
        /// </summary>
        private static List<AudioDevice> GetAudioDevices(DataFlow dataFlow)
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                // ToList runs the lazy Select inside the using block, before the enumerator is
                // disposed.
                return enumerator.EnumerateAudioEndPoints(dataFlow, NAudio.CoreAudioApi.DeviceState.Active)
                                 .Select(x => new AudioDevice { Name = x.FriendlyName, DeviceId = x.ID, Type = dataFlow })
                                 .ToList();
            }
        }

        /// <summary>
        /// The saved device, or the first one available when none was chosen or it is gone.
        /// </summary>
        private Device FindDevice(DeviceType type, string deviceId)
        {
            // With a null or unknown id, the first match fails and the first available device is
            // returned. With no devices at all, the result is null.
            List<Device> devices = GetAvailableDevices(type);
            return devices.FirstOrDefault(x => x.DeviceId == deviceId) ?? devices.FirstOrDefault();
        }

        private void SetCoreSettingsDevice(string key, string deviceId, DeviceType type)
        {
            // A null id is sent as AutoDeviceId (empty), which leaves the choice to the engine.
            var coreSettings = new Dictionary<string, object> { { key, deviceId ?? AutoDeviceId } };
            var command = new Command("setCoreSettings");
            // "save" set to true asks the engine to keep the setting as well.
            command.AddParameter("save", true);
            command.AddParameter("coreSettings", coreSettings);
            _cloudService.SendCommand(command);

            // Published after the command is sent, so listeners that read VideoCaptureDevice and
            // the other properties see the new settings value.
            _domainEventManager.Publish(DomainEventType.DeviceChanged, type);
        }

        private void EnableMicSignalPowerNotification(bool enable)
        {
            var command = new Command("enableMicSignalPowerNotification");
            command.AddParameter("enable", enable);
            _cloudService.SendCommand(command);
        }

        private void SeldetixEventReceived(object sender, SeldetixEventArgs e)
        {
            if (e.Name == Events.VideoDevicesChangedNotification)
            {
                _domainEventManager.Publish(DomainEventType.AvailableDevicesChanged, DeviceType.VideoCapture);
                // Two events are published for camera changes. The second re-queries the engine
                // through NoCameraAvailable, so it carries true when at least one camera is now
                // listed.
                _domainEventManager.Publish(DomainEventType.CameraAvailabilityChanged, !NoCameraAvailable);
            }
            else if (e.Name == Events.AudioCaptureDevicesChangedNotification)
            {
                _domainEventManager.Publish(DomainEventType.AvailableDevicesChanged, DeviceType.AudioCapture);
            }
            else if (e.Name == Events.AudioPlaybackDevicesChangedNotification)
            {
                _domainEventManager.Publish(DomainEventType.AvailableDevicesChanged, DeviceType.AudioPlayback);
            }
            else if (e.Name == Events.PTZStatus)
            {
                dynamic json = JsonConvert.DeserializeObject(e.Data);
                // The flag is true only when details.enabled exists and is true. A missing field
                // gives false.
                _localPtzEnabled = json["details"]["enabled"] != null && (bool)json["details"]["enabled"].Value;
                _domainEventManager.Publish(DomainEventType.LocalPtzCapabilityChanged, _localPtzEnabled);
            }
        }
    }
}
