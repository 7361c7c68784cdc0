using System.Collections.Generic;
using System.Linq;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;
using CallStatistics = PeltaNo.Sky.Domain.ValueTypes.CallStatistics;

namespace PeltaNo.Sky.Tests.Data
{
	public class CallTests
	{
		private static DataLayer InCall(string number = "4711")
		{
			var layer = new DataLayer();
			layer.SignIn();
			layer.Calls.ManualDial(number);
			DataLayer.WaitFor(() => layer.Calls.InCall, "call connected");
			return layer;
		}

		[Fact]
		public void DialingANumberConnectsAVideoCall()
		{
			using (var layer = InCall())
			{
				Assert.True(layer.Events.Has(DomainEventType.RemoteRinging));
				Assert.True(layer.Events.Has(DomainEventType.Connected));
				Assert.Equal(CallType.Video, layer.Calls.CallType);
				Assert.Equal("4711", layer.Calls.NewRemoteName);
				Conference conference = layer.Calls.GetCurrentConference();
				Assert.True(conference.IsActive);
				Assert.Contains(conference.Participants, x => !x.IsSelf && x.DialString == "4711" && x.Status == "CONNECTED");
				Assert.True(layer.Calls.TransmittingAudio && layer.Calls.ReceivingVideo);
			}
		}

		[Fact]
		public void ADialLinkQueuedForAUserIsDialledWithVideo()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				layer.Calls.QueueCall("room7", false);
				Assert.True(layer.Calls.MakeQueuedCall());

