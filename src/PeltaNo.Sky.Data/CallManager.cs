using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using NLog;
using PresentationState = PeltaNo.Sky.Domain.ValueTypes.PresentationState;

namespace PeltaNo.Sky.Data
{
    public partial class CallManager : ICallManager, IDisposable
    {
        /// <summary>
        /// Channel for every command in this class; it is not readonly because Dispose sets it to
        /// null.
        /// </summary>
        private CloudService _cloudService;

        private readonly IDomainEventManager _domainEventManager;
        private readonly ICallableRepository _callableRepository;
        private readonly ITextResolverService _textResolver;

        /// <summary>
        /// Display name of the party being called, set by MakeCall and MakeQueuedCall.
        /// </summary>
        private string _newRemoteName;
        /// <summary>
        /// Dial string of the party being called; CancelAddingParticipant looks for a conference
        /// participant with exactly this value.
        /// </summary>
        private string _newRemoteDialString;
        private bool _inCall;
        /// <summary>
        /// Set to true by MakeCall and cleared by DropCall and CancelAddingParticipant; it is not
        /// cleared when a call attempt is refused.
        /// </summary>
        private bool _dialingCall;
        private bool _microphoneMuted;
        private bool _videoMuted;
        private PresentationState _presentationState;
        private RecordingState _recordingState;
        private bool _doNotDisturb;
        private DateTime _lastCallStartTime;
        private TimeSpan _lastCallDuration;
        /// <summary>
        /// One-shot timer whose tick reports that video is no longer sent; in this code it is
        /// stopped and nulled only while _fakeTransmittingVideoTimerLock is held.
        /// </summary>
        private Timer _fakeTransmittingVideoTimer;
        private readonly object _fakeTransmittingVideoTimerLock;

        private PresentationEntry _presentationEntry;

        /// <summary>
        /// A null value means there is no active conference. Methods copy it into a local before
        /// testing it, so a change between the check and the use cannot affect them.
        /// </summary>
        private Conference _currentConference;
        //conferenceId key to Conference
        private readonly Dictionary<string, Conference> _conferences;
        /// <summary>
        /// Ordered incoming participants; entry 0 is the one that Ignore, MergeNewConference and
        /// MigrateToNewConference act on.
        /// </summary>
        private readonly List<Participant> _incomingParticipants;
        /// <summary>
        /// Guards _incomingParticipants and _conferences so a participant and its conference lookup
        /// are read together.
        /// </summary>
        private readonly object _lockObject;

        /// <summary>
        /// Dial string saved by QueueCall until MakeQueuedCall sends it; null means nothing is
        /// queued.
        /// </summary>
        private string _queuedDialString;
        private bool _shouldLogoutIfGuest;
        /// <summary>
        /// Compared with the literal "DISABLED" by CallType; null counts as unknown.
        /// </summary>
        private string _mediaChannelVideo;
        private string _mediaChannelH239;

        public CallManager(
            CloudService cloudService,
            IDomainEventManager domainEventManager,
            ICallableRepository callableRepository,
            ITextResolverService textResolver)
        {
            // All four dependencies are required; each null argument throws before any field is
            // assigned or handler subscribed.
            if (cloudService == null)
            {
                throw new ArgumentNullException("cloudService");
            }
            if (domainEventManager == null)
            {
                throw new ArgumentNullException("domainEventManager");
            }
            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }
            if (textResolver == null)
            {
                throw new ArgumentNullException("textResolver");
            }
            _cloudService = cloudService;
            _domainEventManager = domainEventManager;
            _callableRepository = callableRepository;
            _textResolver = textResolver;

            _lockObject = new object();
            _incomingParticipants = new List<Participant>();
            _conferences = new Dictionary<string, Conference>();

            // These subscriptions let the service hold a reference to this instance, so Dispose
            // must undo them.
            cloudService.EventReceived += SeldetixEventReceived;
            cloudService.ResponseReceived += SeldetixResponseReceived;

            _fakeTransmittingVideoTimerLock = new object();
        }

        public void Dispose()
        {
            // The null check makes Dispose idempotent: a second call finds the reference already
            // cleared and does nothing.
            if (_cloudService != null)
            {
                _cloudService.EventReceived -= SeldetixEventReceived;
                _cloudService.ResponseReceived -= SeldetixResponseReceived;
                _cloudService = null;
            }
        }

        #region Public methods and properties

