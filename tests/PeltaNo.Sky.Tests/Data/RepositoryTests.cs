using System;
using Newtonsoft.Json;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// The contact, recent and chat rules that hold without a session: the repository's reading of
	/// refused commands, the mapping of the engine's contact and history entries, and chat routing.
	/// </summary>
	public class RepositoryTests
	{
		private const string Dana = "{\"id\":\"8\",\"name\":\"Dana\",\"sip_id\":\"dana@example.com\",\"category\":\"PERSONAL\",\"contactType\":\"STANDARD\",\"presenceStatus\":\"AVAILABLE\",\"isIdle\":true,\"inviteURL\":\"https://sky.example.com/i/8\"}";

		[Fact]
		public void CommandsTheServiceRefusesAreReportedAsFailures()
		{
			using (var layer = new DataLayer())
			{
				layer.Repository.DeleteContact("1000");
				Assert.Equal("SaveContactFailed", layer.Events.Last(DomainEventType.SaveContactFailed));
				layer.Repository.DeleteMeeting("1000");
				Assert.Equal("SaveMeetingFailed", layer.Events.Last(DomainEventType.SaveMeetingFailed));
				layer.Repository.AddToFavorites("1000");
				Assert.True(layer.Events.Has(DomainEventType.SetFavoriteFailed));
				Assert.False(layer.Events.Has(DomainEventType.SaveContactSucceeded) || layer.Events.Has(DomainEventType.SetFavoriteSucceeded));

				layer.Repository.DeleteHistory();
				Assert.True(layer.Events.Has(DomainEventType.RecentsCleared));
				Assert.Empty(layer.Repository.GetRecents());
			}
		}

		[Fact]
		public void EngineContactsBecomeContactsOrMeetings()
		{
			var serializer = new ContactSerializer(false);
			var meeting = (Meeting)serializer.DeserializeToCallable(JsonConvert.DeserializeObject<ContactDto>("{\"id\":\"7\",\"name\":\"Standup\",\"contactType\":\"MEETING\",\"pin\":\"1234\",\"ownerID\":\"ann\"}"));
			Assert.True(meeting.IsPasscodeProtected);
			Assert.Equal("ann", meeting.OwnerId);
			Assert.Equal("contact:7", meeting.DialString);

			var dana = (Contact)serializer.DeserializeToCallable(JsonConvert.DeserializeObject<ContactDto>(Dana));
			Assert.Equal("Dana", dana.Name);
			Assert.Equal("dana@example.com", dana.SipId);
			Assert.True(dana.IsPersonalContact);
			Assert.False(dana.IsGroupContact);
			Assert.True(dana.CanInvite);
			Assert.Equal(Availability.Idle, dana.Availability);

			// With presence shown only on favorites, a non-favorite's presence is unknown.
			Assert.Equal(Availability.Unknown, new ContactSerializer(true).DeserializeToCallable(JsonConvert.DeserializeObject<ContactDto>(Dana)).Availability);
			Assert.Null(serializer.DeserializeToCallable(JsonConvert.DeserializeObject<ContactDto>("{\"name\":\"no id\"}")));
		}

		[Fact]
		public void AHistoryEntryBecomesARecentOfItsContact()
		{
			var entry = JsonConvert.DeserializeObject<HistoryDto>("{\"id\":\"c1\",\"contact\":" + Dana + ",\"remote_party\":\"dana@example.com\",\"call_type\":\"missed\"," +
				"\"start_timestamp\":\"20261214093000123\",\"end_timestamp\":\"later\"}");

			Recent recent = new RecentSerializer(false).DeserializeToRecent(entry);

			Assert.Equal("c1", recent.RecentId);
			Assert.Equal("8", recent.InnerCallable.CallableId);
			Assert.True(recent.IsMissed);
			Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0, 123), recent.LastCallStart);
			Assert.Equal(DateTime.MinValue, recent.LastCallEnd);
		}

		[Fact]
		public void AChatMessageFromAnUnknownSenderComesFromOneTemporaryContact()
		{
			using (var layer = new DataLayer())
			{
				InboundChatMessage first = Receive(layer, "hi"), second = Receive(layer, "still there?");

				Assert.Equal("hi", first.Text);
				Assert.Equal("Zoe", first.Sender.Name);
				Assert.Equal("zoe@example.com", first.Sender.SipId);
				// "Call" and "Make contact" in the chat dial the temporary contact by its SIP id.
				Assert.Equal("zoe@example.com", first.Sender.DialString);
				Assert.Same(layer.Repository.Self, first.Recipient);
				Assert.Same(first.Sender, second.Sender);
			}
		}

		private static InboundChatMessage Receive(DataLayer layer, string text)
		{
			layer.Chat.ProcessOnInstantMessageReceived(new SeldetixEventArgs("onInstantMsgReceived", "{\"event\":\"onInstantMsgReceived\",\"details\":{\"messages\":[{\"message\":\"" + text +
				"\",\"timestamp\":\"1\",\"sourceUri\":\"sip:zoe@example.com\",\"sourceDisplayName\":\"Zoe\",\"destinationUri\":\"contact:self\"}]}}"));
			return (InboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageReceived);
		}
	}
}
