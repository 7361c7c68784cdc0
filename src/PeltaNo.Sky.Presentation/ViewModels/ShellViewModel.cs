/*
 * Sits between the domain events and the window: it listens on the default messenger for sign-in,
 * call, video and presentation events and answers each with IShell calls, sounds and dialogs. It
 * keeps the state the events alone do not carry: whether a call connected, whether and where a
 * remote presentation shows, whether the automatic sign-in or update check already ran, and the
 * missed-call count. The factory makes the child view models in the constructor, and Cleanup hands
 * them back. The end-call view model is made per connected call and released before the next.
 */
namespace PeltaNo.Sky.Presentation.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Input;
    using Domain.Entities;
    using Domain.Services;
    using Domain.ValueTypes;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Messaging;
    using Controllers;
    using Factories;
    using Services;
    using Utility;

    /// <summary>
    /// DataContext of the Shell: holds the view models of the Shell's child views and turns the
    /// sign-in and call events into IShell calls.
    /// </summary>
    public class ShellViewModel : ViewModelBase
    {
        private readonly IViewModelFactory _viewModelFactory;
        private readonly IShell _shell;
        private readonly ICallManager _callManager;
        private readonly ILogin _login;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IViewService _viewService;
        private readonly SoftwareUpdateController _softwareUpdateController;
        private readonly ISoundPlayer _soundPlayer;
        private readonly Settings _settings;
        /// <summary>
        /// Made for each connected call in Disconnected; null while no end-call notification is
        /// held.
        /// </summary>
        private EndCallNotificationViewModel _endCallNotificationViewModel;
        private string _remoteName;
        /// <summary>
        /// True between Authenticated and NotAuthenticated; CallQueued places a call only while it
        /// is set, and NotAuthenticated stops video capture only if it was set.
        /// </summary>
        private bool _authenticated;
        /// <summary>
        /// This flag and _updateChecked are set once and never cleared, so the automatic sign-in
        /// and the update check each run at most once per instance.
        /// </summary>
        private bool _automaticLoginTried;
        private bool _updateChecked;
        /// <summary>
        /// Set on Connected and cleared in Disconnected, which uses it to choose between the
        /// end-call notification and a failure message.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Whether a remote presentation is showing and, when it is, whether it is in its own
        /// window rather than docked.
        /// </summary>
        private bool _remotePresenting;
        private bool _remotePresentationInWindow;
        /// <summary>
        /// Grows by one per MissedCall and returns to zero whenever Authenticated or
        /// NotAuthenticated runs.
        /// </summary>
        private int _missedCallCount;

        public ShellViewModel(IViewModelFactory viewModelFactory, IShell shell, ICallManager callManager, ILogin login,
            IDeviceRepository deviceRepository, IViewService viewService, ISettingsRepository settingsRepository,
            SoftwareUpdateController softwareUpdateController, ISoundPlayer soundPlayer)
        {
            if (viewModelFactory == null)
            {
                throw new ArgumentNullException("viewModelFactory");
            }

            if (shell == null)
            {
                throw new ArgumentNullException("shell");
            }

            if (callManager == null)
            {
                throw new ArgumentNullException("callManager");
            }

            if (login == null)
            {
                throw new ArgumentNullException("login");
            }

            if (deviceRepository == null)
            {
                throw new ArgumentNullException("deviceRepository");
            }

            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }

            if (settingsRepository == null)
            {
                throw new ArgumentNullException("settingsRepository");
            }

            if (softwareUpdateController == null)
            {
                throw new ArgumentNullException("softwareUpdateController");
            }

            _viewModelFactory = viewModelFactory;
            _shell = shell;
            _callManager = callManager;
            _login = login;
            _deviceRepository = deviceRepository;
            _viewService = viewService;
            // Holds the settings object itself, so the presentation window choices written below
            // change it directly; this class never saves it.
            _settings = settingsRepository.Settings;
            _softwareUpdateController = softwareUpdateController;
            _soundPlayer = soundPlayer;

            // The Shell's child views bind to these; only the end-call view model is made per call.
            LoginViewModel = _viewModelFactory.Create<LoginViewModel>();
            MainMenuViewModel = _viewModelFactory.Create<MainMenuViewModel>();
            SkyMenuViewModel = _viewModelFactory.Create<SkyMenuViewModel>();
            ConferenceViewModel = _viewModelFactory.Create<ConferenceViewModel>();

            // Three registrations on the default messenger: domain events, plain string
            // notifications, and position messages from the presentation window.
            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
            Messenger.Default.Register<string>(this, ProcessNotificationMessage);
            Messenger.Default.Register<NotificationMessage<WindowPosition>>(this, RemotePresentationWindowClosed);

            // The commands have no CanExecute test, so the buttons that bind to them are always
            // enabled.
            AnswerCallCommand = new RelayCommand(AnswerCall);
            IgnoreCallCommand = new RelayCommand(IgnoreCall);
            CancelCallCommand = new RelayCommand(CancelCall);
            ToggleRemotePresentationWindowCommand = new RelayCommand(ToggleRemotePresentationWindow);
        }

        /// <summary>
        /// Gives back what the constructor and Disconnected took from the factory: the end-call
        /// view model first, then the four child view models in reverse order of creation.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            ReleaseEndCallNotificationViewModel();
            _viewModelFactory.Release(ConferenceViewModel);
            _viewModelFactory.Release(SkyMenuViewModel);
            _viewModelFactory.Release(MainMenuViewModel);
            _viewModelFactory.Release(LoginViewModel);
        }

        public LoginViewModel LoginViewModel { get; private set; }

        public MainMenuViewModel MainMenuViewModel { get; private set; }

        public SkyMenuViewModel SkyMenuViewModel { get; private set; }

        public ConferenceViewModel ConferenceViewModel { get; private set; }

        /// <summary>
        /// The setter always raises the change, including when the value is set to null on release,
        /// so the view drops its notification.
        /// </summary>
        public EndCallNotificationViewModel EndCallNotificationViewModel
        {
            get
            {
                return _endCallNotificationViewModel;
            }
            private set
            {
                _endCallNotificationViewModel = value;
                RaisePropertyChanged(() => EndCallNotificationViewModel);
            }
        }

        /// <summary>
        /// The main menu's key bindings, which App adds to the Shell.
        /// </summary>
        public List<InputBinding> InputBindings
        {
            get
            {
                return MainMenuViewModel.InputBindings;
            }
        }

        public RelayCommand AnswerCallCommand { get; private set; }

        public RelayCommand IgnoreCallCommand { get; private set; }

        public RelayCommand CancelCallCommand { get; private set; }

        public RelayCommand ToggleRemotePresentationWindowCommand { get; private set; }

        /// <summary>
        /// The other party of the incoming or outgoing call that the Shell's call dialogs show.
        /// </summary>
        public string RemoteName
        {
            get
            {
                return _remoteName;
            }
            private set
            {
                _remoteName = value;
                RaisePropertyChanged(() => RemoteName);
            }
        }

        /// <summary>
        /// Only answers; the ring is stopped when Connected arrives.
        /// </summary>
        private void AnswerCall()
        {
            _callManager.AnswerCall();
        }

        /// <summary>
        /// The ring started on LineRinging is stopped here, along with the dialog.
        /// </summary>
        private void IgnoreCall()
        {
            _soundPlayer.Stop();
            _shell.HideIncomingCallDialog();
            _callManager.Ignore();
        }

        private void CancelCall()
        {
            _shell.HideOutgoingCallDialog();
            _callManager.DropCall();
        }

        /// <summary>
        /// Each case casts e.Data to the type its event carries, so a payload of another type
        /// throws InvalidCastException. Event types not listed are ignored.
        /// </summary>
        private void DomainEvent(DomainEventArgs e)
        {
            switch (e.Type)
            {
                case DomainEventType.AuthenticationStateChanged:
                    AuthenticationStateChanged((AuthenticationState) e.Data);
                    break;

                case DomainEventType.LicenseError:
                case DomainEventType.DisplayAlert:
                    // Both kinds carry the message text as their data and show it through the view
                    // service's Error.
                    _viewService.Error(this, (string) e.Data);
                    break;

                // A dial link that arrives while signed in is placed at once.
                case DomainEventType.CallQueued:
                    // While signed out the call stays queued; Authenticated places it with
                    // MakeQueuedCall after sign-in.
                    if (_authenticated)
                    {
                        _callManager.MakeQueuedCall();
                    }
                    break;

                case DomainEventType.LineRinging:
                    // Do not disturb turns away calls that arrive during a call.
                    if (_callManager.DoNotDisturb && _callManager.InCall)
                    {
                        _callManager.Ignore();
                        break;
                    }
                    // The caller is known once the engine reports the incoming conference.
                    var participant = _callManager.GetFirstIncomingParticipant();
                    // Before an incoming participant is known, the call manager's NewRemoteName is
                    // shown instead.
                    RemoteName = participant != null ? participant.DisplayName : _callManager.NewRemoteName;
                    _shell.ShowIncomingCallDialog(RemoteName);
                    // The ring started here is ended by Stop in IgnoreCall, Connected or
                    // Disconnected.
                    _soundPlayer.Play(Sound.Ringing, true);
                    break;

                case DomainEventType.Dialtone:
                case DomainEventType.RemoteRinging:
                    RemoteName = _callManager.NewRemoteName;
                    _shell.ShowOutgoingCallDialog();
                    // Dialtone plays the dial tone; RemoteRinging plays the same ring sound as an
                    // incoming call.
                    _soundPlayer.Play(e.Type == DomainEventType.Dialtone ? Sound.Dialtone : Sound.Ringing, true);
                    break;

                case DomainEventType.Connected:
                    // Marks the call as connected so that its later Disconnected shows the
                    // end-call notification; any end-call notification still showing from the last
                    // call is hidden.
                    _connected = true;
                    _soundPlayer.Stop();
                    _shell.HideEndCallNotification();
                    _shell.Connected();
                    break;

                case DomainEventType.Disconnected:
                    Disconnected((LineDisconnectedData) e.Data);
                    break;

                case DomainEventType.ReceivingRemoteVideo:
                    if ((bool) e.Data)
                    {
                        _shell.StartRemoteVideo();
                    }
                    else
                    {
                        _shell.StopRemoteVideo();
                    }
                    break;

                case DomainEventType.PresentationStateChanged:
                    RemotePresentationChanged((PresentationState) e.Data);
                    break;

                case DomainEventType.VideoMuted:
                    // Only the two user-controlled states flip, and NoCameraAvailable and
                    // UserNotLoggedin stay as they are. Example: state On with data true gives
                    // TurnedOffByUser.
                    if (_shell.LocalCameraState == LocalCameraState.On || _shell.LocalCameraState == LocalCameraState.TurnedOffByUser)
                    {
                        _shell.LocalCameraState = (bool) e.Data ? LocalCameraState.TurnedOffByUser : LocalCameraState.On;
                    }
                    break;

                case DomainEventType.MissedCall:
                    // The count adds up, so the tray shows the total since the last reset, for
                    // example 3 after three missed calls.
                    _missedCallCount++;
                    _shell.ShowMissedCallBalloon(((Recent) e.Data).Name);
                    _shell.ShowMissedCallsInTray(_missedCallCount);
                    break;
            }
        }

        /// <summary>
        /// Maps each sign-in state to the shell's signed-in or signed-out view; states not listed
        /// change nothing.
        /// </summary>
        private void AuthenticationStateChanged(AuthenticationState state)
        {
            switch (state)
            {
                case AuthenticationState.Authenticated:
                    Authenticated();
                    break;

                // Ready for a sign-in: the first time, at start, it signs in on its own when the
                // settings say so.
                case AuthenticationState.NotAuthenticated:
                    NotAuthenticated();
                    // The flag is set before the attempt, so a failure that leads back here during
                    // the attempt does not try again.
                    if (!_automaticLoginTried)
                    {
                        _automaticLoginTried = true;
                        LoginViewModel.LoginAutomaticallyIfPossible();
                    }
                    break;

                case AuthenticationState.LicenseError:
                case AuthenticationState.LoginFailed:
                    // A failed sign-in or a license error returns to the signed-out view with no
                    // further automatic attempt.
                    NotAuthenticated();
                    break;

                // The connection to the service is lost.
                case AuthenticationState.Offline:
                    _shell.SetOffline();
                    break;
            }
        }

        /// <summary>
        /// Shows the side menu (none for guests) with local video, then places the call queued by a
        /// dial link or by the guest sign-in. Without a call, the first sign-in checks for updates.
        /// </summary>
        private void Authenticated()
        {
            _authenticated = true;
            // A non-null GuestName marks a guest sign-in.
            var guest = _login.GuestName != null;
            _shell.Authenticated(guest, false);
            ResetMissedCalls();

            // Video sources are registered and local video started before the camera state is
            // chosen.
            _shell.RegisterVideoSources();
            _shell.StartLocalVideo();
            // With no camera, capture is not started and the camera state says so; otherwise
            // capture starts and the state is On.
            if (_deviceRepository.NoCameraAvailable)
            {
                _shell.LocalCameraState = LocalCameraState.NoCameraAvailable;
            }
            else
            {
                _deviceRepository.StartCapturingLocalVideo();
                _shell.LocalCameraState = LocalCameraState.On;
            }

            // The guest's call is queued here and placed on CallQueued.
            if (guest)
            {
                _callManager.QueueCall(_settings.GuestDialString, true);
            }
            else if (!_callManager.MakeQueuedCall() && !_updateChecked && _login.CurrentUser.CanCheckForUpdates)
            {
                _updateChecked = true;
                _softwareUpdateController.CheckForUpdates(this, false);
            }
        }

        private void NotAuthenticated()
        {
            // Capture is stopped only when leaving the signed-in state, since only Authenticated
            // starts it; repeated sign-out events still reach the shell calls each time.
            if (_authenticated)
            {
                _authenticated = false;
                _deviceRepository.StopCapturingLocalVideo();
            }
            _shell.NotAuthenticated();
            // The camera state shows signed-out until Authenticated sets it again.
            _shell.LocalCameraState = LocalCameraState.UserNotLoggedin;
            ResetMissedCalls();
        }

        /// <summary>
        /// A connected call gives way to the end-call notification. A call that could not be
        /// placed tells why (busy, unanswered, unreachable).
        /// </summary>
        private void Disconnected(LineDisconnectedData data)
        {
            // The sound and both call dialogs are cleared on every disconnect, connected or not.
            _soundPlayer.Stop();
            _shell.HideIncomingCallDialog();
            _shell.HideOutgoingCallDialog();
            if (_connected)
            {
                _connected = false;
                // A presentation that is still running is stopped first, so its window position is
                // saved.
                if (_remotePresenting)
                {
                    StopRemotePresentation();
                }
                _shell.StopRemoteVideo();
                _shell.Disconnected();
                // The notification from the previous call is released first, so the factory gets
                // back each one it made.
                ReleaseEndCallNotificationViewModel();
                EndCallNotificationViewModel = _viewModelFactory.Create<EndCallNotificationViewModel>();
                _shell.ShowEndCallNotification();
            }
            else if (data != null && data.Message != null)
            {
                _soundPlayer.Play(Sound.Busy, false);
                _viewService.Information(this, data.Message);
            }
        }

        /// <summary>
        /// A remote presentation opens docked, or in its own window where the settings keep it; the
        /// Shell has that window in video calls only.
        /// </summary>
        private void RemotePresentationChanged(PresentationState state)
        {
            // Only a change of state acts; for example, a second Receiving while already
            // presenting returns at once.
            var receiving = state == PresentationState.Receiving;
            if (receiving == _remotePresenting)
            {
                return;
            }
            if (!receiving)
            {
                // Stopping goes through StopRemotePresentation, so the window position is saved
                // whether the presentation was docked or in its window.
                StopRemotePresentation();
                return;
            }
            _remotePresenting = true;
            // Docked or window is chosen once, when the presentation starts; after that only the
            // toggle or closing the window changes it.
            _remotePresentationInWindow = _settings.RemotePresentationInSeparateWindow && _callManager.CallType == CallType.Video;
            if (_remotePresentationInWindow)
            {
                _shell.StartRemotePresentationInWindow(new WindowPosition(_settings.RemotePresentationWindowRect));
            }
            else
            {
                _shell.StartRemotePresentation();
            }
        }

        private void StopRemotePresentation()
        {
            _remotePresenting = false;
            // The shell returns the window position; null leaves the saved rectangle as it was.
            SaveRemotePresentationWindowPosition(_shell.StopRemotePresentation());
        }

        private void ToggleRemotePresentationWindow()
        {
            // Toggling is ignored when no presentation is showing or outside a video call, the
            // same rule used when the presentation opens.
            if (!_remotePresenting || _callManager.CallType != CallType.Video)
            {
                return;
            }
            _remotePresentationInWindow = !_remotePresentationInWindow;
            // The choice is written to the settings, so the next presentation opens the same way.
            _settings.RemotePresentationInSeparateWindow = _remotePresentationInWindow;
            if (_remotePresentationInWindow)
            {
                _shell.MoveRemotePresentationToWindow(new WindowPosition(_settings.RemotePresentationWindowRect));
            }
            else
            {
                SaveRemotePresentationWindowPosition(_shell.RestoreRemotePresentation(true));
            }
        }

        /// <summary>
        /// The user closed the presentation window: the presentation docks again.
        /// </summary>
        private void RemotePresentationWindowClosed(NotificationMessage<WindowPosition> msg)
        {
            // Other NotificationMessage<WindowPosition> messages also arrive here and are ignored.
            if (msg.Notification != "RemotePresentationWindowClosed")
            {
                return;
            }
            SaveRemotePresentationWindowPosition(msg.Content);
            _remotePresentationInWindow = false;
            _settings.RemotePresentationInSeparateWindow = false;
            // Unlike the toggle, the position is saved from the message, not from what the shell
            // returns.
            _shell.RestoreRemotePresentation(false);
        }

        private void SaveRemotePresentationWindowPosition(WindowPosition windowPosition)
        {
            // A null position keeps the last saved rectangle.
            if (windowPosition != null)
            {
                _settings.RemotePresentationWindowRect = windowPosition.Rect;
            }
        }

        private void ResetMissedCalls()
        {
            _missedCallCount = 0;
            _shell.ResetTrayIcon();
        }

        private void ReleaseEndCallNotificationViewModel()
        {
            // Does nothing when none is held, so Cleanup, Disconnected and the message can all
            // call it.
            if (_endCallNotificationViewModel != null)
            {
                _viewModelFactory.Release(_endCallNotificationViewModel);
                EndCallNotificationViewModel = null;
            }
        }

        private void ProcessNotificationMessage(string msg)
        {
            // Unknown strings are ignored.
            switch (msg)
            {
                case "CloseCallFeedback":
                    _shell.HideEndCallNotification();
                    break;

                // Sent once the notification has slid out, and when the Shell closes.
                case "DestroyCallFeedbackViewModel":
                    ReleaseEndCallNotificationViewModel();
                    break;

                // A window hidden in the tray does not stay full screen.
                case "CloseToTray":
                    MainMenuViewModel.SetFullScreen(false);
                    break;

                // The Shell reports these only while the local camera is on.
                case "OsIsGoingToSleep":
                    _deviceRepository.StopCapturingLocalVideo();
                    break;

                // Restarts the capture that was stopped for sleep.
                case "OsIsWakingUp":
                    _deviceRepository.StartCapturingLocalVideo();
                    break;
            }
        }
    }
}
