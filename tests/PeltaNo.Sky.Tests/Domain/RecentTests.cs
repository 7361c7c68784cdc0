/*
 * Covers Recent, a call-history entry that wraps an optional callable contact and falls back on
 * its own remote-party fields when none is wrapped. Name, SIP id, type, availability and extension
 * come from the callable while one is set. ReplaceCallable and RemoveCallable guard what may be
 * wrapped, and OlderRecents gathers earlier entries for the same contact.
 */
using System;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Domain
{
	public class RecentTests
	{
		private static Contact Ann()
		{
			return new Contact("c1", "Ann", "ann@sky") { Extension = "101", Availability = Availability.Idle, Favorite = true };
		}

		[Fact]
		public void NameAndSipIdFallBackFromCallableToDisplayStringToRemoteParty()
		{
			var recent = new Recent("r1", Ann()) { RemoteParty = "sip:x", RemoteDisplayString = "X" };
			Assert.Equal("Ann", recent.Name);
			Assert.Equal("ann@sky", recent.SipId);
			Assert.True(recent.Favorite);

			// After removal, Name falls back to RemoteDisplayString and SipId falls back to
			// RemoteParty. The type stays Contact, availability resets to Available, and the
			// favourite flag and the extension are gone.
			recent.RemoveCallable();
			Assert.Equal("X", recent.Name);
			Assert.Equal("sip:x", recent.SipId);
			Assert.Null(recent.CallableId);
			Assert.False(recent.Favorite);
			Assert.Equal(CallableType.Contact, recent.Type);
			Assert.Equal(Availability.Available, recent.Availability);
			Assert.Null(recent.Extension);

			// An empty display string counts as missing, so Name drops through to RemoteParty.
			recent.RemoteDisplayString = string.Empty;
			Assert.Equal("sip:x", recent.Name);
		}

		[Fact]
		public void WithoutCallableTheTypeIsUnknownUntilOneIsSet()
		{
			var recent = new Recent("r1", null);
			Assert.Equal(CallableType.Unknown, recent.Type);

			recent.ReplaceCallable(Ann());
			Assert.Equal(CallableType.Contact, recent.Type);
			Assert.Equal(Availability.Idle, recent.Availability);
			Assert.Equal("101", recent.Extension);
		}

		[Fact]
		public void ReplaceAndRemoveGuardTheWrappedCallable()
		{
			var recent = new Recent("r1", Ann());
			// A replacement must have the same id as the wrapped callable; a different contact
			// throws ArgumentException.
			Assert.Throws<ArgumentException>(() => recent.ReplaceCallable(new Contact("c2", "Bob", "bob@sky")));
			recent.ReplaceCallable(new Contact("c1", "Ann B", "ann@sky"));
			Assert.Equal("Ann B", recent.Name);

			recent.RemoveCallable();
			// A second removal throws because nothing is wrapped any more.
			Assert.Throws<InvalidOperationException>(() => recent.RemoveCallable());
		}

		[Theory]
		[InlineData("missed", true)]
		[InlineData("", true)]
		[InlineData(null, false)]
		[InlineData("incoming", false)]
		public void IsMissedFollowsCallType(string callType, bool missed)
		{
			// Both "missed" and the empty string count as missed, while null and other call types
			// do not.
			Assert.Equal(missed, new Recent("r1", null) { CallType = callType }.IsMissed);
		}

		[Fact]
		public void CountIncludesOlderRecentsAndSameContactIgnoresRecentId()
		{
			var recent = new Recent("r1", Ann());
			var older = new Recent("r2", Ann());
			recent.OlderRecents.Add(older);
			recent.OlderRecents.Add(new Recent("r3", null));

			// Count is the entry itself plus its two older entries, giving 3. IsSameContact
			// matches entries wrapping the same contact, yet the two entries' hash codes still
			// differ.
			Assert.Equal(3, recent.Count);
			Assert.True(recent.IsSameContact(older));
			Assert.False(recent.IsSameContact(null));
			Assert.NotEqual(recent.GetHashCode(), older.GetHashCode());
		}
	}
}
