/*
 * Runs the update dialog through a set of button states. It starts by offering the update (Remind
 * me later, Update now) and moves to downloading (progress bar, Cancel download). From there it
 * ends in ready to install (Cancel update, Install) or in failed (Cancel update only). UpdateNow
 * starts the download through ISoftwareUpdate; progress, completion and failure come back as
 * domain events over Messenger.Default. The completion event supplies the installer path that
 * InstallUpdate later opens through the shell. Failures are logged or reported through
 * IViewService.Error, and every visibility flag and message raises a notice only when its value
 * changes.
 */
using System;
using System.Diagnostics;
using System.Text;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Utility;
using NLog;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    public class SoftwareUpdateViewModel : ViewModelBase
    {
        /// <summary>
        /// The logger is named after the class's short name.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger(typeof(SoftwareUpdateViewModel).Name);
        private readonly ISoftwareUpdate _softwareUpdate;
        private readonly IViewService _viewService;

        private double _currentProgressValue;
        /// <summary>
        /// Set only in DownloadCompleted, at the same moment the Install button becomes visible.
        /// </summary>
        private string _installerFilePath;
        private string _userMessage;

        /// <summary>
        /// All visibility flags start false; the constructor turns on only Remind me later and
        /// Update now.
        /// </summary>
        private bool _remindMeLaterIsVisible;
        private bool _updateNowIsVisible;
        private bool _progressBarIsVisible;
        private bool _cancelUpdateIsVisible;
        private bool _cancelDownloadIsVisible;
        private bool _installUpdateIsVisible;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="softwareUpdate">Exposes the Domain Layer's Software Upgrade mechanism</param>
        /// <param name="viewService">Exposes the View Layer's mechanism for invoking an alert</param>
        /// <exception cref="System.ArgumentNullException">Thrown is softwareUpdate or viewService is Null</exception>
        public SoftwareUpdateViewModel(ISoftwareUpdate softwareUpdate, IViewService viewService)
        {
            if (softwareUpdate == null)
            {
                throw new ArgumentNullException("softwareUpdate");
            }

            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }

            _softwareUpdate = softwareUpdate;
            _viewService = viewService;

            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);

            // The localized format gets the running assembly version and the offered version as
            // its arguments.
            UserMessage = TextResolver.Get("UpdateFromVersion", CurrentVersion, softwareUpdate.NewVersion);

            RemindMeLaterIsVisible = true;
            UpdateNowIsVisible = true;

            InitCommands();
        }

        /// <summary>
        /// RelayCommand to initiate UpdateNow
        /// </summary>
        public RelayCommand UpdateNowCommand { get; private set; }

        /// <summary>
        /// RelayCommand to cancel the current download action
        /// </summary>
        public RelayCommand CancelDownloadCommand { get; private set; }

        /// <summary>
        /// RelayCommand to initiate InstallUpdate
        /// </summary>
        public RelayCommand InstallUpdateCommand { get; private set; }

        /// <summary>
        /// None of the commands has a CanExecute, so only the buttons' visibility limits when each
        /// can be used.
        /// </summary>
        private void InitCommands()
        {
            UpdateNowCommand = new RelayCommand(UpdateNow);
            CancelDownloadCommand = new RelayCommand(CancelDownload);
            InstallUpdateCommand = new RelayCommand(InstallUpdate);
        }

        private void UpdateNow()
        {
            // The dialog switches to the downloading layout before StartDownload is called.
            UserMessage = TextResolver.Get("Download", _softwareUpdate.NewVersion);

            RemindMeLaterIsVisible = false;
            UpdateNowIsVisible = false;
            ProgressBarIsVisible = true;
            CancelDownloadIsVisible = true;

            _softwareUpdate.StartDownload();
        }

        private void CancelDownload()
        {
            // This only forwards the request and changes no visibility flags itself.
            _softwareUpdate.CancelDownload();
        }

        private void InstallUpdate()
        {
            try
            {
                // With UseShellExecute the path is opened through its associated shell handler
                // rather than started directly as an executable.
                Process.Start(new ProcessStartInfo(_installerFilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // On failure the dialog shows the localized InstallerError text, a blank line and
                // the exception message, then returns with InstallerStarted still false.
                _logger.Error(ex, "InstallUpdate() failed with exception:");
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("InstallerError"));
                sb.AppendLine();
                sb.Append(ex.Message);
                _viewService.Error(this, sb.ToString());
                return;
            }
            // Reached only when Process.Start did not throw. The property raises no change notice.
            InstallerStarted = true;
        }

        private void DomainEvent(DomainEventArgs e)
        {
            // Casts follow the event type: completion Data must be a string, and progress Data a
            // boxed int. Unboxing any other type, such as a boxed double, throws
            // InvalidCastException.
            if (e.Type == DomainEventType.SoftwareUpdateDownloadCompleted)
            {
                DownloadCompleted((string)e.Data);
            }
            else if (e.Type == DomainEventType.SoftwareUpdateDownloadFailed)
            {
                DownloadFailed();
            }
            else if (e.Type == DomainEventType.SoftwareUpdateDownloadProgress)
            {
                // The int widens to double, so for example 42 becomes 42.0.
                CurrentProgressValue = (int)e.Data;
            }
        }

        private void DownloadCompleted(string path)
        {
            UserMessage = TextResolver.Get("ReadyToInstall", _softwareUpdate.NewVersion);

            // Download controls are hidden and both Cancel update and Install are shown.
            ProgressBarIsVisible = false;
            CancelDownloadIsVisible = false;

            CancelUpdateIsVisible = true;
            InstallUpdateIsVisible = true;

            _installerFilePath = path;
        }

        /// <summary>
        /// Unlike completion, this path leaves Install hidden, so Cancel update is the only action
        /// left.
        /// </summary>
        private void DownloadFailed()
        {
            UserMessage = TextResolver.Get("DownloadFailed");

            ProgressBarIsVisible = false;
            CancelDownloadIsVisible = false;
            CancelUpdateIsVisible = true;

            // The error text is the localized DownloadError line followed by an empty line; no
            // exception detail is added.
            var sb = new StringBuilder();
            sb.AppendLine(TextResolver.Get("DownloadError"));
            sb.AppendLine();
            _viewService.Error(this, sb.ToString());
        }

        /// <summary>
        /// Sets and gets user message property
        /// </summary>
        public string UserMessage
        {
            get
            {
                return _userMessage;
            }
            // The setter is private, so only this class changes the message.
            private set
            {
                if (_userMessage == value)
                {
                    return;
                }

                _userMessage = value;
                RaisePropertyChanged(() => UserMessage);
            }
        }

        /// <summary>
        /// Sets and gets the visible state of the Remind Me Later Button
        /// </summary>
        public bool RemindMeLaterIsVisible
        {
            get
            {
                return _remindMeLaterIsVisible;
            }
            // This setter is public, so bound views or other code can also toggle the button, with
            // the same no-change guard.
            set
            {
                if (_remindMeLaterIsVisible == value)
                {
                    return;
                }

                _remindMeLaterIsVisible = value;
                RaisePropertyChanged(() => RemindMeLaterIsVisible);
            }
        }

        /// <summary>
        /// Sets and gets the visible state of UpdateNow Button
        /// </summary>
        public bool UpdateNowIsVisible
        {
            get
            {
                return _updateNowIsVisible;
            }
            set
            {
                if (_updateNowIsVisible == value)
                {
                    return;
                }

                _updateNowIsVisible = value;
                RaisePropertyChanged(() => UpdateNowIsVisible);
            }
        }

        /// <summary>
        /// Sets and gets the visible state of Progress Bar
        /// </summary>
        public bool ProgressBarIsVisible
        {
            get
            {
                return _progressBarIsVisible;
            }
            set
            {
                if (_progressBarIsVisible == value)
                {
                    return;
                }

                _progressBarIsVisible = value;
                RaisePropertyChanged(() => ProgressBarIsVisible);
            }
        }

        /// <summary>
        /// Sets and gets the visible state of Cancel Update
        /// </summary>
        public bool CancelUpdateIsVisible
        {
            get
            {
                return _cancelUpdateIsVisible;
            }
            // Shown in both end states, after a completed download and after a failed one.
            set
            {
                if (_cancelUpdateIsVisible == value)
                {
                    return;
                }

                _cancelUpdateIsVisible = value;
                RaisePropertyChanged(() => CancelUpdateIsVisible);
            }
        }

        /// <summary>
        /// Sets and gets the visible state of Cancel Download
        /// </summary>
        public bool CancelDownloadIsVisible
        {
            get
            {
                return _cancelDownloadIsVisible;
            }
            set
            {
                if (_cancelDownloadIsVisible == value)
                {
                    return;
                }

                _cancelDownloadIsVisible = value;
                RaisePropertyChanged(() => CancelDownloadIsVisible);
            }
        }

        /// <summary>
        /// Sets and gets the visible state of Install Update Button
        /// </summary>
        public bool InstallUpdateIsVisible
        {
            get
            {
                return _installUpdateIsVisible;
            }
            set
            {
                if (_installUpdateIsVisible == value)
                {
                    return;
                }

                _installUpdateIsVisible = value;
                RaisePropertyChanged(() => InstallUpdateIsVisible);
            }
        }

        /// <summary>
        /// Sets and gets the currents version property
        /// </summary>
        public static string CurrentVersion
        {
            // The value is read from AssemblyMetadata on every access; despite its summary, there
            // is no setter.
            get
            {
                return AssemblyMetadata.Version;
            }
        }

        /// <summary>
        /// Sets and gets the current progress value property
        /// </summary>
        public double CurrentProgressValue
        {
            get
            {
                return _currentProgressValue;
            }
            set
            {
                // The exact double comparison means a repeated progress value raises no notice.
                if (_currentProgressValue == value)
                {
                    return;
                }

                _currentProgressValue = value;
                RaisePropertyChanged(() => CurrentProgressValue);
            }
        }

        /// <summary>
        /// Sets or gets the installer started Property
        /// </summary>
        public bool InstallerStarted { get; private set; }         
    }
}
