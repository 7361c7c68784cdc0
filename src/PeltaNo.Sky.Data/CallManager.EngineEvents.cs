/*
 * Turns events and command responses from the Seldetix engine into CallManager state and domain
 * events for the application. SeldetixEventReceived picks a branch by event name. Most branches
 * parse the JSON payload through dynamic access, update a field such as mute, video privacy,
 * presentation or recording state, and publish a matching domain event. Call and conference events
 * are handed to HandleCallNotification and ConferenceChanged. A SIP endpoint reset clears the
 * conference collections under _lockObject, and SeldetixResponseReceived turns the getPresEntries
 * reply into PresentationEntry objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;
using NLog;

namespace PeltaNo.Sky.Data
{
    public partial class CallManager : ICallManager, IDisposable
    {
        /// <summary>
        /// Holds the destination of the latest redirect request; each new request overwrites it.
        /// </summary>
        private string _redirectDialString;

        /// <summary>
        /// Event names that match no branch are ignored. Each branch parses e.Data itself, so a
        /// payload without the expected "details" keys fails inside that branch.
        /// </summary>
        public void SeldetixEventReceived(object sender, SeldetixEventArgs e)
        {
            if (e.Name == Events.CallNotification)
            {
                _logger.Trace("CallNotification Event Received");
                HandleCallNotification(e);
            }
            else if (e.Name == Events.OnRedirectRequest)
            {
                var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                _redirectDialString = response["details"]["destination"].Value;
            }

            else if (e.Name == Events.MicMutedNotification)
            {
                var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                // The micMuted value is stored first and then sent as the event payload, so
                // subscribers see the same value the field holds.
                _microphoneMuted = response["details"]["micMuted"].Value;

                //Send Event to application
                _domainEventManager.Publish(DomainEventType.MicrophoneMuted, _microphoneMuted);
            }

            else if (e.Name == Events.CameraPrivacyModeNotification)
            {
                var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                _videoMuted = response["details"]["privacyMode"].Value;

                //Send Event to application
                _domainEventManager.Publish(DomainEventType.VideoMuted, _videoMuted);
            }

            //Participant/Conference updated
            else if (e.Name == Events.ConferenceCreated || e.Name == Events.ConferenceUpdated || 
                     e.Name == Events.ConferenceDestroyed || e.Name == Events.ConferenceSelfParticipantSearching || 
                     e.Name == Events.ConferenceParticipantJoined ||
                     e.Name == Events.ConferenceParticipantDidNotJoin || e.Name == Events.ConferenceParticipantLeft) 
            {
                ConferenceChanged(e);
            }

            //Presentation Event
            else if (e.Name == Events.PresentationNotification)
            {
                var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                string presentationStatus = response["details"]["status"].Value;

                // Only the exact status "STARTED" maps to Sending; any other status, such as
                // "STOPPED", maps to None.
                _presentationState = presentationStatus == "STARTED"
                    ? PresentationState.Sending
                    : PresentationState.None;

                if (_presentationState == PresentationState.None)
                {
                    // Once the entry is cleared, later PresEntryNotification deletions are ignored
                    // until an entry is set again.
                    _presentationEntry = null;
                }

                //Send Event to application
                _domainEventManager.Publish(DomainEventType.PresentationStateChanged, _presentationState);
            }

            else if (e.Name == Events.PresEntryNotification)
            {
                // Deletion notices matter only while a window or screen is being presented.
                if (_presentationEntry != null)
                {
                    var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                    if (response["details"]["type"].Value == "deleted")
                    {
                        // The id is a hex window handle without a prefix, so "1A2B" gives 6699.
                        // Unlike the TryParse in SeldetixResponseReceived, an id that isn't hex
                        // throws here.
                        var id = long.Parse(response["details"]["id"].Value, NumberStyles.HexNumber);

                        IntPtr hwnd = new IntPtr(id);

                        // Presenting stops only when the deleted handle is the one being
                        // presented; other windows closing change nothing.
                        if (_presentationEntry.Hwnd == hwnd)
                        {
                            StopPresenting();

                            return;
                        }
                    }
                }
            }
            else if (e.Name == Events.EndpointNotification)
            {
                var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                // Both conditions are needed: only the SIP endpoint going to UNINIT drops the call
                // state.
                if (response["details"]["endpoint"].Value == "sip" && response["details"]["type"].Value == "UNINIT")
                {
                    // Taking _lockObject makes all three resets happen together for any other code
                    // that takes the same lock.
                    lock (_lockObject)
                    {
                        _incomingParticipants.Clear();
                        _conferences.Clear();
                        _currentConference = null;
                    }
                }
            }

            else if (e.Name == Events.ConferenceRecordingStarted)
            {
                var response = JsonConvert.DeserializeObject<dynamic>(e.Data);

                // The nested conference JSON is turned back into text with ToString and read into
                // a ConferenceDto. Only its ConferenceId is used, to attach the recording
                // participant to that conference.
                var conference = ConferenceSerializer.Deserialize(
                    (ConferenceDto) JsonConvert.DeserializeObject<ConferenceDto>(
                        response["details"]["conference"].ToString()));

                var recordingParticipant =
                    ConferenceSerializer.DeserializeToParticipant(
                        (ParticipantDto) JsonConvert.DeserializeObject<ParticipantDto>(
                            response["details"]["recordingParticipant"].ToString()),
                        conference.ConferenceId);

                _recordingState = RecordingState.Recording;

                // A recording start sends the participant, while did-not-start and stopped send
                // null, so subscribers can tell the cases apart by the payload.
                _domainEventManager.Publish(DomainEventType.RecordingStateChanged, recordingParticipant);
            }
            else if (e.Name == Events.ConferenceRecordingDidNotStart)
            {
                _recordingState = RecordingState.None;

                _domainEventManager.Publish(DomainEventType.RecordingStateChanged, null);
            }
            else if (e.Name == Events.ConferenceRecordingStopped)
            {
                _recordingState = RecordingState.None;

                _domainEventManager.Publish(DomainEventType.RecordingStateChanged, null);
            }
        }

        /// <summary>
        /// Answers to commands: the list of screens and windows that can be presented, asked for by
        /// GetPresEntries. Window ids are hex window handles, as in presEntryNotification.
        /// </summary>
        private void SeldetixResponseReceived(object sender, SeldetixResponseArgs e)
        {
            // Responses to other commands are ignored.
            if (e.Name == "getPresEntries")
            {
                var presentationEntryRootDto = JsonConvert.DeserializeObject<PresentationEntryRootDto>(e.Data);
                var entries = new List<PresentationEntry>();
                // A reply without result or presEntries still publishes an empty list, so
                // listeners always get an answer.
                if (presentationEntryRootDto.result != null && presentationEntryRootDto.result.presEntries != null)
                {
                    foreach (var entryDto in presentationEntryRootDto.result.presEntries)
                    {
                        var entry = new PresentationEntry(null, entryDto.name) { PresentationEntryId = entryDto.id };
                        long hwnd;
                        // The id is parsed with the invariant culture; "00A0" gives handle 160. An
                        // id that isn't hex leaves Hwnd as the constructor set it, but the entry
                        // is still added with its PresentationEntryId.
                        if (long.TryParse(entryDto.id, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hwnd))
                        {
                            entry.Hwnd = new IntPtr(hwnd);
                        }
                        entries.Add(entry);
                    }
                }

                _domainEventManager.Publish(DomainEventType.PresentationEntriesAvailable, entries);
            }
        }
    }
}