				DataLayer.WaitFor(() => layer.Calls.InCall, "queued call connected");
				Assert.Equal(CallType.Video, layer.Calls.CallType);
			}
		}

		[Fact]
		public void AnIncomingCallRingsIsAnsweredAndEnded()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				SeldetixCoreJSON.IncomingCall(layer.UserName, "Carl", "contact:7");

				Assert.True(layer.Events.Has(DomainEventType.LineRinging));
				Assert.Equal(1, layer.Calls.NumberOfIncomingCalls);
				Assert.Equal("Carl", layer.Calls.GetFirstIncomingParticipant().DisplayName);

				layer.Calls.AnswerCall();
				DataLayer.WaitFor(() => layer.Calls.InCall, "answered");
				layer.Calls.DropCall();

				Assert.False(layer.Calls.InCall);
				var disconnected = (LineDisconnectedData)layer.Events.Last(DomainEventType.Disconnected);
				Assert.True(disconnected.InCallPriorToDisconnect);
				Assert.False(disconnected.CallDropped);
				Assert.True(layer.Events.Has(DomainEventType.Terminated));
				Assert.Null(layer.Calls.GetCurrentConference());
			}
		}

		[Fact]
		public void AParticipantIsAddedToTheCallAndDropped()
		{
			using (var layer = InCall())
			{
				layer.Calls.MakeCall(CallType.Video, "Erin", "erin@example.com");
				var erin = (Participant)layer.Events.Last(DomainEventType.ConferenceParticipantJoined);
				Assert.Equal("Erin", erin.DisplayName);
				Assert.Equal(3, layer.Calls.GetCurrentConference().Participants.Count);

				layer.Calls.RemoveParticipant(erin.ParticipantId);

				Assert.Equal(erin.ParticipantId, ((Participant)layer.Events.Last(DomainEventType.ConferenceParticipantLeft)).ParticipantId);
				Assert.Equal(2, layer.Calls.GetCurrentConference().Participants.Count);
				Assert.True(layer.Calls.InCall);
			}
		}

		[Fact]
		public void TheServicesTestCallEntryIsDialled()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Assert.False(layer.Calls.TestCallEntryExists);
				var command = new Command("saveContact");
				command.AddParameter("contact", new Dictionary<string, object> { { "name", "Test call" }, { "sip_id", "echo@example.com" }, { "testCall", true } });
				layer.Cloud.SendCommand(command);

				Assert.True(layer.Calls.TestCallEntryExists);
				layer.Calls.MakeTestCall();

				DataLayer.WaitFor(() => layer.Calls.InCall, "test call connected");
				Assert.Equal("Test call", layer.Calls.NewRemoteName);
			}
		}

		[Fact]
		public void ADeclinedCallIsAMissedRecent()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				SeldetixCoreJSON.IncomingCall(layer.UserName, "Carl", "contact:7");

				layer.Calls.Ignore();

				Assert.Equal(0, layer.Calls.NumberOfIncomingCalls);
				var missed = (Recent)layer.Events.Last(DomainEventType.MissedCall);
				Assert.Equal("Carl", missed.Name);
				Assert.True(missed.IsMissed);
				Assert.Same(missed, layer.Repository.GetRecents().Single());
			}
		}

		[Fact]
		public void MicrophoneVideoAndMuteAllFollowTheEngine()
		{
			using (var layer = InCall())
			{
				layer.Calls.ToggleMuteMicrophone();
				Assert.True(layer.Calls.MicrophoneMuted);
				Assert.Equal(true, layer.Events.Last(DomainEventType.MicrophoneMuted));

				layer.Calls.ToggleMuteVideo();
				Assert.True(layer.Calls.VideoMuted);
				Assert.False(layer.Calls.TransmittingVideo);

				layer.Calls.ToggleMuteAll();
				Assert.True(layer.Calls.GetCurrentConference().Self.IsMuteActive);

				layer.Calls.ToggleMuteVideo();
				Assert.False(layer.Calls.VideoMuted);
			}
		}

		[Fact]
		public void DtmfAndCameraCommandsReachTheCall()
		{
			using (var layer = InCall())
			{
				layer.Calls.SendDtmf("1");
				layer.Calls.SendDtmf("2#");
				Assert.Equal("12#", (string)layer.Result("sendDTMF")["dtmf"]);

				layer.Calls.SendCameraCommand(new CameraCommand { Action = CameraAction.ZoomIn, Active = true });
				Assert.True((bool)layer.Result("sendFECC")["returnValue"]);
			}
		}

		[Fact]
		public void PresentingStartsAndStopsAndARemotePresentationIsReceived()
		{
			using (var layer = InCall())
			{
				layer.Calls.GetPresEntries();
				Assert.IsType<System.Collections.Generic.List<PresentationEntry>>(layer.Events.Last(DomainEventType.PresentationEntriesAvailable));

				layer.Calls.StartPresenting(new PresentationEntry(null, "Screen 1") { PresentationEntryId = "1A2B", IsDesktopWindow = true });
				Assert.Equal(PresentationState.Sending, layer.Calls.CurrentPresentation);
				layer.Calls.StopPresenting();
				Assert.Equal(PresentationState.None, layer.Calls.CurrentPresentation);

				SeldetixCoreJSON.RemotePresentation(layer.UserName, true);
				Assert.Equal(PresentationState.Receiving, layer.Calls.CurrentPresentation);
				SeldetixCoreJSON.RemotePresentation(layer.UserName, false);
				Assert.Equal(PresentationState.None, layer.Calls.CurrentPresentation);
			}
		}

		[Fact]
		public void RecordingStartsWithTheRecordingParticipantAndStops()
		{
			using (var layer = InCall())
			{
				layer.Calls.StartRecording();
				Assert.Equal(RecordingState.Recording, layer.Calls.CurrentRecordingState);
				var recorder = (Participant)layer.Events.Last(DomainEventType.RecordingStateChanged);
				Assert.True(recorder.IsSelf && recorder.IsRecording);

				layer.Calls.StopRecording();
				Assert.Equal(RecordingState.None, layer.Calls.CurrentRecordingState);
				Assert.Null(layer.Events.Last(DomainEventType.RecordingStateChanged));
			}
		}

		[Fact]
		public void CallStatisticsArriveDuringACall()
		{
			using (var layer = InCall())
			{
				CallStatistics received = null;
				layer.Diagnostics.CallStatisticsReceived += (sender, stats) => received = stats;

				DataLayer.WaitFor(() => received != null, "call statistics");
				Assert.Equal(received.AudioRX.CurBitrate + received.VideoRX.CurBitrate + received.PresentationRX.CurBitrate, received.RXTotal);
				Assert.True(received.VideoRX.VideoWidth > 0);
			}
		}
	}
}
