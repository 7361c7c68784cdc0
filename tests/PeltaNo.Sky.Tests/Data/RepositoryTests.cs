/*
 * Exercises the repository and chat services in a signed-in DataLayer, then checks the serializers
 * that map engine contact and history JSON to domain entities, with no layer at all. Create, save
 * and delete each publish a ContactChanged or MeetingChanged event with a ChangeType. Each also
 * publishes a success or failure event, whose payload the tests compare with the entity's
 * CallableId or with the failure's name. Tests that sign out and back in show which data the
 * service keeps across sessions.
 */
using System;
using System.Linq;
using PeltaNo.Seldetix;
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
	/// Contacts, meetings, favorites, recents and chat, signed in behind the licence check; then the
	/// rules that hold without a session: the repository's reading of refused commands, the mapping
	/// of the engine's contact and history entries, and chat routing.
	/// </summary>
	public class RepositoryTests
	{
		/// <summary>
		/// Engine contact fixture: personal, standard, available but idle, with an invite link. The
		/// serializer and history tests reuse it.
		/// </summary>
		private const string Dana = "{\"id\":\"8\",\"name\":\"Dana\",\"sip_id\":\"dana@example.com\",\"category\":\"PERSONAL\",\"contactType\":\"STANDARD\",\"presenceStatus\":\"AVAILABLE\",\"isIdle\":true,\"inviteURL\":\"https://sky.example.com/i/8\"}";

		[Fact]
		public void AContactIsCreatedEditedAndDeleted()
		{
			using (var layer = new DataLayer().SignIn("carla@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				// Adding publishes ChangeType.Added, and SaveContactSucceeded carries the new
				// contact's CallableId.
				var added = (ContactChangedEventArgs)layer.Events.Last(DomainEventType.ContactChanged);
				Assert.Equal(ChangeType.Added, added.ChangeType);
				Assert.Equal(added.Contact.CallableId, layer.Events.Last(DomainEventType.SaveContactSucceeded));

				// Saving keeps the CallableId, so the edited contact is found again by that id,
				// with its new name and SIP id.
				layer.Repository.SaveContact(added.Contact, "Dana Berg", "dana.berg@example.com");
				Contact dana = layer.Repository.GetContacts().Single(x => x.CallableId == added.Contact.CallableId);
				Assert.Equal(ChangeType.Updated, ((ContactChangedEventArgs)layer.Events.Last(DomainEventType.ContactChanged)).ChangeType);
				Assert.Equal("Dana Berg", dana.Name);
				Assert.Equal("dana.berg@example.com", dana.SipId);

				layer.Repository.DeleteContact(dana.CallableId);
				Assert.Equal(ChangeType.Deleted, ((ContactChangedEventArgs)layer.Events.Last(DomainEventType.ContactChanged)).ChangeType);
				Assert.DoesNotContain(layer.Repository.GetContacts(), x => x.CallableId == dana.CallableId);
			}
		}

		[Fact]
		public void AMeetingIsCreatedEditedAndDeleted()
		{
			using (var layer = new DataLayer().SignIn("mira@example.com"))
			{
				// A non-empty pin makes the meeting passcode protected, and the owner is the
				// signed-in account.
				layer.Repository.CreateMeeting("Standup", "daily", "1234", null, null);
				Meeting standup = layer.Repository.GetMeetings().Single();
				Assert.Equal(standup.CallableId, layer.Events.Last(DomainEventType.SaveMeetingSucceeded));
				Assert.True(standup.IsPasscodeProtected);
				Assert.Equal("mira@example.com", standup.OwnerId);

				// An empty pin is passed on edit; only the name, description and Updated change
				// type are checked.
				layer.Repository.SaveMeeting(standup, "Retro", "weekly", "", null, null);
				Meeting retro = layer.Repository.GetMeetings().Single();
				Assert.Equal(ChangeType.Updated, ((MeetingChangedEventArgs)layer.Events.Last(DomainEventType.MeetingChanged)).ChangeType);
				Assert.Equal("Retro", retro.Name);
				Assert.Equal("weekly", retro.Description);

				layer.Repository.DeleteMeeting(retro.CallableId);
				Assert.Empty(layer.Repository.GetMeetings());
			}
		}

		[Fact]
		public void AFavoriteIsAddedAndRemoved()
		{
			using (var layer = new DataLayer().SignIn("fred@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				string id = layer.Repository.GetContacts().Single(x => x.Name == "Dana").CallableId;

				// AddToFavorites takes the CallableId, and the Favorite flag is read back from a
				// fresh GetContacts.
				layer.Repository.AddToFavorites(id);
				Assert.True(layer.Events.Has(DomainEventType.SetFavoriteSucceeded));
				Assert.True(layer.Repository.GetContacts().Single(x => x.Name == "Dana").Favorite);
				layer.Repository.RemoveFromFavorites(id);
				Assert.False(layer.Repository.GetContacts().Single(x => x.Name == "Dana").Favorite);
			}
		}

		[Fact]
		public void RecentsListTheUsersCallsAtSignInUntilCleared()
		{
			using (var layer = new DataLayer().SignIn("rene@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				Contact dana = layer.Repository.GetContacts().Single(x => x.Name == "Dana");
				// The contact's dial string is used so that the recent links back to the stored
				// contact.
				layer.Call("Dana", dana.DialString);
				layer.Calls.DropCall();
				// Signing out and back in reloads recents from the service. The completed call
				// appears once, not missed, and linked to the contact's CallableId.
				layer.Cloud.Logout();

				layer.SignIn("rene@example.com");
				Recent recent = layer.Repository.GetRecents().Single();
				Assert.Equal(dana.CallableId, recent.InnerCallable.CallableId);
				Assert.False(recent.IsMissed);

				// DeleteHistory also clears the service's history: after another sign-in, recents
				// stay empty.
				layer.Repository.DeleteHistory();
				Assert.True(layer.Events.Has(DomainEventType.RecentsCleared));
				Assert.Empty(layer.Repository.GetRecents());
				layer.Cloud.Logout();
				layer.SignIn("rene@example.com");
				Assert.Empty(layer.Repository.GetRecents());
			}
		}

		[Fact]
		public void ChatMessagesAreSentReceivedAndPagedBackFromTheHistory()
		{
			using (var layer = new DataLayer().SignIn("chloe@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				Contact dana = layer.Repository.GetContacts().Single(x => x.Name == "Dana");
				OutboundChatMessage sent = layer.Chat.Send(dana, "hello");
				Assert.Same(dana, sent.Recipient);
				Assert.Same(sent, layer.Events.Last(DomainEventType.ChatMessageSent));

				// The source is the "contact:" prefix plus the CallableId, which resolves to the
				// very Contact instance the message was sent to.
				SeldetixCoreJSON.InboundChatMessage("chloe@example.com", "contact:" + dana.CallableId, "hi back");
				var received = (InboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageReceived);
				Assert.Equal("hi back", received.Text);
				Assert.Same(dana, received.Sender);

				// History comes a page at a time, newest first, until the service has no more.
				layer.Events.Clear();
				// With a page size of 1, the first page holds the newest message, the reply, and
				// ChatNoMoreMessages is not yet published.
				layer.Chat.RetrieveHistoryMessages(dana, 1);
				Assert.Equal("hi back", ((InboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageReceived)).Text);
				Assert.False(layer.Events.Has(DomainEventType.ChatNoMoreMessages));
				// The second page returns the original message and then ChatNoMoreMessages,
				// carrying the contact's CallableId.
				layer.Chat.RetrieveHistoryMessages(dana, 1);
				Assert.Equal("hello", ((OutboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageSent)).Text);
				Assert.Equal(dana.CallableId, layer.Events.Last(DomainEventType.ChatNoMoreMessages));
			}
		}

		[Fact]
		public void AChatRefusalFromAMeetingChatAddressNamesTheContact()
		{
			using (var layer = new DataLayer().SignIn("nora@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				Contact dana = layer.Repository.GetContacts().Single(x => x.Name == "Dana");
				// The source is a meeting chat address that ends in a SIP address; the refusal is
				// matched to the stored contact through that SIP address.
				SeldetixCoreJSON.InboundChatMessage("nora@example.com", "ins://contact:1/meetingChat/sip:dana@example.com", "-x-serverMessage-messageNotSent-userNotAvailableForChat");
				Assert.Same(dana, ((FailedChatMessage)layer.Events.Last(DomainEventType.ChatMessageNotSent)).Sender);
			}
		}

		[Fact]
		public void CommandsTheServiceRefusesAreReportedAsFailures()
		{
			using (var layer = new DataLayer())
			{
				// With no session, the service refuses each command, and the failure event's
				// payload is its own event name.
				layer.Repository.DeleteContact("1000");
				Assert.Equal("SaveContactFailed", layer.Events.Last(DomainEventType.SaveContactFailed));
				layer.Repository.DeleteMeeting("1000");
				Assert.Equal("SaveMeetingFailed", layer.Events.Last(DomainEventType.SaveMeetingFailed));
				layer.Repository.AddToFavorites("1000");
				Assert.True(layer.Events.Has(DomainEventType.SetFavoriteFailed));
				// No success event is published alongside a failure.
				Assert.False(layer.Events.Has(DomainEventType.SaveContactSucceeded) || layer.Events.Has(DomainEventType.SetFavoriteSucceeded));
			}
		}

		[Fact]
		public void EngineContactsBecomeContactsOrMeetings()
		{
			// The constructor flag controls presence: false keeps presence for every contact.
			var serializer = new ContactSerializer(false);
			// contactType MEETING yields a Meeting whose dial string is "contact:" plus its id;
			// the pin makes it passcode protected.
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
			// AVAILABLE with isIdle true maps to Availability.Idle.
			Assert.Equal(Availability.Idle, dana.Availability);

			// With presence shown only on favorites, a non-favorite's presence is unknown.
			Assert.Equal(Availability.Unknown, new ContactSerializer(true).DeserializeToCallable(JsonConvert.DeserializeObject<ContactDto>(Dana)).Availability);
			// An entry with no id yields null instead of an entity.
			Assert.Null(serializer.DeserializeToCallable(JsonConvert.DeserializeObject<ContactDto>("{\"name\":\"no id\"}")));
		}

		[Fact]
		public void AHistoryEntryBecomesARecentOfItsContact()
		{
			// The start timestamp is a run of digits read as year, month, day, hour, minute,
			// second and milliseconds. The end timestamp cannot be parsed.
			var entry = JsonConvert.DeserializeObject<HistoryDto>("{\"id\":\"c1\",\"contact\":" + Dana + ",\"remote_party\":\"dana@example.com\",\"call_type\":\"missed\"," +
				"\"start_timestamp\":\"20261214093000123\",\"end_timestamp\":\"later\"}");

			// The entry's contact becomes the Recent's InnerCallable, and call_type "missed" sets
			// IsMissed.
			Recent recent = new RecentSerializer(false).DeserializeToRecent(entry);

			Assert.Equal("c1", recent.RecentId);
			Assert.Equal("8", recent.InnerCallable.CallableId);
			Assert.True(recent.IsMissed);
			Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0, 123), recent.LastCallStart);
			// An unparseable timestamp becomes DateTime.MinValue rather than throwing.
			Assert.Equal(DateTime.MinValue, recent.LastCallEnd);
		}

		[Fact]
		public void AChatMessageFromAnUnknownSenderComesFromOneTemporaryContact()
		{
			using (var layer = new DataLayer())
			{
				// Both messages come from the same SIP address, which is not among the stored
				// contacts.
				InboundChatMessage first = Receive(layer, "hi"), second = Receive(layer, "still there?");

				Assert.Equal("hi", first.Text);
				Assert.Equal("Zoe", first.Sender.Name);
				Assert.Equal("zoe@example.com", first.Sender.SipId);
				// "Call" and "Make contact" in the chat dial the temporary contact by its SIP id.
				Assert.Equal("zoe@example.com", first.Sender.DialString);
				Assert.Same(layer.Repository.Self, first.Recipient);
				// The second message reuses the temporary contact built for the first; no new one
				// is created.
				Assert.Same(first.Sender, second.Sender);
			}
		}

		private static InboundChatMessage Receive(DataLayer layer, string text)
		{
			// The message is addressed to self from a SIP source carrying a display name; the
			// timestamp is sent as a string.
			layer.Chat.ProcessOnInstantMessageReceived(new SeldetixEventArgs("onInstantMsgReceived", "{\"event\":\"onInstantMsgReceived\",\"details\":{\"messages\":[{\"message\":\"" + text +
				"\",\"timestamp\":\"1\",\"sourceUri\":\"sip:zoe@example.com\",\"sourceDisplayName\":\"Zoe\",\"destinationUri\":\"contact:self\"}]}}"));
			return (InboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageReceived);
		}
	}
}