        public TimeSpan LastCallDuration
        {
            get { return _lastCallDuration; }
        }

        public int NumberOfIncomingCalls
        {
            // Reads the count without taking _lockObject, so the value can be stale while another
            // thread changes the list.
            get { return _incomingParticipants.Count; }
        }

        public Conference GetCurrentConference()
        {
            return _currentConference;
        }

        public bool IsInConference
        {
            get { return _currentConference != null; }
        }

        public Conference GetFirstIncomingConference()
        {
            // Monitor locks are reentrant, so the nested lock in GetFirstIncomingParticipant on
            // the same object does not deadlock.
            lock (_lockObject)
            {
                Participant participant = GetFirstIncomingParticipant();
                if (participant == null)
                {
                    return null;
                }
                // Throws KeyNotFoundException if the participant's conference was never added to
                // _conferences.
                return _conferences[participant.ConferenceId];
            }
        }

        public Participant GetFirstIncomingParticipant()
        {
            lock (_lockObject)
            {
                return _incomingParticipants.Count > 0 ? _incomingParticipants[0] : null;
            }
        }

        public string NewRemoteName
        {
            get { return _newRemoteName; }
        }

        public string NewRemoteDialString
        {
            get { return _newRemoteDialString; }
        }

        public CallType CallType
        {
            get
            {
                // Both channel values are copied once so the checks below see a consistent pair.
                string video = _mediaChannelVideo;
                string h239 = _mediaChannelH239;
                // Examples: video "DISABLED" and h239 "DISABLED" give Voice; video "DISABLED" with
                // any other non-null h239 gives VoicePlus; a null in either value, or any other
                // video value, gives Video.
                if (video != null && h239 != null && video == "DISABLED")
                {
                    return (h239 == "DISABLED") ? CallType.Voice : CallType.VoicePlus;
                }
                return CallType.Video;
            }
        }

        public void Ignore()
        {
            var conference = GetFirstIncomingConference();
            if (conference == null)
            {
                _logger.Info("Ignore(): conference doesn't exist");
                return;
            }

            // The local user is found by the literal dial string "contact:self"; without that
            // participant nothing is sent.
            var self = conference.Participants.FirstOrDefault(x => x.DialString == "contact:self");
            if (self == null)
            {
                return;
            }

            // Ignoring removes our own participant from the incoming conference instead of sending
            // a separate reject command.
            var command = new Command("conferenceRemoveParticipant");
            command.AddParameter("conferenceId", conference.ConferenceId);
            command.AddParameter("participantId", self.ParticipantId);
            _cloudService.SendCommand(command);
        }

