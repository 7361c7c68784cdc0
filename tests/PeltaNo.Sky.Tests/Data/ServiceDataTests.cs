/*
 * Signs in and reads what the service supplies with an account: the test-call entry, account page
 * URLs, meeting invite links, chat reset and sync, and local camera frames. Two layers signed in
 * one after the other under the same account show what survives the end of a session. Results that
 * arrive later are awaited with DataLayer.WaitFor before they are read.
 */
using System.Linq;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// What the service gives a signed-in account, read through the data layer: the test-call
	/// entry, the account's addresses, meeting invite links, the chat sync and the camera (the
	/// password recovery link is in SignInTests).
	/// </summary>
	public class ServiceDataTests
	{
		[Fact]
		public void TheTestCallEntryComesWithTheContactsAndConnects()
		{
			using (var layer = new DataLayer().SignIn("tess@example.com"))
			{
				// The test-call entry is known straight after sign-in, and its change has been
				// announced.
				Assert.True(layer.Calls.TestCallEntryExists);
				Assert.True(layer.Events.Has(DomainEventType.TestCallEntryChanged));

				layer.Calls.MakeTestCall();

				DataLayer.WaitFor(() => layer.Calls.InCall, "the test call");
				Assert.True(layer.Events.Has(DomainEventType.Connected));
			}
		}

		[Fact]
		public void AccountPagesAreOnTheAccountsDomain()
		{
			using (var layer = new DataLayer().SignIn("ann@example.com"))
			{
				UserProperties user = layer.Cloud.CurrentUser;
				// Every account page and the help URL must start with an https root built from the
				// part of the account name after the at sign.
				Assert.All(new[] { user.ManageAccountUrl, user.ChangePasswordUrl, user.RecordingUrl, user.ReleaseNotesUrl, user.LegalNoticesUrl, user.GuestInviteUrl, user.InviteUserUrl, user.InternationalUrl, layer.Cloud.HelpUrl },
					url => Assert.StartsWith("https://example.com/", url));
			}
		}

		[Fact]
		public void AMeetingCanBeInvitedToEvenForAUserWithoutADomain()
		{
			// The account name has no at sign.
			using (var layer = new DataLayer().SignIn("mia"))
			{
				layer.Repository.CreateMeeting("Weekly", null, null, null, null);

				DataLayer.WaitFor(() => layer.Repository.GetMeetings().Any(), "the meeting");
				Meeting meeting = layer.Repository.GetMeetings().Single();
				Assert.True(meeting.CanInvite);
				// The invite link uses the whole account name as the host, followed by the
				// meeting's CallableId.
				Assert.Equal("https://mia/" + meeting.CallableId, meeting.InviteUrl);
			}
		}

		[Fact]
		public void ChatIsResetAtSignInAndTheStoredConversationsAreSynced()
		{
			using (var layer = new DataLayer().SignIn("cleo@example.com"))
			{
				DataLayer.WaitFor(() => layer.Events.Has(DomainEventType.ChatEnabled), "chat");
				// Sign-in clears chat messages exactly once.
				Assert.Single(layer.Events.All(DomainEventType.ClearAllChatMessages));
				layer.Repository.CreateContact("Bob", "bob@example.com");
				DataLayer.WaitFor(() => layer.Repository.GetContacts().Any(c => c.Name == "Bob"), "Bob");
				layer.Chat.Send(layer.Repository.GetContacts().Single(c => c.Name == "Bob"), "hello");
			}
			// In a second session for the same account, the message from the first comes back as
			// history, with its recipient resolved to the stored contact, and chat is again
			// cleared only once.
			using (var layer = new DataLayer().SignIn("cleo@example.com"))
			{
				DataLayer.WaitFor(() => layer.Events.Has(DomainEventType.ChatMessageSent), "the synced conversation");
				var message = (OutboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageSent);
				Assert.True(message.IsHistory);
				Assert.Equal("hello", message.Text);
				Assert.Equal("Bob", message.Recipient.Name);
				Assert.Single(layer.Events.All(DomainEventType.ClearAllChatMessages));
			}
		}

		[Fact]
		public void TheCameraIsListedAndGivesFramesOnlyWhileCapturing()
		{
			using (var layer = new DataLayer())
			{
				Assert.False(layer.Devices.NoCameraAvailable);
				// Exactly one camera is listed, and it is the current capture device.
				Assert.Equal(layer.Devices.VideoCaptureDevice.DeviceId, layer.Devices.GetAvailableDevices(DeviceType.VideoCapture).Single().DeviceId);

				layer.Devices.StartCapturingLocalVideo();
				// Frames are taken from layer.Cloud, and each FrameData is disposed after use.
				using (FrameData frame = layer.Cloud.GetFrameData(FrameSource.LocalPeople, FrameType.Argb))
				{
					Assert.True(frame.HasData);
				}

				// Once capture stops, a frame request returns no data.
				layer.Devices.StopCapturingLocalVideo();
				using (FrameData frame = layer.Cloud.GetFrameData(FrameSource.LocalPeople, FrameType.Argb))
				{
					Assert.False(frame.HasData);
				}
			}
		}
	}
}
