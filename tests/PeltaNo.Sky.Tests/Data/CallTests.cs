/*
 * Drives CallManager through a signed-in DataLayer for dialling, answering, conferences,
 * presentation, recording and statistics. It then feeds raw engine notifications into a layer with
 * no session to check mute, disconnect and conference handling. Each test builds its own DataLayer
 * inside a using block, so no call state carries over between tests. Results that arrive later are
 * awaited with DataLayer.WaitFor, and outcomes are read back from the recorded domain events. The
 * Conference and Self constants are JSON fixtures that the self-less conference test splices
 * together by string replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// The call jobs, signed in behind the licence check over the engine stand-in; then what
	/// CallManager does without a session with the engine's line and conference events.
	/// </summary>
	public class CallTests
	{
		/// <summary>
		/// Conference fixture: an inactive conference whose first participant is Self. Removing
		/// Self together with its trailing comma still leaves a valid list that holds only the
		/// remote participant.
		/// </summary>
		private const string Conference = "{\"id\":\"c1\",\"isActive\":false,\"participants\":[" + Self + "," +
			"{\"id\":\"c1p1\",\"displayName\":\"Carl\",\"dialstring\":\"contact:7\",\"status\":\"CONNECTED\",\"isSelf\":false}]}";
		/// <summary>
		/// Self is still SEARCHING and was invited by the other participant. It is declared after
		/// Conference, which is allowed because C# resolves const fields by dependency, not by
		/// declaration order.
		/// </summary>
		private const string Self = "{\"id\":\"c1p0\",\"dialstring\":\"contact:self\",\"status\":\"SEARCHING\",\"isSelf\":true,\"invitedByParticipantId\":\"c1p1\"}";

		[Fact]
		public void DiallingAStoredContactsNumberCallsTheContact()
		{
			// Dials a number that matches a stored contact's address. The test expects the remote
			// name and dial string to come from that contact, not from the typed text.
			using (var layer = new DataLayer().SignIn("dora@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				layer.Calls.ManualDial("dana@example.com");

				// ManualDial returns before the call connects, so InCall is polled before any call
				// property is read.
				DataLayer.WaitFor(() => layer.Calls.InCall, "the call");
				Contact dana = layer.Repository.GetContacts().Single(x => x.Name == "Dana");
				Assert.Equal("Dana", layer.Calls.NewRemoteName);
				Assert.Equal(dana.DialString, layer.Calls.NewRemoteDialString);
				Assert.True(layer.Events.Has(DomainEventType.Connected));
				// A manual dial is expected to default to a video call.
				Assert.Equal(CallType.Video, layer.Calls.CallType);
			}
		}

		[Fact]
		public void AnIncomingCallIsAnsweredOrDeclined()
		{
			using (var layer = new DataLayer().SignIn("ines@example.com"))
			{
				// Injects an incoming call for the signed-in account. LineRinging and the incoming
				// participant are expected at once, with no wait.
				SeldetixCoreJSON.IncomingCall("ines@example.com", "Carl", "carl@example.com");
				Assert.True(layer.Events.Has(DomainEventType.LineRinging));
				Assert.Equal("Carl", layer.Calls.GetFirstIncomingParticipant().DisplayName);
				layer.Calls.AnswerCall();
				DataLayer.WaitFor(() => layer.Calls.InCall, "the answered call");
				Assert.Equal(0, layer.Calls.NumberOfIncomingCalls);
				// The answered call is dropped so that the second ring starts from an idle line.
				layer.Calls.DropCall();

				SeldetixCoreJSON.IncomingCall("ines@example.com", "Carl", "carl@example.com");
				// Ignoring records the caller's address as a missed Recent and clears the incoming
				// count, without entering a call.
				layer.Calls.Ignore();
				var missed = (Recent)layer.Events.Last(DomainEventType.MissedCall);
				Assert.Equal("carl@example.com", missed.RemoteParty);
				Assert.False(layer.Calls.InCall);
				Assert.Equal(0, layer.Calls.NumberOfIncomingCalls);
			}
		}

		[Fact]
		public void AnAddedParticipantCanBeDroppedAndTheCallEnded()
		{
			using (var layer = new DataLayer().SignIn("erik@example.com"))
			{
				// After layer.Call, a second MakeCall during the call is expected to add a party
				// to the conference. That party is published as ConferenceParticipantJoined,
				// carrying its participant record.
				layer.Call("Dana", "dana@example.com");
				layer.Calls.MakeCall(CallType.Video, "Eve", "eve@example.com");
				var eve = (Participant)layer.Events.Last(DomainEventType.ConferenceParticipantJoined);
				Assert.Equal("Eve", eve.DisplayName);

				layer.Calls.RemoveParticipant(eve.ParticipantId);
				Assert.Equal(eve.ParticipantId, ((Participant)layer.Events.Last(DomainEventType.ConferenceParticipantLeft)).ParticipantId);
				// Two participants remain after the removal: self and the first callee.
				Assert.Equal(2, layer.Calls.GetCurrentConference().Participants.Count);

				layer.Calls.DropCall();
				// InCallPriorToDisconnect is true because the call was connected when it was
				// dropped. The current conference is cleared along with the call.
				Assert.True(((LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected)).InCallPriorToDisconnect);
				Assert.True(layer.Events.Has(DomainEventType.Terminated));
				Assert.False(layer.Calls.InCall);
				Assert.Null(layer.Calls.GetCurrentConference());
			}
		}

		[Fact]
		public void TheOwnerOfAMeetingDialledByItsNumberMutesAllOthers()
		{
			using (var layer = new DataLayer().SignIn("mona@example.com"))
			{
				// The meeting is created by the signed-in account, which makes that account its
				// owner and lets self moderate once the extension is dialled.
				layer.Repository.CreateMeeting("Standup", "daily", null, null, null);
				Meeting standup = layer.Repository.GetMeetings().Single();
				layer.Calls.ManualDial(standup.Extension);
				DataLayer.WaitFor(() => layer.Calls.InCall, "the meeting");
				layer.Calls.MakeCall(CallType.Video, "Eve", "eve@example.com");
				// This must hold; otherwise ToggleMuteAll takes the per-participant path that the
				// non-owner test checks.
				Assert.True(layer.Calls.GetCurrentConference().IsSelfModerator);

				layer.Calls.ToggleMuteAll();

				Conference conference = layer.Calls.GetCurrentConference();
				Assert.Equal(MuteAllState.Moderator_AllMuted, conference.MyMuteAllState);
				// Muting everyone as moderator leaves the moderator's own microphone open.
				Assert.False(conference.Self.IsMuteActive);
			}
		}

		[Fact]
		public void AScreenIsSharedAndARemotePresentationReceived()
		{
			using (var layer = new DataLayer().SignIn("sara@example.com"))
			{
				layer.Call("Dana", "dana@example.com");
				// The entry carries only a window handle for the engine to share.
				layer.Calls.StartPresenting(new PresentationEntry(null, "Screen 1") { Hwnd = (IntPtr)0x2A });
				// Starting publishes exactly two state changes, in order: StartSending, then
				// Sending.
				Assert.Equal(new object[] { PresentationState.StartSending, PresentationState.Sending }, layer.Events.All(DomainEventType.PresentationStateChanged));
				layer.Calls.StopPresenting();
				Assert.Equal(PresentationState.None, layer.Calls.CurrentPresentation);

				// A remote presentation is injected from the engine side, and CurrentPresentation
				// follows it in both directions without a wait.
				SeldetixCoreJSON.RemotePresentation("sara@example.com", true);
				Assert.Equal(PresentationState.Receiving, layer.Calls.CurrentPresentation);
				SeldetixCoreJSON.RemotePresentation("sara@example.com", false);
				Assert.Equal(PresentationState.None, layer.Events.Last(DomainEventType.PresentationStateChanged));
			}
		}

		[Fact]
		public void RecordingDtmfAndTheFarEndCameraRunInACall()
		{
			using (var layer = new DataLayer().SignIn("rolf@example.com"))
			{
				// DTMF sent before any call is refused: the engine's sendDTMF returnValue is
				// false.
				layer.Calls.SendDtmf("1");
				Assert.False((bool)layer.Result("sendDTMF")["returnValue"]);
				layer.Call("Dana", "dana@example.com");

				layer.Calls.StartRecording();
				Assert.Equal(RecordingState.Recording, layer.Calls.CurrentRecordingState);
				// The payload of the recording event is the participant who records, here self.
				Assert.True(((Participant)layer.Events.Last(DomainEventType.RecordingStateChanged)).IsSelf);
				layer.Calls.StopRecording();
				Assert.Equal(RecordingState.None, layer.Calls.CurrentRecordingState);

				layer.Calls.SendDtmf("12#");
				Assert.True((bool)layer.Result("sendDTMF")["returnValue"]);
				// Far-end camera control reaches the engine as sendFECC and is accepted during the
				// call.
				layer.Calls.SendCameraCommand(new CameraCommand { Action = CameraAction.ZoomIn, Active = true });
				Assert.True((bool)layer.Result("sendFECC")["returnValue"]);
			}
		}

		[Fact]
		public void CallStatisticsArriveWhileInACall()
		{
			using (var layer = new DataLayer().SignIn("stan@example.com"))
			{
				layer.Call("Dana", "dana@example.com");
				// Statistics arrive on their own schedule, so the test waits for the first set.
				DataLayer.WaitFor(() => layer.Events.Has(DomainEventType.CurrentCallStatisticsChanged), "call statistics");
				var stats = (PeltaNo.Sky.Domain.ValueTypes.CallStatistics)layer.Events.Last(DomainEventType.CurrentCallStatisticsChanged);
				Assert.True(stats.VideoRX.VideoWidth > 0);
				// With no presentation running, the presentation receive width is zero while the
				// video receive width is positive.
				Assert.Equal(0, stats.PresentationRX.VideoWidth);
			}
		}

		[Fact]
		public void MuteAndCameraPrivacyFollowTheEngineAndAreLiftedWhenACallEnds()
		{
			// No sign-in here: engine notifications are fed straight in with layer.Feed, and
			// CallManager's reaction is checked.
			using (var layer = new DataLayer())
			{
				// Microphone mute and camera privacy can be toggled with no call; the state is
				// published as events.
				layer.Calls.ToggleMuteMicrophone();
				layer.Calls.ToggleMuteVideo();
				Assert.True(layer.Calls.MicrophoneMuted);
				Assert.Equal(true, layer.Events.Last(DomainEventType.MicrophoneMuted));
				Assert.True(layer.Calls.VideoMuted);

				// STATE_CONNECTED alone marks the line as in a call, so the disconnect that
				// follows counts as ending a call.
				layer.Feed("callNotification", "{\"type\":\"STATE_CONNECTED\"}");
				Assert.True(layer.Calls.InCall);
				layer.Feed("callNotification", "{\"type\":\"STATE_DISCONNECTED\",\"subtype\":\"DISCONNECTED_BUSY\"}");

				var disconnected = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.True(disconnected.InCallPriorToDisconnect);
				// The DISCONNECTED_BUSY subtype is expected to produce the message "Busy".
				Assert.Equal("Busy", disconnected.Message);
				Assert.False(layer.Calls.InCall);
				Assert.False(layer.Calls.MicrophoneMuted);
				// Ending the call lifts both microphone mute and camera privacy.
				Assert.False(layer.Calls.VideoMuted);
			}
		}

		[Fact]
		public void ADisconnectReportsWhyTheCallEnded()
		{
			using (var layer = new DataLayer())
			{
				// A disconnect with no prior connect gives the message "Unanswered" and sets
				// InCallPriorToDisconnect to false.
				layer.Feed("callNotification", "{\"type\":\"STATE_DISCONNECTED\",\"subtype\":\"DISCONNECTED_UNANSWERED\"}");
				var unanswered = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.Equal("Unanswered", unanswered.Message);
				Assert.False(unanswered.InCallPriorToDisconnect);

				// A transport failure counts as a dropped call. It carries the redial string and
				// has no message text.
				layer.Feed("callNotification", "{\"type\":\"STATE_DISCONNECTED\",\"subtype\":\"DISCONNECTED_TRANSPORT_FAILURE\",\"redial\":\"4711\"}");
				var dropped = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.True(dropped.CallDropped);
				Assert.Equal("4711", dropped.RedialString);
				Assert.Null(dropped.Message);
			}
		}

		[Fact]
		public void AParticipantWhoOwnsNoMeetingMutesAllOnlyForItself()
		{
			// A meeting whose ownerID differs from the signed-in user's contact id. Mute-all is
			// enabled and self is already muted.
			const string meeting = "{\"conference\":{\"id\":\"c2\",\"isActive\":true,\"muteAllEnabled\":true,\"meeting\":{\"id\":\"m1\",\"ownerID\":\"ann\"},\"participants\":[" +
				"{\"id\":\"c2p0\",\"dialstring\":\"contact:self\",\"status\":\"CONNECTED\",\"isSelf\":true,\"muteEnabled\":true}," +
				"{\"id\":\"c2p1\",\"dialstring\":\"contact:7\",\"status\":\"CONNECTED\",\"isSelf\":false}]}}";
			using (var layer = new DataLayer())
			{
				// Setting the user's contact id so it differs from the meeting's ownerID makes
				// self a non-moderator.
				layer.Cloud.CurrentUser.ContactId = "bob";
				layer.Feed("conferenceUpdated", meeting);
				Assert.False(layer.Calls.GetCurrentConference().IsSelfModerator);
				layer.Calls.ToggleMuteAll();
				// A non-moderator's mute-all mutes only self, through conferenceMuteParticipant;
				// conferenceMuteAll is not answered.
				Assert.True(layer.Answered("conferenceMuteParticipant"));
				Assert.False(layer.Answered("conferenceMuteAll"));
			}
		}

		[Fact]
		public void AConferenceThatListsNoSelfYetIsIgnoredAndFollowed()
		{
			// Removes self from the participant list, leaving only the remote participant.
			string noSelf = Conference.Replace(Self + ",", "");
			const string eve = "{\"id\":\"c1p2\",\"displayName\":\"Eve\",\"dialstring\":\"contact:8\",\"status\":\"CONNECTED\",\"isSelf\":false}";
			using (var layer = new DataLayer())
			{
				// The conference arrives without self, and self arrives separately in the
				// searching notification. The test expects this to count as one incoming call,
				// which is still counted after Ignore.
				layer.Feed("conferenceCreated", "{\"conference\":" + noSelf + "}");
				layer.Feed("conferenceSelfParticipantSearching", "{\"type\":\"started\",\"selfParticipant\":" + Self + ",\"conference\":" + noSelf + "}");
				layer.Calls.Ignore();
				Assert.Equal(1, layer.Calls.NumberOfIncomingCalls);

				// Once the conference turns active with a new participant, it becomes the current
				// conference even though self is still not listed.
				layer.Feed("conferenceParticipantJoined", "{\"participant\":" + eve + ",\"conference\":" + noSelf.Replace("\"isActive\":false", "\"isActive\":true") + "}");
				Assert.Equal("c1", ((Conference)layer.Events.Last(DomainEventType.CurrentConferenceChanged)).ConferenceId);
				// A second conference with a different id arrives; the layer must not answer it by
				// removing a participant.
				layer.Feed("conferenceCreated", "{\"conference\":" + noSelf.Replace("c1", "c3") + "}");
				Assert.False(layer.Answered("conferenceRemoveParticipant"));
			}
		}

		[Fact]
		public void ControlsThatNeedNoCallAreAnswered()
		{
			using (var layer = new DataLayer())
			{
				// A null dial string fails at once with ManualDialFailed, and makeCall is not
				// answered by the engine.
				layer.Calls.ManualDial(null);
				Assert.True(layer.Events.Has(DomainEventType.ManualDialFailed));
				Assert.False(layer.Answered("makeCall"));

				// With no call running, the presentation entries published form an empty list.
				layer.Calls.GetPresEntries();
				Assert.Empty((List<PresentationEntry>)layer.Events.Last(DomainEventType.PresentationEntriesAvailable));

				// Setting DoNotDisturb to the value it already holds publishes nothing the second
				// time.
				layer.Calls.DoNotDisturb = true;
				layer.Calls.DoNotDisturb = true;
				Assert.Single(layer.Events.All(DomainEventType.DoNotDisturb));
			}
		}
	}
}
