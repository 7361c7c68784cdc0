/*
 * Reacts to named events from the Seldetix engine, each carrying a JSON payload whose fields sit
 * under a details object. A single if/else chain on the event name parses the payload into a
 * dynamic object. Depending on the event, it sends commands back through SendCommand, updates
 * fields shared with the rest of the partial class (such as _authenticationState, the help and
 * recovery URLs, _isTunneling and _loginType), and publishes domain events with text from
 * _textResolver. Several branches start _seldetix.Logout() on a background task and then set
 * LoginFailed straight away, without waiting for the logout to finish.
 */
using PeltaNo.Seldetix;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using ErrorEvent = PeltaNo.Sky.Domain.ValueTypes.ErrorEvent;
using File = System.IO.File;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;
using Task = System.Threading.Tasks.Task;

namespace PeltaNo.Sky.Data
{
    public partial class CloudService : ILogin, IDisposable
    {
        /// <summary>
        /// Event names that match no branch are ignored. Branches that test a property against null
        /// before reading Value treat that property as optional, while the others read it directly.
        /// </summary>
        private void ProcessSeldetixEvent(string name, string data)
        {
            if (name == Events.SoftwareUpdateNotification)
            {
                dynamic metadata = JsonConvert.DeserializeObject<dynamic>(data);
                // An update notification is answered by telling the engine to skip the reported
                // latestVersion, so that exact version string is echoed back.
                var cmd = new Command("skipUpdate");
                cmd.AddParameter("version", metadata.details.latestVersion.Value);
                SendCommand(cmd);
            }
            else if (name == Events.CoreSettingsNotification)
            {
                dynamic metadata = JsonConvert.DeserializeObject<dynamic>(data);
                var notification = (string)metadata.details.notification.Value;
                if (notification == Notifications.MissingMandatoryConfiguration)
                {
                    // When mandatory configuration is missing, this builds an ExpandoObject whose
                    // only member is cameraDevice set to an empty string, and asks the engine to
                    // save it as core settings.
                    dynamic dataObj = new System.Dynamic.ExpandoObject();
                    dataObj.cameraDevice = "";

                    var command = new Command("setCoreSettings");
                    command.AddParameter("save", true);
                    command.AddParameter("coreSettings", dataObj);

                    SendCommand(command);
                }
            }
            else if (name == Events.StartupLicenseNotification)
            {
                dynamic data1 = JsonConvert.DeserializeObject<dynamic>(data);
                var notification = (string)data1.details.notification.Value;
                // Any startup license notification other than LoadSuccessful counts as a license
                // failure: the state becomes LicenseError and the NoLicense text is published.
                if (notification != Notifications.LoadSuccessful)
                {
                    _logger.Info("Event '{0}' received with value '{1}", Events.StartupLicenseNotification, notification);
                    SetAuthenticationState(AuthenticationState.LicenseError);
                    _domainEventManager.Publish(DomainEventType.LicenseError, _textResolver.Get("NoLicense"));
                }
            }
            else if (name == Events.ApplicationNotification)
            {
                dynamic metadata = JsonConvert.DeserializeObject<dynamic>(data);
                if ((string)metadata.details.notification.Value == Notifications.RequestUserSettings)
                {
                    // The reply enables presence and instant messaging with encryption, and passes
                    // the two-letter code of the current UI culture as the language, for example
                    // "de" for a de-DE culture.
                    var command = new Command("setUserSettings");
                    var parameters = new Dictionary<string, dynamic>
                    {
                        { "enablePresence", true },
                        { "enableInstantMsg", true },
                        { "useInstantMsgEncryption", true },
                        { "language", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName }
                    };
                    command.AddParameter("userSettings", parameters);
                    SendCommand(command);
                }
                else if ((string)metadata.details.notification.Value == Notifications.InitCompleted &&
                         _authenticationState == AuthenticationState.Initializing)
                {
                    // InitCompleted only moves the state from Initializing to NotAuthenticated; in
                    // any other state it changes nothing.
                    SetAuthenticationState(AuthenticationState.NotAuthenticated);
                }
            }
            else if (name == Events.AuthenticationNotification)
            {
                // The recovery URL is cleared on every authentication notification, before the
                // LoggingIn check, so it is non-null only after a CredentialNotValid notification
                // that carried one.
                _passwordRecoveryUrl = null;
                if (_authenticationState == AuthenticationState.LoggingIn)
                {
                    // While LoggingIn, authentication notifications are dropped after clearing the
                    // recovery URL.
                    return;
                }
                dynamic metadata = JsonConvert.DeserializeObject<dynamic>(data);
                var id = (string)metadata.details.notification.Value;
                if (id == Notifications.CredentialNotValid)
                {
                    if (_shuttingDown)
                    {
                        // During shutdown the field is assigned directly, bypassing
                        // SetAuthenticationState, and no event is published.
                        _authenticationState = AuthenticationState.LoginFailed;
                        return;
                    }
                    if (metadata.details.passwordRecoveryURL != null)
                    {
                        _passwordRecoveryUrl = (string)metadata.details.passwordRecoveryURL.Value;
                    }
                    // These optional fields are copied only when present, so earlier _helpUrl,
                    // _serverRequired and _authType values stay in place when a notification
                    // leaves them out.
                    if (metadata.details.onlineHelpURL != null)
                    {
                        _helpUrl = (string)metadata.details.onlineHelpURL.Value;
                    }
                    if (metadata.details.isServerRequired != null)
                    {
                        _serverRequired = (bool)metadata.details.isServerRequired.Value;
                    }
                    if (metadata.details.requiredAuthType != null)
                    {
                        _authType = (string)metadata.details.requiredAuthType.Value;
                    }
                    string errorReasonCode = null;
                    if (metadata.details.errorReasonCode != null)
                    {
                        errorReasonCode = (string)metadata.details.errorReasonCode.Value;
                    }
                    if ((errorReasonCode == "MISSING_CREDENTIALS") || (errorReasonCode == "INVALID_CREDENTIALS"))
                    {
                        if (metadata.details.passwordRecoveryURL != null)
                        {
                            _passwordRecoveryUrl = (string)metadata.details.passwordRecoveryURL.Value;
                        }
                    }
                    // A missing reason code or missing credentials sets LoginFailed under the lock
                    // and publishes no LoginError event; only the other codes produce a
                    // user-facing message.
                    if ((errorReasonCode == null) ||
                        (errorReasonCode == "MISSING_CREDENTIALS"))
                    {
                        lock (_lockObject)
                        {
                            SetAuthenticationState(AuthenticationState.LoginFailed);
                        }
                    }
                    else
                    {
                        // For reason codes other than null and MISSING_CREDENTIALS, the state
                        // changes only when provisioning was pending. For example,
                        // INVALID_CREDENTIALS while NotAuthenticated leaves the state as it is and
                        // only publishes the message for that code.
                        if (_authenticationState == AuthenticationState.PendingProvisioning)
                        {
                            Task.Run(() => { _seldetix.Logout(); });
                            SetAuthenticationState(AuthenticationState.LoginFailed);
                        }
                        if (errorReasonCode == "ACCOUNT_EXTERNAL_VALIDATION_MISSING")
                        {
                            // The account validation URL is stored only for
                            // ACCOUNT_EXTERNAL_VALIDATION_MISSING, and only when the payload
                            // includes it.
                            if (metadata.details.accountValidationUrl != null)
                            {
                                _accountValidationUrl = (string)metadata.details.accountValidationUrl.Value;
                            }
                        }
                        var loginErrorMessage = GetCredentialNotValidErrorMessage(errorReasonCode);
                        _domainEventManager.Publish(DomainEventType.LoginError, loginErrorMessage);
                    }
                }
                else if (id == Notifications.AuthenticationSuccessful)
                {
                }
                else
                {
                    // Every notification id other than CredentialNotValid and
                    // AuthenticationSuccessful is turned into an event type and resource key by
                    // GetLoginErrorEvent. The state always becomes LoginFailed, with a background
                    // logout first when provisioning was pending.
                    ErrorEvent errorEvent = GetLoginErrorEvent(metadata, id);
                    if (_authenticationState == AuthenticationState.PendingProvisioning)
                    {
                        Task.Run(() => { _seldetix.Logout(); });
                    }
                    SetAuthenticationState(AuthenticationState.LoginFailed);
                    _domainEventManager.Publish(errorEvent.Type, _textResolver.Get(errorEvent.Key));
                }
            }
            else if (name == Events.ProvisioningError)
            {
                dynamic metadata = JsonConvert.DeserializeObject<dynamic>(data);
                var error = (string)metadata.details.error.Value;
                // Only "serverConnectionFailure" maps to UnableContactServer; every other error
                // string, including unknown ones, maps to ProvisionOtherError.
                var resourceKey = error == "serverConnectionFailure" ? "UnableContactServer" : "ProvisionOtherError";

                _logger.Error("Provisioning error: '{0}'", error);
                // A provisioning error always starts a logout in the background, whatever the
                // current state.
                Task.Run(() => { _seldetix.Logout(); });
                SetAuthenticationState(AuthenticationState.LoginFailed);
                _domainEventManager.Publish(DomainEventType.LoginError, _textResolver.Get(resourceKey));
            }
            else if (name == Events.EndpointNotification)
            {
                dynamic endpointMetadata = JsonConvert.DeserializeObject<dynamic>(data);
                // Only events for the sip endpoint are handled; events for other endpoints are
                // ignored.
                if ((string)endpointMetadata.details.endpoint.Value == "sip")
                {
                    var sipRegistration = (string)endpointMetadata.details.type.Value;
                    switch (sipRegistration)
                    {
                        case "STATUS_REGISTERING":
                            break;
                        case "STATUS_REGISTERED":
                            // The tunnel flag, the state checks and the move to Authenticated all
                            // run under _lockObject, so they happen as one step with respect to
                            // other code that takes the same lock.
                            lock (_lockObject)
                            {
                                if (endpointMetadata.details.subtype != null)
                                {
                                    if ((string)endpointMetadata.details.subtype.Value == "TUNNEL_MODE_ENABLED")
                                    {
                                        // The tunnel flag is only ever set here; the UNINIT case
                                        // is what clears it.
                                        _isTunneling = true;
                                    }
                                }
                                if (_authenticationState == AuthenticationState.LoggingIn)
                                {
                                    // This return leaves the whole method; the lock statement
                                    // releases _lockObject on the way out.
                                    return;
                                }
                                if (_authenticationState == AuthenticationState.PendingProvisioning)
                                {
                                    // LoginSucceded is published only when coming from
                                    // PendingProvisioning, and before the state moves to
                                    // Authenticated.
                                    _domainEventManager.Publish(DomainEventType.LoginSucceded);
                                }
                                // The settings and sync commands go out once per transition into
                                // Authenticated; repeated STATUS_REGISTERED events while already logged
                                // in send nothing.
                                if (_authenticationState != AuthenticationState.Authenticated)
                                {
                                    SetAuthenticationState(AuthenticationState.Authenticated);

                                    var command = new Command("getCoreSettings");
                                    SendCommand(command);

                                    // A session with a non-null _guestName still fetches core
                                    // settings but skips the contact and history sync.
                                    if (_guestName == null)
                                    {
                                        command = new Command("syncContacts");
                                        SendCommand(command);

                                        command = new Command("syncHistory");
                                        SendCommand(command);
                                    }
                                }
                            }
                            break;
                        case "STATUS_OK_NO_GK":
                        case "STATUS_UNREGISTERING":
                            break;
                        case "FINAL_REGISTRATION_FAILURE":
                            // A final registration failure forces offline in every state, unlike
                            // UNINIT.
                            SetOffline();
                            break;
                        case "UNINIT":
                            _isTunneling = false;
                            // Losing initialisation only forces offline from Authenticated; in other
                            // states only the tunnel flag is reset.
                            if (_authenticationState == AuthenticationState.Authenticated)
                            {
                                SetOffline();
                            }
                            break;
                        case "STATUS_UNREGISTERED":
                            if (endpointMetadata.details.subtype != null)
                            {
                                var subtype = (string)endpointMetadata.details.subtype.Value;
                                // An admin or seized sign-out logs out and shows
                                // LoginErrorSignedOut, a server shutdown only goes offline, and a
                                // connection reset keeps the session and syncs contacts and
                                // history again. Any other subtype, or no subtype, does nothing.
                                if (subtype == "MCS_ADMIN" || subtype == "MCS_SEIZED")
                                {
                                    Task.Run(() => { _seldetix.Logout(); });
                                    SetAuthenticationState(AuthenticationState.LoginFailed);
                                    _domainEventManager.Publish(DomainEventType.LoginError, _textResolver.Get("LoginErrorSignedOut"));
                                }
                                else if (subtype == "MCS_SERVER_SHUTDOWN")
                                {
                                    SetOffline();
                                }
                                else if (subtype == "MCS_CONNECTION_RESET")
                                {
                                    Command command = new Command("syncContacts");
                                    SendCommand(command);
                                    command = new Command("syncHistory");
                                    SendCommand(command);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (name == Events.LoginTypesNotification)
            {
                var edata = JsonConvert.DeserializeObject<dynamic>(data);
                var notification = (string)edata.details.notification.Value;
                if (notification == "obtainedSupportedLogInTypes")
                {
                    // The supportedLoginTypes string is mapped to _loginType; any value not listed
                    // falls back to PasswordOnly.
                    switch ((string)edata.details.supportedLoginTypes.Value)
                    {
                        case "ssoOnly":
                            _loginType = LoginType.SsoOnly;
                            break;
                        case "ssoAndPassword":
                            _loginType = LoginType.SsoOnly;
                            break;
                        case "passwordOnly":
                            _loginType = LoginType.PasswordOnly;
                            break;
                        default:
                            _loginType = LoginType.PasswordOnly;
                            break;
                    }

                    // The chosen login type is published so listeners can adapt the login form.
                    _domainEventManager.Publish(DomainEventType.LoginTypesNotification, _loginType);
                }
                else if (notification == "couldNotGetSupportedLogInTypes" || notification == "invalidServerVersion")
                {
                    // When the types cannot be obtained or the server version is invalid, the code
                    // falls back to PasswordOnly and still publishes it, so listeners receive a
                    // login type either way.
                    _loginType = LoginType.PasswordOnly;
                    _domainEventManager.Publish(DomainEventType.LoginTypesNotification, _loginType);
                }
                else
                {
                    // Any other notification goes through GetLoginErrorEvent as the authentication
                    // errors do, but here the authentication state is left unchanged.
                    ErrorEvent errorEvent = GetLoginErrorEvent(edata, notification);
                    _domainEventManager.Publish(errorEvent.Type, _textResolver.Get(errorEvent.Key));
                }
            }
        }
    }
}