        public void DropFromCurrentConference()
        {
            var conference = _currentConference;
            if (conference == null)
            {
                return;
            }

            // Same self lookup as Ignore, but applied to the active conference.
            var self = conference.Participants.FirstOrDefault(x => x.DialString == "contact:self");
            if (self == null)
            {
                return;
            }

            var command = new Command("conferenceRemoveParticipant");
            command.AddParameter("conferenceId", conference.ConferenceId);
            command.AddParameter("participantId", self.ParticipantId);
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// The participant id is sent as given, with no check that it belongs to the conference.
        /// </summary>
        public void RemoveParticipant(string participantId)
        {
            var conference = _currentConference;
            if (conference == null)
            {
                return;
            }

            var command = new Command("conferenceRemoveParticipant");
            command.AddParameter("conferenceId", conference.ConferenceId);
            command.AddParameter("participantId", participantId);
            _cloudService.SendCommand(command);
        }

        public void MergeNewConference()
        {
            Conference incomingConference = GetFirstIncomingConference();
            // A merge needs both an active conference and a pending incoming one.
            if (_currentConference == null || incomingConference == null)
            {
                _logger.Info("MergeNewConference(): conference cannot be merged");
                return;
            }

            var command = new Command("conferenceMergeWithActive");
            command.AddParameter("conferenceId", incomingConference.ConferenceId);
            _cloudService.SendCommand(command);
        }

        public void MigrateToNewConference()
        {
            // Asks for the presentation to stop before migrating. StopPresenting only sends a
            // command and does not wait for the presentation to end.
            if (_presentationState != PresentationState.None)
            {
                StopPresenting();
            }

            Conference incomingConference = GetFirstIncomingConference();
            if (incomingConference == null)
            {
                return;
            }

            var command = new Command("conferenceMigrateFromActive");
            command.AddParameter("conferenceId", incomingConference.ConferenceId);
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// Records the dialing flag and remote party before branching, including on the path that
        /// ends with an alert.
        /// </summary>
        public void MakeCall(CallType type, string displayName, string dialString)
        {
            _dialingCall = true;
            _newRemoteName = displayName;
            _newRemoteDialString = dialString;

            Conference conference = _currentConference;
            if (conference == null)
            {
                // No conference means no call, so call "makeCall" command...
                var command = new Command("makeCall");
                command.AddParameter("lineNum", 0);
                command.AddParameter("calledDisplayString", displayName);
                command.AddParameter("dialString", dialString);

                // Only voice types send a channels list, and video calls omit it. Example:
                // VoicePlus with VoicePlusCallingEnabled sends "AUDIO,PRESENTATION"; VoicePlus
                // without it, or Voice, sends "AUDIO".
                if (type == CallType.Voice || type == CallType.VoicePlus)
                {
                    string channels = "AUDIO";
                    if (type == CallType.VoicePlus && _cloudService.CurrentUser.VoicePlusCallingEnabled)
                    {
                        channels += ",PRESENTATION";
                    }

                    command.AddParameter("channels", channels);
                }
                OutboundIsVideo = (type == CallType.Video);

                _cloudService.SendCommand(command);
            }
            else
            {
                // A meeting without call escalation refuses another participant. The alert joins
                // UnableToPlaceCall and MaxParticipantsReached with two newlines between them.
                if (conference.IsMeeting && !conference.CallEscalationEnabled)
                {
                    string maxParticipantReached = String.Format(
                        "{0}{1}{1}{2}",
                        _textResolver.Get("UnableToPlaceCall"),
                        Environment.NewLine,
                        _textResolver.Get("MaxParticipantsReached"));
                    _domainEventManager.Publish(DomainEventType.DisplayAlert, maxParticipantReached);
                    return;
                }

                // Inside a conference the party is added to it rather than called, and the
                // requested call type is not used.
                var command = new Command("conferenceAddParticipant");
                command.AddParameter("conferenceId", conference.ConferenceId);
                command.AddParameter("dialString", dialString);
                command.AddParameter("displayName", displayName);
                OutboundIsVideo = true;
                _cloudService.SendCommand(command);
            }
        }

        /// <summary>
        /// For a guest the video choice follows how the guest logged in; other callers always queue
        /// a video call.
        /// </summary>
        public void QueueCall(string dialString, bool isGuest)
        {
            if (isGuest)
            {
                OutboundIsVideo = _cloudService.GuestLoggedInWithVideo;
            }
            else
            {
                OutboundIsVideo = true;
            }

            _queuedDialString = dialString;
            _domainEventManager.Publish(DomainEventType.CallQueued);
        }

        /// <summary>A queued call needs "makeCall" to be delayed.</summary>
        public bool MakeQueuedCall()
        {
            // Returns false when nothing is queued, so callers can tell whether a call was
            // started.
            if (_queuedDialString == null) { return false; }

            _newRemoteName = _queuedDialString;
            // The display name keeps the full string, and the dial string drops the part after '@'
            // only when the split gives exactly two non-empty parts. Examples: "1234@host" gives
            // "1234"; "a@b@c" and "@host" keep the whole string.
            string[] queuedDialStringParts = _queuedDialString.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (queuedDialStringParts.Length == 2)
            {
                _newRemoteDialString = queuedDialStringParts[0];
            }
            else
            {
                _newRemoteDialString = _queuedDialString;
            }

            var command = new Command("makeCall");
            command.AddParameter("lineNum", 0);

            // The guest's name is sent as the caller display string only when one is set.
            if (_cloudService.GuestName != null)
            {
                command.AddParameter("callerDisplayString", _cloudService.GuestName);
            }

            // The command carries the full queued string, not the shortened _newRemoteDialString.
            command.AddParameter("dialString", _queuedDialString);
            if (!OutboundIsVideo)
            {
                command.AddParameter("channels", "AUDIO");
            }

            // The queue is cleared before the delayed send, so a second call returns false right
            // away.
            _queuedDialString = null;

            // The command goes out about 500 ms later on a thread-pool thread, so the method
            // returns true before it is sent.
            Task.Run(() => {
                Thread.Sleep(500);
                _cloudService.SendCommand(command);
            });

            return true;
        }

        public void AnswerCall()
        {
            var command = new Command("answerCall");
            command.AddParameter("lineNum", 0);
            _cloudService.SendCommand(command);
        }

        public void DropCall()
        {
            _dialingCall = false;

            var command = new Command("dropCall");
            command.AddParameter("lineNum", 0);
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// Cancels the adding of a participant.
        /// </summary>
        public void CancelAddingParticipant()
        {
            _dialingCall = false;

            var conference = _currentConference;
            if (conference == null)
            {
                return;
            }

            // Finds the first participant whose dial string matches the last number dialled; if
            // none matches, nothing is sent.
            var participant = conference.Participants.FirstOrDefault(x => x.DialString == _newRemoteDialString);
            if (participant == null)
            {
                return;
            }

            var command = new Command("conferenceRemoveParticipant");
            command.AddParameter("conferenceId", conference.ConferenceId);
            command.AddParameter("participantId", participant.ParticipantId);
            _cloudService.SendCommand(command);
        }

        #region Mute

        public bool MicrophoneMuted
        {
            get { return _microphoneMuted; }
        }

        public void ToggleMuteMicrophone()
        {
            // The new state is the inverse of the cached field, which this method does not update
            // itself.
            bool value = !_microphoneMuted;

            SetMuteMicrophone(value);

            var conference = _currentConference;
            if (conference == null)
            {
                return;
            }

            // Since Seldetix does not change the mute-all state of a participant
            // when locally muted, we need to do this on our own in case mute-all
            // is currently enabled.
            // If we are the moderator, we handle these cases within ToggleMuteAll()

            if (        !conference.IsSelfModerator
                &&      conference.Self.IsMuteEnabled
                &&      conference.IsMuteAllActive)
            {
                MuteAllSelf(value);
            }
        }

        public void ToggleMuteAll()
        {
            var conference = _currentConference;
            if (conference == null)
            {
                return;
            }

            // When conference is "muted all" all participants are in mute-all.
            // If we are the Moderator and a user "unmuted himself" this means
            // that we currently aren't muted, hence we mute all participants.
            // If we aren't the moderator, then whether we are muted-all or locally
            // muted is dictated by the mute-all state of the participant (us).
            // Note that clients don't follow the mute-all state of the conference;
            // thus, if the moderator toggles the mute-all state of the conference,
            // whether we are mute-all mutes is only dictated by the personal state/

            if (conference.IsSelfModerator)
            {
                // The moderator unmutes everyone only when all are muted; otherwise mutes all.
                MuteAll(conference.MyMuteAllState != MuteAllState.Moderator_AllMuted);
            }
            else
            {
                // Toggle the personal "mute-all" state for non-moderator participants
                // and also mute the microphone. Mute-All states will be now sent
                // by other participants.

                bool value = !conference.Self.IsMuteActive;
                // The personal mute-all command goes first and the microphone command second, both
                // with the inverse of Self.IsMuteActive rather than the cached microphone flag.
                MuteAllSelf(value);
                SetMuteMicrophone(value);
            }
        }

        private void SetMuteMicrophone(bool mute)
        {
            var command = new Command("setMicMuted");
            command.AddParameter("micMuted", mute);
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// Requires a non-null _currentConference, which it reads directly; ToggleMuteAll checks
        /// this before calling it.
        /// </summary>
        private void MuteAll(bool value)
        {
            var command = new Command("conferenceMuteAll");
            command.AddParameter("conferenceId", _currentConference.ConferenceId);
            command.AddParameter("muted", value);
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// Requires a non-null _currentConference with a Self participant; its callers check the
        /// conference first.
        /// </summary>
        private void MuteAllSelf(bool value)
        {
            var command = new Command("conferenceMuteParticipant");
            command.AddParameter("conferenceId", _currentConference.ConferenceId);
            command.AddParameter("participantId", _currentConference.Self.ParticipantId);
            command.AddParameter("muted", value);
            _cloudService.SendCommand(command);
        }

        #endregion Mute

        #region MuteVideo

        public bool VideoMuted
        {
            get { return _videoMuted; }
        }

        /// <summary>
        /// Requests the inverse of the cached video state and leaves _videoMuted unchanged here.
        /// </summary>
        public void ToggleMuteVideo()
        {
            var command = new Command("setCameraPrivacyMode");
            command.AddParameter("privacyMode", !_videoMuted);
            _cloudService.SendCommand(command);
        }

        #endregion MuteVideo

        public void SendCameraCommand(CameraCommand cameraCommand)
        {
            string actionString = null;
            // An action with no case here leaves actionString null, and the command is still sent
            // with that value.
            switch (cameraCommand.Action)
            {
            case CameraAction.MoveUp:
                actionString = "FECC_ACTION_UP";
                break;
            case CameraAction.MoveDown:
                actionString = "FECC_ACTION_DOWN";
                break;
            case CameraAction.MoveLeft:
                actionString = "FECC_ACTION_LEFT";
                break;
            case CameraAction.MoveRight:
                actionString = "FECC_ACTION_RIGHT";
                break;
            case CameraAction.ZoomIn:
                actionString = "FECC_ACTION_ZOOMIN";
                break;
            case CameraAction.ZoomOut:
                actionString = "FECC_ACTION_ZOOMOUT";
                break;
            }

            var command = new Command("sendFECC");
            command.AddParameter("lineNum", 0);
            command.AddParameter("action", actionString);
            // The Active flag from the camera command is passed through unchanged.
            command.AddParameter("active", cameraCommand.Active);
            _cloudService.SendCommand(command);
        }
        
        public void SendDtmf(string dtmf)
        {
            var command = new Command("sendDTMF");
            command.AddParameter("lineNum", 0);
            command.AddParameter("dtmf", dtmf);
            // The DTMF string is sent as given, with the mode left to "auto".
            command.AddParameter("dtmfMode", "auto");
            _cloudService.SendCommand(command);
        }

        public void GetPresEntries()
        {
            // Only sends the request; nothing is read back in this method.
            var command = new Command("getPresEntries");
            _cloudService.SendCommand(command);
        }

        public void StartPresenting(PresentationEntry entry)
        {
            _presentationEntry = entry;
            // The state is set to StartSending and published before the command is sent, so
            // listeners see the change at once.
            _presentationState = PresentationState.StartSending;

            _domainEventManager.Publish(DomainEventType.PresentationStateChanged, _presentationState);

            var command = new Command("startPresentation");
            command.AddParameter("lineNum", 0);
            if (entry.IsDesktopWindow)
            {
                // bringToTop is sent, as false, only for desktop windows.
                command.AddParameter("bringToTop", false);
            }
            // A desktop is shared through the window laid over it, whose handle it was given.
            command.AddParameter("presEntryId", entry.PresentationEntryId ?? entry.Hwnd.ToString("X"));
            _cloudService.SendCommand(command);
        }

        public void StopPresenting()
        {
            // Sends the request only; presentation state is reset by EndPresentation, not here.
            var command = new Command("stopPresentation");
            command.AddParameter("lineNum", 0);
            _cloudService.SendCommand(command);
        }

        public void StartRecording()
        {
            Conference conference = GetCurrentConference();
            // Without a conference nothing changes; otherwise Starting is published before the
            // start command is sent.
            if (conference != null)
            {
                _recordingState = RecordingState.Starting;
                _domainEventManager.Publish(DomainEventType.RecordingStateChanged);

                var command = new Command("conferenceStartRecording");
                command.AddParameter("conferenceId", conference.ConferenceId);
                _cloudService.SendCommand(command);
            }
        }

        public void StopRecording()
        {
            // Sends the stop command without changing _recordingState.
            Conference conference = GetCurrentConference();
            if (conference != null)
            {
                var command = new Command("conferenceStopRecording");
                command.AddParameter("conferenceId", conference.ConferenceId);
                _cloudService.SendCommand(command);
            }
        }

        public bool InCall
        {
            get { return _inCall; }
        }

        public PresentationState CurrentPresentation
        {
            get { return _presentationState; }
        }

        public RecordingState CurrentRecordingState
        {
            get { return _recordingState; }
        }

        public bool TransmittingAudio { get; private set; }
        /// <summary>
        /// Set to false by FakeTransmittingVideoTimerTick when the timer is stopped.
        /// </summary>
        public bool TransmittingVideo { get; private set; }
        public bool TransmittingData { get; private set; }
        public bool ReceivingAudio { get; private set; }
        public bool ReceivingVideo { get; private set; }

        public bool DoNotDisturb
        {
            get
            {
                return _doNotDisturb;
            }
            set
            {
                // Setting the same value publishes nothing; only a real change raises
                // DoNotDisturb.
                if (_doNotDisturb == value) {
                    return;
                }
                _doNotDisturb = value;
                _domainEventManager.Publish(DomainEventType.DoNotDisturb);
            }
        }

        public bool TestCallEntryExists
        {
            get { return _cloudService.TestCallContact != null; }
        }

        public void MakeTestCall()
        {
            Contact contact = _cloudService.TestCallContact;
            // Test calls are placed only when no call is in progress and a test contact is set,
            // and always as video.
            if (!_inCall && contact != null)
            {
                // The display name falls back to the extension when the contact has no name.
                string displayName = contact.Name ?? contact.Extension;
                string dialString = contact.DialString; 
                MakeCall(CallType.Video, displayName, dialString);
            }
        }

        public bool DialingCall
        {
            get { return _dialingCall; }
        }

        public void ManualDial(string manualDialString)
        {
            string foundCallableName = null;
            string foundCallableDialString = null;

            // The repository's SyncRoot is held so the contact and meeting lists do not change
            // during the search.
            lock (_callableRepository.SyncRoot)
            {
                // Find items based on exteion or SIP ID...
                var query = _callableRepository.GetContacts().Cast<Callable>()
                            .Concat(_callableRepository.GetMeetings());
                // Contacts are searched before meetings, and the first match on extension or SIP
                // ID wins.
                var entry = query.FirstOrDefault(x => x.Extension == manualDialString || x.SipId == manualDialString);

                // try to find outsider contact
                if (entry == null)
                {
                    // Outsider contacts are matched on their voice-only dial string only when the
                    // first search finds nothing.
                    entry = _callableRepository.GetContacts().Cast<Callable>().FirstOrDefault(
                        x => x.IsOutsiderCaller 
                          && x.VoiceOnlyDialString == manualDialString);
                }

                if (entry != null)
                {
                    foundCallableName = entry.Name ?? entry.Extension;
                    // Outsider contacts are dialled on their voice-only dial string; all others
                    // use DialString.
                    foundCallableDialString = entry.IsOutsiderCaller ? entry.VoiceOnlyDialString : entry.DialString;
                }
            }

            // Any missing value falls back to the typed string. For example "2001" matching a
            // contact's extension calls that contact's DialString under its name, while an
            // unmatched "2001" is dialled as typed.
            string name = foundCallableName ?? manualDialString;
            string dialString = foundCallableDialString ?? manualDialString;

            // Reached only when the typed string is null and no entry supplied a dial string.
            if (dialString == null)
            {
                _domainEventManager.Publish(DomainEventType.ManualDialFailed);
                return;
            }

            // Manual dialing always requests a video call.
            MakeCall(CallType.Video, name, dialString);
        }

        /// <summary>
        /// Set by MakeCall and QueueCall; MakeQueuedCall reads it to decide whether to restrict
        /// channels to audio.
        /// </summary>
        public bool OutboundIsVideo { get; private set; }

        #endregion Public methods and properties

        #region Private methods

        private void FakeTransmittingVideoTimerTick(object state)
        {
            // Only the caller that actually stops a live timer publishes the event, so a tick
            // after the timer was stopped does nothing.
            bool stopped = StopFakeTransmittingVideoTimer();
            if (stopped)
            {
                TransmittingVideo = false;
                _domainEventManager.Publish(DomainEventType.NoVideoTransmission);
            }
        }

        private bool StopFakeTransmittingVideoTimer()
        {
            // Waits up to 1500 ms for the lock and returns false without stopping anything if it
            // cannot get it.
            if (Monitor.TryEnter(_fakeTransmittingVideoTimerLock, 1500))
            {
                try
                {
                    if (_fakeTransmittingVideoTimer != null)
                    {
                        // Timeout.Infinite for both due time and period stops further ticks
                        // before the reference is dropped.
                        _fakeTransmittingVideoTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _fakeTransmittingVideoTimer = null;
                        // True is returned only when a timer existed and was stopped and cleared
                        // under the lock.
                        return true;
                    }
                }
                finally
                {
                    Monitor.Exit(_fakeTransmittingVideoTimerLock);
                }
            }
            return false;
        }

        private void EndPresentation()
        {
            // Clears the entry, resets the state to None and publishes that state, so it undoes
            // what StartPresenting set.
            _presentationEntry = null;
            _presentationState = PresentationState.None;
            _domainEventManager.Publish(DomainEventType.PresentationStateChanged, _presentationState);
        }

        #endregion Private methods
    }
}
