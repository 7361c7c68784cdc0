/*
 * Wraps an engine adapter as the login and session service: it builds commands for password, SSO
 * and guest sign-in, adds server and HTTP proxy details, and sends them through SendCommand.
 * Authentication state is the shared core; Dispose, CancelLogin, Logout and LoginImpl change it
 * only while holding _lockObject. A login is accepted only from NotAuthenticated, or from
 * LoginCancelled or LoginFailed, which are first reset to NotAuthenticated; Logout returns the
 * state to Initializing. Events and responses from the adapter are handled internally first, then
 * re-raised to subscribers, and Dispose detaches and disposes the adapter, ending in ShutDown.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CredentialManagement;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using NLog;
using CallStatistics = PeltaNo.Seldetix.CallStatistics;

namespace PeltaNo.Sky.Data
{
    public partial class CloudService : ILogin, IDisposable
    {
        private readonly IDomainEventManager _domainEventManager;
        private readonly ITextResolverService _textResolver;
        private SeldetixAdapter _seldetix;
        private bool _serverRequired;
        private string _authType;
        private LoginType _loginType;
        /// <summary>
        /// Starts at Initializing and changes through SetAuthenticationState; CurrentState and the
        /// first check in Dispose read it without taking the lock.
        /// </summary>
        private AuthenticationState _authenticationState;
        private string _passwordRecoveryUrl;
        private string _accountValidationUrl;
        private string _helpUrl;
        private UserProperties _currentUserProperties;
        private bool _shuttingDown;
        private string _lastAttemptedUserName;
        private string _guestName;
        private string _guestDialString;
        private bool _isTunneling;
        private bool _coronerUpload;
        private bool _collectUsageData;
        private bool _callFeedbackEnabled;
        /// <summary>
        /// Guards state changes and adapter use across Dispose, CancelLogin, Logout, LoginImpl,
        /// GetFrameData and RecreateVideoListeners, so a login cannot begin while a logout or
        /// teardown is holding it.
        /// </summary>
        private readonly object _lockObject;

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        internal event EventHandler<SeldetixEventArgs> EventReceived = (a, e) => { };
        internal event EventHandler<SeldetixResponseArgs> ResponseReceived = (a, e) => { };
        internal event EventHandler AuthenticationStateChanged = (a, e) => { };
        internal event EventHandler<CallStatistics> CallStatsReceived = (a, e) => { };

        public CloudService(IDomainEventManager domainEventManager, ITextResolverService textResolver)
        {
            if (domainEventManager == null)
                throw new ArgumentNullException("domainEventManager");
            if (textResolver == null)
                throw new ArgumentNullException("textResolver");

            _domainEventManager = domainEventManager;
            _textResolver = textResolver;
            _currentUserProperties = new UserProperties();
            _lockObject = new object();
            _authenticationState = AuthenticationState.Initializing;
            // The adapter is only created when LoadSeldetixAdapter is set; otherwise _seldetix
            // stays null, and members that use it without a null check (Start, Logout, Encrypt,
            // Dispose) will throw.
            if (LoadSeldetixAdapter)
            {
                // When no entry assembly is available, the executing assembly's folder is used
                // instead; the adapter is given this folder.
                var currentAssemblyDirectory = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                _seldetix = new SeldetixAdapter(currentAssemblyDirectory);
                _seldetix.EventReceived += SeldetixEventReceived;
                _seldetix.ResponseReceived += SeldetixResponseReceived;
                _seldetix.CallStatsReceived += SeldetixCallStatsReceived;
            }
        }

        internal bool CoronerUpload { get { return _coronerUpload; } }

        internal bool CollectUsageData { get { return _collectUsageData; } }

        internal bool CallFeedbackEnabled { get { return _callFeedbackEnabled; } }

        /// <summary>
        /// On .NET Framework this attribute lets the catch block below receive an
        /// AccessViolationException, which would otherwise skip ordinary catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void Dispose()
        {
            // This check runs before the lock is taken, so a Dispose call after teardown has
            // finished returns without waiting.
            if (_authenticationState == AuthenticationState.ShutDown)
            {
                return;
            }

            lock (_lockObject)
            {
                _shuttingDown = true;
                // Waits while the state is Initializing, polling every 200 ms while holding the
                // lock. Because Logout sets Initializing under the same lock, this loop only ends
                // if another thread changes the state without taking this lock.
                while (_authenticationState == AuthenticationState.Initializing)
                {
                    Thread.Sleep(200);
                }

                // Handlers are detached before the adapter is disposed, so events it raises during
                // or after teardown no longer reach this object.
                _seldetix.EventReceived -= SeldetixEventReceived;
                _seldetix.ResponseReceived -= SeldetixResponseReceived;
                _seldetix.CallStatsReceived -= SeldetixCallStatsReceived;
                try
                {
                    _seldetix.Dispose();
                }
                catch (AccessViolationException e)
                {
                    // sometimes seldetix can't properly shut down
                    _logger.Warn(e, "CloudService.Dispose() threw exception:");
                }
                finally
                {
                    // Runs even when Dispose throws, so the adapter is dropped and the state
                    // becomes ShutDown either way; a second Dispose then returns at once.
                    _seldetix = null;
                    SetAuthenticationState(AuthenticationState.ShutDown);
                }
            }
        }

        public void Start()
        {
            _seldetix.Start();
        }

        public FrameData GetFrameData(FrameSource frameSource, FrameType frameType)
        {
            lock (_lockObject)
            {
                // After Dispose has set _seldetix to null, callers get null instead of frame data.
                return _seldetix == null ? null : _seldetix.GetFrameData(frameSource, frameType);
            }
        }

        public void RecreateVideoListeners()
        {
            lock (_lockObject)
            {
                // Local copy read under the lock, so the null check and the call use the same
                // instance.
                var seldetix = _seldetix;
                if (seldetix == null)
                    return;

                seldetix.RecreateVideoListeners();
            }
        }

        public AuthenticationState CurrentState
        {
            get { return _authenticationState; }
        }

        public bool ServerRequired
        {
            get { return _serverRequired; }
        }

        /// <summary>
        /// Sends the query with no lock and no state check. It carries the user's email and the
        /// current auth type, plus proxy details when GetProxyData returns them.
        /// </summary>
        public void DetermineSupportedLoginTypes(Settings settings)
        {
            var cmd = new Command("determineSupportedLogInTypes");
            cmd.AddParameter("email", settings.UserName);
            cmd.AddParameter("authType", _authType);
            dynamic httpProxy = GetProxyData(settings);
            if (httpProxy != null)
            {
                cmd.AddParameter("httpProxy", httpProxy);
            }
            SendCommand(cmd);
        }

        public void Login(Settings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            LoginImpl(settings);
        }

        public void LoginAsGuest(string guestName, string guestDialString, Settings settings, bool voiceOnly)
        {
            if (string.IsNullOrEmpty(guestName))
                throw new ArgumentException("guestName");
            if (string.IsNullOrEmpty(guestDialString))
                throw new ArgumentException("guestDialString");
            if (settings == null)
                throw new ArgumentNullException("settings");

            // Set before LoginImpl runs, so the value stays set even if LoginImpl throws because
            // the state does not allow a login.
            GuestLoggedInWithVideo = !voiceOnly;
            // Forces the performAuthentication path in LoginImpl, so a guest never goes through
            // the SSO command.
            _loginType = LoginType.PasswordOnly;
            LoginImpl(settings, guestName, guestDialString);
        }

        internal bool GuestLoggedInWithVideo { get; private set; }

        public void CancelLogin()
        {
            lock (_lockObject)
            {
                // Once authenticated there is nothing to cancel; Logout is the way out from that
                // state. Without a licence there is no sign-in to cancel either.
                if (_authenticationState == AuthenticationState.Authenticated ||
                    _authenticationState == AuthenticationState.LicenseError)
                    return;

                // The engine-side logout is issued before the guest data is cleared and the state
                // becomes LoginCancelled.
                _seldetix.Logout();

                _guestName = null;
                _guestDialString = null;

                SetAuthenticationState(AuthenticationState.LoginCancelled);
            }
        }

        public void Logout()
        {
            lock (_lockObject)
            {
                if (_authenticationState != AuthenticationState.Authenticated &&
                    _authenticationState != AuthenticationState.Offline)
                {
                    // A call from any other state is only logged; the logout still goes ahead.
                    _logger.Info("Logout() called when state is '{0}'", _authenticationState);
                }

                // The state moves to Initializing before the engine logout is issued, while the
                // lock is still held.
                SetAuthenticationState(AuthenticationState.Initializing);

                _seldetix.Logout();

                _guestName = null;
                _guestDialString = null;
                _isTunneling = false;
                // Replaced with a new empty instance rather than cleared, so references taken
                // earlier through CurrentUser keep the old values.
                _currentUserProperties = new UserProperties();
            }
        }

        public string PasswordRecoveryUrl
        {
            get { return _passwordRecoveryUrl; }
        }

        public string AccountValidationUrl
        {
            get { return _accountValidationUrl; }
        }

        public string HelpUrl
        {
            get { return _helpUrl; }
        }

        public UserProperties CurrentUser
        {
            get { return _currentUserProperties; }
        }

        public bool IsTunneling
        {
            get { return _isTunneling; }
        }

        /// <summary>
        /// Builds one authentication command and sends it while holding the lock. With guestName
        /// null it is a normal login with the encrypted settings password; otherwise a random guest
        /// user and a derived password are created. The state moves to LoggingIn before the command
        /// is sent.
        /// </summary>
        private void LoginImpl(Settings settings, string guestName = null, string guestDialString = null)
        {
            lock (_lockObject)
            {
                // A cancelled or failed attempt is reset to NotAuthenticated so a new login can start
                // right away; from any other state except NotAuthenticated the call throws.
                if (_authenticationState == AuthenticationState.LoginCancelled ||
                    _authenticationState == AuthenticationState.LoginFailed)
                {
                    SetAuthenticationState(AuthenticationState.NotAuthenticated);
                }

                if (_authenticationState != AuthenticationState.NotAuthenticated)
                {
                    throw new InvalidOperationException();
                }

                string userName;
                string passwd = null;
                string passwdKey;
                if (guestName == null)
                {
                    // non guest login
                    userName = settings.UserName;
                    if (settings.Password != null)
                    {
                        // A null settings password is left as null, and the command still gets an
                        // "encpasswd" parameter with that value.
                        passwd = _seldetix.Encrypt(settings.Password); // encpasswd
                    }
                    passwdKey = "encpasswd";
                    _guestName = null;
                    _guestDialString = null;
                }
                else
                {
                    string addr = null;
                    // Example: "room_SRVhost" gives _guestName "room" and addr "_SRVhost". With
                    // more than one marker, as in "a_SRVb_SRVc", only parts[1] is used, so addr is
                    // "_SRVb".
                    if (guestName.IndexOf("_SRV") != -1)
                    {
                        var parts = guestName.Split(new[] { "_SRV" }, StringSplitOptions.None);
                        _guestName = parts[0];
                        addr = string.Format("_SRV{0}", parts[1]);
                    }
                    else
                    {
                        _guestName = guestName;
                    }
                    // A new GUID makes every guest login a distinct user name, for example
                    // "__guest__" followed by 36 GUID characters.
                    userName = string.Format("__guest__{0}", Guid.NewGuid());
                    string sessionCode = string.Format("{0}GUEST_SESSION_SALT", userName);
                    // The password is the MD5 of the user name plus the fixed suffix, written as
                    // two lowercase hex digits per byte, so it is always 32 characters long.
                    using (MD5 md5Hash = MD5.Create())
                    {
                        byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(sessionCode));
                        var sBuilder = new StringBuilder();
                        foreach (byte t in data)
                        {
                            sBuilder.Append(t.ToString("x2"));
                        }
                        passwd = sBuilder.ToString();
                    }
                    passwdKey = "password";
                    // The _SRV part is added after the hash, so the password is derived from the
                    // user name without it.
                    if (addr != null)
                    {
                        userName = string.Format("{0}{1}", userName, addr);
                    }

                    _guestDialString = guestDialString;
                }

                Command cmd;
                // Only SsoOnly sends performSSOLogIn with just an email; every other login type
                // sends a user name, password and auth type.
                if (_loginType != LoginType.SsoOnly)
                {
                    cmd = new Command("performAuthentication");
                    cmd.AddParameter("username", userName);
                    cmd.AddParameter(passwdKey, passwd);
                    cmd.AddParameter("authType", _authType);
                }
                else
                {
                    cmd = new Command("performSSOLogIn");
                    cmd.AddParameter("email", userName);
                }

                // Recorded before the state changes and before the command is sent, so it holds
                // the name of the attempt that is in progress.
                _lastAttemptedUserName = userName;
                SetAuthenticationState(AuthenticationState.LoggingIn);

                // A server parameter is sent only when _serverRequired is true and the login is
                // not SSO; the server comes from settings unless the guest dial string names one.
                if (_serverRequired &&
                    _loginType != LoginType.SsoOnly)
                {
                    var server = settings.Server;
                    if (guestDialString != null)
                    {
                        // "room@host" splits into two parts, so "host" is used as the server.
                        // "a@b@c" gives three parts and "room" gives one, so both keep
                        // settings.Server.
                        var parsedSrv = guestDialString.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parsedSrv.Length == 2)
                        {
                            server = parsedSrv[1];
                        }
                    }

                    cmd.AddParameter("server", server);
                }

                // sso doesn't send proxy data
                if (_loginType != LoginType.SsoOnly)
                {
                    dynamic httpProxy = GetProxyData(settings);
                    if (httpProxy != null)
                    {
                        cmd.AddParameter("httpProxy", httpProxy);
                    }
                }

                SendCommand(cmd);
            }
        }

        /// <summary>
        /// Returns an expando proxy description, or null when no proxy applies. System mode asks
        /// the OS proxy for a probe URL, and Manual mode takes the settings values; any other
        /// ProxySettings value gives null.
        /// </summary>
        private dynamic GetProxyData(Settings settings)
        {
            string userName;
            string password;
            string host;
            int port;

            if (settings.ProxySettings == ProxySettings.System)
            {
                var uri = new Uri("http://www.google.com");
                var proxy = WebRequest.GetSystemWebProxy().GetProxy(uri);
                // GetSystemWebProxy returns the probe URI itself when that URL is not sent through
                // a proxy, so equality means a direct connection and no proxy data.
                if (proxy != uri)
                {
                    using (var cred = new Credential())
                    {
                        cred.Target = proxy.DnsSafeHost;
                        cred.Type = CredentialType.Generic;
                        // Credentials are looked up as a generic entry in the Windows Credential
                        // Manager under the proxy host name. If the lookup fails, it is logged and
                        // the proxy is still built.
                        if (!cred.Load())
                        {
                            _logger.Info("Could not get credentials for proxy server host '{0}'", proxy.DnsSafeHost);
                        }
                        userName = cred.Username;
                        password = cred.Password;
                    }

                    host = proxy.DnsSafeHost;
                    port = proxy.Port;
                    return CreateHttpProxy(userName, password, host, port);
                }
            }
            else if (settings.ProxySettings == ProxySettings.Manual)
            {
                userName = settings.WebProxyUserName;
                password = settings.WebProxyPassword;
                host = settings.WebProxyHost;
                port = settings.WebProxyPort;
                return CreateHttpProxy(userName, password, host, port);
            }

            return null;
        }

        /// <summary>
        /// Username and encrypted password are added only when they are non-empty; host and port
        /// are always set, even in Manual mode with an empty host.
        /// </summary>
        private dynamic CreateHttpProxy(string userName, string password, string host, int port)
        {
            dynamic httpProxy = new ExpandoObject();

            if (!string.IsNullOrEmpty(userName))
            {
                httpProxy.username = userName;
            }
            if (!string.IsNullOrEmpty(password))
            {
                httpProxy.encpasswd = _seldetix.Encrypt(password);
            }
            httpProxy.host = host;
            httpProxy.port = port;

            return httpProxy;
        }

        public string GuestName { get { return _guestName; } }

        /// <summary>
        /// Null or empty input is logged as a warning and returned unchanged instead of being
        /// passed to the adapter; any other value is encrypted by the adapter.
        /// </summary>
        public string Encrypt(string arg)
        {
            try
            {
                if (string.IsNullOrEmpty(arg))
                    throw new ArgumentNullException("arg");
            }
            catch (ArgumentNullException ex)
            {
                _logger.Warn(ex, "Attempt to encrypt null or empty string");
                return arg;
            }
            return _seldetix.Encrypt(arg);
        }

        /// <summary>
        /// Follows the same rule as Encrypt: null or empty input is logged and returned as is, and
        /// anything else is decrypted by the adapter.
        /// </summary>
        public string Decrypt(string arg)
        {
            try
            {
                if (string.IsNullOrEmpty(arg))
                    throw new ArgumentNullException("arg");
            }
            catch (ArgumentNullException ex)
            {
                _logger.Warn(ex, "Attempt to decrypt null or empty string");
                return arg;
            }
            return _seldetix.Decrypt(arg);
        }

        /// <summary>
        /// Called by the adapter for each engine event. Internal processing runs first, so
        /// subscribers to EventReceived see the state it has already updated; if processing throws,
        /// the event is not re-raised.
        /// </summary>
        private void SeldetixEventReceived(string name, string data)
        {
            LogSeldetixMessage("Event", name, data);
            try
            {
                ProcessSeldetixEvent(name, data);
                EventReceived(this, new SeldetixEventArgs(name, data));
            }
            catch (Exception ex)
            {
                // Every exception from processing or from subscribers is logged with the raw data
                // and goes no further, so it does not reach the adapter's callback.
                _logger.Error(ex, string.Format("Exception while processing seldetix event '{0}' (see data below)", name));
                _logger.Error("Data that caused exception for '{0}': {1}", name, data);
            }
        }

        /// <summary>
        /// Works like SeldetixEventReceived, but for command responses and the ResponseReceived
        /// event.
        /// </summary>
        private void SeldetixResponseReceived(string name, string data)
        {
            LogSeldetixMessage("Response", name, data);
            try
            {
                ProcessSeldetixResponse(name, data);
                ResponseReceived(this, new SeldetixResponseArgs(name, data));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format("Exception while processing seldetix response for '{0}' (see data below)", name));
                _logger.Error("Data that caused exception for '{0}': {1}", name, data);
            }
        }

        /// <summary>
        /// Sends stopCapturerVideo and moves to Offline without taking _lockObject.
        /// </summary>
        private void SetOffline()
        {
            var cmd = new Command("stopCapturerVideo");
            SendCommand(cmd);
            // The capture stop command is sent before the state changes to Offline.
            SetAuthenticationState(AuthenticationState.Offline);
        }
    }
}
