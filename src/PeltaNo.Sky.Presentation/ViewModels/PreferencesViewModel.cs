/*
 * Holds a working copy of the user's preferences, loaded from the settings and the device
 * repository when constructed and written back only in Ok. Between the two, the view edits plain
 * properties here and nothing reaches the settings or the devices, so Cancel has nothing to undo.
 * Device lists and the camera control come live from the device repository, and messenger events
 * refresh them while the dialog is open. Ok writes every field into the settings object, switches
 * only the devices that changed, and saves once at the end.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// View model of the preferences dialog. The edits are held here; Ok applies them to the
    /// settings and the devices and saves the settings, Cancel drops them.
    /// </summary>
    public class PreferencesViewModel : ViewModelBase, IOkCancel
    {
        private readonly ISettingsRepository settingsRepository;
        private readonly IDeviceRepository deviceRepository;
        private readonly ISoundPlayer soundPlayer;
        private readonly IDiagnosticService diagnosticService;

        /// <summary>
        /// Pending values of the dialog; the settings and the devices see them only in Ok.
        /// </summary>
        private ProxySettings proxySettings;
        private string videoCaptureDeviceId;
        private string audioCaptureDeviceId;
        private string audioPlaybackDeviceId;
        private int audioCaptureVolume;

        public PreferencesViewModel(ISettingsRepository settingsRepository, IDeviceRepository deviceRepository, ISoundPlayer soundPlayer, IDiagnosticService diagnosticService)
        {
            if (settingsRepository == null)
            {
                throw new ArgumentNullException("settingsRepository");
            }
            if (deviceRepository == null)
            {
                throw new ArgumentNullException("deviceRepository");
            }
            if (soundPlayer == null)
            {
                throw new ArgumentNullException("soundPlayer");
            }
            if (diagnosticService == null)
            {
                throw new ArgumentNullException("diagnosticService");
            }

            this.settingsRepository = settingsRepository;
            this.deviceRepository = deviceRepository;
            this.soundPlayer = soundPlayer;
            this.diagnosticService = diagnosticService;

            // The settings are read once, so later changes to the settings object do not show in
            // an open dialog.
            var settings = settingsRepository.Settings;
            proxySettings = settings.ProxySettings;
            WebProxyHost = settings.WebProxyHost;
            WebProxyPort = settings.WebProxyPort;
            WebProxyUserName = settings.WebProxyUserName;
            WebProxyPassword = settings.WebProxyPassword;
            StartupOnLogin = settings.StartupOnLogin;
            ClosingMinimizesInstead = settings.ClosingMinimizesInstead;
            LoginAutomatically = settings.LoginAutomatically;
            CollectUsageData = settings.CollectUsageData;
            RemotePresentationInSeparateWindow = settings.RemotePresentationInSeparateWindow;
            SuppressVideoDriverWarning = settings.SuppressVideoDriverWarning;

            // The devices start as the ones in use, which may differ from the saved ids when a
            // saved device is gone.
            videoCaptureDeviceId = DeviceId(deviceRepository.VideoCaptureDevice, settings.VideoCaptureDeviceId);
            audioCaptureDeviceId = DeviceId(deviceRepository.AudioCaptureDevice, settings.AudioCaptureDeviceId);
            audioPlaybackDeviceId = DeviceId(deviceRepository.AudioPlaybackDevice, settings.AudioPlaybackDeviceId);
            // The volume comes from the device repository, not from the saved settings.
            audioCaptureVolume = deviceRepository.AudioCaptureVolume;

            // The lambda reads the field when it runs, so the speaker test plays on the playback
            // device just picked, even before Ok applies it.
            SpeakerTestCommand = new RelayCommand(() => soundPlayer.SpeakerTest(audioPlaybackDeviceId));
            // Enabled only for a non-null command while LocalPtzEnabled is true; DomainEvent asks
            // the view to re-check this when that capability changes.
            SendLocalCameraCommand = new RelayCommand<CameraCommand>(deviceRepository.SendLocalCameraCommand, x => x != null && deviceRepository.LocalPtzEnabled);

            // Device and capability changes arrive as DomainEventArgs on the default messenger and
            // are handled in DomainEvent.
            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
        }

        /// <summary>
        /// Prefers the device in use and falls back to the given id. For example, with no video
        /// device in use and a saved id "cam2" it gives "cam2"; Ok passes null as the fallback, so
        /// there no device in use gives null.
        /// </summary>
        private static string DeviceId(Device device, string savedId)
        {
            return device != null ? device.DeviceId : savedId;
        }

        public RelayCommand SpeakerTestCommand { get; private set; }

        /// <summary>
        /// Moves the local camera; the view hands it the camera control's clicks.
        /// </summary>
        public RelayCommand<CameraCommand> SendLocalCameraCommand { get; private set; }

        /// <summary>
        /// Read live from the repository and raised again on LocalPtzCapabilityChanged.
        /// </summary>
        public bool LocalPtzEnabled
        {
            get { return deviceRepository.LocalPtzEnabled; }
        }

        #region Proxy

        /// <summary>
        /// The three proxy flags are views of the one proxySettings field, so at most one of them
        /// reads true at a time.
        /// </summary>
        public bool UseNoProxy
        {
            get { return proxySettings == ProxySettings.None; }
            set { SetProxySettings(ProxySettings.None, value); }
        }

        public bool UseSystemProxySettings
        {
            get { return proxySettings == ProxySettings.System; }
            set { SetProxySettings(ProxySettings.System, value); }
        }

        public bool UseManualProxySettings
        {
            get { return proxySettings == ProxySettings.Manual; }
            set { SetProxySettings(ProxySettings.Manual, value); }
        }

        /// <summary>
        /// A radio button that is checked selects its mode; one that is unchecked changes nothing.
        /// </summary>
        private void SetProxySettings(ProxySettings value, bool selected)
        {
            // Unchecking is ignored because checking the other radio button already moved the
            // mode. Example: with System selected, checking Manual sets the field to Manual and
            // raises all three properties, so the System button clears.
            if (!selected || proxySettings == value)
            {
                return;
            }
            proxySettings = value;
            RaisePropertyChanged(() => UseNoProxy);
            RaisePropertyChanged(() => UseSystemProxySettings);
            RaisePropertyChanged(() => UseManualProxySettings);
        }

        /// <summary>
        /// These auto-properties raise no change notification; only the constructor fills them, and
        /// after that the view writes them.
        /// </summary>
        public string WebProxyHost { get; set; }

        public int WebProxyPort { get; set; }

        public string WebProxyUserName { get; set; }

        /// <summary>
        /// Bound through the view's clear-text property, since a PasswordBox cannot bind.
        /// </summary>
        public string WebProxyPassword { get; set; }

        #endregion

        #region Devices

        /// <summary>
        /// Each read asks the repository again; DomainEvent raises these three properties when the
        /// available devices change, so the lists are read anew.
        /// </summary>
        public List<Device> VideoCaptureDevices
        {
            get { return deviceRepository.GetAvailableDevices(DeviceType.VideoCapture); }
        }

        public List<Device> AudioCaptureDevices
        {
            get { return deviceRepository.GetAvailableDevices(DeviceType.AudioCapture); }
        }

        public List<Device> AudioPlaybackDevices
        {
            get { return deviceRepository.GetAvailableDevices(DeviceType.AudioPlayback); }
        }

        /// <summary>
        /// A set to the same id returns early, so no change notification is raised.
        /// </summary>
        public string VideoCaptureDeviceId
        {
            get { return videoCaptureDeviceId; }
            set
            {
                if (videoCaptureDeviceId == value)
                {
                    return;
                }
                videoCaptureDeviceId = value;
                RaisePropertyChanged(() => VideoCaptureDeviceId);
            }
        }

        public string AudioCaptureDeviceId
        {
            get { return audioCaptureDeviceId; }
            set
            {
                if (audioCaptureDeviceId == value)
                {
                    return;
                }
                audioCaptureDeviceId = value;
                RaisePropertyChanged(() => AudioCaptureDeviceId);
            }
        }

        public string AudioPlaybackDeviceId
        {
            get { return audioPlaybackDeviceId; }
            set
            {
                if (audioPlaybackDeviceId == value)
                {
                    return;
                }
                audioPlaybackDeviceId = value;
                RaisePropertyChanged(() => AudioPlaybackDeviceId);
            }
        }

        /// <summary>
        /// Same guard as the device ids; the volume reaches the repository only in Ok.
        /// </summary>
        public int AudioCaptureVolume
        {
            get { return audioCaptureVolume; }
            set
            {
                if (audioCaptureVolume == value)
                {
                    return;
                }
                audioCaptureVolume = value;
                RaisePropertyChanged(() => AudioCaptureVolume);
            }
        }

        /// <summary>
        /// Only two event types matter to the dialog; all other DomainEventArgs are ignored.
        /// </summary>
        private void DomainEvent(DomainEventArgs e)
        {
            if (e.Type == DomainEventType.AvailableDevicesChanged)
            {
                RaisePropertyChanged(() => VideoCaptureDevices);
                RaisePropertyChanged(() => AudioCaptureDevices);
                RaisePropertyChanged(() => AudioPlaybackDevices);
            }
            else if (e.Type == DomainEventType.LocalPtzCapabilityChanged)
            {
                RaisePropertyChanged(() => LocalPtzEnabled);
                // The command's CanExecute reads LocalPtzEnabled, so the view must be told to
                // evaluate it again.
                SendLocalCameraCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region General

        public bool StartupOnLogin { get; set; }

        public bool ClosingMinimizesInstead { get; set; }

        public bool LoginAutomatically { get; set; }

        public bool CollectUsageData { get; set; }

        public bool RemotePresentationInSeparateWindow { get; set; }

        public bool SuppressVideoDriverWarning { get; set; }

        #endregion

        #region IOkCancel Members

        public void Ok()
        {
            // Writes into the repository's settings object itself; nothing is stored until Save
            // below.
            var settings = settingsRepository.Settings;
            settings.ProxySettings = proxySettings;
            settings.WebProxyHost = WebProxyHost;
            settings.WebProxyPort = WebProxyPort;
            settings.WebProxyUserName = WebProxyUserName;
            settings.WebProxyPassword = WebProxyPassword;
            settings.StartupOnLogin = StartupOnLogin;
            settings.ClosingMinimizesInstead = ClosingMinimizesInstead;
            settings.LoginAutomatically = LoginAutomatically;
            settings.CollectUsageData = CollectUsageData;
            settings.RemotePresentationInSeparateWindow = RemotePresentationInSeparateWindow;
            settings.SuppressVideoDriverWarning = SuppressVideoDriverWarning;

            // Only a changed device is switched, so an unchanged one is not restarted.
            if (videoCaptureDeviceId != DeviceId(deviceRepository.VideoCaptureDevice, null) && videoCaptureDeviceId != null)
            {
                deviceRepository.SetVideoCaptureDevice(videoCaptureDeviceId);
            }
            if (audioCaptureDeviceId != DeviceId(deviceRepository.AudioCaptureDevice, null) && audioCaptureDeviceId != null)
            {
                deviceRepository.SetAudioCaptureDevice(audioCaptureDeviceId);
            }
            if (audioPlaybackDeviceId != DeviceId(deviceRepository.AudioPlaybackDevice, null) && audioPlaybackDeviceId != null)
            {
                deviceRepository.SetAudioPlaybackDevice(audioPlaybackDeviceId);
            }
            // The volume is applied without a change check every time Ok runs.
            deviceRepository.AudioCaptureVolume = audioCaptureVolume;
            // The pending ids are stored even when null or when the switch was skipped, so the
            // saved ids always match the dialog's choices.
            settings.VideoCaptureDeviceId = videoCaptureDeviceId;
            settings.AudioCaptureDeviceId = audioCaptureDeviceId;
            settings.AudioPlaybackDeviceId = audioPlaybackDeviceId;
            settings.AudioCaptureDeviceVolume = audioCaptureVolume;

            // The engine is told only when the value differs from its own.
            diagnosticService.CollectUsageData = CollectUsageData;

            // Save comes last so that it stores every value set above.
            settingsRepository.Save();
        }

        public void Cancel()
        {
            // Nothing was applied yet.
        }

        #endregion
    }
}
