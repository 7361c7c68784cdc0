/*
 * Holds command name strings, one constant per command, mostly grouped by initial letter with
 * blank lines between groups. The class is internal and static and every member is const, so each
 * value is fixed at compile time, copied into the code that uses it, and visible only inside this
 * assembly. Values are plain text compared as written; C# string equality is ordinal and
 * case-sensitive by default, so a change in case yields a different string.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    internal static class Commands
    {
        /// <summary>
        /// Most values are the member name with its first letter lowercased: AnswerCall becomes
        /// answerCall. The entries commented below break that pattern in some way, so a value
        /// cannot always be rebuilt from its name.
        /// </summary>
        public const string AnswerCall = "answerCall";
        public const string ConferenceAddParticipant = "conferenceAddParticipant";
        public const string ConferenceMergeWithActive = "conferenceMergeWithActive";
        public const string ConferenceMigrateFromActive = "conferenceMigrateFromActive";
        public const string ConferenceParticipantChangeLayout = "conferenceParticipantChangeLayout";
        public const string ConferenceRemoveParticipant = "conferenceRemoveParticipant";
        public const string ConferenceStartRecording = "conferenceStartRecording";
        public const string ConferenceStopRecording = "conferenceStopRecording";
        public const string ConferenceMuteAll = "conferenceMuteAll";
        public const string ConferenceMuteParticipant = "conferenceMuteParticipant";

        public const string DeleteContact = "deleteContact";
        public const string DeleteHistory = "deleteHistory";
        public const string DeleteHistoryEntry = "deleteHistoryEntry";
        public const string DeleteMeeting = "deleteMeeting";
        public const string DeleteRecordedCall = "deleteRecordedCall";
        public const string DetermineSupportedLoginTypes = "determineSupportedLogInTypes";
        public const string DropCall = "dropCall";

        /// <summary>
        /// Its value shares the micSignalPowerNotification stem with
        /// Events.MicSignalPowerNotification.
        /// </summary>
        public const string EnableMicSignalPowerNotification = "enableMicSignalPowerNotification";

        /// <summary>
        /// This value does not follow the lowercased-name pattern: it carries a double-underscore
        /// prefix, and the member name is only its final segment with the first letter capitalized.
        /// </summary>
        public const string Ge264p = "__x_seldetix_ge264p";
        public const string GetAppInfo = "getAppInfo";
        public const string GetApplicationSettings = "getApplicationSettings";
        /// <summary>
        /// Capture and playback devices have separate commands, and video capture devices have
        /// their own at GetVideoCaptureDevices.
        /// </summary>
        public const string GetAudioCaptureDevices = "getAudioCaptureDevices";
        public const string GetAudioPlaybackDevices = "getAudioPlaybackDevices";
        public const string GetCallInfo = "getCallInfo";
        public const string GetContact = "getContact";
        public const string GetContactByUri = "getContactByUri";
        public const string GetContacts = "getContacts";
        public const string GetConversation = "getConversation";
        public const string GetConversationParticipants = "getConversationParticipants";
        public const string GetCoreSettings = "getCoreSettings";
        public const string GetCoreTranslations = "getCoreTranslations";
        public const string GetFlasherDevices = "getFlasherDevices";
        public const string GetHistory = "getHistory";
        public const string GetHistoryEntry = "getHistoryEntry";
        public const string GetLicenseInfo = "getLicenseInfo";
        public const string GetMicLevel = "getMicLevel";
        public const string GetNotificationDevices = "getNotificationDevices";
        public const string GetPresEntries = "getPresEntries";
        public const string GetRecordedCall = "getRecordedCall";
        public const string GetRecordedCalls = "getRecordedCalls";
        public const string GetRemotePartyInfo = "getRemotePartyInfo";
        public const string GetSoftphoneInfo = "getSoftphoneInfo";
        public const string GetSpeakerLevel = "getSpeakerLevel";
        public const string GetVideoCaptureDevices = "getVideoCaptureDevices";

        public const string JoinConversation = "joinConversation";

        public const string LeaveConversation = "leaveConversation";
        public const string LoadNextContactsBlock = "loadNextContactsBlock";

        public const string MakeCall = "makeCall";
        public const string MoveLocalCamera = "moveLocalCamera";

        public const string NotifyIdle = "notifyIdle";

        public const string OpenVideoCaptureDriverSettings = "openVideoCaptureDriverSettings";

        public const string PerformAuthentication = "performAuthentication";
        /// <summary>
        /// Like DetermineSupportedLoginTypes, the value uses LogIn with a capital I, and SSO stays
        /// upper case in both name and value.
        /// </summary>
        public const string PerformSSOLogin = "performSSOLogIn";
        public const string PerformUpdate = "performUpdate";
        public const string ProcessDebugString = "processDebugString";

        public const string RequestVideoFormat = "requestVideoFormat";
        public const string RegisterEndpoint = "registerEndpoint";
        public const string ReplaceLicense = "replaceLicense";

        public const string SaveContact = "saveContact";
        public const string SaveMeeting = "saveMeeting";
        public const string SaveRecordedCall = "saveRecordedCall";
        /// <summary>
        /// Same prefixed form as Ge264p; the two values differ only in the first letter of their
        /// final segment.
        /// </summary>
        public const string Se264p = "__x_seldetix_se264p";
        public const string SearchContacts = "searchContacts";
        public const string SearchHistory = "searchHistory";
        public const string SearchServerContacts = "searchServerContacts";
        /// <summary>
        /// Acronyms stay upper case in the value, so this is sendDTMF rather than senddtmf;
        /// SendFECC below follows the same rule.
        /// </summary>
        public const string SendDTMF = "sendDTMF";
        public const string SendFECC = "sendFECC";
        public const string SendInstantMsg = "sendInstantMsg";
        public const string SendPublish = "sendPublish";
        public const string SendSurvey = "sendSurvey";
        public const string SetAppGuiPosition = "setAppGuiPosition";
        public const string SetApplicationSettings = "setApplicationSettings";
        public const string SetCallOnHold = "setCallOnHold";
        public const string SetCameraPrivacyMode = "setCameraPrivacyMode";
        public const string SetCoreSettings = "setCoreSettings";
        public const string SetCoreTranslations = "setCoreTranslations";
        public const string SetFavorite = "setFavorite";
        public const string SetMicLevel = "setMicLevel";
        public const string SetMicMuted = "setMicMuted";
        public const string SetPublishBlocked = "setPublishBlocked";
        public const string SetSpeakerLevel = "setSpeakerLevel";
        public const string SetSpeakerMuted = "setSpeakerMuted";
        public const string SetUserSettings = "setUserSettings";
        public const string ShowVideoComposer = "showVideoComposer";
        public const string SkipUpdate = "skipUpdate";
        public const string StartAudioPlayback = "startAudioPlayback";
        /// <summary>
        /// This value starts with a capital S, while the StopCapturerVideo value starts lowercase,
        /// so the start and stop values differ in case as well as in verb.
        /// </summary>
        public const string StartCapturerVideo = "StartCapturerVideo";
        /// <summary>
        /// Both coroner values, this one and StopCoroner's, start with a capital letter and repeat
        /// the member name unchanged.
        /// </summary>
        public const string StartCoroner = "StartCoroner";
        public const string StartNotificationPlayback = "startNotificationPlayback";
        public const string StartPlaybackRecordedCall = "startPlaybackRecordedCall";
        public const string StartPresentation = "startPresentation";
        public const string StartTranscodingRecordedCall = "startTranscodingRecordedCall";
        public const string StopAudioPlayback = "stopAudioPlayback";
        public const string StopCapturerVideo = "stopCapturerVideo";
        public const string StopCoroner = "StopCoroner";
        public const string StopNotificationPlayback = "stopNotificationPlayback";
        public const string StopPlaybackRecordedCall = "stopPlaybackRecordedCall";
        public const string StopPresentation = "stopPresentation";
        public const string StopUpdate = "stopUpdate";
        /// <summary>
        /// Four sync commands follow, one each for contacts, conversations, history and recorded
        /// calls.
        /// </summary>
        public const string SyncContacts = "syncContacts";
        public const string SyncConversations = "syncConversations";
        public const string SyncHistory = "syncHistory";
        public const string SyncRecordedCalls = "syncRecordedCalls";
    }
}
