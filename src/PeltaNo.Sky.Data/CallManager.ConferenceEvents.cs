using System;
using System.Linq;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{
    public partial class CallManager : ICallManager, IDisposable
    {
        #region Cloud Event Handlers

        /// <summary>
        /// Runs for every cloud conference event. State changes are made under _lockObject, and the
        /// deferred event is published after the lock is released.
        /// </summary>
        private void ConferenceChanged(SeldetixEventArgs e)
        {
            // deserialize the event
            dynamic details = JsonConvert.DeserializeObject(e.Data);
            // The payload is parsed twice: once loosely, to reach "type" and the participant
            // subtrees, and once into a typed ConferenceDto from the "conference" subtree.
            ConferenceDto conferenceDto = JsonConvert.DeserializeObject<ConferenceDto>(details["details"]["conference"].ToString());
            Conference conference = ConferenceSerializer.Deserialize(conferenceDto);
            // The owner, moderator or lecturer of the meeting moderates it; guests never do.
            string contactId = _cloudService.GuestName == null ? _cloudService.CurrentUser.ContactId : null;
            conference.IsSelfModerator = !string.IsNullOrEmpty(contactId) && (contactId == conference.MeetingOwnerId || contactId == conference.MeetingModeratorId || contactId == conference.MeetingLecturerId);
            DomainEventType? eventType = null;
            object eventArg = null;

            lock (_lockObject)
            {
                // While we sit in a different conference that is neither a public room nor
                // escalating, events from any other conference are dropped.
                if (_currentConference != null && conference != null && _currentConference.ConferenceId != conference.ConferenceId
                    && !_currentConference.IsPublicRoom && !_currentConference.CallEscalationEnabled)
                {
                    // if we've called someone and they don't escalate to a conference, we need to temporarily ignore events for the old conference
                    _logger.Info("Ignoring conference message '{0}' because we are joining a meeting.", e.Name);
                    // Only a create event triggers removing self. Updates and other events for the
                    // stray conference are simply dropped.
                    if (e.Name == Seldetix.Events.ConferenceCreated)
                    {
                        // also, if we're getting a conference create here, it's so that Cloud doesn't destroy the call when we don't have any members in it, so
                        // we need to remove self so that Cloud will clean it up
                        _logger.Info("Ignoring call.");
                        Participant selfParticipant = conference.Participants.FirstOrDefault(x => x.DialString == "contact:self");
                        if (selfParticipant != null)
                        {
                            Command command = new Command("conferenceRemoveParticipant");
                            command.AddParameter("conferenceId", conference.ConferenceId);
                            command.AddParameter("participantId", selfParticipant.ParticipantId);
                            _cloudService.SendCommand(command);
                        }
                    }
                    // Returning here also skips the trailing CurrentConferenceChanged publish, so
                    // consumers never see the stray conference.
                    return;
                }

                // Captured before any reassignment, so the other-call check below compares against
                // the conference as it was before this event.
                Conference oldConference = _currentConference;
                Participant self = conference.Participants.FirstOrDefault(x => x.IsSelf);
                // update our current conference if the conference is active
                if (conference.IsActive)
                {
                    // ConferenceEntered is published inside the lock on every event for an active
                    // conference, including plain updates.
                    _currentConference = conference;
                    _domainEventManager.Publish(DomainEventType.ConferenceEntered);
                }
                else if (_currentConference != null && _currentConference.ConferenceId == conference.ConferenceId && self != null && self.Status == "SEARCHING")
                {
                    // Clears only when self has gone back to searching in the conference we
                    // currently hold.
                    _currentConference = null;
                }

                // track all conferences
                if (e.Name == Seldetix.Events.ConferenceCreated || e.Name == Seldetix.Events.ConferenceUpdated)
                {
                    // The indexer adds or overwrites, so a repeated create or update for the same
                    // id replaces the stored conference instead of throwing.
                    _conferences[conference.ConferenceId] = conference;
                }
                // if the conference has been destroyed, remove it from the set
                else if (e.Name == Seldetix.Events.ConferenceDestroyed)
                {
                    // Removing an id that was never tracked just returns false.
                    _conferences.Remove(conference.ConferenceId);
                    if (_currentConference != null && _currentConference.ConferenceId == conference.ConferenceId)
                    {
                        _currentConference = null;
                    }

                    // if there's only one person on the call and we disconnect on this end, fire a call ended
                    if (_incomingParticipants.Count > 0)
                    {
                        // Deferred and published after the lock is released.
                        eventType = DomainEventType.CallEnded;
                    }

                }
                else if (e.Name == Seldetix.Events.ConferenceSelfParticipantSearching)
                {
                    // Only "started" and "completed" are handled. Any other type falls straight
                    // through to the _inCall check below.
                    if (details["details"]["type"].Value == "started")
                    {
                        // An existing current conference is kept, so a search starting elsewhere
                        // does not replace it.
                        if (_currentConference == null)
                        {
                            _currentConference = conference;
                        }
                        ParticipantDto selfParticipantDto = JsonConvert.DeserializeObject<ParticipantDto>(details["details"]["selfParticipant"].ToString());
                        Participant selfParticipant = ConferenceSerializer.DeserializeToParticipant(selfParticipantDto, conference.ConferenceId);
                        Participant participantThatCalled = conference.Participants.SingleOrDefault(x => x.ParticipantId == selfParticipant.InvitedByParticipantId);
                        if (participantThatCalled == null)
                        {
                            // sometimes the self participant doesn't know how it was invited, so look for someone in the conference that is connected
                            participantThatCalled = conference.Participants.FirstOrDefault(x => x.Status == "CONNECTED");
                        }
                        if (participantThatCalled != null)
                        {
                            // Guards against adding the same caller twice when "started" repeats.
                            if (!_incomingParticipants.Contains(participantThatCalled))
                            {
                                _incomingParticipants.Add(participantThatCalled);
                            }
                        }
                        else
                        {
                            _logger.Warn("Could not determine inviting party for conference.");
                        }

                    }
                    else if (details["details"]["type"].Value == "completed")
                    {
                        if (_currentConference != null && _currentConference.ConferenceId == conference.ConferenceId)
                        {
                            _currentConference = null;
                        }
                        Participant incomingParticipant = _incomingParticipants.FirstOrDefault(x => x.ConferenceId == conference.ConferenceId);
                        if (incomingParticipant != null)
                        {
                            _incomingParticipants.Remove(incomingParticipant);
                        }
                        // Published immediately, inside the lock, rather than through the deferred
                        // eventType.
                        _domainEventManager.Publish(DomainEventType.CallEnded);
                    }
                    if (_inCall)
                    {
                        eventType = DomainEventType.CallEnded;
                    }
                    else
                    {
                        // When not in a call, the search event ends here and CurrentConferenceChanged is
                        // not published.
                        return;
                    }
                }
                else if (e.Name == Seldetix.Events.ConferenceParticipantJoined || e.Name == Seldetix.Events.ConferenceParticipantDidNotJoin || e.Name == Seldetix.Events.ConferenceParticipantLeft)
                {
                    ParticipantDto participantDto = JsonConvert.DeserializeObject<ParticipantDto>(details["details"]["participant"].ToString());
                    Participant participant = ConferenceSerializer.DeserializeToParticipant(participantDto, conference.ConferenceId);

                    // if the person that left was participant 0, let our state know we hung up to clear a call that didn't actually get connected
                    if (e.Name == Seldetix.Events.ConferenceParticipantLeft && participant.IsSelf)
                    {
                        _currentConference = null;
                    }

                    // check whether we've dialed out to someone and they're joining the conference, this means they left before connecting to us
                    if (e.Name == Seldetix.Events.ConferenceParticipantJoined && _currentConference != null)
                    {
                        // Self's connection state is read from the held current conference, not
                        // from the conference in this event.
                        Participant connectedSelf = _currentConference.Participants.FirstOrDefault(x => x.IsSelf && x.Status == "CONNECTED");
                        if (connectedSelf != null && participant.InvitedByParticipantId == connectedSelf.ParticipantId)
                        {
                            _dialingCall = false;
                        }
                    }

                    // Only a remote participant's change, while self is connected to an active
                    // conference, is reported as a participant event.
                    if (conference.IsActive && self != null && self.Status == "CONNECTED" && !participant.IsSelf) // we're already in a call, so we should treat this as a call status change
                    {
                        eventArg = participant;
                        if (e.Name == Seldetix.Events.ConferenceParticipantDidNotJoin)
                        {
                            eventType = DomainEventType.ConferenceParticipantDidNotJoin;
                        }
                        else if (e.Name == Seldetix.Events.ConferenceParticipantJoined)
                        {
                            eventType = DomainEventType.ConferenceParticipantJoined;
                        }
                        else if (e.Name == Seldetix.Events.ConferenceParticipantLeft)
                        {
                            eventType = DomainEventType.ConferenceParticipantLeft;
                        }
                    }
                    // check to see if we're entering another conference, in which case we need to fire a call ended
                    else if (oldConference != null && oldConference.ConferenceId != conference.ConferenceId)
                    {
                        eventType = DomainEventType.CurrentConferenceMigrated;
                        _dialingCall = false;
                    }
                }
            }

            if (eventType != null)
            {
                // Published outside the lock, so handlers run without holding _lockObject.
                _domainEventManager.Publish(eventType.Value, eventArg);
            }
            // always publish a conference changed event, so consumers can then get the specific call state
            _domainEventManager.Publish(DomainEventType.CurrentConferenceChanged, _currentConference);
        }
        #endregion
    }
}
