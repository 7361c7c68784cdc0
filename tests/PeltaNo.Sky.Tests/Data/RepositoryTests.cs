using System.Linq;
using PeltaNo.Seldetix;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	public class RepositoryTests
	{
		private static Contact CreateContact(DataLayer layer, string name, string sipId)
		{
			layer.Repository.CreateContact(name, sipId);
			return layer.Repository.GetContacts().Single(x => x.SipId == sipId);
		}

		[Fact]
		public void AContactIsCreatedEditedAndDeleted()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Contact dana = CreateContact(layer, "Dana", "dana@example.com");
				Assert.Equal("Dana", dana.Name);
				Assert.True(dana.IsPersonalContact);
				Assert.Equal("contact:" + dana.CallableId, dana.DialString);
				Assert.True(layer.Events.Has(DomainEventType.SaveContactSucceeded));
				var added = (ContactChangedEventArgs)layer.Events.Last(DomainEventType.ContactChanged);
				Assert.Equal(ChangeType.Added, added.ChangeType);

				layer.Repository.SaveContact(dana, "Dana B", "dana.b@example.com");
				Contact edited = layer.Repository.GetContacts().Single();
				Assert.Equal("Dana B", edited.Name);
				Assert.Equal("dana.b@example.com", edited.SipId);
				Assert.Equal(dana.CallableId, edited.CallableId);

				layer.Repository.DeleteContact(dana.CallableId);
				Assert.Empty(layer.Repository.GetContacts());
				Assert.Equal(ChangeType.Deleted, ((ContactChangedEventArgs)layer.Events.Last(DomainEventType.ContactChanged)).ChangeType);
			}
		}

		[Fact]
		public void FavoritesAreSetAndClearedOnTheContact()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Contact dana = CreateContact(layer, "Dana", "dana@example.com");

				layer.Repository.AddToFavorites(dana.CallableId);
				Assert.True(layer.Repository.GetContacts().Single().Favorite);
				Assert.True(layer.Events.Has(DomainEventType.SetFavoriteSucceeded));

				layer.Repository.RemoveFromFavorites(dana.CallableId);
				Assert.False(layer.Repository.GetContacts().Single().Favorite);
			}
		}

		[Fact]
		public void AMeetingIsCreatedSavedAndDeleted()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Assert.True(layer.Repository.CanEditMeetings);
				layer.Repository.CreateMeeting("Standup", "daily", "1234", null, null);
				Meeting meeting = layer.Repository.GetMeetings().Single();
				Assert.Equal("Standup", meeting.Name);
				Assert.Equal("daily", meeting.Description);
				Assert.True(meeting.IsPasscodeProtected);
				Assert.Equal(layer.UserName, meeting.OwnerId);
				Assert.Empty(layer.Repository.GetContacts());

				layer.Repository.SaveMeeting(meeting, "Retro", "weekly", null, null, null);
				Meeting saved = layer.Repository.GetMeetings().Single();
				Assert.Equal("Retro", saved.Name);
				Assert.False(saved.IsPasscodeProtected);

				layer.Repository.DeleteMeeting(meeting.CallableId);
				Assert.Empty(layer.Repository.GetMeetings());
				Assert.True(layer.Events.Has(DomainEventType.SaveMeetingSucceeded));
			}
		}

		[Fact]
		public void CallsBecomeRecentsThatCanBeDeletedAndCleared()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Contact dana = CreateContact(layer, "Dana", "dana@example.com");
				layer.Calls.MakeCall(CallType.Video, dana.Name, dana.SipId);
				layer.Calls.DropCall();
				layer.Calls.MakeCall(CallType.Voice, "4711", "4711");
				layer.Calls.DropCall();

				Recent[] recents = layer.Repository.GetRecents().ToArray();
				Assert.Equal(2, recents.Length);
				Assert.Equal("4711", recents[0].Name);
				Assert.Equal(dana.CallableId, recents[1].CallableId);
				Assert.Equal("outgoing", recents[1].CallType);

				layer.Repository.DeleteRecent(recents[0].RecentId);
				Assert.Same(recents[1], layer.Repository.GetRecents().Single());

				layer.Repository.DeleteHistory();
				Assert.Empty(layer.Repository.GetRecents());
				Assert.True(layer.Events.Has(DomainEventType.RecentsCleared));
			}
		}

		[Fact]
		public void ChatMessagesAreSentAndReceived()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Contact dana = CreateContact(layer, "Dana", "dana@example.com");

				OutboundChatMessage sent = layer.Chat.Send(dana, "hi Dana");
				Assert.Same(sent, layer.Events.Last(DomainEventType.ChatMessageSent));
				Assert.Equal("hi Dana", sent.Text);

				SeldetixCoreJSON.InboundChatMessage(layer.UserName, "contact:" + dana.CallableId, "hello Ann");
				var received = (InboundChatMessage)layer.Events.Last(DomainEventType.ChatMessageReceived);
				Assert.Equal("hello Ann", received.Text);
				Assert.Same(dana, received.Sender);
				Assert.Same(layer.Repository.Self, received.Recipient);
			}
		}

		[Fact]
		public void ASecondSyncUpdatesTheKnownContactsInsteadOfAddingThemAgain()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				CreateContact(layer, "Dana", "dana@example.com");
				layer.Repository.CreateMeeting("Standup", null, null, null, null);

				layer.Cloud.SendCommand(new PeltaNo.Sky.Data.Seldetix.Command("syncContacts"));

				Assert.Single(layer.Repository.GetContacts());
				Assert.Single(layer.Repository.GetMeetings());
				Assert.Equal(ChangeType.Updated, ((ContactChangedEventArgs)layer.Events.Last(DomainEventType.ContactChanged)).ChangeType);
			}
		}

		[Fact]
		public void RecentsFollowTheContactOfTheirParty()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				layer.Calls.MakeCall(CallType.Video, "dana", "dana@example.com");
				layer.Calls.DropCall();
				Recent recent = layer.Repository.GetRecents().Single();
				Assert.Null(recent.InnerCallable);

				Contact dana = CreateContact(layer, "Dana", "dana@example.com");
				Assert.Same(dana, recent.InnerCallable);
				Assert.Equal("Dana", recent.Name);

				layer.Repository.DeleteContact(dana.CallableId);
				Assert.Null(recent.InnerCallable);
				Assert.Equal("dana", recent.Name);
			}
		}

		[Fact]
		public void ManualDialUsesTheMatchingContactAndTheCallFindsItAgain()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				Contact dana = CreateContact(layer, "Dana", "dana@example.com");

				layer.Calls.ManualDial("dana@example.com");

				DataLayer.WaitFor(() => layer.Calls.InCall, "call connected");
				Assert.Equal("Dana", layer.Calls.NewRemoteName);
				Assert.Equal(dana.DialString, layer.Calls.NewRemoteDialString);
				Conference conference = layer.Calls.GetCurrentConference();
				Assert.Same(dana, layer.Repository.FindContact(conference.Participants.Single(x => !x.IsSelf)));
				Assert.Same(layer.Repository.Self, layer.Repository.FindContact(conference.Self));
				Assert.Null(layer.Repository.FindContact(null));
			}
		}
	}
}
