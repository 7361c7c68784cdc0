using System.Collections.Generic;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// What CallManager does without a session: the controls the engine answers anyway, and its
	/// handling of the engine's line and conference events, handed to it directly.
	/// </summary>
	public class CallTests
	{
		private const string Conference = "{\"id\":\"c1\",\"isActive\":false,\"participants\":[" + Self + "," +
			"{\"id\":\"c1p1\",\"displayName\":\"Carl\",\"dialstring\":\"contact:7\",\"status\":\"CONNECTED\",\"isSelf\":false}]}";
		private const string Self = "{\"id\":\"c1p0\",\"dialstring\":\"contact:self\",\"status\":\"SEARCHING\",\"isSelf\":true,\"invitedByParticipantId\":\"c1p1\"}";

		[Fact]
		public void MuteAndCameraPrivacyFollowTheEngineAndAreLiftedWhenACallEnds()
		{
			using (var layer = new DataLayer())
			{
				layer.Calls.ToggleMuteMicrophone();
				layer.Calls.ToggleMuteVideo();
				Assert.True(layer.Calls.MicrophoneMuted);
				Assert.Equal(true, layer.Events.Last(DomainEventType.MicrophoneMuted));
				Assert.True(layer.Calls.VideoMuted);

				layer.Feed("callNotification", "{\"type\":\"STATE_CONNECTED\"}");
				Assert.True(layer.Calls.InCall);
				layer.Feed("callNotification", "{\"type\":\"STATE_DISCONNECTED\",\"subtype\":\"DISCONNECTED_BUSY\"}");

				var disconnected = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.True(disconnected.InCallPriorToDisconnect);
				Assert.Equal("Busy", disconnected.Message);
				Assert.False(layer.Calls.InCall);
				Assert.False(layer.Calls.MicrophoneMuted);
				Assert.False(layer.Calls.VideoMuted);
			}
		}

		[Fact]
		public void ADisconnectReportsWhyTheCallEnded()
		{
			using (var layer = new DataLayer())
			{
				layer.Feed("callNotification", "{\"type\":\"STATE_DISCONNECTED\",\"subtype\":\"DISCONNECTED_UNANSWERED\"}");
				var unanswered = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.Equal("Unanswered", unanswered.Message);
				Assert.False(unanswered.InCallPriorToDisconnect);

				layer.Feed("callNotification", "{\"type\":\"STATE_DISCONNECTED\",\"subtype\":\"DISCONNECTED_TRANSPORT_FAILURE\",\"redial\":\"4711\"}");
				var dropped = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.True(dropped.CallDropped);
				Assert.Equal("4711", dropped.RedialString);
				Assert.Null(dropped.Message);
			}
		}

		[Fact]
		public void AnIncomingCallRingsUntilItsSearchCompletes()
		{
			using (var layer = new DataLayer())
			{
				layer.Feed("conferenceCreated", "{\"conference\":" + Conference + "}");
				layer.Feed("conferenceSelfParticipantSearching", "{\"type\":\"started\",\"conference\":" + Conference + ",\"selfParticipant\":" + Self + "}");
				layer.Feed("callNotification", "{\"type\":\"STATE_INCOMING\"}");

				Assert.True(layer.Events.Has(DomainEventType.LineRinging));
				Assert.Equal(1, layer.Calls.NumberOfIncomingCalls);
				Participant caller = layer.Calls.GetFirstIncomingParticipant();
				Assert.Equal("Carl", caller.DisplayName);
				Assert.Equal("c1", caller.ConferenceId);

				layer.Feed("conferenceSelfParticipantSearching", "{\"type\":\"completed\",\"conference\":" + Conference + ",\"selfParticipant\":" + Self + "}");
				Assert.Equal(0, layer.Calls.NumberOfIncomingCalls);
				Assert.True(layer.Events.Has(DomainEventType.CallEnded));
			}
		}

		[Fact]
		public void AQueuedDialLinkShowsItsRoomAndIsDialledOnce()
		{
			using (var layer = new DataLayer())
			{
				layer.Calls.QueueCall("room42@sky.example.com", false);
				Assert.True(layer.Events.Has(DomainEventType.CallQueued));
				Assert.True(layer.Calls.OutboundIsVideo);

				Assert.True(layer.Calls.MakeQueuedCall());
				Assert.False(layer.Calls.MakeQueuedCall());
				Assert.Equal("room42", layer.Calls.NewRemoteDialString);

				// The dial goes out half a second later; without a session the engine refuses it.
				DataLayer.WaitFor(() => layer.Answered("makeCall"), "queued dial");
				Assert.False((bool)layer.Result("makeCall")["returnValue"]);
			}
		}

		[Fact]
		public void TheMeetingsOwnerMutesAllOthersAParticipantOnlyItself()
		{
			const string meeting = "{\"conference\":{\"id\":\"c2\",\"isActive\":true,\"muteAllEnabled\":true,\"meeting\":{\"id\":\"m1\",\"ownerID\":\"ann\"},\"participants\":[" +
				"{\"id\":\"c2p0\",\"dialstring\":\"contact:self\",\"status\":\"CONNECTED\",\"isSelf\":true,\"muteEnabled\":true}," +
				"{\"id\":\"c2p1\",\"dialstring\":\"contact:7\",\"status\":\"CONNECTED\",\"isSelf\":false}]}}";
			using (var layer = new DataLayer())
			{
				layer.Cloud.CurrentUser.ContactId = "ann";
				layer.Feed("conferenceUpdated", meeting);
				Assert.True(layer.Calls.GetCurrentConference().IsSelfModerator);
				layer.Calls.ToggleMuteAll();
				Assert.True(layer.Answered("conferenceMuteAll"));

				layer.Cloud.CurrentUser.ContactId = "bob";
				layer.Feed("conferenceUpdated", meeting);
				layer.Calls.ToggleMuteAll();
				Assert.True(layer.Answered("conferenceMuteParticipant"));
			}
		}

		[Fact]
		public void ControlsThatNeedNoCallAreAnswered()
		{
			using (var layer = new DataLayer())
			{
				layer.Calls.ManualDial(null);
				Assert.True(layer.Events.Has(DomainEventType.ManualDialFailed));
				Assert.False(layer.Answered("makeCall"));

				layer.Calls.GetPresEntries();
				Assert.Empty((List<PresentationEntry>)layer.Events.Last(DomainEventType.PresentationEntriesAvailable));

				layer.Calls.DoNotDisturb = true;
				layer.Calls.DoNotDisturb = true;
				Assert.Single(layer.Events.All(DomainEventType.DoNotDisturb));
			}
		}
	}
}
