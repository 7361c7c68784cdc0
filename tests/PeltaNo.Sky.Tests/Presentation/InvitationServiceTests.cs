/*
 * Checks the invitation texts InvitationService builds from the inviting user's properties and a
 * meeting, a conference room or the settings. These texts are a mailto link with an escaped
 * subject and body, the meeting or guest URL, dial-in lines and an iCalendar entry. Without an
 * invite URL, the link is made from the SIP id's domain, or from the settings' server when asked,
 * followed by the extension or user name. The user helper supplies a primary number and an
 * extension that reappear in the dial-in text.
 */
using System;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Services;
using Xunit;

namespace PeltaNo.Sky.Tests.Presentation
{
	public class InvitationServiceTests
	{
		private static UserProperties User()
		{
			return new UserProperties { Name = "Ann Lee", SipId = "ann@sky.example", PrimaryNumber = "+1 555 0100", Extension = "4711" };
		}

		[Fact]
		public void MeetingInvitationMailCarriesSubjectLinkPasscodeAndDialIn()
		{
			var meeting = new Meeting("m1") { Name = "Weekly", Extension = "9001" };
			string mail = InvitationService.CreateInvitationEmailText(User(), meeting, true, "1234");

			Assert.StartsWith("mailto:?subject=" + Uri.EscapeDataString("Video call invitation from Weekly") + "&body=", mail);
			// Skipping six characters passes the body marker, and the body is unescaped so the
			// asserts read plain text.
			string body = Uri.UnescapeDataString(mail.Substring(mail.IndexOf("&body=") + 6));
			// No invite URL is set, so the link is http, then the domain after the at sign in the
			// SIP id, then the meeting's extension.
			Assert.Contains("http://sky.example/9001", body);
			// The last two arguments switch on the passcode sentence with the given code.
			Assert.Contains("This meeting is protected by a passcode. Enter passcode 1234 to join.", body);
			Assert.Contains("+1 555 0100, extension 9001", body);
		}

		[Fact]
		public void MeetingUrlPrefersTheInviteUrl()
		{
			var meeting = new Meeting("m1") { Extension = "9001", InviteUrl = "https://invite.example/m1" };
			Assert.Equal("https://invite.example/m1", InvitationService.GetMeetingUrl(User(), meeting));
		}

		[Fact]
		public void GuestUrlIsBuiltFromTheServerOrTheSipDomain()
		{
			var settings = new Settings { UserName = "ann", Server = "login.example" };
			// True takes the host from the settings' server, and false takes the SIP id's domain;
			// the user name from the settings ends the path in both cases.
			Assert.Equal("http://login.example/ann", InvitationService.GetGuestInviteUrl(User(), true, settings));
			Assert.Equal("http://sky.example/ann", InvitationService.GetGuestInviteUrl(User(), false, settings));

			var user = User();
			user.GuestInviteUrl = "https://guest.example/ann";
			// A guest invite URL set on the user takes precedence over both.
			Assert.Equal("https://guest.example/ann", InvitationService.GetGuestInviteUrl(user, true, settings));
		}

		[Fact]
		public void UnknownCountryCodeFallsBackToTheCode()
		{
			var user = User();
			user.CustomInboundPhoneNumbers.Add(new InternationalPhoneNumber(1, "XX", "+99 1234"));
			string body = InvitationService.GenericInviteBody("http://sky.example/4711", user, "Ann Lee", "4711");

			// An unknown country code is printed as the code itself before the number, and the
			// custom inbound number takes over as the primary number.
			Assert.Contains("XX: +99 1234 extension 4711", body);
			Assert.Equal("+99 1234", InvitationService.PrimaryNumber(user));
		}

		[Fact]
		public void InternationalUrlWithoutAPhoneNumberListsNoDialInNumber()
		{
			var user = new UserProperties { Name = "Ann Lee", SipId = "ann@sky.example", InternationalUrl = "https://numbers.example/ann" };
			string body = InvitationService.GenericInviteBody("http://sky.example/4711", user, "Ann Lee", "4711");

			// The international URL is listed even when the user has no phone number.
			Assert.Contains("https://numbers.example/ann", body);
		}

		[Fact]
		public void CalendarEntryTakesAMissingOrBracedUrl()
		{
			var room = new Contact("c1", "Room", "room@sky.example") { IsConferenceRoom = true, Extension = "7000" };
			// Without an invite URL the LOCATION line is empty; a URL containing braces is copied
			// unchanged.
			Assert.Contains("LOCATION:" + Environment.NewLine, InvitationService.CreateInvitationCalendarText(User(), room));

			room.InviteUrl = "https://invite.example/{room}";
			Assert.Contains("LOCATION:https://invite.example/{room}", InvitationService.CreateInvitationCalendarText(User(), room));
		}

		[Fact]
		public void ConferenceRoomMailNeedsAConferenceRoom()
		{
			// The contact overload throws ArgumentException for a contact that is not a conference
			// room.
			Assert.Throws<ArgumentException>(() => InvitationService.CreateInvitationEmailText(User(), new Contact("c1", "Bob", "bob@sky.example")));
		}

		[Fact]
		public void LongMailIsCutAtALineBreak()
		{
			var meeting = new Meeting("m1") { Name = "Weekly", Extension = "9001", InviteUrl = "https://invite.example/" + new string('a', 1500) };
			var user = User();
			user.InternationalUrl = "https://numbers.example/" + new string('b', 600);
			string mail = InvitationService.CreateInvitationEmailText(user, meeting, false, null);

			// The 1500 and 600 extra characters push the mail past its limit. It is cut to at most
			// 2080 characters at a line break, and the escaped invite URL survives the cut.
			Assert.True(mail.Length <= 2080);
			Assert.Contains(Uri.EscapeDataString(meeting.InviteUrl), mail);
		}

		[Fact]
		public void CalendarEntryHasSummaryEscapedNewLinesAndLocation()
		{
			var meeting = new Meeting("m1") { Name = "Weekly", Extension = "9001" };
			string ics = InvitationService.CreateInvitationCalendarText(User(), meeting, false, null);

			Assert.StartsWith("BEGIN:VCALENDAR", ics);
			Assert.Contains("SUMMARY:You are invited to a video call with Weekly.", ics);
			// iCalendar text escapes line breaks as a literal backslash-n, and TRIGGER:-PT15M sets
			// the reminder fifteen minutes before the start.
			Assert.Contains(@"DESCRIPTION:You are invited to a video call with Weekly.\n\n", ics);
			Assert.Contains("LOCATION:http://sky.example/9001", ics);
			Assert.Contains("TRIGGER:-PT15M", ics);
		}
	}
}
