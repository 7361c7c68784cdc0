namespace PeltaNo.Sky.Domain.ValueTypes
{
    /// <summary>
    /// Every notification sent through IDomainEventManager.Publish; subscribers switch on these
    /// values.
    /// </summary>
    public enum DomainEventType
    {
        AddedConferenceParticipant,
        AvailableDevicesChanged,

        /// <summary>
        /// Members are grouped by prefix, so related events sit together: chat, conference,
        /// coroner, login, save results and update downloads.
        /// </summary>
        CallablesLoaded,
        CallQueued,
        CameraAvailabilityChanged,

        ChatDisabled,
        ChatEnabled,
        ChatMessageReceived,
        ChatMessageSent,
        ChatMessageNotSent,
        ChatNoMoreMessages,
        ClearAllChatMessages,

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
        /// CoronerSucceeded and CoronerUploadSucceeded are separate, because collecting the data
        /// and uploading it can fail independently.
        /// </summary>
        CoronerFailed,
        CoronerStarted,
        CoronerSucceeded,
        CoronerUploadFailed,
        CoronerUploadSucceeded,

        CurrentConferenceChanged,
        CurrentConferenceMigrated,

        DeviceChanged,
        Dialtone,
        Disconnected,
        DoNotDisturb,

        LeaveConversation,

        LicenseError,
        LineCapabilitiesChanged,

        LocalPtzCapabilityChanged,
        LocalRinging,
        LocalVideoCaptureFailedToStart,
        LocalVideoCaptureStarted,

        /// <summary>
        /// Login failures are split by cause so proxy problems can be reported apart from other
        /// errors.
        /// </summary>
        LoginError,
        LoginProxyIncompleteError,
        LoginProxyOtherError,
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
        /// Save and favorite operations report success and failure as separate events instead of a
        /// return value.
        /// </summary>
        SaveContactFailed,
        SaveContactSucceeded,
        SaveMeetingFailed,
        SaveMeetingSucceeded,
        SetFavoriteFailed,
        SetFavoriteSucceeded,
        SettingsChanged,

        SoftwareUpdateDownloadCompleted,
        SoftwareUpdateDownloadFailed,
        SoftwareUpdateDownloadProgress,

        StateTransition,
        Terminated,

        VideoMuted,
        VideoReady
    }
}
