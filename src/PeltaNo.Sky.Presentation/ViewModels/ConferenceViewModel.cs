/*
 * Drives the in-call screen of a WPF client. It listens on the default messenger for domain
 * events, re-reads the current conference from the call manager on each one, and raises change
 * notifications so bound controls recompute their state. UpdateConferenceProperties is the central
 * refresh: it rebuilds the participant description, the tooltip and the moderator's multi-way
 * list, then runs the escalation logic to decide whether in-call chat is available. Setting that
 * chat flag loads or drops the chat view model and shows or hides the chat area through the shell.
 * Commands mostly forward to the call manager or device repository. Child view models come from
 * the view model factory and are released back to it before their collections are cleared.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Factories;
using PeltaNo.Sky.Presentation.Messaging;
using PeltaNo.Sky.Presentation.Services;
using PeltaNo.Sky.Presentation.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Drawing;

namespace PeltaNo.Sky.Presentation.ViewModels
{
	public class ConferenceViewModel : ViewModelBase
	{
        #region private fields
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("ConferenceViewModel");

        private readonly ILogin _login;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ICallManager _callManager;
        private readonly ICallableRepository _callableRepository;
        private readonly IViewService _viewService;
        private readonly IViewModelFactory _viewModelFactory;

        /// <summary>
        /// Once a moderator's refresh sets this, it stays true until the current conference becomes
        /// null, so the multi-way list keeps being built even after participants drop below the
        /// threshold.
        /// </summary>
        private bool _isMultiWay;
        /// <summary>
        /// Cached result of UpdateRemotePtzEnabled. RemotePtzButtonVisible only reads it, so it is
        /// as fresh as the last LineChanged event or conference refresh.
        /// </summary>
        private bool _remotePtzEnabled;

        /// <summary>
        /// The description, tooltip and drop-call texts are recomputed in
        /// UpdateConferenceProperties, and their getters just return these fields, so each change
        /// must be followed by a notification.
        /// </summary>
        private string _conferenceDescription;
        private string _presentationDescription;
        private string _participantTooltipText;
        /// <summary>
        /// Chosen from the recording state in DomainEvent.
        /// </summary>
        private string _recordingButtonTooltipText;
        private string _dropCallTooltipText;

        /// <summary>
        /// Filled only for moderators by UpdateConferenceProperties. Items come from the view model
        /// factory and are released to it before the collection is cleared.
        /// </summary>
        private readonly ObservableCollection<MultiWayParticipantViewModel> _multiWayParticipants;
        /// <summary>
        /// Replaced as a whole each time the call manager reports available presentation entries.
        /// </summary>
        private readonly ObservableCollection<PresentationEntryViewModel> _presentationEntries;
        private bool _presentationEntriesVisible;

        private readonly IChatService _chatService;
        private readonly IShell _shell;

        /// <summary>
        /// Result of the last escalation check. Its setter runs the chat on/off logic on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        private bool _canSendReceiveChatMessages;
        private bool _joinChatVisible;
        private string _newMessageText;
        private ChatViewModel _chat;
        /// <summary>
        /// Set when the far end starts ringing and cleared when the conference is entered.
        /// </summary>
        private bool _awaitingConference;
        /// <summary>
        /// Set when a one-to-one call shrinks back to one other party after being escalated. It
        /// suppresses the next slide-in of the chat area and is reset after the next chat switch.
        /// </summary>
        private bool _deEscalated;
        /// <summary>
        /// Marks that a non-meeting call grew to more than one other participant.
        /// </summary>
        private bool _escalated;
        /// <summary>
        /// Transparent window created for a desktop-window presentation. It is closed when
        /// presenting stops, when a new entry is chosen, or when the call disconnects.
        /// </summary>
        private Window _currentDesktopPresentationWindow;
        #endregion

        #region constructor
        /// <summary>
        /// Rejects any null dependency with an ArgumentNullException naming the parameter. It then
        /// registers for domain events and in-call chat messages on the default messenger and
        /// builds the commands.
        /// </summary>
        public ConferenceViewModel(ILogin login,
                                   IDeviceRepository deviceRepository,
                                   IViewModelFactory viewModelFactory,
                                   ICallManager callManager,
                                   ICallableRepository callableRepository,
                                   IViewService viewService,
                                   IChatService chatService,
                                   IShell shell)
		{
            if (login == null)
            {
                throw new ArgumentNullException("login");
            }

            if (deviceRepository == null)
            {
                throw new ArgumentNullException("deviceRepository");
            }

            if (viewModelFactory == null)
            {
                throw new ArgumentNullException("viewModelFactory");
            }

            if (callManager == null)
            {
                throw new ArgumentNullException("callManager");
            }

            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }

            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }

            if (chatService == null)
            {
                throw new ArgumentNullException("chatService");
            }

            if (shell == null)
            {
                throw new ArgumentNullException("shell");
            }

            _login = login;
            _deviceRepository = deviceRepository;
            _viewModelFactory = viewModelFactory;
            _callManager = callManager;
            _callableRepository = callableRepository;
            _viewService = viewService;
            _chatService = chatService;
            _shell = shell;
            // Matches the text used for RecordingState.None, so the button is labelled correctly
            // before the first recording event arrives.
            _recordingButtonTooltipText = Localization.TextResolver.Get("StartRecording2");

            _multiWayParticipants = new ObservableCollection<MultiWayParticipantViewModel>();
            _presentationEntries = new ObservableCollection<PresentationEntryViewModel>();

            // Both registrations use Messenger.Default; the base Cleanup of the MvvmLight view
            // model unregisters this instance from it.
            Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
            Messenger.Default.Register<ChatHandledInCallMessage>(this, OnChatHandledInCallMessage);

            InitCommands();
        }
        #endregion

        /// <summary>
        /// Releases the factory-created participant and presentation view models after the base
        /// cleanup has removed the messenger registrations.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            ClearMultiWayParticipants();
            ClearPresentationEntries();
        }

        #region public properties
        /// <summary>
        /// With no conference the microphone button shows. In a call it shows only while audio is
        /// sent and the participant mute-all control is hidden, so those two controls do not appear
        /// together.
        /// </summary>
        public bool MuteMicrophoneVisible
	    {
	        get
	        {
	            if (_callManager.GetCurrentConference() == null)
	            {
	                return true;
	            }
                
                return _callManager.TransmittingAudio && ParticipantMuteAllVisible == false;
            }
	    }

        /// <summary>
        /// The moderator and participant variants split on IsSelfModerator, so at most one of them
        /// is visible. Either one needs mute-all to be enabled or already active.
        /// </summary>
        public bool ModeratorMuteAllVisible
        {
            get
	        {
	            Conference currentConference = _callManager.GetCurrentConference();
	            if (currentConference == null)
                {
                    return false;
                }
                
                return currentConference.IsSelfModerator && (currentConference.IsMuteAllEnabled || currentConference.IsMuteAllActive);
            }
        }

        public bool ParticipantMuteAllVisible
        {
            get
	        {
	            Conference currentConference = _callManager.GetCurrentConference();
	            if (currentConference == null)
                {
                    return false;
                }
                
                return currentConference.IsSelfModerator == false && (currentConference.IsMuteAllEnabled || currentConference.IsMuteAllActive);
            }
        }

        /// <summary>
        /// The state icons need mute-all to be active, not merely enabled.
        /// </summary>
        public bool ModeratorMuteAllStateIconVisible
        {
            get
	        {
	            Conference currentConference = _callManager.GetCurrentConference();
	            if (currentConference == null)
                {
                    return false;
                }
                
                return currentConference.IsSelfModerator && currentConference.IsMuteAllActive;
            }
        }

        public bool ParticipantMuteAllStateIconVisible
        {
            get
            {
	            Conference currentConference = _callManager.GetCurrentConference();
	            if (currentConference == null)
                {
                    return false;
                }
                
                return currentConference.IsSelfModerator == false && currentConference.IsMuteAllActive;
            }
        }

	    /// <summary>
	    /// Maps the caller's mute-all state to a localized resource key; returns null when there is
	    /// no conference.
	    /// </summary>
	    public string MuteAllToolTip
        {
            get
            {
	            Conference currentConference = _callManager.GetCurrentConference();
	            if (currentConference == null)
                {
                    return null;
                }
                
                var textResource = string.Empty;
                switch (currentConference.MyMuteAllState)
                {
                    case MuteAllState.Moderator_NoneMuted:
                        textResource = "MuteAllParticipants";
                        break;
                    case MuteAllState.Moderator_AllMuted:
                        textResource = "UnmuteAllParticipants";
                        break;
                    case MuteAllState.Moderator_SomeMuted:
                        textResource = "SomeParticipantsUnmutedMuteAll";
                        break;
                    case MuteAllState.Participant_CanToggleOff:
                        textResource = "ModeratorMutedAllUnmuteToBeHeard";
                        break;
                    case MuteAllState.Participant_CanToggleOn:
                        textResource = "ModeratorMutedAllMuteToBeSilent";
                        break;
                    case MuteAllState.Participant_CannotToggle:
                        textResource = "ModeratorControlsMuteForAll";
                        break;
                }

                return Localization.TextResolver.Get(textResource);
            }
        }

        public ImageSource MuteAllImage
        {
            get
            {
	            Conference currentConference = _callManager.GetCurrentConference();
	            if (currentConference == null)
                {
                    return null;
                }
                
                // Participant_CannotToggle shows whether the moderator's mute is currently on,
                // because the user cannot change it. Any state not listed falls back to the
                // all-unmuted image.
                switch (currentConference.MyMuteAllState)
                {
                    case MuteAllState.Moderator_NoneMuted:
                        return Utility.Images.AllUnmuted;
                    case MuteAllState.Moderator_AllMuted:
                        return Utility.Images.AllMuted;
                    case MuteAllState.Moderator_SomeMuted:
                        return Utility.Images.AllSomeMuted;
                    case MuteAllState.Participant_CanToggleOff:
                        return Utility.Images.ModeratorMuted;
                    case MuteAllState.Participant_CanToggleOn:
                        return Utility.Images.ModeratorUnmuted;
                    case MuteAllState.Participant_CannotToggle:
                    {
                        return currentConference.IsMuteAllActive
                            ? Utility.Images.ModeratorMuted
                            : Utility.Images.ModeratorUnmuted;
                    }
                    default:
                        return Utility.Images.AllUnmuted;
                }
            }
        }

        /// <summary>
        /// Picks the call icon in priority order: the meeting icon by connected count, then video,
        /// then voice, else null.
        /// </summary>
        public ImageSource ConferenceImage
        {
            get
            {
                Conference currentConference = _callManager.GetCurrentConference();
                if (currentConference == null)
                {
                    return null;
                }

                if (currentConference.IsMeeting)
                {
                    // Counts self too and caps at five. For example, 7 connected participants
                    // still give Meeting5, and 0 means nobody is connected yet.
                    switch (currentConference.Participants.Count(x => x.Status == "CONNECTED"))
                    {
                        case 0:
                            return Utility.Images.Meeting0;
                        case 1:
                            return Utility.Images.Meeting1;
                        case 2:
                            return Utility.Images.Meeting2;
                        case 3:
                            return Utility.Images.Meeting3;
                        case 4:
                            return Utility.Images.Meeting4;
                        case 5:
                            return Utility.Images.Meeting5;
                        default:
                            return Utility.Images.Meeting5;
                    }
                }
                if (_callManager.ReceivingVideo)
                {
                    // Only a single other connected participant can switch the icon to the room
                    // image; with two or more others the plain video image is used.
                    var participants = currentConference.Participants.Where(x => x.IsSelf == false && x.Status == "CONNECTED").ToList();
                    if (participants.Count == 1)
                    {
                        var participant = participants[0];
                        var receivedContact = _callableRepository.FindContact(participant);
                        if (receivedContact != null && receivedContact.IsConferenceRoom)
                        {
                            return Utility.Images.Room;
                        }
                    }

                    return Utility.Images.Video;
                }

                if (_callManager.ReceivingAudio)
                {
                    return Utility.Images.Voice;
                }
                
                return null;

            }
        }

        /// <summary>
        /// These pass-throughs read the call manager directly and change on screen only when
        /// DomainEvent raises the matching notification.
        /// </summary>
        public bool MicrophoneMuted
        {
            get { return _callManager.MicrophoneMuted; }
        }

        public bool VideoMuted
        {
            get { return _callManager.VideoMuted; }
        }

        public PresentationState CurrentPresentation
        {
            get { return _callManager.CurrentPresentation; }
        }

        public RecordingState CurrentRecordingState
        {
            get { return _callManager.CurrentRecordingState; }
        }

	    public bool CallQualityButtonVisible
	    {
	        // Stays visible for the whole call when tunneling, whatever the network quality events
	        // say.
	        get { return _login.IsTunneling || _isNetworkQualityPoor; }
	    }

        public bool RemotePtzButtonVisible
        {
            get { return _remotePtzEnabled; }
        }

        public bool LocalPtzButtonVisible
        {
            get { return _deviceRepository.LocalPtzEnabled; }
        }

        public string ConferenceDescription
	    {
	        get { return _conferenceDescription; }
	    }

        public string PresentationDescription
        {
            get
            {
                return _presentationDescription;
            }
            
            private set
            {
                // Private setter used by presenting code. Equal values raise nothing.
                if (_presentationDescription == value)
                {
                    return;
                }

                _presentationDescription = value;
                RaisePropertyChanged(() => PresentationDescription);
            }
        }

        public string ParticipantTooltipText
        {
            get { return _participantTooltipText; }
        }

        public string RecordingButtonTooltipText
        {
            get { return _recordingButtonTooltipText; }
        }

        public bool CanMuteMicrophone
        {
            get { return _callManager.TransmittingAudio; }
        }

        public bool MuteVideoButtonVisible
        {
            get { return _callManager.TransmittingVideo; }
        }

        public bool CanStartRecording
        {
            get
            {
                Conference currentConference = _callManager.GetCurrentConference();
                if (currentConference == null)
                {
                    return false;
                }
                // Starting needs only that no recording is in progress; who recorded last does not
                // matter.
                return currentConference.IsRecording == false;
            }
        }

        /// <summary>
        /// Stopping also requires that the first participant flagged as recording is the local
        /// user, so a recording started by someone else cannot be stopped from here.
        /// </summary>
        public bool CanStopRecording
        {
            get
            {
                Conference currentConference = _callManager.GetCurrentConference();

                if (currentConference != null && currentConference.IsRecording)
                {
                    Participant participant = currentConference.Participants.FirstOrDefault(x => x.IsRecording);
                    return participant != null && participant.IsSelf;
                }

                return false;
            }
        }

        public bool RecordingButtonVisible
        {
            get
            {
                Conference currentConference = _callManager.GetCurrentConference();
                if (currentConference == null)
                {
                    return false;
                }
                
                // Stays visible during a recording even if recording is no longer enabled, so an
                // active recording can still be seen.
                return currentConference.RecordingEnabled || currentConference.IsRecording;
            }
        }

        /// <summary>
        /// Hidden while joining and for voice calls; any other call type with a conference allows
        /// presenting.
        /// </summary>
        public bool PresentButtonVisible
        {
            get
            {
                Conference currentConference = _callManager.GetCurrentConference();
                if (currentConference == null || currentConference.CurrentlyJoining)
                {
                    return false;
                }

                if (_callManager.CallType == CallType.Voice)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The badge shows from two list entries up. MultiWayCount is the number of participant
        /// view models, including self when it was inserted.
        /// </summary>
        public bool IsMultiWayBadgeVisible
        {
            get { return MultiWayCount > 1; }
        }

        public int MultiWayCount
        {
            get { return _multiWayParticipants.Count; }
        }

	    public string DropCallTooltipText
	    {
	        get { return _dropCallTooltipText; }
	    }

	    public ObservableCollection<MultiWayParticipantViewModel> MultiWayParticipants
        {
            get { return _multiWayParticipants; }
        }

        public ObservableCollection<PresentationEntryViewModel> PresentationEntries
        {
            get { return _presentationEntries; }
        }

        public bool PresentationEntriesVisible
        {
            get { return _presentationEntriesVisible; }
            set
            {
                if (_presentationEntriesVisible == value)
                {
                    return;
                }

                _presentationEntriesVisible = value;
                RaisePropertyChanged(() => PresentationEntriesVisible);
            }
        }

        /// <summary>
        /// Private. The setter raises no notification itself; instead it runs the chat on/off logic
        /// on every assignment.
        /// </summary>
        private bool CanSendReceiveChatMessages
        {
            get
            {
                return _canSendReceiveChatMessages;
            }
            
            set
            {
                _canSendReceiveChatMessages = value;
                OnCanSendReceiveChatMessagesChanged();
            }
        }

        public string LoggedInUser
        {
            get { return _login.CurrentUser.Name; }
        }

        public bool JoinChatVisible
        {
            get
            {
                return _joinChatVisible;
            }
            set
            {
                if (_joinChatVisible == value)
                {
                    return;
                }

                _joinChatVisible = value;
                RaisePropertyChanged(() => JoinChatVisible);
            }
        }

        public ChatViewModel Chat
        {
            get
            {
                return _chat;
            }
            set
            {
                // The reference check avoids re-raising when the same view model is handed back.
                // The value is set through the RequestChatViewModelMessage callback and cleared
                // when chat turns off.
                if (ReferenceEquals(_chat, value))
                {
                    return;
                }

                _chat = value;
                RaisePropertyChanged("Chat");
            }
        }

        public RelayCommand JoinChatCommand { get; private set; }

        public string NewMessageText
        {
            get
            {
                return _newMessageText;
            }
            set
            {
                if (_newMessageText == value)
                {
                    return;
                }

                _newMessageText = value;
                RaisePropertyChanged(() => NewMessageText);
                // Raising CanExecuteChanged lets the send command disable as soon as the draft is
                // cleared or becomes whitespace only.
                SendChatMessageCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Counts self among the connected participants, so 2 means one other party, and three
        /// connected gives false. Meetings and public rooms are not treated as point to point.
        /// </summary>
        public bool IsP2P
        {
            get
            {
                Conference currentConference = _callManager.GetCurrentConference();
                if (currentConference == null || currentConference.IsMeeting || currentConference.IsPublicRoom)
                {
                    return false;
                }

                return currentConference.Participants.Count(x => x.Status == "CONNECTED") <= 2;
            }
        }
        #endregion

        #region public commands

        public RelayCommand<MultiWayParticipantViewModel> DropCallCommand { get; private set; }
        public RelayCommand MuteMicrophoneCommand { get; private set; }
        public RelayCommand MuteVideoCommand { get; private set; }
        public RelayCommand PresentCommand { get; private set; }
        public RelayCommand StopPresentingCommand { get; private set; }
        public RelayCommand RecordCommand { get; private set; }
        public RelayCommand<Utility.PresentationCommandData> PresentEntryCommand { get; private set; }
        public RelayCommand<CameraCommand> SendCameraCommandCommand { get; private set; }
        public RelayCommand<CameraCommand> SendLocalCameraCommandCommand { get; private set; }
        public RelayCommand<string> SendTouchToneCommand { get; private set; }
        public RelayCommand SendChatMessageCommand { get; private set; }
        public RelayCommand ToggleMuteAllCommand { get; private set; }

        #endregion 

        #region public methods

        /// <summary>
        /// Handles domain events broadcast through the messenger. Most cases only raise
        /// notifications, while membership and conference changes trigger the full refresh in
        /// UpdateConferenceProperties.
        /// </summary>
        public void DomainEvent(DomainEventArgs e)
        {
            switch (e.Type)
            {
                case DomainEventType.CurrentConferenceChanged:
                    UpdateConferenceProperties();
                    // After the refresh, joins a chat conversation with each other participant of
                    // a non-meeting call.
                    JoinP2PChat();
                    break;
                case DomainEventType.ConferenceParticipantJoined:
                    UpdateConferenceProperties();
                    break;
                case DomainEventType.ConferenceParticipantLeft:
                    UpdateConferenceProperties();
                    break;
                case DomainEventType.ContactChanged:
                    // Data that is not ContactChangedEventArgs becomes null here and is ignored by
                    // OnContactChanged.
                    OnContactChanged(e.Data as ContactChangedEventArgs);
                    break;
                case DomainEventType.RemoteRinging:
                    RaisePropertyChanged(() => CallQualityButtonVisible);
                    _awaitingConference = true;
                    break;
                case DomainEventType.Disconnected:
                    OnDisconnected();
                    break;
                case DomainEventType.ChatMessageSent:
                    // The cast throws if the event carries anything other than an
                    // OutboundChatMessage. History replays, messages to another recipient, and
                    // sends while chat is off do not reveal the in-call chat.
                    var outboundMessage = (OutboundChatMessage)e.Data;
                    if (outboundMessage.IsHistory == false &&
                        _chatCallable != null &&
                        _chatCallable == outboundMessage.Recipient &&
                        CanSendReceiveChatMessages)
                    {
                        _shell.InCallChatMessagesShouldBeVisible = true;
                        ScrollToLastChatMessage();
                    }
                    break;
                case DomainEventType.ParticipantsRefreshed:
                // Both events only affect the call icon, which depends on participant status and
                // contact kind.
                case DomainEventType.ConferenceProperties:
                    RaisePropertyChanged(() => ConferenceImage);
                    break;
                case DomainEventType.ConferenceEntered:
                    // The flag set by RemoteRinging is cleared once the conference is actually
                    // entered.
                    if (_awaitingConference)
                    {
                        _awaitingConference = false;
                    }

                    break;
                // A good network clears the network-quality flag, so the call-quality button
                // then depends on tunneling alone.
                case DomainEventType.NetworkQualityGood:
                    IsNetworkQualityPoor = false;
                    break;
                case DomainEventType.NetworkQualityPoor:
                    IsNetworkQualityPoor = true;
                    break;
                case DomainEventType.MicrophoneMuted:
                    RaisePropertyChanged(() => MicrophoneMuted);
                    break;
                case DomainEventType.PresentationStateChanged:
                    RaisePropertyChanged(() => CurrentPresentation);
                    // When presenting ends from either side, the transparent window and the
                    // description are cleared here as well as in StopPresenting.
                    if (_callManager.CurrentPresentation == PresentationState.None)
                    {
                        _currentDesktopPresentationWindow?.Close();
                        PresentationDescription = null;
                    }
                    break;
                case DomainEventType.PresentationEntriesAvailable:
                    // Old entry view models are released first. The shell may adjust the list
                    // before the new view models are built, and then the picker opens.
                    ClearPresentationEntries();
                    var data = (List<PresentationEntry>) e.Data;
                    data = _shell.GetAdjustedPresentationEntries(data);
                    foreach (var presentationEntry in data)
                    {
                        _presentationEntries.Add(PresentationEntry2ViewModel(presentationEntry));
                    }
                    PresentationEntriesVisible = true;
                    break;
                case DomainEventType.RecordingStateChanged:
                    // Only the tooltip field changes per state. Both notifications are raised
                    // afterwards for every recording state, including states not listed here.
                    switch (_callManager.CurrentRecordingState)
                    {
                        case RecordingState.Starting:
                            _recordingButtonTooltipText = Localization.TextResolver.Get("RecordingStarting");
                            break;
                        case RecordingState.Recording:
                            {
                                // Recording expects e.Data to be the recording participant. A null
                                // value here would throw.
                                var participant = e.Data as Participant;
                                if (participant.IsSelf)
                                {
                                    _recordingButtonTooltipText = Localization.TextResolver.Get("StopRecording2");
                                }
                                else
                                {
                                    // Names the other recorder from the matching contact if one
                                    // exists, else from the participant's display name.
                                    var contact = _callableRepository.FindContact(participant);
                                    var name = contact != null ? contact.Name : participant.DisplayName;
                                    _recordingButtonTooltipText = Localization.TextResolver.Get("RecordingBy", name);
                                }
                            }
                            break;
                        case RecordingState.None:
                            _recordingButtonTooltipText = Localization.TextResolver.Get("StartRecording2");
                            // When None carries a string, it is shown as an error after the
                            // tooltip resets.
                            var warning = e.Data as string;
                            if (warning != null)
                            {
                                _viewService.Error(this, warning);
                            }
                            break;
                    }
                    RaisePropertyChanged(() => CurrentRecordingState);
                    RaisePropertyChanged(() => RecordingButtonTooltipText);
                    break;

                case DomainEventType.VideoMuted:
                    RaisePropertyChanged(() => VideoMuted);
                    break;
                case DomainEventType.LocalPtzCapabilityChanged:
                    RaisePropertyChanged(() => LocalPtzButtonVisible);
                    break;
                case DomainEventType.LineChanged:
                    RaisePropertyChanged(() => MuteMicrophoneVisible);
                    RaisePropertyChanged(() => CanMuteMicrophone);
                    RaisePropertyChanged(() => MuteVideoButtonVisible);
                    // The cached PTZ flag must be recomputed before its notification is raised,
                    // because the getter only reads the field.
                    UpdateRemotePtzEnabled();
                    RaisePropertyChanged(() => RemotePtzButtonVisible);
                    break;
                case DomainEventType.CurrentUserChanged:
                    RaisePropertyChanged(() => LoggedInUser);
                    break;
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Closes the presentation window and resets the per-call chat and network state when a
        /// call ends, so the next call starts with no chat target, no escalation history and a
        /// zero poor-quality count.
        /// </summary>
        private void OnDisconnected()
        {
            _currentDesktopPresentationWindow?.Close();
            PresentationEntriesVisible = false;
            // Assigning false runs the chat-off path, which drops the chat view model and hides
            // the in-call messages.
            CanSendReceiveChatMessages = false;
            _chatCallable = null;
            JoinChatVisible = false;
            NewMessageText = null;
            _escalated = false;
            _deEscalated = false;
            // Setting false cannot raise the count, so the reset to zero that follows stands.
            IsNetworkQualityPoor = false;
            PoorNetworkQualityCount = 0;
        }

        /// <summary>
        /// Without a loaded chat view model, this joins the conversation and requests one before
        /// sending, so the sent message appears in it. The draft is cleared even when there is no
        /// chat target.
        /// </summary>
        private void SendChatMessage()
        {
            if (_chatCallable != null)
            {
                if (Chat == null)
                {
                    JoinP2PChat();
                    UpdateChatMessages();
                }

                _chatService.Send(_chatCallable, _newMessageText);
            }
            
            NewMessageText = null;
        }

        /// <summary>
        /// Asks whichever component answers RequestChatViewModelMessage for the chat view model of
        /// the current target. The callback stores it and scrolls to the newest message.
        /// </summary>
        private void UpdateChatMessages()
        {
            var message = new RequestChatViewModelMessage
                              {
                                  Callable = _chatCallable,
                                  Callback = viewModel =>
                                                 {
                                                     Chat = viewModel;
                                                     ScrollToLastChatMessage();
                                                 }
                              };

            Messenger.Default.Send(message);
        }

        private bool CanSendChatMessage()
        {
            // Empty or whitespace-only drafts keep the send command disabled.
            return !string.IsNullOrWhiteSpace(_newMessageText);
        }

        /// <summary>
        /// A null parameter or the local user's own entry ends the whole call; any other entry
        /// removes just that participant by its id.
        /// </summary>
        private void DropCall(MultiWayParticipantViewModel viewModel)
        {
            if (viewModel == null || viewModel.Participant.IsSelf)
            {
                _callManager.DropCall();
            }
            else
            {
                _callManager.RemoveParticipant(viewModel.Participant.ParticipantId);
            }
        }

        private void MuteMicrophone()
        {
            _callManager.ToggleMuteMicrophone();
        }

        private void MuteVideo()
        {
            _callManager.ToggleMuteVideo();
        }

        private void Present()
        {
            // Only requests the list. The entries arrive later as a PresentationEntriesAvailable
            // domain event, which fills the picker.
            _callManager.GetPresEntries();
        }

        private void StopPresenting()
        {
            // Clears the local presentation state at once instead of waiting for the
            // PresentationStateChanged event.
            _callManager.StopPresenting();
            _currentDesktopPresentationWindow?.Close();
            PresentationDescription = null;
            PresentationEntriesVisible = false;
        }

        /// <summary>
        /// Closes the picker and any earlier transparent window first. For a desktop-window entry,
        /// a transparent window is created from the entry and screen DPI, and its handle is written
        /// into the entry before StartPresenting, replacing the handle the entry carried.
        /// </summary>
        private void PresentEntry(Utility.PresentationCommandData data)
        {
            PresentationEntriesVisible = false;
            _currentDesktopPresentationWindow?.Close();
            if (data.ViewModel.IsDesktopWindow)
            {
                var window = Screen.CreateTransparentDesktopWindow(data.ViewModel.PresentationEntry, data.ScreenDPI);
                data.ViewModel.PresentationEntry.Hwnd = WindowHelper.GetHandleFromWindow(window);
                _currentDesktopPresentationWindow = window;
                LogNewTransparentWindow(window);
            }

            _callManager.StartPresenting(data.ViewModel.PresentationEntry);
            // The entry's app name becomes the presenting label until presenting stops.
            PresentationDescription = data.ViewModel.AppName;
        }

        /// <summary>
        /// Logs the handle in decimal and hex, then the window rectangle twice: as left, top,
        /// width, height and as left, top, right, bottom. A window at 0,0 sized 1920 by 1080 logs
        /// 0,0,1920,1080 in both groups.
        /// </summary>
        private void LogNewTransparentWindow(Window window)
        {
            var handle = WindowHelper.GetHandleFromWindow(window);
            var msg = new StringBuilder();
            msg.AppendFormat("Creating presentation window, hwnd={0}(0x{1}), dimensions --> ", handle, handle.ToString("X"));
            msg.AppendFormat("window={0},{1},{2},{3} (l,t,w,h in WPF 1/96 in) ", window.Left, window.Top, window.Width, window.Height);
            msg.AppendFormat("display={0},{1},{2},{3} (l,t,r,b in pixels) ", window.Left, window.Top, window.Left + window.Width, window.Top + window.Height);
            _logger.Debug(msg.ToString());
        }
        
        /// <summary>
        /// Any state other than None, including Starting, is treated as stop, so a second press
        /// while starting cancels the recording.
        /// </summary>
        private void Record()
        {
            if (_callManager.CurrentRecordingState == RecordingState.None)
            {
                _callManager.StartRecording();
            }
            else
            {
                _callManager.StopRecording();
            }
        }

        private void SendCameraCommand(CameraCommand cameraCommand)
        {
            _callManager.SendCameraCommand(cameraCommand);
        }

        private void SendLocalCameraCommand(CameraCommand cameraCommand)
        {
            _deviceRepository.SendLocalCameraCommand(cameraCommand);
        }

        private void SendTouchTone(string tone)
        {
            _callManager.SendDtmf(tone);
        }

        /// <summary>
        /// The tone argument is ignored; tones are allowed whenever the call manager reports a
        /// call.
        /// </summary>
        private bool CanSendTouchTone(string arg)
        {
            return _callManager.InCall;
        }

        /// <summary>
        /// Only touch tones, chat send and mute-all have a CanExecute check; the other commands are
        /// always enabled.
        /// </summary>
        private void InitCommands()
        {
            DropCallCommand = new RelayCommand<MultiWayParticipantViewModel>(DropCall);
            MuteMicrophoneCommand = new RelayCommand(MuteMicrophone);
            MuteVideoCommand = new RelayCommand(MuteVideo);
            PresentCommand = new RelayCommand(Present);
            StopPresentingCommand = new RelayCommand(StopPresenting);
            RecordCommand = new RelayCommand(Record);
            SendCameraCommandCommand = new RelayCommand<CameraCommand>(SendCameraCommand);
            SendLocalCameraCommandCommand = new RelayCommand<CameraCommand>(SendLocalCameraCommand);
            SendTouchToneCommand = new RelayCommand<string>(SendTouchTone, CanSendTouchTone);
            PresentEntryCommand = new RelayCommand<Utility.PresentationCommandData>(PresentEntry);
            SendChatMessageCommand = new RelayCommand(SendChatMessage, CanSendChatMessage);
            ToggleMuteAllCommand = new RelayCommand(ToggleMuteAll, CanToggleMuteAll);
            JoinChatCommand = new RelayCommand(JoinMeetingChat);
        }

        private void OnContactChanged(ContactChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            var conference = _callManager.GetCurrentConference();
            // Refreshes only when the changed contact matches the contact found for one of the
            // current participants. With no conference the null-conditional yields null and
            // nothing happens.
            var participant = conference?.Participants.FirstOrDefault(p => (Callable)_callableRepository.FindContact(p)
                                                                          == e.Contact);

            if (participant != null)
            {
                UpdateConferenceProperties();
            }
        }

        /// <summary>
        /// Answers whether the current call consumed an incoming chat message. The callback is
        /// always invoked, with false unless chat is on and the message belongs to the current
        /// target.
        /// </summary>
        private void OnChatHandledInCallMessage(ChatHandledInCallMessage msg)
        {
            var message = msg.Message;
            var result = false;
            if (CanSendReceiveChatMessages && _chatCallable != null)
            {
                var conference = _callManager.GetCurrentConference();
                if (conference != null)
                {
                    // The sender is matched by dial string. A VMR-type message for a meeting
                    // target is accepted even when no participant matches, as long as it is
                    // addressed to that meeting.
                    var participant = conference.Participants.FirstOrDefault(x => x.DialString == message.SourceDialString);
                    if (participant != null || (_chatCallable is Meeting && message.ChatMessageType == ChatMessageType.VMR))
                    {
                        var contact = _callableRepository.FindContact(participant);
                        if ((contact != null && contact == _chatCallable) ||
                            (_chatCallable is Meeting && message.ChatMessageType == ChatMessageType.VMR && message.Recipient == _chatCallable))
                        {
                            if (CanSendReceiveChatMessages)
                            {
                                _shell.InCallChatMessagesShouldBeVisible = true;
                                // Loads the chat view model if none exists yet; otherwise the
                                // message is already shown, so only the view is scrolled.
                                if (Chat == null)
                                {
                                    UpdateChatMessages();
                                }
                                else
                                {
                                    ScrollToLastChatMessage();
                                }
                            }

                            result = true;

                            // The shell is told about every consumed message.
                            _shell.NotifyInCallChatMessageReceived();
                        }
                    }
                }
            }

            msg.Callback(result);
        }

        private void ScrollToLastChatMessage()
        {
            // This instance is the messenger token, so only recipients registered with it as token
            // receive the scroll request.
            Messenger.Default.Send("ScrollLastChatMessageIntoView", this);
        }

        private PresentationEntryViewModel PresentationEntry2ViewModel(PresentationEntry entry)
        {
            // The anonymous object supplies the factory argument named presentationEntry. Only
            // non-desktop entries get an icon, read from the entry's window handle.
            var result = _viewModelFactory.Create<PresentationEntryViewModel>(new { presentationEntry = entry });      
            if (!entry.IsDesktopWindow)
            {
                result.SetApplicationIcon(GetAppIcon(entry.Hwnd));
            }

            return result;
        }

        /// <summary>
        /// Each view model is released before Clear, while the references are still reachable.
        /// </summary>
        private void ClearMultiWayParticipants()
        {
            foreach (var viewModel in _multiWayParticipants)
            {
                _viewModelFactory.Release(viewModel);
            }
            _multiWayParticipants.Clear();
        }
        
        /// <summary>
        /// Full refresh after membership, contact or conference changes. The multi-way list is
        /// rebuilt from scratch, notifications for the derived properties are raised at the end,
        /// and the chat flag is assigned last so the chat logic sees the updated target.
        /// </summary>
        private void UpdateConferenceProperties()
        {
            // A set guest name marks a guest session, which is not treated as a moderator below.
            var guestUser = _login.GuestName != null;
            var escalating = false;
            // Cleared at the start of every refresh, so a refresh that finds no conference or a
            // non-moderator leaves the list empty.
            ClearMultiWayParticipants();

            Conference conference = _callManager.GetCurrentConference();
            if (conference == null)
            {
                // With no conference, the cached texts reset and the multi-way flag clears; the
                // chat flag still becomes false below because escalation stays false.
                _conferenceDescription = null;
                _participantTooltipText = null;
                _isMultiWay = false;
                _dropCallTooltipText = null;
            }
            else
            {
                // Renames participants from the contact list under the repository's lock, passing
                // the localized YourCall and Guest texts.
                lock (_callableRepository.SyncRoot)
                {
                    conference.AdjustParticipantNames(_callableRepository.GetContacts(), Localization.TextResolver.Get("YourCall"), Localization.TextResolver.Get("Guest"));
                }

                // Only CONNECTED participants count. These queries are lazy and are evaluated
                // again each time they are enumerated.
                var everyone = conference.Participants.Where(x => x.Status == "CONNECTED");
                var nonMe = everyone.Where(x => !x.IsSelf);

                var myself = everyone.FirstOrDefault(x => x.IsSelf);

                var names = new List<string>();
                // Names are sorted by display name. For example, others named Bob and Alice give
                // Alice, Bob, and in a non-meeting call they are joined with the localized comma
                // delimiter.
                foreach (var participant in nonMe.OrderBy(x => x.DisplayName))
                {
                    names.Add(participant.DisplayName);
                }

                IEnumerable<Participant> participantsForCounting;

                // Meetings list self first and count self. For example, a meeting named Weekly
                // with self, Alice and Bob connected gives "Weekly, " followed by the
                // multiple-participants text for 3.
                if (conference.IsMeeting)
                {
                    if (myself != null)
                    {
                        names.Insert(0, myself.DisplayName);
                    }

                    participantsForCounting = everyone;

                    string numberParticipants = null;

                    // Exactly one connected participant uses the single-participant text; any
                    // other count, including zero, goes into the multiple-participants text.
                    if (participantsForCounting.Count() == 1)
                    {
                        numberParticipants = Localization.TextResolver.Get("SingleParticipant");
                    }
                    else
                    {
                        numberParticipants = Localization.TextResolver.Get("MultipleParticipants", participantsForCounting.Count());
                    }

                    _conferenceDescription = String.Format("{0}, {1}", conference.DisplayName, numberParticipants);
                }
                else
                {
                    // Non-meeting calls count only the other parties and describe the call by
                    // their names alone.
                    participantsForCounting = nonMe;
                    _conferenceDescription = string.Join(Localization.TextResolver.Get("CommaDelimiter"), names);
                }

                UpdateRemotePtzEnabled();

                // Lists names one per line and is set only when more than one participant is
                // counted; otherwise this branch leaves the field as it was.
                if (participantsForCounting.Count() > 1)
                {
                    var txt = new StringBuilder();
                    for (int i = 0; i < names.Count; ++i)
                    {
                        txt.Append(names[i]);
                        if (i < names.Count - 1)
                        {
                            txt.Append("\n");
                        }
                    }

                    _participantTooltipText = txt.ToString();
                }

                // Guests are not moderators. Otherwise the user moderates if their contact id
                // equals the meeting owner, moderator or lecturer id; empty ids are skipped.
                var isModerator = false;
                if (!guestUser)
                {
                    var moderatorIds = new List<string>();
                    if (!string.IsNullOrEmpty(conference.MeetingOwnerId))
                    {
                        moderatorIds.Add(conference.MeetingOwnerId);
                    }

                    if (!string.IsNullOrEmpty(conference.MeetingModeratorId))
                    {
                        moderatorIds.Add(conference.MeetingModeratorId);
                    }
                    
                    if (!string.IsNullOrEmpty(conference.MeetingLecturerId))
                    {
                        moderatorIds.Add(conference.MeetingLecturerId);
                    }
                    
                    if (moderatorIds.Contains(_login.CurrentUser.ContactId))
                    {
                        isModerator = true;
                    }
                }

                if (isModerator)
                {
                    var listedParticipants = new List<Participant>();
                    foreach (var participant in nonMe.OrderBy(x => x.DisplayName))
                    {
                        listedParticipants.Add(participant);
                    }

                    // Self is placed first when two or more others are listed, and in a meeting
                    // for any count.
                    if (listedParticipants.Count > 1 || conference.IsMeeting)
                    {
                        if (myself != null)
                        {
                            listedParticipants.Insert(0, myself);
                        }
                    }

                    // For example, a non-meeting call with self and two others gives three entries
                    // and meets the threshold of 3, while a meeting needs only 2, such as self
                    // plus one other. Once _isMultiWay is set, any count builds the list.
                    var threshold = conference.IsMeeting ? 2 : 3;
                    if (listedParticipants.Count >= threshold || _isMultiWay)
                    {
                        _isMultiWay = true;
                        foreach (var participant in listedParticipants)
                        {
                            // Each listed participant defaults to the video image. A known contact
                            // that is an outside caller gets the voice image, and a conference
                            // room gets the room image.
                            ImageSource image = Utility.Images.Video;
                            var contact = _callableRepository.FindContact(participant);
                            if (contact != null)
                            {
                                if (contact.IsOutsiderCaller)
                                {
                                    image = Utility.Images.Voice;
                                }
                                else if (contact.IsConferenceRoom)
                                {
                                    image = Utility.Images.Room;
                                }
                            }
                            var viewModel = _viewModelFactory.Create<MultiWayParticipantViewModel>(new { participant, image });
                            _multiWayParticipants.Add(viewModel);
                        }
                    }

                    listedParticipants.Clear();
                }

                escalating = UpdateConferenceEscalationDeescalation(conference, nonMe);
                // Switches to the end-yours-or-others text once the multi-way list holds two or
                // more entries.
                _dropCallTooltipText = Localization.TextResolver.Get(IsMultiWayBadgeVisible ? "EndYourOrOthers" : "EndCall2");
            }
            
            RaisePropertyChanged(() => ConferenceImage);
            RaisePropertyChanged(() => RemotePtzButtonVisible);
            RaisePropertyChanged(() => LocalPtzButtonVisible);
            RaisePropertyChanged(() => ConferenceDescription);
            RaisePropertyChanged(() => ParticipantTooltipText);
            RaisePropertyChanged(() => IsMultiWayBadgeVisible);
            RaisePropertyChanged(() => MultiWayCount);
            RaisePropertyChanged(() => DropCallTooltipText);
            RaisePropertyChanged(() => RecordingButtonVisible);
            RaisePropertyChanged(() => PresentButtonVisible);
            RaisePropertyChanged(() => CanStartRecording);
            RaisePropertyChanged(() => CanStopRecording);
            RaisePropertyChanged(() => MuteMicrophoneVisible);
            RaisePropertyChanged(() => ModeratorMuteAllVisible);
            RaisePropertyChanged(() => ParticipantMuteAllVisible);
            RaisePropertyChanged(() => ModeratorMuteAllStateIconVisible);
            RaisePropertyChanged(() => ParticipantMuteAllStateIconVisible);
            RaisePropertyChanged(() => MuteAllToolTip);
            RaisePropertyChanged(() => MuteAllImage);
            // Assigned after all notifications. It runs the chat logic even when the value is
            // unchanged.
            CanSendReceiveChatMessages = escalating;
        }

        /// <summary>
        /// Decides whether in-call chat is available and updates the chat target. Returns false
        /// when instant messaging is disabled for the user, leaving the target untouched.
        /// </summary>
        private bool UpdateConferenceEscalationDeescalation(Conference conference, IEnumerable<Participant> otherParticipants)
        {
            var escalating = false;
            if (_login.CurrentUser.EnableInstantMessaging)
            {
                // One-to-one call: the sole other party's contact becomes the target if it
                // supports instant messages, and a contact different from the previous one also
                // clears the draft.
                if (conference.IsMeeting == false && otherParticipants.Count() == 1)
	            {
	                var participant = otherParticipants.First();
                    var contact = _callableRepository.FindContact(participant);
                    if (contact != null && contact.SupportsInstantMsg)
                    {
                        if (_chatCallable == null)
                        {
                            _chatCallable = contact;
                            escalating = true;
                        }
                        else
                        {
                            // Returning to one other party after the call had grown marks a
                            // de-escalation, which suppresses sliding the chat area in.
                            if (_escalated)
                            {
                                _deEscalated = true;
                                _escalated = false;
                            }

                            if (_chatCallable == contact)
                            {
                                escalating = true;
                            }
                            else
                            {
                                _chatCallable = contact;
                                NewMessageText = null;
                                escalating = true;
                            }
                        }
                    }
	            }
	            else if (conference.IsMeeting == false && otherParticipants.Count() > 1)
	            {
	                // With two or more others in a non-meeting call, the call is marked escalated
	                // and chat stays off, but the previous target is kept.
	                _escalated = true;
	            }
	            else if (conference.IsMeeting)
	            {
                    // Meetings: the target is the meeting with the conference's meeting id, looked
                    // up under the repository lock. Chat is allowed only for a found meeting
                    // without a passcode, and the draft is cleared only when no target existed
                    // before.
                    Meeting meeting;
	                lock (_callableRepository.SyncRoot)
	                {
	                    meeting = _callableRepository.GetMeetings().FirstOrDefault(x => x.CallableId == conference.MeetingId);
                    }

                    if (_chatCallable == null)
                    {
                        NewMessageText = null;
                    }

                    _chatCallable = meeting;
                    escalating = meeting != null && meeting.IsPasscodeProtected == false;
	            }
            }

            return escalating;
        }

        /// <summary>
        /// Remote camera control needs a data channel, a video call and a point-to-point call. The
        /// result is stored but not raised here.
        /// </summary>
        private void UpdateRemotePtzEnabled()
        {
            _remotePtzEnabled = _callManager.TransmittingData &&
                               _callManager.CallType == CallType.Video &&
                               IsP2P;
        }

        private void ClearPresentationEntries()
        {
            foreach (var viewModel in _presentationEntries)
            {
                _viewModelFactory.Release(viewModel);
            }
            _presentationEntries.Clear();
        }

        private bool CanToggleMuteAll()
        {
            var currentConference = _callManager.GetCurrentConference();
            if (currentConference == null)
            {
                return false;
            }

            // Enabled when mute-all is available or the local participant's own mute can be
            // toggled.
            return currentConference.IsMuteAllEnabled || currentConference.Self.IsMuteEnabled;
        }

        private void ToggleMuteAll()
        {
            _callManager.ToggleMuteAll();
        }

        /// <summary>
        /// Runs from the join button. Only in a meeting whose meeting is found in the repository
        /// does it join the conversation, hide the button and load the chat.
        /// </summary>
        private void JoinMeetingChat()
        {
            var conference = _callManager.GetCurrentConference();
            if (conference == null || conference.IsMeeting == false)
            {
                return;
            }

            Callable meeting = null;
            lock (_callableRepository.SyncRoot)
            {
                meeting = _callableRepository.GetMeetings().FirstOrDefault(x => x.CallableId == conference.MeetingId);
            }

            if (meeting != null)
            {
                _chatService.JoinConversation(meeting);
                JoinChatVisible = false;
                UpdateChatMessages();
            }
        }

        /// <summary>
        /// Joins the conversation for each other participant, whatever their connection status.
        /// </summary>
        private void JoinP2PChat()
        {
            var conference = _callManager.GetCurrentConference();
            if (conference == null || conference.IsMeeting)
            {
                return;
            }

            foreach (var participant in conference.Participants)
            {
                if (participant.IsSelf == false)
                {
                    var contact = _callableRepository.FindContact(participant);
                    _chatService.JoinConversation(contact);
                }
            }
        }

        #region p/invoke
        /// <summary>
        /// The pointer-sized entry point is used only in a 64-bit process; otherwise GetClassLong
        /// is called. Its uint result is widened and wrapped, and in a 32-bit process values above
        /// Int32.MaxValue make the IntPtr constructor throw OverflowException, which GetAppIcon
        /// catches.
        /// </summary>
        private static IntPtr GetClassLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size > 4)
            {
                return GetClassLongPtr64(hWnd, nIndex);
            }

            return new IntPtr((long)GetClassLongPtr32(hWnd, nIndex));
        }
        /// <summary>
        /// Class-icon indexes for GetClassLong and icon kinds for WM_GETICON, used by GetAppIcon's
        /// fallback chain.
        /// </summary>
        private const int GCL_HICONSM = -34;
        private const int GCL_HICON = -14;

        private const int ICON_SMALL = 0;
        private const int ICON_BIG = 1;
        private const int ICON_SMALL2 = 2;

        private const int WM_GETICON = 0x7F;

        [DllImport("user32.dll", EntryPoint = "GetClassLong")]
        private static extern uint GetClassLongPtr32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetClassLongPtr")]
        private static extern IntPtr GetClassLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        #endregion

        /// <summary>
        /// Tries icon sources in order until one returns a non-zero handle: small icon through
        /// ICON_SMALL2, small class icon, small icon, big icon, big class icon. Returns null if all
        /// are zero or if the handle conversion overflows.
        /// </summary>
        private static Icon GetAppIcon(IntPtr hwnd)
        {
            try
            {
                var handle = SendMessage(hwnd, WM_GETICON, ICON_SMALL2, 0);
                if (handle == IntPtr.Zero)
                {
                    handle = GetClassLongPtr(hwnd, GCL_HICONSM);
                }

                if (handle == IntPtr.Zero)
                {
                    handle = SendMessage(hwnd, WM_GETICON, ICON_SMALL, 0);
                }

                if (handle == IntPtr.Zero)
                {
                    handle = SendMessage(hwnd, WM_GETICON, ICON_BIG, 0);
                }

                if (handle == IntPtr.Zero)
                {
                    handle = GetClassLongPtr(hwnd, GCL_HICON);
                }

                if (handle == IntPtr.Zero)
                {
                    return null;
                }

                return Icon.FromHandle(handle);
            }
            catch (OverflowException e)
            {
                _logger.Error(e);
                return null;
            }        
        }

        /// <summary>
        /// Chat on: when no chat is loaded, or the loaded one belongs to another target, decides
        /// how to bring it in. Chat off: drops the chat view model, clears the draft and hides the
        /// messages.
        /// </summary>
        private void OnCanSendReceiveChatMessagesChanged()
        {
            if (CanSendReceiveChatMessages)
            {
                if (Chat == null || Chat.Callable != _chatCallable)
                {
                    var joinedConversation = true;
                    var conference = _callManager.GetCurrentConference();
                    if (conference != null)
                    {
                        // Non-meeting calls hide the join button. If the conversation is already
                        // joined, the chat is loaded and, unless just de-escalated, the chat area
                        // slides in. A meeting not yet joined shows the join button and waits for
                        // JoinChatCommand instead of loading messages.
                        if (conference.IsMeeting == false)
                        {
                            JoinChatVisible = false;
                        }

                        if (HasAlreadyJoinedChat(conference))
                        {
                            if (_deEscalated == false)
                            {
                                _shell.SlideIncallChatAreaIn();
                            }
                        }
                        else
                        {
                            if (conference.IsMeeting)
                            {
                                JoinChatVisible = true;
                            }

                            joinedConversation = false;
                        }
                    }

                    if (joinedConversation)
                    {
                        UpdateChatMessages();
                    }

                    // Consumed once, so a de-escalation suppresses only the next slide-in.
                    _deEscalated = false;
                }

                // Queued on the current thread's dispatcher at Send priority, so it runs after
                // this handler returns. It runs on every chat-on assignment, not only when the
                // target changes.
                Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() =>
                                                         {
                                                             _shell.InCallChatMessagesShouldBeVisible = true;
                                                             Messenger.Default.Send("RequestUpdateToInCallChatBadgeCount");
                                                         }), DispatcherPriority.Send);
            }
            else
            {
                if (Chat != null)
                {
                    Chat = null;
                }

                NewMessageText = null;
                _shell.InCallChatMessagesShouldBeVisible = false;
            }
        }

        /// <summary>
        /// Asks through the messenger whether the conversation is already joined; MvvmLight
        /// delivers during Send, so any callback has run before the return, and the answer stays
        /// false if no recipient responds. Uses the meeting id for meetings, otherwise the first
        /// non-self participant's dial string with the contact: prefix removed; First throws if
        /// there is no such participant.
        /// </summary>
        private static bool HasAlreadyJoinedChat(Conference conference)
        {
            var alreadyJoined = false;
            var message = new AlreadyJoinedConversation
                              {
                                  Callback = result => { alreadyJoined = result; },
                                  CallableId = conference.IsMeeting ? conference.MeetingId : conference.Participants.First(p => !p.IsSelf).DialString.Replace("contact:", string.Empty)
                              };
            Messenger.Default.Send(message);

            return alreadyJoined;
        }

        #endregion

        #region Network Quality

        /// <summary>
        /// Raises the call-quality button along with itself and counts each change into the poor
        /// state. For example, events Poor, Poor, Good, Poor give a count of 2, because the
        /// equality check ignores repeats.
        /// </summary>
        public bool IsNetworkQualityPoor
        {
            get { return _isNetworkQualityPoor; }
            set
            {
                if (_isNetworkQualityPoor == value)
                {
                    return;
                }
                _isNetworkQualityPoor = value;
                RaisePropertyChanged(() => IsNetworkQualityPoor);
                RaisePropertyChanged(() => CallQualityButtonVisible);
                if (value)
                {
                    PoorNetworkQualityCount++;
                }
            }
        }
        private bool _isNetworkQualityPoor;


        /// <summary>
        /// Reset to zero on disconnect; the setter skips unchanged values.
        /// </summary>
        public int PoorNetworkQualityCount
        {
            get { return _poorNetworkQualityCount; }
            set
            {
                if (_poorNetworkQualityCount == value)
                {
                    return;
                }
                _poorNetworkQualityCount = value;
                RaisePropertyChanged(() => PoorNetworkQualityCount);
            }
        }
        private int _poorNetworkQualityCount;

	    /// <summary>
	    /// Current chat target: the other party's contact in a one-to-one call, or the meeting in a
	    /// meeting call. It is null until the first escalation check and again after a disconnect.
	    /// </summary>
	    private Callable _chatCallable;
        #endregion
    }
}
