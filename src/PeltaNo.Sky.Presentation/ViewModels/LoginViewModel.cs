/*
 * Drives a two-step sign-in screen and a guest-call path. It turns user input into calls on an
 * ILogin service and turns the service's messenger events back into bindable state. A registered
 * login first asks which login types the user name supports. The LoginTypesNotification event then
 * moves the view model to its second phase, where it either signs in at once (SSO or automatic
 * login) or shows the password box for a second Login command. Guest calls skip the phases and log
 * in with a display name and the dial string. Most input properties write straight through to the
 * shared Settings object, and errors, cancellations and completed logins all return the screen to
 * the user-name step.
 */
namespace PeltaNo.Sky.Presentation.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Threading.Tasks;
    using Domain.Services;
    using Domain.ValueTypes;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Messaging;
    using HockeyApp;
    using Factories;
    using Services;
    using Localization;
    using Utility;

    public class LoginViewModel : ViewModelBase
    {
        private readonly ILogin _login;
        private readonly IViewService _viewService;
        private readonly IViewModelFactory _viewModelFactory;
        /// <summary>
        /// Which step of the registered login comes next. Login and CanLogin branch on it, the
        /// LoginTypesNotification event sets the second phase, and ResetToPhase1 restores the
        /// first.
        /// </summary>
        private LoginPhase _loginPhase;
        /// <summary>
        /// Settings object taken once from the repository. UserName, Password, Server, GuestName,
        /// DialString and the selection flags all store into it, so the ILogin calls read the
        /// latest input from this same object.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Backing value for IsAuthenticating; the Can predicates read this field directly rather
        /// than the property.
        /// </summary>
        private bool _isAuthenticating;
        private string _loginError;
        private string _guestLoginError;
        /// <summary>
        /// Set on the first second-phase login and never cleared in this class, so
        /// ShouldLoginAutomatically turns false after one automatic attempt.
        /// </summary>
        private bool _loggedInOnce;
        /// <summary>
        /// Gate for CancelLoginCommand, turned on when a login starts and off as soon as a cancel
        /// is requested.
        /// </summary>
        private bool _canCancelLogin;
        private bool _forgotPasswordVisible;
        private bool _configProxyVisible;
        private bool _accountValidationVisible;
        private string _userMessage;
        private string _loggingInAsDisplayName;
        /// <summary>
        /// Records whether the running attempt is a guest call, so DomainEvent sends its error text
        /// to GuestLoginError instead of LoginError.
        /// </summary>
        private bool _guestLogin;
        private bool _cancelUserNameButtonVisible;
        private bool _passwordBoxVisible;
        private bool _passwordBoxEnabled = true;
        private bool _twoStepSignInTextVisible = true;
		private bool _userNameEnabled = true;
        private bool _completeSSOTextVisible;

        /// <summary>
        /// Each dependency is required, and a null one throws ArgumentNullException. The commands
        /// are created last, and every setter that calls RaiseCanExecuteChanged needs them to
        /// exist.
        /// </summary>
        public LoginViewModel(ILogin login, IViewService viewService, ISettingsRepository settingsRepository,
             IViewModelFactory viewModelFactory)
        {
            if (login == null)
            {
                throw new ArgumentNullException("login");
            }

            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }

            if (settingsRepository == null)
            {
                throw new ArgumentNullException("settingsRepository");
            }

            if (viewModelFactory == null)
            {
                throw new ArgumentNullException("viewModelFactory");
            }

            _login = login;
            _viewService = viewService;
            _viewModelFactory = viewModelFactory;
            _settings = settingsRepository.Settings;

            // Login progress arrives as DomainEventArgs through the messenger rather than as
            // return values from ILogin, so this registration is what moves the screen between its
            // states.
            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
            Messenger.Default.Register<string>(this, ProcessNotificationMessage);

            InitCommands();
        }

        public RelayCommand LoginCommand { get; private set; }

        public RelayCommand CancelLoginCommand { get; private set; }

        public RelayCommand GuestUserCallVideoCommand { get; private set; }

        public RelayCommand GuestUserCallVoiceCommand { get; private set; }

        public RelayCommand ViewAccountValidationPageCommand { get; private set; }

        public RelayCommand ViewPasswordRecoveryPageCommand { get; private set; }

        public RelayCommand ConfigProxyServerCommand { get; private set; }

        public RelayCommand CancelUserNameCommand { get; private set; }

        /// <summary>
        /// Commands given no predicate (account validation, password recovery, cancel user name)
        /// can always execute.
        /// </summary>
        private void InitCommands()
        {
            LoginCommand = new RelayCommand(Login, CanLogin);
            CancelLoginCommand = new RelayCommand(CancelLogin, CanCancelLogin);
            GuestUserCallVideoCommand = new RelayCommand(GuestUserCallVideo, CanGuestUserCall);
            GuestUserCallVoiceCommand = new RelayCommand(GuestUserCallVoice, CanGuestUserCall);
            ViewAccountValidationPageCommand = new RelayCommand(ViewAccountValidationPage);
            ViewPasswordRecoveryPageCommand = new RelayCommand(ViewPasswordRecoveryPage);
            ConfigProxyServerCommand = new RelayCommand(ConfigProxyServer, CanConfigProxyServer);
            CancelUserNameCommand = new RelayCommand(CancelUserName);
        }

        /// <summary>
        /// Clears earlier errors and hides the proxy and forgot-password hints. It marks
        /// authentication as running, which disables Login, both guest commands and proxy
        /// configuration, and enables cancel. The service work then runs on a pool thread.
        /// </summary>
        private void Login()
        {
            SetLoggingInAsDisplayName(UserName);
            LoginError = null;
            ConfigProxyVisible = false;
            GuestLoginError = null;
            IsAuthenticating = true;
            _guestLogin = false;
            _canCancelLogin = true;
            CancelLoginCommand.RaiseCanExecuteChanged();
            ForgotPasswordVisible = false;

            Task.Run(() =>
            {
                // Phase1 only asks which login types the user name supports; the answer comes back
                // as a LoginTypesNotification event, which switches to Phase2.
                if (_loginPhase == LoginPhase.Phase1)
                {
                    UserNameEnabled = false;
                    TwoStepSignInTextVisible = false;
                    _login.DetermineSupportedLoginTypes(_settings);
                }
                else
                {
                    // Setting this here makes ShouldLoginAutomatically false before the login
                    // result arrives, so a later LoginTypesNotification will not start another
                    // automatic login.
                    _loggedInOnce = true;
                    LoginUsingSettings();
                }
            });
        }

        /// <summary>
        /// Passes the whole Settings object to the service, then reports the user name to HockeyApp
        /// as both the user and the contact value.
        /// </summary>
        private void LoginUsingSettings()
        {
            _login.Login(_settings);
            HockeyClientConfigurationExtensions.UpdateContactInfo(HockeyClient.Current, _settings.UserName, _settings.UserName);
        }

        /// <summary>
        /// Unlike a registered login, this sends the guest name and dial string to the service and
        /// reports the dial string as the HockeyApp contact.
        /// </summary>
        private void LoginAsGuest(string name, bool voiceOnly)
        {
            _login.LoginAsGuest(name, DialString, _settings, voiceOnly);
            HockeyClientConfigurationExtensions.UpdateContactInfo(HockeyClient.Current, name, DialString);
        }

        /// <summary>
        /// Any running authentication blocks the command. Example: in the second phase, a user name
        /// with an empty password returns false. In the first phase only the user name is checked,
        /// plus a server when the service requires one.
        /// </summary>
        private bool CanLogin()
        {
            if (_isAuthenticating)
            {
                return false;
            }

            if (string.IsNullOrEmpty(UserName) ||
                (_loginPhase == LoginPhase.Phase2 && string.IsNullOrEmpty(Password)))
            {
                return false;
            }

            if (_login.ServerRequired && string.IsNullOrEmpty(Server))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Disabling the command first stops repeated clicks while the service call runs on a pool
        /// thread. The outcome comes back as a LoginCancelled state, which DomainEvent handles.
        /// </summary>
        private void CancelLogin()
        {
            _canCancelLogin = false;
            CancelLoginCommand.RaiseCanExecuteChanged();
            Task.Run(() =>
            {
                _login.CancelLogin();
            });
        }

        private bool CanCancelLogin()
        {
            return _canCancelLogin;
        }        

        private void GuestUserCallVideo()
        {
            GuestUserCall(false);
        }

        private void GuestUserCallVoice()
        {
            GuestUserCall(true);
        }


        /// <summary>
        /// Falls back to the localized guest text when no guest name is given. It then prepares the
        /// screen as Login does, but sets _guestLogin so that errors go to GuestLoginError. The
        /// adjusted name is captured before Task.Run, so the background call uses it.
        /// </summary>
        private void GuestUserCall(bool voiceOnly)
        {
            string name = GuestName;
            string guestPrefix = TextResolver.Get("Guest");
            if (string.IsNullOrEmpty(name))
            {
                name = guestPrefix;
            }
            else 
            if (name.StartsWith("_SRV"))
            {
                // Append name to the guest prefix to make a name that looks like a Guest though not guest-permissioned.
                // Like a typo, except the typo is intentional.
                name = string.Format("{0}{1}", guestPrefix, name);
            }

            SetLoggingInAsDisplayName(name);
            _canCancelLogin = true;
            CancelLoginCommand.RaiseCanExecuteChanged();
            IsAuthenticating = true;
            LoginError = null;
            ConfigProxyVisible = false;
            GuestLoginError = null;
            _guestLogin = true;   
            Task.Run(() =>
            {
                LoginAsGuest(name, voiceOnly);
            });
        }

        /// <summary>
        /// A guest call needs a dial string and no login in progress; the guest name may be empty.
        /// </summary>
        private bool CanGuestUserCall()
        {
            return (!_isAuthenticating && !string.IsNullOrEmpty(DialString));
        }

        /// <summary>
        /// Shows only the text before the first "_SRV". For example, "ann_SRV2" is shown as "ann".
        /// A guest name "_SRVx" that became the guest prefix plus "_SRVx" is shown as just the
        /// prefix.
        /// </summary>
        private void SetLoggingInAsDisplayName(string name)
        {
            // [24637] update display while logging in
            if (name.IndexOf("_SRV") != -1)
            {
                name = name.Split(new string[] { "_SRV" }, StringSplitOptions.None)[0];
            }
            LoggingInAsDisplayName = name;
            
        }

        /// <summary>
        /// Opens the service's account validation address with the shell's default handler. If
        /// starting the process throws, the view service shows an error made of the localized
        /// UrlOpenError text, a blank line and the exception message.
        /// </summary>
        private void ViewAccountValidationPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(_login.AccountValidationUrl) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                var errorMsg = new System.Text.StringBuilder();
                errorMsg.AppendLine(TextResolver.Get("UrlOpenError"));
                errorMsg.AppendLine();
                errorMsg.Append(e.Message);
                _viewService.Error(this, errorMsg.ToString()); 
            }
        }

        /// <summary>
        /// Same handling as ViewAccountValidationPage, but for the password recovery address.
        /// </summary>
        private void ViewPasswordRecoveryPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(_login.PasswordRecoveryUrl) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                var errorMsg = new System.Text.StringBuilder();
                errorMsg.AppendLine(TextResolver.Get("UrlOpenError"));
                errorMsg.AppendLine();
                errorMsg.Append(e.Message);
                _viewService.Error(this, errorMsg.ToString());
            }
        }

        /// <summary>
        /// Returns to the user-name step: the user name becomes editable, the two-step hint
        /// returns, and the password box and cancel-user-name button hide. IsAuthenticating goes
        /// false, which re-evaluates the command predicates. Error text and the other hints are
        /// left to the caller.
        /// </summary>
        private void ResetToPhase1()
        {
            _loginPhase = LoginPhase.Phase1;
            UserNameEnabled = true;
            TwoStepSignInTextVisible = true;
            IsAuthenticating = false;
            CancelUserNameButtonVisible = false;
            PasswordBoxVisible = false;
        }

        private void CancelUserName()
        {
            ResetToPhase1();
            // Clears any error still shown when the user backs out of the password step.
            LoginError = string.Empty;
        }

        /// <summary>
        /// The preferences view model comes from the factory and is handed back to it through
        /// Release once ShowDialog returns.
        /// </summary>
        private void ConfigProxyServer()
        {
            var prefsVm = _viewModelFactory.Create<PreferencesViewModel>();
            _viewService.ShowDialog(this, prefsVm);
            _viewModelFactory.Release(prefsVm);
        }

        /// <summary>
        /// Proxy settings can only be opened while no login is running.
        /// </summary>
        private bool CanConfigProxyServer()
        {
            return !_isAuthenticating;
        }

        public string UserMessage
        {
            get
            {
                return _userMessage;
            }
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
        /// Acts on three kinds of domain event; any other event type passes through with no effect.
        /// </summary>
        private void DomainEvent(DomainEventArgs e)
        {
            if (e.Type == DomainEventType.AuthenticationStateChanged)
            {
                var newState = (AuthenticationState) e.Data;
                // Authenticated, Initializing and a cancelled login clear every hint and error and return
                // to the user-name step; other states only refresh the Password binding.
                if (newState == AuthenticationState.Authenticated || newState == AuthenticationState.Initializing ||
                    newState == AuthenticationState.LoginCancelled)
                {
                    ResetToPhase1();
                    LoginError = null;
                    GuestLoginError = null;
                    ConfigProxyVisible = false;
                    AccountValidationVisible = false;
                    CompleteSSOTextVisible = false;
                    ForgotPasswordVisible = false;
                }
                else
                {
                    // Raises a change for Password so that bindings re-read the value stored in
                    // Settings.
                    RaisePropertyChanged(() => Password);
                }
            }
            else if (e.Type == DomainEventType.LoginTypesNotification)
            {
                // The event data must be a boxed LoginType; any other type throws
                // InvalidCastException here.
                var loginType = (LoginType) e.Data;
                _loginPhase = LoginPhase.Phase2;

                // With automatic login enabled and not yet used, an SSO-only account or a saved
                // password calls Login again. That call now takes the second-phase branch and
                // signs in with the stored settings.
                if (ShouldLoginAutomatically)
                {
                    // [28105] Ugly hack. We want to login automatically for SSO, but we also want
                    // to keep track of when SSO is enabled by saving sso_ on the password.
                    // Previously we kept track of this by announcing the post-fix to user name so
                    // that no authentication was actually needed when it's an SSO login. Now let's
                    // see if we can avoid this silly hack and instead attempt to login using the
                    // password if we have it but still login using the SSO if the login type is SSO.

                    if (loginType == LoginType.SsoOnly || !string.IsNullOrEmpty(_settings.Password))
                    {
                        Login();
                        return;
                    }
                }

                // An SSO-only account asks for no password. The SSO hint shows and the login runs
                // directly on the thread that delivered this event.
                if (loginType == LoginType.SsoOnly)
                {
                    CompleteSSOTextVisible = true;
                    CancelUserNameButtonVisible = false;

                    LoginUsingSettings();
                    return;
                }

                // Clears a non-blank error left from an earlier attempt before asking for the
                // password.
                if (!string.IsNullOrWhiteSpace(LoginError))
                {
                    LoginError = string.Empty;
                }

                PasswordBoxVisible = true;
                PasswordBoxEnabled = true;

                // Ending authentication here lets LoginCommand execute again, now requiring a
                // password because the phase is the second one.
                IsAuthenticating = false;
                CancelUserNameButtonVisible = true;
            }
            else if (e.Type == DomainEventType.LoginError ||
                     e.Type == DomainEventType.LoginFailure ||
                     e.Type == DomainEventType.LoginCannotIdentify)
            {
                // For these three events the data is expected to be the error text.
                string errorMsg = (string) e.Data;

                if (e.Type == DomainEventType.LoginFailure)
                {
                    // If the error is a connection failure, and a proxy is actually needed for it to work, adjust the message
                    bool proxyLikelyRequired = false;
                    // A manual proxy configuration always marks the failure as proxy related.
                    if (_settings.ProxySettings == ProxySettings.Manual)
                    {
                        proxyLikelyRequired = true;
                    }
                    else if (_settings.ProxySettings == ProxySettings.System)
                    {
                        // GetProxy returns the destination address itself when the system settings
                        // give no proxy for it. The flag is therefore set when the system settings
                        // apply no proxy to this fixed external address.
                        Uri uri = new Uri("http://www.google.com");
                        if (WebRequest.GetSystemWebProxy().GetProxy(uri) == uri)
                        {
                            proxyLikelyRequired = true;
                        }
                    }

                    if (proxyLikelyRequired)
                    {
                        // Replaces the service's message with the localized ConfigureProxy text.
                        errorMsg = TextResolver.Get("ConfigureProxy");
                    }
                }

                // Failures and unidentified users also show the link to configure a proxy; a plain
                // LoginError does not.
                if (e.Type == DomainEventType.LoginFailure || e.Type == DomainEventType.LoginCannotIdentify)
                {
                    ConfigProxyVisible = true;
                }

                // Whichever of the three events arrived, the screen goes back to the user-name
                // step before the error text is set.
                ResetToPhase1();

                if (_guestLogin)
                {
                    GuestLoginError = errorMsg;
                }
                else
                {
                    LoginError = errorMsg;
                }

                // At most one recovery hint is shown: the forgot-password link when a recovery
                // address exists, otherwise the account validation link if that address exists.
                if (_login.PasswordRecoveryUrl != null)
                {
                    ForgotPasswordVisible = true;
                }
                else if (_login.AccountValidationUrl != null)
                {
                    AccountValidationVisible = true;
                }
            }
        }


        /// <summary>
        /// Handles string notifications from the messenger; only "DialStringReceived" is
        /// recognised.
        /// </summary>
        private void ProcessNotificationMessage(string msg)
        {
            if (msg == "DialStringReceived")
            {
                RaisePropertyChanged(() => DialString);

                // A received dial string switches the stored selection to guest mode, unless a
                // login is running or the user is already authenticated.
                if (!_isAuthenticating && _login.CurrentState != AuthenticationState.Authenticated)
                {
                    _settings.GuestUserSelected = true;
                    RaisePropertyChanged(() => GuestUserSelected);
                }
            }
        }

        /// <summary>
        /// The setter has no equality check. Every assignment raises PropertyChanged and
        /// re-evaluates the login, both guest call and proxy commands, all of which depend on this
        /// flag.
        /// </summary>
        public bool IsAuthenticating
        {
            get
            {
                return _isAuthenticating;
            }
            private set
            {
                _isAuthenticating = value;
                RaisePropertyChanged(() => IsAuthenticating);
                LoginCommand.RaiseCanExecuteChanged();
                GuestUserCallVideoCommand.RaiseCanExecuteChanged();
                GuestUserCallVoiceCommand.RaiseCanExecuteChanged();
                ConfigProxyServerCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged;
        /// callers clear it with null or an empty string.
        /// </summary>
        public string LoginError
        {
            get
            {
                return _loginError;
            }
            private set
            {
                _loginError = value;
                RaisePropertyChanged(() => LoginError);
            }
        }

        public string GuestLoginError
        {
            get
            {
                return _guestLoginError;
            }
            private set
            {
                _guestLoginError = value;
                RaisePropertyChanged(() => GuestLoginError);
            }
        }

        public bool ForgotPasswordVisible
        {
            get
            {
                return _forgotPasswordVisible;
            }
            set
            {
                if (_forgotPasswordVisible == value)
                {
                    return;
                }

                _forgotPasswordVisible = value;
                RaisePropertyChanged(() => ForgotPasswordVisible);
            }
        }

        public bool ConfigProxyVisible
        {
            get
            {
                return _configProxyVisible;
            }
            set
            {
                if (_configProxyVisible == value)
                {
                    return;
                }

                _configProxyVisible = value;
                RaisePropertyChanged(() => ConfigProxyVisible);
            }
        }

        public bool AccountValidationVisible
        {
            get
            {
                return _accountValidationVisible;
            }
            set
            {
                if (_accountValidationVisible == value)
                {
                    return;
                }

                _accountValidationVisible = value;
                RaisePropertyChanged(() => AccountValidationVisible);
            }
        }

        /// <summary>
        /// Reads the application version from AssemblyMetadata and depends on no instance state.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                return AssemblyMetadata.Version;
            }
        }

        /// <summary>
        /// Starts a login only when automatic login is on, no second-phase login has happened yet,
        /// and a user name is stored. It runs the same Login path as the button and does not
        /// consult CanLogin.
        /// </summary>
        public void LoginAutomaticallyIfPossible()
        {
            if (ShouldLoginAutomatically && !string.IsNullOrEmpty(_settings.UserName))
            {
                Login();
            }
        }

        /// <summary>
        /// Reads and writes Settings directly and raises no PropertyChanged itself; a change only
        /// re-evaluates the login and guest commands.
        /// </summary>
        public string UserName
        {
            get
            {
                return _settings.UserName;
            }
            set
            {
                if (_settings.UserName == value)
                {
                    return;
                }

                _settings.UserName = value;
                LoginCommand.RaiseCanExecuteChanged();
                GuestUserCallVideoCommand.RaiseCanExecuteChanged();
                GuestUserCallVoiceCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Set in this class through SetLoggingInAsDisplayName, so any "_SRV" suffix is already
        /// removed.
        /// </summary>
        public string LoggingInAsDisplayName
        {
            get
            {
                return _loggingInAsDisplayName;
            }
            set
            {
                if (_loggingInAsDisplayName == value)
                {
                    return;
                }

                _loggingInAsDisplayName = value;
                RaisePropertyChanged(() => LoggingInAsDisplayName);
            }
        }

        /// <summary>
        /// Same write-through pattern as UserName. DomainEvent raises PropertyChanged for this
        /// property on authentication states other than authenticated, initializing and cancelled.
        /// </summary>
        public string Password
        {
            get
            {
                return _settings.Password;
            }
            set
            {
                if (_settings.Password == value)
                {
                    return;
                }

                _settings.Password = value;
                LoginCommand.RaiseCanExecuteChanged();
                GuestUserCallVideoCommand.RaiseCanExecuteChanged();
                GuestUserCallVoiceCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Mirrors the service's ServerRequired flag, which CanLogin also checks.
        /// </summary>
        public bool IsServerRequired
        {
            get
            {
                return _login.ServerRequired;
            }
        }
        public string Server
        {
            get
            {
                return _settings.Server;
            }
            set
            {
                if (_settings.Server == value)
                {
                    return;
                }

                _settings.Server = value;
                LoginCommand.RaiseCanExecuteChanged();
                GuestUserCallVideoCommand.RaiseCanExecuteChanged();
                GuestUserCallVoiceCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Writes to Settings without raising a change. ShouldLoginAutomatically combines this
        /// setting with _loggedInOnce.
        /// </summary>
        public bool LoginAutomatically
        {
            get
            {
                return _settings.LoginAutomatically;
            }
            set
            {                
                _settings.LoginAutomatically = value;
            }
        }

        /// <summary>
        /// True only while the stored setting is on and no second-phase login has started. For
        /// example, after one automatic attempt fails, a later LoginTypesNotification for a non-SSO
        /// account waits for the password instead of logging in again.
        /// </summary>
        private bool ShouldLoginAutomatically
        {
            get
            {
                return _settings.LoginAutomatically && !_loggedInOnce;
            }
        }

        public string GuestName
        {
            get
            {
                return _settings.GuestName;
            }
            set
            {
                _settings.GuestName = value; 
            }
        }

        /// <summary>
        /// Stored in Settings as GuestDialString. Unlike the other write-through properties it
        /// raises PropertyChanged, and it re-evaluates only the guest commands.
        /// </summary>
        public string DialString
        {
            get
            {
                return _settings.GuestDialString;
            }
            set
            {
                if (_settings.GuestDialString == value)
                {
                    return;
                }

                _settings.GuestDialString = value;
                RaisePropertyChanged(() => DialString);
                GuestUserCallVideoCommand.RaiseCanExecuteChanged();
                GuestUserCallVoiceCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// ProcessNotificationMessage writes the stored value directly and then raises the change
        /// that this setter does not raise.
        /// </summary>
        public bool GuestUserSelected
        {
            get
            {
                return _settings.GuestUserSelected;
            }
            set
            {
                _settings.GuestUserSelected = value;
            }
        }

        public bool RegisteredUserSelected
        {
            get
            {
                return _settings.RegisteredUserSelected;
            }
            set
            {
                _settings.RegisteredUserSelected = value;
            }
        }

        /// <summary>
        /// The remaining visibility flags share one pattern: an unchanged value returns early, so
        /// PropertyChanged fires only on real changes.
        /// </summary>
        public bool CancelUserNameButtonVisible
        {
            get { return _cancelUserNameButtonVisible; }
            set
            {
                if (_cancelUserNameButtonVisible == value)
                {
                    return;
                }

                _cancelUserNameButtonVisible = value;
                RaisePropertyChanged(() => CancelUserNameButtonVisible);
            }
        }

        public bool PasswordBoxVisible
        {
            get { return _passwordBoxVisible; }
            set
            {
                if (_passwordBoxVisible == value)
                {
                    return;
                }

                _passwordBoxVisible = value;
                RaisePropertyChanged(() => PasswordBoxVisible);
            }
        }

        /// <summary>
        /// Starts enabled and is set true again whenever the password step opens.
        /// </summary>
        public bool PasswordBoxEnabled
        {
            get { return _passwordBoxEnabled; }
            set
            {
                if (_passwordBoxEnabled == value)
                {
                    return;
                }

                _passwordBoxEnabled = value;
                RaisePropertyChanged(() => PasswordBoxEnabled);
            }
        }

        public bool TwoStepSignInTextVisible
        {
            get { return _twoStepSignInTextVisible; }
            set
            {
                if (_twoStepSignInTextVisible == value)
                {
                    return;
                }

                _twoStepSignInTextVisible = value;
                RaisePropertyChanged(() => TwoStepSignInTextVisible);
            }
        }
		
		/// <summary>
		/// Turned off while the first-phase lookup runs, and back on by ResetToPhase1.
		/// </summary>
		public bool UserNameEnabled
		{
			get { return _userNameEnabled; }
			set
			{
				if (_userNameEnabled == value)
				{
					return;
				}
				
				_userNameEnabled = value;
				RaisePropertyChanged(() => UserNameEnabled);
			}
		}

        /// <summary>
        /// Shown for an SSO-only account that is not logged in automatically. The authenticated,
        /// initializing and cancelled states clear it.
        /// </summary>
        public bool CompleteSSOTextVisible
        {
            get { return _completeSSOTextVisible; }
            set
            {
                if (_completeSSOTextVisible == value)
                {
                    return;
                }

                _completeSSOTextVisible = value;
                RaisePropertyChanged(() => CompleteSSOTextVisible);
            }
        }
    }
}
