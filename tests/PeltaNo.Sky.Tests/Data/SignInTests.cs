using System;
using PeltaNo.Sky.Domain.ValueTypes;
using Xunit;

namespace PeltaNo.Sky.Tests.Data
{
	/// <summary>
	/// The engine stand-in never loads the licence, so every job that needs a signed-in session
	/// (calls, contacts, meetings, recents, chat) ends here, at the refused sign-in.
	/// </summary>
	public class SignInTests
	{
		[Fact]
		public void SignInIsRefusedBehindTheLicenceCheck()
		{
			using (var layer = new DataLayer())
			{
				Assert.Equal("NoLicense", layer.Events.Last(DomainEventType.LicenseError));
				Assert.Equal(AuthenticationState.LicenseError, layer.Cloud.CurrentState);

				// What needs no licence still runs: the supported login types are asked for and mapped.
				layer.Cloud.DetermineSupportedLoginTypes(layer.Settings("ann@example.com", null));
				Assert.Equal(LoginType.PasswordOnly, layer.Events.Last(DomainEventType.LoginTypesNotification));

				var settings = layer.Settings("ann@example.com", "secret");
				Assert.Throws<InvalidOperationException>(() => layer.Cloud.Login(settings));
				Assert.Throws<InvalidOperationException>(() => layer.Cloud.LoginAsGuest("Bob", "room42@sky.example.com", settings, false));
				// Missing arguments are rejected before the state is looked at.
				Assert.Throws<ArgumentNullException>(() => layer.Cloud.Login(null));
				Assert.Throws<ArgumentException>(() => layer.Cloud.LoginAsGuest("", "room42", settings, false));
				Assert.Throws<ArgumentException>(() => layer.Cloud.LoginAsGuest("Bob", null, settings, false));

				Assert.Equal(AuthenticationState.LicenseError, layer.Cloud.CurrentState);
				Assert.Equal(new object[] { AuthenticationState.LicenseError }, layer.Events.All(DomainEventType.AuthenticationStateChanged));
				Assert.False(layer.Answered("performAuthentication"));
				Assert.Null(layer.Cloud.GuestName);
				Assert.Null(layer.Cloud.CurrentUser.Name);
			}
		}
	}
}
