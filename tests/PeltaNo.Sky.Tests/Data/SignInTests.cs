/*
 * Drives the cloud sign-in flow through DataLayer, which exposes the cloud service, a settings
 * builder, the recorded domain events, call control and the contact repository, and whose WaitFor
 * waits for asynchronous state changes. A plain DataLayer ends at the licence refusal, so the
 * first test checks which commands still work in that state. The other tests start from
 * BehindTheLicenceCheck or SignIn. Events.Last and Events.All read the recorded events by type, so
 * a test can assert the whole sequence of authentication states as well as the final one.
 */
using System;
using System.Linq;
using System.Reflection;
using PeltaNo.Sky.Data;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// The engine stand-in never loads the licence, so a plain start ends at the refused sign-in.
	/// The other tests begin behind that check (DataLayer.BehindTheLicenceCheck).
	/// </summary>
	public class SignInTests
	{
		[Fact]
		public void SignInIsRefusedBehindTheLicenceCheck()
		{
			using (var layer = new DataLayer())
			{
				// The licence refusal arrives as an event carrying its reason, and the
				// authentication state stops at LicenseError.
				Assert.Equal("NoLicense", layer.Events.Last(DomainEventType.LicenseError));
				Assert.Equal(AuthenticationState.LicenseError, layer.Cloud.CurrentState);

				// What needs no licence still runs: the supported login types are asked for and mapped.
				layer.Cloud.DetermineSupportedLoginTypes(layer.Settings("ann@example.com", null));
				Assert.Equal(LoginType.PasswordOnly, layer.Events.Last(DomainEventType.LoginTypesNotification));

				var settings = layer.Settings("ann@example.com", "secret");
				// In LicenseError both sign-in paths throw InvalidOperationException instead of
				// sending anything to the engine; the Answered check below confirms that no
				// performAuthentication was answered.
				Assert.Throws<InvalidOperationException>(() => layer.Cloud.Login(settings));
				Assert.Throws<InvalidOperationException>(() => layer.Cloud.LoginAsGuest("Bob", "room42@sky.example.com", settings, false));
				// Missing arguments are rejected before the state is looked at.
				Assert.Throws<ArgumentNullException>(() => layer.Cloud.Login(null));
				Assert.Throws<ArgumentException>(() => layer.Cloud.LoginAsGuest("", "room42", settings, false));
				Assert.Throws<ArgumentException>(() => layer.Cloud.LoginAsGuest("Bob", null, settings, false));

				Assert.Equal(AuthenticationState.LicenseError, layer.Cloud.CurrentState);
				// Exactly one state change is recorded, so none of the refused calls moved the
				// state, even briefly.
				Assert.Equal(new object[] { AuthenticationState.LicenseError }, layer.Events.All(DomainEventType.AuthenticationStateChanged));
				Assert.False(layer.Answered("performAuthentication"));
				Assert.Null(layer.Cloud.GuestName);
				Assert.Null(layer.Cloud.CurrentUser.Name);
			}
		}
	
		[Fact]
		public void ASignInRefusedForAnEmptyPasswordCanBeRepeated()
		{
			using (var layer = new DataLayer().BehindTheLicenceCheck())
			{
				// An empty password is refused through the account-name error event and the
				// LoginFailed state rather than an exception, which lets the test sign in again
				// afterwards.
				layer.Cloud.Login(layer.Settings("ann@example.com", ""));
				Assert.Equal("Invalid[AccountName]", layer.Events.Last(DomainEventType.LoginError));
				Assert.Contains(AuthenticationState.LoginFailed, layer.Events.All(DomainEventType.AuthenticationStateChanged));
				// The refusal carries the account's password recovery page, and no validation page.
				Assert.Equal("https://example.com/passwordRecovery", layer.Cloud.PasswordRecoveryUrl);
				Assert.Null(layer.Cloud.AccountValidationUrl);
				// The refusal logs the engine out, and its restart meets the licence check again.
				DataLayer.WaitFor(() => layer.Cloud.CurrentState == AuthenticationState.LicenseError, "the engine's restart");

				// After the restart, a normal sign-in succeeds and fills in both the current
				// user's name and the repository's self entry from the account.
				layer.SignIn("ann@example.com");
				Assert.True(layer.Events.Has(DomainEventType.LoginSucceded));
				Assert.Equal("ann", layer.Cloud.CurrentUser.Name);
				Assert.Equal("ann@example.com", layer.Repository.Self.SipId);
			}
		}

		[Fact]
		public void AnAcceptedSignInWhoseAnswerNamesAnErrorCodeGoesOn()
		{
			using (var layer = new DataLayer().BehindTheLicenceCheck())
			{
				// Reflection feeds a raw performAuthentication response straight into the private
				// handler, bypassing the engine. A true returnValue decides the outcome despite
				// the errorReasonCode field, so the state moves on to PendingProvisioning.
				typeof(CloudService).GetMethod("ProcessSeldetixResponse", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(layer.Cloud,
					new object[] { "performAuthentication", "{\"command\":\"performAuthentication\",\"result\":{\"returnValue\":true,\"errorReasonCode\":\"NONE\"}}" });
				Assert.Equal(AuthenticationState.PendingProvisioning, layer.Cloud.CurrentState);
			}
		}

		[Fact]
		public void AGuestSignsInAndItsQueuedCallConnectsOnce()
		{
			using (var layer = new DataLayer().BehindTheLicenceCheck())
			{
				// The guest sign-in completes asynchronously, so the test waits for Authenticated
				// before queuing the call.
				layer.Cloud.LoginAsGuest("Bob", "room42@sky.example.com", layer.Settings(null, null), true);
				DataLayer.WaitFor(() => layer.Cloud.CurrentState == AuthenticationState.Authenticated, "the guest's sign-in");
				Assert.Equal("Bob", layer.Cloud.GuestName);

				layer.Calls.QueueCall("room42@sky.example.com", true);
				Assert.False(layer.Calls.OutboundIsVideo);
				// MakeQueuedCall places the queued call and returns true once; the second call
				// returns false because the queue is empty by then.
				Assert.True(layer.Calls.MakeQueuedCall());
				Assert.False(layer.Calls.MakeQueuedCall());
				// The remote dial string keeps only the part before the at sign, while the
				// connected conference's remote participant keeps the full address.
				Assert.Equal("room42", layer.Calls.NewRemoteDialString);
				DataLayer.WaitFor(() => layer.Calls.InCall, "the queued call");
				// Video was asked for when queuing, yet OutboundIsVideo reads false and the call
				// connects as Voice.
				Assert.Equal(CallType.Voice, layer.Calls.CallType);
				Assert.Equal("room42@sky.example.com", layer.Calls.GetCurrentConference().Participants.Single(x => !x.IsSelf).DialString);
			}
		}

		[Fact]
		public void SigningOutDropsTheUsersListsAndMeetsTheLicenceCheckAgain()
		{
			using (var layer = new DataLayer().SignIn("olga@example.com"))
			{
				layer.Repository.CreateContact("Dana", "dana@example.com");
				Assert.NotEmpty(layer.Repository.GetContacts());
				// Clearing the recorded events first means the state list below holds only what
				// Logout produced.
				layer.Events.Clear();

				layer.Cloud.Logout();

				Assert.True(layer.Events.Has(DomainEventType.ChatDisabled));
				// Logout passes through Initializing and ends at LicenseError again. It also
				// empties the contacts and clears the current user's name.
				Assert.Equal(new object[] { AuthenticationState.Initializing, AuthenticationState.LicenseError }, layer.Events.All(DomainEventType.AuthenticationStateChanged));
				Assert.Empty(layer.Repository.GetContacts());
				Assert.Null(layer.Cloud.CurrentUser.Name);
			}
		}
	}
}
