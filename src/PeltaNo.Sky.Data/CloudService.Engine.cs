/*
 * Relays queries and commands to the Seldetix engine held in _seldetix, logs engine messages,
 * tracks the authentication state, and turns engine status codes into localized text through
 * _textResolver. Device, format and version queries pass straight through to the engine, and only
 * the video format gets a fallback. Commands are serialized to JSON before being handed over, and
 * an empty result is dropped with a warning. Authentication changes go through one setter that
 * raises both the .NET event and the domain event.
 */
using System;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using NLog;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Video;

namespace PeltaNo.Sky.Data
{
    public partial class CloudService : ILogin, IDisposable
    {
        /// <summary>
        /// Static, so every instance and every part of this partial class writes to the same
        /// "CloudService" logger.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("CloudService");

        /// <summary>
        /// Static, so setting it affects every CloudService instance; it is true unless changed.
        /// </summary>
        public static Boolean LoadSeldetixAdapter { get; set; } = true;

        private static void LogSeldetixMessage(string type, string name, string data)
        {
            // Only the message name is logged at Debug, while the payload goes to Trace, so Debug
            // output stays one line per message.
            _logger.Debug("{0} received: {1}", type, name);
            _logger.Trace("{0} data: {1}", type, data);
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so AuthenticationStateChanged and the
        /// AuthenticationStateChanged domain event fire only on a real transition. The field is
        /// assigned before either notification so handlers read the new value.
        /// </summary>
        private void SetAuthenticationState(AuthenticationState state) 
        {
            if (_authenticationState == state) return;

            _logger.Info("Authentication state set to '{0}'", state);
            _authenticationState = state;
            AuthenticationStateChanged(this, EventArgs.Empty);
            _domainEventManager.Publish(DomainEventType.AuthenticationStateChanged, _authenticationState);
        }

        internal string[] GetVideoCaptureDevices()
        {
            return _seldetix.GetVideoCaptureDevices();
        }

        internal string GetCurrentVideoFormat()
        {
            string format = _seldetix.GetCurrentVideoFormat();

            // A null or empty engine answer becomes the resolved "Unknown" text in parentheses,
            // for example "(Unknown)", so callers never get an empty string.
            if (string.IsNullOrEmpty(format))
            {
                format = string.Format("({0})", _textResolver.Get("Unknown"));
            }

            return format; 
        }

        internal String GetLatestVersion() {
            return _seldetix.GetLatestVersion();
        }

        internal void SendCommand(Command command)
        {
            var commandJson = command.ToJson();

            // The exception is caught right here, so an empty JSON never reaches ProcessCommand
            // and nothing propagates to the caller; the method just logs and returns.
            try
            {
                if (string.IsNullOrEmpty(commandJson))
                {
                    throw new ArgumentNullException("command");
                }
            }
            catch (ArgumentNullException exc)
            {
                _logger.Warn(exc, "Attempt to send null or empty Seldetix command");
                return;
            }

            // Both the command name and its full JSON are logged before handing the command to the
            // engine.
            _logger.Debug("Sending command '{0}', {1}", command.Name, commandJson);
            _seldetix.ProcessCommand(commandJson);
        }

        internal Contact TestCallContact { get; set; }
        /// <summary>
        /// Maps an engine status code to a text-resolver key by exact, case-sensitive comparison
        /// and returns the localized text. For example, "NETWORK_FAILURE" gives key "NoNetwork",
        /// then _textResolver.Get("NoNetwork"). Both version-mismatch codes share the key
        /// "AppNotCompatibleServer".
        /// </summary>
        private string GetCredentialNotValidErrorMessage(string msg) 
        {
            string key = null;

            if (msg == "INVALID_CREDENTIALS") key = "Invalid[AccountName]";
            else if (msg == "ACCOUNT_DISABLED") key = "AccountDisabled";
            else if (msg == "ACCOUNT_GROUP_DISABLED") key = "GroupDisabled";
            else if (msg == "ACCOUNT_EXPIRED") key = "AccountExp";
            else if (msg == "ACCOUNT_EXTERNAL_VALIDATION_MISSING") key = "AccountValidation";
            else if (msg == "ACCOUNT_END_OF_TRIAL") key = "TrialEnd";
            else if (msg == "ACCOUNT_SERVICE_SUSPENDED") key = "AccountSuspended";

            else if (msg == "PAIRING_DISABLED") key = "ActDisabled";
            else if (msg == "PAIRING_INVALID_AMS") key = "InvalidActCode";

            else if (msg == "SERVER_INVALID") key = "LoginErrorServerInvalid";
            else if (msg == "SERVER_UNREACHABLE") key = "UnableContactServer";

            else if (msg == "NETWORK_FAILURE") key = "NoNetwork";
            else if (msg == "NETWORK_DNS_UNREACHABLE") key = "DnsError";

            else if (msg == "REREGISTER_FAILURE") key = "LostServer";

            else if (msg == "CLIENT_VERSION_MISMATCH" || msg == "SERVER_VERSION_MISMATCH") key = "AppNotCompatibleServer";
            else if (msg == "SERVER_UNCONFIGURED") key = "AppNotConfigured";
            else if (msg == "SERVER_UNLICENSED") key = "NoLicense";

            else if (msg == "SYSTEM_UNSUPPORT_OS") key = "OSVersionUnsupported";
            else if (msg == "SYSTEM_UNKNOWN_ERROR") key = "SystemErrorOccurred";

            else if (msg == "GUEST_DISABLED") key = "GuestDialingDisabled";

            else if (msg == "SSO_COOKIE_EXPIRED") key = "SsoCookieExpired";
            else if (msg == "SSO_DID_NOT_COMPLETE_IN_TIME") key = "SsoDidNotCompleteInTime";
            else if (msg == "SSO_EMAIL_AND_COOKIE_DID_NOT_MATCH") key = "SsoEmailAndCookieDidNotMatch";
            else if (msg == "SSO_SERVER_RETURNED_FAILURE_WHILE_TOKEN_FETCHING") key = "SsoServerReturnedFailureWhileTokenFetching";

            // Any code not listed above, including null, throws an ArgumentException instead of
            // returning a generic message, so callers must only pass known codes.
            if (key == null) throw new ArgumentException("No matching key found", "msg");

            return _textResolver.Get(key);
        }
    }
}
