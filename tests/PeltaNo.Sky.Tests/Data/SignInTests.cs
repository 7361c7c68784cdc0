using System.Linq;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	public class SignInTests
	{
		[Fact]
		public void SignInRegistersAndLoadsTheUserBehindTheLicenceCheck()
		{
			using (var layer = new DataLayer())
			{
				// The stand-in's licence never loads: the check still reports it.
				Assert.Equal("NoLicense", layer.Events.Last(DomainEventType.LicenseError));

				layer.Cloud.DetermineSupportedLoginTypes(layer.Settings("ann@example.com", null));
				Assert.Equal(LoginType.PasswordOnly, layer.Events.Last(DomainEventType.LoginTypesNotification));

				layer.SignIn("ann@example.com");

				Assert.Equal("ann", layer.Cloud.CurrentUser.Name);
				Assert.Equal("ann@example.com", layer.Cloud.CurrentUser.SipId);
				Assert.True(layer.Cloud.CurrentUser.EnableInstantMessaging);
				Assert.False(layer.Cloud.CurrentUser.IsGuest);
				Assert.Contains(AuthenticationState.LoggingIn, layer.Events.All(DomainEventType.AuthenticationStateChanged));
				Assert.True(layer.Events.Has(DomainEventType.LoginSucceded));
				Assert.True(layer.Events.Has(DomainEventType.CallablesLoaded));
			}
		}

		[Fact]
		public void ARefusedSignInReportsTheMappedErrorAndCanBeRetried()
		{
			using (var layer = new DataLayer())
			{
				layer.Cloud.Login(layer.Settings("ann@example.com", ""));

				DataLayer.WaitFor(() => layer.Events.Has(DomainEventType.LoginError), "login error");
				Assert.Equal("Invalid[AccountName]", layer.Events.Last(DomainEventType.LoginError));
				// The refusal logs the engine out; once it is ready again a new attempt may start.
				DataLayer.WaitFor(() => layer.Events.All(DomainEventType.AuthenticationStateChanged).Count(x => (AuthenticationState)x == AuthenticationState.NotAuthenticated) == 2, "engine restarted");

				layer.SignIn("ann@example.com");
				Assert.Equal(AuthenticationState.Authenticated, layer.Cloud.CurrentState);
			}
		}

		[Fact]
		public void SignOutDropsTheSessionAndMakesTheEngineReadyAgain()
		{
			using (var layer = new DataLayer())
			{
				layer.SignIn();
				layer.Repository.CreateContact("Dana", "dana@example.com");
				Assert.Single(layer.Repository.GetContacts());

				layer.Cloud.Logout();

				DataLayer.WaitFor(() => layer.Cloud.CurrentState == AuthenticationState.NotAuthenticated, "engine ready");
				Assert.Empty(layer.Repository.GetContacts());
				Assert.Null(layer.Cloud.CurrentUser.Name);
			}
		}

		[Fact]
		public void AGuestDialsTheQueuedLinkAndIsSignedOutAfterHangingUp()
		{
			using (var layer = new DataLayer())
			{
				layer.Cloud.LoginAsGuest("Bob", "room42@sky.example.com", layer.SettingsRepository.Settings, false);
				DataLayer.WaitFor(() => layer.Cloud.CurrentState == AuthenticationState.Authenticated, "guest signed in");
				DataLayer.WaitFor(() => layer.Cloud.CurrentUser.Name != null, "guest properties");
				Assert.Equal("Bob (Guest)", layer.Cloud.CurrentUser.Name);
				Assert.True(layer.Cloud.CurrentUser.IsGuest);

				layer.Calls.QueueCall("room42@sky.example.com", true);
				Assert.True(layer.Events.Has(DomainEventType.CallQueued));
				Assert.True(layer.Calls.MakeQueuedCall());
				Assert.False(layer.Calls.MakeQueuedCall());
				Assert.Equal("room42", layer.Calls.NewRemoteDialString);

				DataLayer.WaitFor(() => layer.Calls.InCall, "guest call connected");
				Assert.True(layer.Calls.OutboundIsVideo);
				layer.Calls.DropCall();

				DataLayer.WaitFor(() => layer.Cloud.CurrentState == AuthenticationState.NotAuthenticated, "guest signed out");
				Assert.Null(layer.Cloud.GuestName);
			}
		}

		[Fact]
		public void AnEmptyGuestNameOrDialStringIsRejectedBeforeAnythingIsSent()
		{
			using (var layer = new DataLayer())
			{
				var settings = layer.SettingsRepository.Settings;
				Assert.Throws<System.ArgumentException>(() => layer.Cloud.LoginAsGuest("", "room42", settings, false));
				Assert.Throws<System.ArgumentException>(() => layer.Cloud.LoginAsGuest("Bob", null, settings, false));
				Assert.Equal(AuthenticationState.NotAuthenticated, layer.Cloud.CurrentState);
			}
		}
	}
}
