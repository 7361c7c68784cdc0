/*
 * Names the events published through IDomainEventManager.Publish; EventPublished subscribers
 * switch on this type to know what the optional payload means. Members are grouped loosely by
 * area: login, calls and conferences, chat, devices, diagnostics, contacts and recents, and
 * software update. No explicit values are given, so each member's number is its position, and
 * inserting a member shifts every later number; this matters only where the numbers are stored or
 * exchanged.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
    public enum DomainEventType
    {
        AddedConferenceParticipant,
        AuthenticationStateChanged,
        AvailableDevicesChanged,

        CallablesLoaded,
        CallEnded,
        CallQueued,
        CameraAvailabilityChanged,

        /// <summary>
        /// ChatMessageSent and ChatMessageNotSent are the success and failure outcomes of a send.
        /// </summary>
        ChatDisabled,
        ChatEnabled,
        ChatFeatureNotAllowed,
        ChatMessageReceived,
        ChatMessageSent,
        ChatMessageNotSent,
        ChatNoMoreMessages,
        ClearAllChatMessages,

        ConferenceProperties,
        ConferenceEntered,
        ConferenceIncomingChanged,
        ConferenceParticipantAddError,
        ConferenceParticipantDidNotJoin,
        ConferenceParticipantJoined,
        ConferenceParticipantLeft,

        Connected,
        ContactChanged,

        ConversationParticipants,
        ConversationParticipantsChanged,

        /// <summary>
        /// Coroner events cover the capture started by IDiagnosticService.StartCoroner and its
        /// upload, each with a success and a failure member.
        /// </summary>
        CoronerFailed,
        CoronerStarted,
        CoronerSucceeded,
        CoronerUploadFailed,
        CoronerUploadSucceeded,

        CurrentConferenceChanged,
        CurrentConferenceMigrated,
        CurrentCallStatisticsChanged,
        CurrentUserChanged,
        CurrentUserPropertiesChanged,

        DeviceChanged,
        Dialtone,
        Disconnected,
        DisplayAlert,
        DoNotDisturb,

        LeaveConversation,

        LicenseError,
        LineCapabilitiesChanged,
        LineChanged,
        LineRinging,

        LocalPtzCapabilityChanged,
        LocalRinging,
        LocalVideoCaptureFailedToStart,
        LocalVideoCaptureStarted,

        /// <summary>
        /// Login outcomes; LoginTypesNotification goes with the supported-types query in ILogin.
        /// </summary>
        LoginError,
        LoginCannotIdentify,
        LoginFailure,
        LoginProxyIncompleteError,
        LoginProxyOtherError,
        LoginSucceded,
        LoginTypesNotification,

        ManualDialFailed,

        MeetingChanged,

        MicrophoneLevelChanged,
        MicrophoneMuted,
        MicrophoneSignalPowerLevelChanged,

        MissedCall,
        
        NetworkQualityGood,
        NetworkQualityPoor,
        NonGroupContactConverted,
        NonGroupContactUnConverted,
        NewIncomingConference,
        NoVideoTransmission,

        ParticipantsRefreshed,
        PresentationEntriesAvailable,
        PresentationStateChanged,

        ReceivingRemoteAudio,
        ReceivingRemoteVideo,

        RecentChanged,
        RecentsCleared,
        ReconnectedFromOffline,
        RecordingStateChanged,
        Redirect,
        RemoteRinging,
        RemovedConferenceParticipant,

        /// <summary>
        /// Success and failure pairs for saving contacts, meetings and favorites through
        /// ICallableRepository.
        /// </summary>
        SaveContactFailed,
        SaveContactSucceeded,
        SaveMeetingFailed,
        SaveMeetingSucceeded,
        SetFavoriteFailed,
        SetFavoriteSucceeded,
        SettingsChanged,

        /// <summary>
        /// Download progress and result for ISoftwareUpdate.StartDownload.
        /// </summary>
        SoftwareUpdateDownloadCompleted,
        SoftwareUpdateDownloadFailed,
        SoftwareUpdateDownloadProgress,

        StateTransition,
        Terminated,
        TestCallEntryChanged,

        VideoMuted,
        VideoReady
    }
}
