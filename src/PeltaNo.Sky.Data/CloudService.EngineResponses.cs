/*
 * Handles responses that the Seldetix engine sends back to the partial CloudService. It forwards
 * call statistics, turns login failure notifications into error events, and dispatches named
 * command responses. ProcessSeldetixResponse routes each response by command name. An
 * authentication result moves the authentication state, and a failed one also publishes a login
 * error. A core settings response rebuilds _currentUserProperties from the DTO, including guest
 * naming and custom PSTN numbers, then publishes CurrentUserChanged before it stores the help URL
 * and the telemetry and feedback flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;
using NLog;
using CallStatistics = PeltaNo.Seldetix.CallStatistics;

namespace PeltaNo.Sky.Data
{
    public partial class CloudService : ILogin, IDisposable
    {
        #region Public and Internal Events

        /// <summary>
        /// Relays engine call statistics to CallStatsReceived, with this service as the sender.
        /// </summary>
        private void SeldetixCallStatsReceived(CallStatistics stats)
        {
            CallStatsReceived(this, stats);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Maps a notification and its JSON details to an ErrorEvent. The event type stays
        /// LoginFailure unless one of the four proxy reason codes switches it to
        /// LoginCannotIdentify. A notification matching none of the branches ends with the message
        /// "ServerUnknownError".
        /// </summary>
        private ErrorEvent GetLoginErrorEvent(dynamic json, string notification)
        {
            var actionLinkType = DomainEventType.LoginFailure;
            string errorMessage = null;

            if (notification == Notifications.ServerConnectionFailure)
            {
                // A server connection failure without a reason code falls back to the generic
                // contact failure message.
                if (json["details"]["errorReasonCode"] != null)
                {
                    string errorReasonCode = json["details"]["errorReasonCode"].Value;
                    
                    switch (errorReasonCode)
                    {
                        case "HTTP_PROXY_MISSING_ADDRESS":
                            errorMessage = "ServerProxyMissingHostOrPort";
                            actionLinkType = DomainEventType.LoginCannotIdentify;
                            break;
                        case "HTTP_PROXY_INVALID_ADDRESS":
                            errorMessage = "ServerProxyInvalidHostOrPort";
                            actionLinkType = DomainEventType.LoginCannotIdentify;
                            break;
                        case "HTTP_PROXY_MISSING_CREDENTIALS":
                            errorMessage = "ServerProxyMissingUsernameOrPassword";
                            actionLinkType = DomainEventType.LoginCannotIdentify;
                            break;
                        case "HTTP_PROXY_INVALID_CREDENTIALS":
                            errorMessage = "ServerProxyInvalidUsernameOrPassword";
                            actionLinkType = DomainEventType.LoginCannotIdentify;
                            break;
                        default:
                            // SSO codes are passed through unchanged as the message, and the
                            // prefix match ignores case, so "ssoTimeout" becomes the message
                            // "ssoTimeout". Any other unknown code becomes "UnableContactServer".
                            if (errorReasonCode.StartsWith("SSO", StringComparison.InvariantCultureIgnoreCase))
                            {
                                errorMessage = errorReasonCode;
                            }
                            else
                            {
                                errorMessage = "UnableContactServer";
                            }
                            break;
                    }
                }
                else
                {
                    errorMessage = "UnableContactServer";
                }
            }
            else if (notification == "invalidServerVersion")
            {
                errorMessage = "LoginErrorServerInvalid";
            }
            else if (notification == "invalidServerPlatform")
            {
                errorMessage = "LoginErrorServerInvalid";
            }
            else if (notification == "unreachableDNS")
            {
                errorMessage = "DnsError";
            }
            else if (notification == "networkFailure")
            {
                errorMessage = "NoNetwork";
            }

            // This catch-all also covers a server connection failure whose reason code matched
            // nothing that set a message.
            if (errorMessage == null)
            {
                errorMessage = "ServerUnknownError";
            }

            return new ErrorEvent(actionLinkType, errorMessage);
        }

        /// <summary>
        /// Responses whose name is not one of the three cases are ignored. The failure check runs
        /// for every response, but only the login-type case reads its result.
        /// </summary>
        private void ProcessSeldetixResponse(string name, string data)
        {
            //Check for cmd errors
            bool commandFailed = CheckForCommandFailure(data);
            
            switch (name)
            {
                case "performAuthentication":
                    // Only a result that carries an error field leads to the failure path.
                    dynamic json = JsonConvert.DeserializeObject(data);
                    // Because of the null-conditional, a response with no result object takes the
                    // success branch and moves to PendingProvisioning.
                    if (json["result"]?["error"] != null)
                    {
                        string error = json["result"]["error"].Value;
                        var logMessage = new StringBuilder();
                        logMessage.Append($"'performAuthenticationLogin' failed with error='{error}'");
                        // The parameter name is read only for these two errors.
                        if (error == "MissingParameter" || error == "WrongParameter")
                        {
                            logMessage.AppendFormat(" paramName='{0}'", json["result"]["paramName"].Value);
                        }
                        _logger.Warn(logMessage.ToString());
                        // The state is already LoginFailed by the time the LoginError event is
                        // published with the resolved "LoginFailed" text.
                        SetAuthenticationState(AuthenticationState.LoginFailed);
                        _domainEventManager.Publish(DomainEventType.LoginError, _textResolver.Get("LoginFailed"));
                    }
                    else
                    {
                        // Accepted: registration (STATUS_REGISTERED) completes the login.
                        SetAuthenticationState(AuthenticationState.PendingProvisioning);
                    }
                    break;
                case "getCoreSettings":
                    GetCoreSettings(data);
                    break;
                // A successful check publishes nothing here.
                case "determineSupportedLogInTypes":
                    // A failed login-type check falls back to the password login type.
                    if (commandFailed)
                    {
                        _domainEventManager.Publish(DomainEventType.LoginTypesNotification, LoginType.PasswordOnly);
                    }
                    break;
            }
        }

        /// <summary>
        /// Replaces _currentUserProperties with a new object, so properties and custom numbers from
        /// an earlier settings response are dropped. The name, the copied settings and the PSTN
        /// numbers are filled in before CurrentUserChanged is published.
        /// </summary>
        private void GetCoreSettings(string data)
        {
            var coreSettingsRootDto = JsonConvert.DeserializeObject<CoreSettingsRootDto>(data);
            _currentUserProperties = new UserProperties();

            var coreSettings = coreSettingsRootDto.result.coreSettings;

            // A guest name that equals the resolved "Guest" text is used as it is. Any other guest
            // name gets that text as a suffix, so "Visitor" becomes "Visitor (Guest)".
            if (_guestName != null)
            {
                var guest = _textResolver.Get("Guest");
                _currentUserProperties.Name = (_guestName == guest)
                    ? _guestName
                    : $"{_guestName} ({guest})";
                _currentUserProperties.IsGuest = true;
            }
            else
            {
                var displayName = coreSettings.sip_displayName;
                // With no SIP display name, the last attempted user name is used, cut before its
                // first "_SRV", so "jdoe_SRV2" becomes "jdoe".
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = _lastAttemptedUserName;
                    if (displayName.IndexOf("_SRV") != -1)
                    {
                        displayName = displayName.Split(new[] { "_SRV" }, StringSplitOptions.None)[0];
                    }
                }

                _currentUserProperties.Name = displayName;
            }

            // Must run after the new UserProperties is created, because it writes into that
            // object.
            ConvertSettingsToUserProperties(coreSettings);

            // The numbers are added to the list on the new properties object.
            DeserializeCustomPstnNumbers(coreSettings.pstnInboundPreferredNumbers);

            //server copy no support atm
            _currentUserProperties.CanCheckForUpdates = false;

            // Subscribers run before the upload, usage, feedback and help URL fields below are
            // updated, so they still see the values from before this response.
            _domainEventManager.Publish(DomainEventType.CurrentUserChanged, null);

            _coronerUpload = coreSettings.coronerUpload;
            _collectUsageData = coreSettings.enableSendClientStats;
            _callFeedbackEnabled = coreSettings.enableCollectSurvey;

            // An empty or missing help URL keeps the previous _helpUrl.
            if (!String.IsNullOrEmpty(coreSettings.onlineHelpURL))
            {
                _helpUrl = coreSettings.onlineHelpURL;
            }
        }

        /// <summary>
        /// Copies settings one-to-one onto _currentUserProperties. It reads primaryNumber through
        /// clusterInboundPSTNCfg, so that object has to be present.
        /// </summary>
        private void ConvertSettingsToUserProperties(CoreSettingsDto coreSettingsDto)
        {
            _currentUserProperties.ContactId = coreSettingsDto.contactID;
            _currentUserProperties.SipId = coreSettingsDto.sip_alias;
            _currentUserProperties.PrimaryNumber = coreSettingsDto.clusterInboundPSTNCfg.primaryNumber;
            _currentUserProperties.Extension = coreSettingsDto.extension;
            _currentUserProperties.ManageAccountUrl = coreSettingsDto.manageAccountURL;
            _currentUserProperties.ChangePasswordUrl = coreSettingsDto.changePasswordURL;
            _currentUserProperties.InternationalUrl = coreSettingsDto.clusterInboundPSTNNumberListURL;
            _currentUserProperties.GuestInviteUrl = coreSettingsDto.guestInviteURL;
            _currentUserProperties.InviteUserUrl = coreSettingsDto.inviteUserURL;
            _currentUserProperties.ReleaseNotesUrl = coreSettingsDto.latestWhatsNewURL;
            _currentUserProperties.LegalNoticesUrl = coreSettingsDto.tplURL;
            _currentUserProperties.CanEditMeetings = coreSettingsDto.enableMeetingCreation;
            _currentUserProperties.RecordingUrl = coreSettingsDto.vcRecordingURL;
            _currentUserProperties.UseInstantMessageEncryption = coreSettingsDto.useInstantMsgEncryption;
            _currentUserProperties.FavoritesEnabled = coreSettingsDto.favoritesEnabled;
            _currentUserProperties.PresenceOnlyOnFavorites = coreSettingsDto.presenceOnlyOnFavorites;
            _currentUserProperties.RecordingEnabled = coreSettingsDto.vcRecordingEnabled;
            _currentUserProperties.LecturerModeEnabled = coreSettingsDto.enableLecturerModeUI;
            _currentUserProperties.ModeratorModeEnabled = coreSettingsDto.enableModeratorModeUI;
            _currentUserProperties.EnableInstantMessaging = coreSettingsDto.enableInstantMsg;
            _currentUserProperties.SelfSignupDomainFilter = coreSettingsDto.selfSignupDomainFilter;
            _currentUserProperties.VoicePlusCallingEnabled = coreSettingsDto.voicePlusCallingEnabled;
        }

        /// <summary>
        /// Expects a JSON array of numbers, possibly wrapped in one pair of double quotes, such as
        /// "\"[...]\"", which becomes "[...]". Input that is blank or two characters or shorter,
        /// such as "[]", is skipped.
        /// </summary>
        private void DeserializeCustomPstnNumbers(string customNumbersData)
        {
            if (!String.IsNullOrWhiteSpace(customNumbersData) && customNumbersData.Length > 2)
            {
                if (customNumbersData.StartsWith("\"") && customNumbersData.EndsWith("\""))
                {
                    customNumbersData = customNumbersData.Substring(1, customNumbersData.Length - 2);
                }
                var numbersDto = new List<PstnInboundPreferredNumberDto>();
                try
                {
                    numbersDto = JsonConvert
                        .DeserializeObject<List<PstnInboundPreferredNumberDto>>(customNumbersData);
                }
                catch (Exception ex)
                {
                    // On failure numbersDto keeps the empty list created above, so nothing is
                    // added.
                    _logger.Error("Exception deserializing custom inbound PSTN numbers", ex, null);
                }
                // If the payload is the literal null, DeserializeObject returns null and no
                // numbers are added.
                numbersDto?.ForEach(n =>
                    _currentUserProperties.CustomInboundPhoneNumbers.Add(
                        new InternationalPhoneNumber(n.id, n.countryCode, n.phoneNumber)));
            }
        }

        #endregion
    }
}
