/*
 * Backs the main menu and its hotkeys with RelayCommands whose execute and can-execute delegates
 * read and change call state through callManager, user data through login, and stored settings
 * through settingsRepository. Dialogs follow one pattern: create the view model from the factory,
 * show it, then release it. URL items open through the shell, and log items merge two files into a
 * temporary file for Notepad. The default Messenger delivers DomainEventArgs and string
 * notifications, which re-raise property changes or CanExecuteChanged so the menu re-reads this
 * state. Full-screen state is announced as messenger strings, and the mini caller flag is pushed
 * into shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Controllers;
using PeltaNo.Sky.Presentation.Factories;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// Holds no call or user state of its own beyond three view flags; every other menu value is
    /// read through from callManager or login each time it is asked for.
    /// </summary>
    public class MainMenuViewModel : ViewModelBase
    {
        /// <summary>
        /// Folder in which the current and previous log pairs are looked up by file name.
        /// </summary>
        private readonly string logFolder;
        private readonly IViewModelFactory viewModelFactory;
        private readonly ICallManager callManager;
        private readonly IViewService viewService;
        private readonly IShell shell;
        private readonly ILogin login;
        private readonly ISettingsRepository settingsRepository;
        private readonly ICallableRepository callableRepository;
        private readonly SoftwareUpdateController _softwareUpdateController;
        /// <summary>
        /// Changed only through SetFullScreen, which also announces the change and refreshes the
        /// text and icon.
        /// </summary>
        private bool isFullScreen;
        /// <summary>
        /// Kept in step with shell.IsMiniCallViewEnabled: the setter pushes this value into shell,
        /// and the "MiniCallViewEnabledChanged" message pulls shell's value back in.
        /// </summary>
        private bool isMiniCallerViewEnabled;
        /// <summary>
        /// Starts false. Authentication hides it and each CurrentUserChanged event sets it again
        /// from the user.
        /// </summary>
        private bool checkForUpdatesVisible;

        public MainMenuViewModel(string logFolder, IViewModelFactory viewModelFactory, ICallManager callManager, IViewService viewService, ILogin login, ISettingsRepository settingsRepository, IShell shell, ICallableRepository callableRepository, SoftwareUpdateController softwareUpdateController)
        {
            // IsNullOrEmpty rejects an empty string as well as null, so both raise
            // ArgumentException rather than ArgumentNullException.
            if (string.IsNullOrEmpty(logFolder))
            {
                throw new ArgumentException("logFolder");
            }

            if (viewModelFactory == null)
            {
                throw new ArgumentNullException("viewModelFactory");
            }

            if (callManager == null)
            {
                throw new ArgumentNullException("callManager");
            }

            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }

            if (login == null)
            {
                throw new ArgumentNullException("login");
            }

            if (settingsRepository == null)
            {
                throw new ArgumentNullException("settingsRepository");
            }

            if (shell == null)
            {
                throw new ArgumentNullException("shell");
            }

            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }

            if (softwareUpdateController == null)
            {
                throw new ArgumentNullException("softwareUpdateController");
            }

            this.logFolder = logFolder;
            this.viewModelFactory = viewModelFactory;
            this.callManager = callManager;
            this.viewService = viewService;
            this.login = login;
            this.settingsRepository = settingsRepository;
            this.shell = shell;
            this.callableRepository = callableRepository;
            _softwareUpdateController = softwareUpdateController;

            // The field starts false, so this assignment passes the setter's equality guard,
            // raises the property change and sets shell.IsMiniCallViewEnabled to true.
            IsMiniCallerViewEnabled = true;

            // Each string sent on the default messenger reaches ProcessNotificationMessage,
            // including "EnterFullScreen" and "ExitFullScreen" from SetFullScreen. Those match
            // neither check there and are ignored.
            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
            Messenger.Default.Register<string>(this, ProcessNotificationMessage);

            // Both handlers refresh EndCallCommand and TestCallCommand, which exist only once this
            // call has created them.
            InitCommands();
        }

        //Main menu commands
        public RelayCommand QuitCommand { get; private set; }
        public RelayCommand PreferencesCommand { get; private set; }
        public RelayCommand ToggleFullScreenCommand { get; private set; }
        public RelayCommand ToggleMiniCallerViewCommand { get; private set; }
        public RelayCommand MyInfoCommand { get; private set; }
        public RelayCommand ChangePasswordCommand { get; private set; }
        public RelayCommand ViewRecordingsCommand { get; private set; }
        public RelayCommand ClearRecentsCommand { get; private set; }
        public RelayCommand ManageCommand { get; private set; }
        public RelayCommand LogoutCommand { get; private set; }
        public RelayCommand DialNumberCommand { get; private set; }
        public RelayCommand AnswerCallCommand { get; private set; }
        public RelayCommand EndCallCommand { get; private set; }
        public RelayCommand MuteMicrophoneCommand { get; private set; }
        public RelayCommand MuteVideoCommand { get; private set; }
        public RelayCommand RecordCommand { get; private set; }
        public RelayCommand PresentDesktopVideoCommand { get; private set; }
        public RelayCommand ToggleDoNotDisturbCommand { get; private set; }
        public RelayCommand TestCallCommand { get; private set; }
        public RelayCommand AboutCommand { get; private set; }
        public RelayCommand CheckForUpdatesCommand { get; private set; }
        public RelayCommand ViewHelpCommand { get; private set; }
        public RelayCommand ViewReleaseNotesCommand { get; private set; }
        public RelayCommand ViewLegalNoticesCommand { get; private set; }
        public RelayCommand StartCoronerCommand { get; private set; }
        public RelayCommand ShowCurrentLogCommand { get; private set; }
        public RelayCommand ShowPreviousLogCommand { get; private set; }
        public RelayCommand ShowCurrentSeldetixLogCommand { get; private set; }
        public RelayCommand ShowPreviousSeldetixLogCommand { get; private set; }
        public RelayCommand ShowDiagnosticConsoleCommand { get; private set; }
        public RelayCommand ShowCallStatisticsCommand { get; private set; }

        /// <summary>
        /// Commands built without a can-execute delegate are always enabled. The others are
        /// re-queried by WPF through the CommandWpf RelayCommand's CommandManager hookup, and
        /// DomainEvent also re-raises two of them explicitly.
        /// </summary>
        private void InitCommands()
        {
            //for buttons
            QuitCommand = new RelayCommand(Quit);
            PreferencesCommand = new RelayCommand(Preferences);
            ToggleFullScreenCommand = new RelayCommand(ToggleFullScreen);
            ToggleMiniCallerViewCommand = new RelayCommand(ToggleMiniCallerView);
            MyInfoCommand = new RelayCommand(ViewMyInfo, CanViewMyInfo);
            ChangePasswordCommand = new RelayCommand(ChangePassword, CanChangePassword);
            ViewRecordingsCommand = new RelayCommand(ViewRecordings, CanViewRecordings);
            ClearRecentsCommand = new RelayCommand(ClearRecents, CanClearRecents);
            ManageCommand = new RelayCommand(Manage, CanManage);
            LogoutCommand = new RelayCommand(Logout, CanLogout);
            DialNumberCommand = new RelayCommand(DialNumber, CanDialNumber);
            AnswerCallCommand = new RelayCommand(AnswerCall, CanAnswerCall);
            EndCallCommand = new RelayCommand(EndCall, CanEndCall);
            MuteMicrophoneCommand = new RelayCommand(MuteMicrophone, CanMuteMicrophone);
            MuteVideoCommand = new RelayCommand(MuteVideo, CanMuteVideo);
            RecordCommand = new RelayCommand(ToggleRecord, CanToggleRecord);
            PresentDesktopVideoCommand = new RelayCommand(PresentDesktopVideo, CanPresentDesktopVideo);
            ToggleDoNotDisturbCommand = new RelayCommand(ToggleDoNotDisturb, CanToggleDoNotDisturb);
            TestCallCommand = new RelayCommand(TestCall, CanTestCall);
            AboutCommand = new RelayCommand(About);
            CheckForUpdatesCommand = new RelayCommand(CheckForUpdates, CanCheckForUpdates);
            ViewHelpCommand = new RelayCommand(ViewHelp, CanViewHelp);
            ViewReleaseNotesCommand = new RelayCommand(ViewReleaseNotes, CanViewReleaseNotes);
            ViewLegalNoticesCommand = new RelayCommand(ViewLegalNotices, CanViewLegalNotices);
            StartCoronerCommand = new RelayCommand(StartCoroner);
            ShowCurrentLogCommand = new RelayCommand(ShowCurrentLog, CanShowCurrentLog);
            ShowPreviousLogCommand = new RelayCommand(ShowPreviousLog, CanShowPreviousLog);
            ShowDiagnosticConsoleCommand = new RelayCommand(ShowDiagnosticConsole);
            ShowCallStatisticsCommand = new RelayCommand(ShowCallStatistics, CanShowCallStatistics);

            //for hotkeys
            InputBindings = new List<InputBinding>();
            // The list is exposed as InputBindings for the view to attach. Each binding fires the
            // same command as the menu item, so its can-execute rule applies to the hotkey too.
            InputBindings.Add(new KeyBinding(QuitCommand, Key.Q, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(ToggleFullScreenCommand, Key.F11, ModifierKeys.None));
            InputBindings.Add(new KeyBinding(LogoutCommand, Key.O, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(DialNumberCommand, Key.D, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(AnswerCallCommand, Key.A, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(EndCallCommand, Key.E, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(MuteMicrophoneCommand, Key.M, ModifierKeys.Control));
            // Differs from the Ctrl+M microphone binding only by the Alt modifier, so Ctrl+M mutes
            // audio and Ctrl+Alt+M mutes video.
            InputBindings.Add(new KeyBinding(MuteVideoCommand, Key.M, ModifierKeys.Control | ModifierKeys.Alt));
            InputBindings.Add(new KeyBinding(RecordCommand, Key.R, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(ViewHelpCommand, Key.F1, ModifierKeys.None));
        }

        #region Subscription

        /// <summary>
        /// Event types not listed in the switch are ignored. Each handled case only raises
        /// notifications or updates the update-check visibility, and never calls into callManager.
        /// </summary>
        private void DomainEvent(DomainEventArgs e)
        {
            switch (e.Type)
            {
                case DomainEventType.AuthenticationStateChanged:
                    // e.Data is cast directly to AuthenticationState, so this event must carry
                    // that enum. Only Authenticated changes anything: other states leave the
                    // update item's visibility as it was.
                    if ((AuthenticationState) e.Data == AuthenticationState.Authenticated)
                    {
                        CheckForUpdatesVisible = false;
                    }
                    break;

                // CurrentConferenceChanged refreshes only End Call. The other commands do not have their
                // CanExecute re-raised from this class.
                case DomainEventType.CurrentConferenceChanged:
                    EndCallCommand.RaiseCanExecuteChanged();
                    break;

                case DomainEventType.DoNotDisturb:
                    RaisePropertyChanged(() => DoNotDisturb);
                    break;

                case DomainEventType.MicrophoneMuted:
                    RaisePropertyChanged(() => MuteMicrophoneCommandText);
                    break;

                case DomainEventType.VideoMuted:
                    RaisePropertyChanged(() => MuteVideoCommandText);
                    break;

                case DomainEventType.CurrentUserChanged:
                    RaisePropertyChanged(() => RecordingEnabled);
                    // Overrides the hiding done on authentication. Suppose Authenticated hides the
                    // item and CurrentUserChanged then arrives for a user whose CanCheckForUpdates
                    // is true: the item shows again. The order of the two events decides the final
                    // state.
                    CheckForUpdatesVisible = login.CurrentUser.CanCheckForUpdates;
                    break;

                // Both events can change whether a test call is possible, so they share one
                // refresh; the menu item shows once the entry exists.
                case DomainEventType.TestCallEntryChanged:
                case DomainEventType.CurrentUserPropertiesChanged:
                    RaisePropertyChanged(() => TestCallEntryExists);
                    TestCallCommand.RaiseCanExecuteChanged();
                    break;

                case DomainEventType.RecordingStateChanged:
                    RaisePropertyChanged(() => RecordingCommandText);
                    break;

                case DomainEventType.CurrentCallStatisticsChanged:
                    // Re-reads TestCallEntryExists only. TestCallCommand's CanExecute is not
                    // re-raised here.
                    RaisePropertyChanged(() => TestCallEntryExists);
                    break;
            }
        }

        #endregion

        #region ToGoInToolbar

        public List<InputBinding> InputBindings { get; private set; }

        #region Fullscreen member

        /// <summary>
        /// Looks up the localized text by key each time it is read, so it shows "ExitFullScreen"
        /// while full screen and "FullScreen" otherwise.
        /// </summary>
        public string ToggleFullScreenCommandText
        {
            get { return TextResolver.Get(isFullScreen ? "ExitFullScreen" : "FullScreen"); }
        }

        public ImageSource ToggleFullScreenIcon
        {
            get { return isFullScreen ? Images.ExitFullScreen : Images.EnterFullScreen; }
        }

        public bool IsMiniCallerViewEnabled
        {
            get { return isMiniCallerViewEnabled; }
            // The setter is private. Outside changes come in through the
            // "MiniCallViewEnabledChanged" message, and user changes come through
            // ToggleMiniCallerView.
            private set
            {
                // The equality guard skips both the notification and the shell write when the
                // value is unchanged. This stops the round trip from the shell's own change
                // message from re-notifying.
                if (isMiniCallerViewEnabled == value)
                    return;

                isMiniCallerViewEnabled = value;
                RaisePropertyChanged(() => IsMiniCallerViewEnabled);

                shell.IsMiniCallViewEnabled = isMiniCallerViewEnabled;
            }
        }

        #endregion

        #region Main menu commands

        //**File
        private void Preferences()
        {
            // The view model is released only after ShowDialog returns, so it lives for exactly
            // one modal showing. The dialog result is not used.
            var preferencesViewModel = viewModelFactory.Create<PreferencesViewModel>();
            viewService.ShowDialog(this, preferencesViewModel);
            viewModelFactory.Release(preferencesViewModel);
        }

        private void Quit()
        {
            // Closing is left to whatever is registered for the "CloseShell" string.
            MessengerInstance.Send("CloseShell");
        }

        //**View
        private void ToggleFullScreen()
        {
            // Flips the current value. For example, false makes SetFullScreen(true), which sends
            // "EnterFullScreen".
            SetFullScreen(!isFullScreen);
        }

        private void ToggleMiniCallerView()
        {
            IsMiniCallerViewEnabled = !IsMiniCallerViewEnabled;
        }

        /// <summary>
        /// Has no equality guard, so calling it with the current value sends the message again and
        /// re-raises both properties.
        /// </summary>
        public void SetFullScreen(bool value)
        {
            isFullScreen = value;

            var message = isFullScreen ? "EnterFullScreen" : "ExitFullScreen";
            Messenger.Default.Send(message);

            // Text and icon are computed from isFullScreen, which is why they are re-raised after
            // the field changes.
            RaisePropertyChanged(() => ToggleFullScreenCommandText);
            RaisePropertyChanged(() => ToggleFullScreenIcon);
        }

        //**Actions

        public bool DoNotDisturb
        {
            // Read straight from callManager. Bindings refresh only when a DoNotDisturb domain
            // event raises this property.
            get { return callManager.DoNotDisturb; }
        }

        //**Account
        private void ViewMyInfo()
        {
            // Passes the current user to the factory inside an anonymous object under the name
            // userProperties.
            var myInfoViewModel = viewModelFactory.Create<MyInfoViewModel>(new { userProperties = login.CurrentUser });
            viewService.ShowDialog(this, myInfoViewModel);
            viewModelFactory.Release(myInfoViewModel);
        }

        private bool CanViewMyInfo()
        {
            // The && short-circuits, so CurrentUser.IsGuest is read only once the state is
            // Authenticated.
            return login.CurrentState == AuthenticationState.Authenticated && !login.CurrentUser.IsGuest;
        }

        private void ChangePassword()
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // Any failure, such as a malformed or empty URL, is caught and shown as an error
                // dialog.
                Process.Start(new ProcessStartInfo(login.CurrentUser.ChangePasswordUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The error text has three parts: the localized UrlOpenError header, a blank line,
                // then the exception message.
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
        }

        private bool CanChangePassword()
        {
            // An empty or null ChangePasswordUrl disables the item, so the shell is never asked to
            // open an empty string from the menu.
            return login.CurrentState == AuthenticationState.Authenticated && !string.IsNullOrEmpty(login.CurrentUser.ChangePasswordUrl);
        }

        private void ViewRecordings()
        {
            try
            {
                Process.Start(new ProcessStartInfo(login.CurrentUser.RecordingUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
        }

        private bool CanViewRecordings()
        {
            return login.CurrentState == AuthenticationState.Authenticated && !string.IsNullOrEmpty(login.CurrentUser.RecordingUrl);
        }

        //**Recents
        private void ClearRecents()
        {
            var confirmViewModel = viewModelFactory.Create<ConfirmClearRecentsViewModel>();
            // ShowDialog returns a nullable bool. Only an explicit true deletes the history, while
            // false or null, as when the dialog is closed without choosing, keeps it.
            var result = viewService.ShowDialog(this, confirmViewModel);
            viewModelFactory.Release(confirmViewModel);

            if (result.HasValue && result.Value)
            {
                callableRepository.DeleteHistory();
            }
        }

        private bool CanClearRecents()
        {
            return login.CurrentState == AuthenticationState.Authenticated && !login.CurrentUser.IsGuest;
        }

        //**Actions
        private void Manage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(login.CurrentUser.ManageAccountUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
        }

        private bool CanManage()
        {
            return login.CurrentState == AuthenticationState.Authenticated && !string.IsNullOrEmpty(login.CurrentUser.ManageAccountUrl);
        }

        private void Logout()
        {
            // The stored password is cleared before logging out unless the user chose automatic
            // login, which keeps it for the next start.
            if (!settingsRepository.Settings.LoginAutomatically)
            {
                settingsRepository.Settings.Password = null;
            }
            login.Logout();
        }

        private bool CanLogout()
        {
            // Allowed when authenticated with no active call, or when offline whatever the call
            // state. For example, Authenticated during a call gives false, while Offline gives
            // true.
            return (login.CurrentState == AuthenticationState.Authenticated && !callManager.InCall) || login.CurrentState == AuthenticationState.Offline;
        }

        private void DialNumber()
        {
            var dialNumberViewModel = viewModelFactory.Create<DialNumberViewModel>();
            viewService.ShowDialog(this, dialNumberViewModel);
            viewModelFactory.Release(dialNumberViewModel);
        }

        private bool CanDialNumber()
        {
            // Disabled while a call is being dialed or while any incoming call is waiting. For
            // example, one pending incoming call makes the count 1 and disables dialing.
            return !callManager.DialingCall && callManager.NumberOfIncomingCalls == 0;
        }

        private void AnswerCall()
        {
            callManager.AnswerCall();
        }

        private bool CanAnswerCall()
        {
            // Needs a waiting incoming conference and no active call, so answering cannot take
            // over a call already in progress.
            return callManager.GetFirstIncomingConference() != null && !callManager.InCall;
        }

        private void EndCall()
        {
            callManager.DropCall();
        }

        private bool CanEndCall()
        {
            // Requires an active call with no incoming calls waiting, then checks the participant
            // count. A meeting ends only with 1 participant, and any other conference only with
            // exactly 2. For example, a 3-party non-meeting call returns false.
            if (callManager.InCall && callManager.NumberOfIncomingCalls == 0)
            {
                Conference activeCallConference = callManager.GetCurrentConference();
                if (activeCallConference != null)
                {
                    if (activeCallConference.IsMeeting)
                    {
                        return activeCallConference.Participants.Count == 1;
                    }
                    return activeCallConference.Participants.Count == 2;
                }
            }
            return false;
        }

        private void MuteMicrophone()
        {
            callManager.ToggleMuteMicrophone();
        }

        private bool CanMuteMicrophone()
        {
            return callManager.TransmittingAudio;
        }

        private void MuteVideo()
        {
            callManager.ToggleMuteVideo();
        }

        private bool CanMuteVideo()
        {
            return callManager.TransmittingVideo;
        }

        private void ToggleRecord()
        {
            // None starts recording and Recording stops it. Any other state does nothing, and
            // CanToggleRecord already rules out Disconnected.
            if (callManager.CurrentRecordingState == RecordingState.None)
            {
                callManager.StartRecording();
            }
            else if (callManager.CurrentRecordingState == RecordingState.Recording)
            {
                callManager.StopRecording();
            }
        }

        private bool CanToggleRecord()
        {
            // Disabled outside a call and when the recording state is Disconnected.
            return callManager.InCall && callManager.CurrentRecordingState != RecordingState.Disconnected;
        }

        public string MuteMicrophoneCommandText
        {
            // Shows the action the click will take: Unmute while muted, Mute otherwise.
            get { return callManager.MicrophoneMuted ? TextResolver.Get("UnmuteMicrophone") : TextResolver.Get("MuteMicrophone"); }
        }

        public string MuteVideoCommandText
        {
            get { return callManager.VideoMuted ? TextResolver.Get("UnmuteVideo") : TextResolver.Get("MuteVideo"); }
        }

        public string RecordingCommandText
        {
            // Disconnected shows the same Start text as None, so only Recording, or any other state, shows
            // Stop.
            get { return callManager.CurrentRecordingState == RecordingState.None || callManager.CurrentRecordingState == RecordingState.Disconnected ? TextResolver.Get("StartRecording") : TextResolver.Get("StopRecording"); }
        }

        public bool RecordingEnabled
        {
            // Reads login.CurrentUser on each access and is re-raised on CurrentUserChanged.
            get { return login.CurrentUser.RecordingEnabled; }
        }

        public bool TestCallEntryExists
        {
            get { return callManager.TestCallEntryExists; }
        }

        public bool CheckForUpdatesVisible
        {
            get { return checkForUpdatesVisible; }
            // Private with an equality guard, so repeated DomainEvent writes of the same value
            // raise no notification.
            private set
            {
                if (checkForUpdatesVisible == value)
                    return;

                checkForUpdatesVisible = value;
                RaisePropertyChanged(() => CheckForUpdatesVisible);
            }
        }

        /// <summary>
        /// Three-way choice on the presentation state: Sending stops presenting, ConfirmStart hands
        /// over to shell.ConfirmThenPresent, and any other state calls GetPresEntries.
        /// </summary>
        private void PresentDesktopVideo()
        {
            if (callManager.CurrentPresentation == PresentationState.Sending)
            {
                callManager.StopPresenting();
            }
            else if (callManager.CurrentPresentation == PresentationState.ConfirmStart)
            {
                shell.ConfirmThenPresent();
            }
            else
            {
                callManager.GetPresEntries();
            }
        }

        private bool CanPresentDesktopVideo()
        {
            // The VoicePlusCallingEnabled user flag enables the item on its own. Otherwise the
            // item needs outgoing video.
            if (login.CurrentUser.VoicePlusCallingEnabled)
                return true;
            return callManager.TransmittingVideo;
        }

        private void ToggleDoNotDisturb()
        {
            // The new value is read back from callManager. If do-not-disturb is now on and an
            // incoming conference is waiting, that call is ignored at once. Turning it off leaves
            // incoming calls alone.
            callManager.DoNotDisturb = !callManager.DoNotDisturb;
            if (callManager.DoNotDisturb && callManager.GetFirstIncomingConference() != null)
            {
                callManager.Ignore();
            }
        }

        private bool CanToggleDoNotDisturb()
        {
            // Available only during a call and only to non-guest users.
            return callManager.InCall && !login.CurrentUser.IsGuest;
        }

        private void TestCall()
        {
            callManager.MakeTestCall();
        }

        private bool CanTestCall()
        {
            // Needs an existing test-call entry and no active call. It is re-raised on
            // TestCallEntryChanged and CurrentUserPropertiesChanged.
            return !callManager.InCall && callManager.TestCallEntryExists;
        }

        /// <summary>
        /// Uses ordinal string comparison. Other strings on the messenger fall through both checks
        /// and are ignored.
        /// </summary>
        private void ProcessNotificationMessage(string msg)
        {
            if (string.Equals(msg, "DisplayChanged"))
            {
                // A display change drops out of full screen only when it is on. Otherwise no
                // message is sent.
                if (isFullScreen)
                {
                    SetFullScreen(false);
                }
            }
            else if (string.Equals(msg, "MiniCallViewEnabledChanged"))
            {
                // Pulls the shell's value in. The setter then writes the same value back to shell,
                // and its equality guard keeps this from raising again.
                IsMiniCallerViewEnabled = shell.IsMiniCallViewEnabled;
            }
        }

        //**Help
        private void About()
        {
            var aboutViewModel = viewModelFactory.Create<AboutViewModel>();
            viewService.ShowDialog(this, aboutViewModel);
            viewModelFactory.Release(aboutViewModel);
        }

        private void CheckForUpdates()
        {
            // Passes this view model and true to the update controller, which does the update
            // check.
            _softwareUpdateController.CheckForUpdates(this, true);
        }

        private bool CanCheckForUpdates()
        {
            // Update checks are blocked while a call is active.
            return !callManager.InCall;
        }

        private void ViewHelp()
        {
            try
            {
                Process.Start(new ProcessStartInfo(login.HelpUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
        }

        private bool CanViewHelp()
        {
            // Reads HelpUrl from login rather than from CurrentUser, so help is available whatever
            // the authentication state.
            return !string.IsNullOrEmpty(login.HelpUrl);
        }

        private void ViewReleaseNotes()
        {
            try
            {
                Process.Start(new ProcessStartInfo(login.CurrentUser.ReleaseNotesUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
        }

        private bool CanViewReleaseNotes()
        {
            // Reads CurrentUser with no authentication check, unlike the account items.
            return !string.IsNullOrEmpty(login.CurrentUser.ReleaseNotesUrl);
        }

        private void ViewLegalNotices()
        {
            try
            {
                Process.Start(new ProcessStartInfo(login.CurrentUser.LegalNoticesUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
        }

        private bool CanViewLegalNotices()
        {
            return !string.IsNullOrEmpty(login.CurrentUser.LegalNoticesUrl);
        }

        private void StartCoroner()
        {
            // Same create, show modally, release sequence as the other dialogs.
            var coronerViewModel = viewModelFactory.Create<CoronerViewModel>();
            viewService.ShowDialog(this, coronerViewModel);
            viewModelFactory.Release(coronerViewModel);
        }

        private void ShowCurrentLog()
        {
            // The first name is the application log and the second the core log, matching the
            // separator text written between them.
            ShowCombinedLogs("cscwin.log", "console.log");
        }

        private bool CanShowCurrentLog()
        {
            // Enabled when at least one of the pair exists. ShowCombinedLogs writes whichever
            // files it finds.
            return EitherLogExists("cscwin.log", "console.log");
        }

        private void ShowPreviousLog()
        {
            ShowCombinedLogs("cscwin previous.log", "previous.log");
        }

        private bool CanShowPreviousLog()
        {
            return EitherLogExists("cscwin previous.log", "previous.log");
        }

        /// <summary>
        /// Writes the two logs into a new temporary file and opens it in Notepad. For example, if
        /// only the second file exists, the temporary file holds just that text with no separator.
        /// Errors from reading, writing or starting Notepad are shown with the same error dialog as
        /// failed URLs.
        /// </summary>
        private void ShowCombinedLogs(string logName1, string logName2)
        {
            StreamWriter sw = null;

            try
            {
                var tempFile = Path.GetTempFileName();
                sw = new StreamWriter(tempFile);

                var log1 = Path.Combine(logFolder, logName1);
                var log2 = Path.Combine(logFolder, logName2);

                if (File.Exists(log1))
                {
                    using (var sr = new StreamReader(log1))
                    {
                        sw.Write(sr.ReadToEnd());
                    }
                }

                // The separator is written only when both files exist, so a single log is never
                // framed by an orphan marker.
                if (File.Exists(log1) && File.Exists(log2))
                {
                    sw.WriteLine();
                    sw.WriteLine("***End of application log, start of core log***");
                    sw.WriteLine();
                }

                if (File.Exists(log2))
                {
                    // FileShare.ReadWrite lets the second log be read while another process still
                    // has it open for writing.
                    using (var fs = new FileStream(log2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (var sr = new StreamReader(fs))
                        {
                            sw.Write(sr.ReadToEnd());
                        }
                    }
                }

                // Flushed before Notepad starts so the file already holds the merged text when it
                // is opened.
                sw.Flush();
                Process.Start("notepad.exe", tempFile);
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendLine(TextResolver.Get("UrlOpenError"));
                sb.AppendLine();
                sb.Append(ex.Message);

                viewService.Error(this, sb.ToString());
            }
            finally
            {
                // Closes the writer whether or not the merge succeeded.
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        private bool EitherLogExists(string logName1, string logName2)
        {
            // Builds the same paths as ShowCombinedLogs, so the command's enabled state matches
            // what the merge can find.
            var log1 = Path.Combine(logFolder, logName1);
            var log2 = Path.Combine(logFolder, logName2);

            return File.Exists(log1) || File.Exists(log2);
        }

        private void ShowDiagnosticConsole()
        {
            // Shown modelessly with Show, so the method returns while the console stays open.
            viewService.Show(viewModelFactory.Create<DiagnosticConsoleViewModel>());
        }

        private bool CanShowCallStatistics()
        {
            // Call statistics are offered only during an active call.
            return callManager.InCall;
        }

        private void ShowCallStatistics()
        {
            viewService.Show(viewModelFactory.Create<CallStatisticsViewModel>());
        }

        #endregion
        #endregion
    }
}
