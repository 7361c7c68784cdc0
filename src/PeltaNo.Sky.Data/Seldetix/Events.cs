/*
 * Lists event name strings as fields of a public static class, so other assemblies can reach them,
 * unlike the internal Commands. The fields are static but neither const nor readonly: each read
 * takes the field's current value, any code that sees the class may assign a new one, and none can
 * serve as a switch case label. Values are matched as written, case included.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    public static class Events
    {
        public static string ApplicationNotification = "applicationNotification";
        /// <summary>
        /// Capture and playback device changes are separate events; video device changes use
        /// VideoDevicesChangedNotification.
        /// </summary>
        public static string AudioCaptureDevicesChangedNotification = "audioCaptureDevicesChangedNotification";
        public static string AudioPlaybackDevicesChangedNotification = "audioPlaybackDevicesChangedNotification";
        public static string AuthenticationNotification = "authenticationNotification";
        public static string CallNotification = "callNotification";
        public static string CameraPrivacyModeNotification = "cameraPrivacyModeNotification";

        public static string ConferenceCreated = "conferenceCreated";
        public static string ConferenceDestroyed = "conferenceDestroyed";
        public static string ConferenceParticipantDidNotJoin = "conferenceParticipantDidNotJoin";
        public static string ConferenceParticipantJoined = "conferenceParticipantJoined";
        public static string ConferenceParticipantLeft = "conferenceParticipantLeft";
        public static string ConferenceRecordingDidNotStart = "conferenceRecordingDidNotStart";
        public static string ConferenceRecordingStarted = "conferenceRecordingStarted";
        public static string ConferenceRecordingStopped = "conferenceRecordingStopped";
        public static string ConferenceSelfParticipantSearching = "conferenceSelfParticipantSearching";
        /// <summary>
        /// This entry sits in the conference block rather than with the L group, and its value
        /// spells logIn with a capital I.
        /// </summary>
        public static string LoginTypesNotification = "logInTypesNotification";
        public static string ConferenceSelfParticipantServerCallLegIDChanged = "conferenceSelfParticipantServerCallLegIDChanged";
        public static string ConferenceUpdated = "conferenceUpdated";
        public static string ContactNotification = "contactNotification";
        public static string ContactsNotification = "contactsNotification";
        public static string CoreSettingsNotification = "coreSettingsNotification";
        public static string CoronerEvent = "coronerEvent";

        public static string GetConversationNotification = "getConversationNotification";
        public static string GetConversationParticipantsNotification = "getConversationParticipantsNotification";

        public static string EndpointNotification = "endpointNotification";

        public static string HistoryEntryNotification = "historyEntryNotification";
        public static string LeaveConversationNotification = "leaveConversationNotification";
        public static string MeetingConversationNotification = "meetingConversationNotification";

        /// <summary>
        /// Three microphone notifications; MicSignalPowerNotification shares its stem with
        /// Commands.EnableMicSignalPowerNotification.
        /// </summary>
        public static string MicLevelNotification = "micLevelNotification";
        public static string MicMutedNotification = "micMutedNotification";
        public static string MicSignalPowerNotification = "micSignalPowerNotification";

        /// <summary>
        /// The member name spells out Message, but the value keeps the abbreviated
        /// onInstantMsgReceived, the same text as the OnInstantMsgReceived class name apart from
        /// its first letter.
        /// </summary>
        public static string OnInstantMessageReceived = "onInstantMsgReceived";
        public static string OnMicLevelRangeNotification = "onMicLevelRangeNotification";
        public static string OnRedirectRequest = "onRedirectRequest";
        public static string OnSpeakerLevelRangeNotification = "onSpeakerLevelRangeNotification";
        public static string PresentationNotification = "presentationNotification";
        public static string PresEntryNotification = "presEntryNotification";
        public static string ProvisioningError = "provisioningError";
        /// <summary>
        /// The value starts with upper-case letters, unlike the camelCase of the other values.
        /// </summary>
        public static string PTZStatus = "PTZStatus";

        public static string SoftwareUpdateNotification = "softwareUpdateNotification";
        public static string SoftwareUpdateProgress = "softwareUpdateProgress";
        public static string SoftwareUpdateReady = "softwareUpdateReady";
        public static string SpeakerLevelNotification = "speakerLevelNotification";
        public static string StartupLicenseNotification = "startupLicenseNotification";

        /// <summary>
        /// Its value is the SyncConversationsNotification class name with a lowercase first letter;
        /// writing Events.SyncConversationsNotification keeps the field apart from that class.
        /// </summary>
        public static string SyncConversationsNotification = "syncConversationsNotification";

        public static string VideoDevicesChangedNotification = "videoDevicesChangedNotification";
    }
}
