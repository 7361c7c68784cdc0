/*
 * Exercises how Conference names its participants and derives MuteAllState. The participants come
 * from P, which marks each one connected and gives it a contact dial string.
 * AdjustParticipantNames rewrites display names from the self text, the contact list and the guest
 * label. The mute tests flip participant flags and read MyMuteAllState after each change, so the
 * state is worked out on every read.
 */
using System.Collections.ObjectModel;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Domain
{
	public class ConferenceTests
	{
		private static Participant P(string id, bool self = false, bool muted = false, bool muteEnabled = false)
		{
			// The dial string is contact: followed by the id, or contact:self for self, which lets
			// AdjustParticipantNames match a participant to the contact with the same id.
			return new Participant { ParticipantId = id, DialString = "contact:" + (self ? "self" : id), Status = "CONNECTED", IsSelf = self, IsMuteActive = muted, IsMuteEnabled = muteEnabled };
		}

		[Fact]
		public void AdjustParticipantNamesUsesSelfTextContactNamesAndMarksGuestsOnce()
		{
			var conference = new Conference();
			conference.Participants.Add(P("me", self: true));
			conference.Participants.Add(P("c1"));
			var guest = P("g1");
			guest.DialString = "sip:g1@x";
			guest.DisplayName = "Zoe";
			guest.IsGuest = true;
			conference.Participants.Add(guest);
			var namelessGuest = P("g2");
			namelessGuest.DialString = null;
			namelessGuest.IsGuest = true;
			conference.Participants.Add(namelessGuest);
			var contacts = new ReadOnlyCollection<Contact>(new[] { new Contact("c1", "Ann", "ann@sky") });

			// The method is called twice so the asserts prove the guest suffix is added once and
			// not stacked on the second pass.
			conference.AdjustParticipantNames(contacts, "You", "Guest");
			conference.AdjustParticipantNames(contacts, "You", "Guest");

			Assert.Equal("You", conference.Self.DisplayName);
			Assert.Equal("Ann", conference.Participants[1].DisplayName);
			Assert.Equal("Zoe (Guest)", guest.DisplayName);
			// A guest with no display name gets just the guest label, without parentheses.
			Assert.Equal("Guest", namelessGuest.DisplayName);
		}

		[Fact]
		public void ModeratorSeesTheMuteStateOfTheRoom()
		{
			var conference = new Conference { IsSelfModerator = true, MeetingId = "m1" };
			conference.Participants.Add(P("me", self: true));
			var other = P("c1", muted: true);
			conference.Participants.Add(other);
			conference.Participants.Add(P("c2", muted: true));

			Assert.True(conference.IsMeeting);
			// Both remote participants are muted one by one, yet the state reads NoneMuted while
			// IsMuteAllActive is false. Here the individual flags only change the result once
			// mute-all is active.
			Assert.Equal(MuteAllState.Moderator_NoneMuted, conference.MyMuteAllState);
			conference.IsMuteAllActive = true;
			Assert.Equal(MuteAllState.Moderator_AllMuted, conference.MyMuteAllState);
			other.IsMuteActive = false;
			Assert.Equal(MuteAllState.Moderator_SomeMuted, conference.MyMuteAllState);
		}

		[Fact]
		public void ParticipantSeesWhetherItMayToggleItsOwnMuteAll()
		{
			var conference = new Conference();
			// With no self participant the state is CannotToggle.
			Assert.Equal(MuteAllState.Participant_CannotToggle, conference.MyMuteAllState);

			var self = P("me", self: true, muteEnabled: true);
			conference.Participants.Add(self);
			// IsMuteEnabled decides whether self may toggle at all, and IsMuteActive decides
			// whether turning on or turning off is offered.
			Assert.Equal(MuteAllState.Participant_CanToggleOn, conference.MyMuteAllState);
			self.IsMuteActive = true;
			Assert.Equal(MuteAllState.Participant_CanToggleOff, conference.MyMuteAllState);
			self.IsMuteEnabled = false;
			Assert.Equal(MuteAllState.Participant_CannotToggle, conference.MyMuteAllState);
		}
	}
}
