/*
 * Declares the login workflow: querying which login types a server supports, logging in normally
 * or as a guest with a Settings object, and cancelling or logging out. Progress is read from
 * CurrentState; the user from CurrentUser or GuestName.
 */
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
	public interface ILogin
	{
		AuthenticationState CurrentState { get; }

		/// <summary>
		/// Determine what login types are supported by the server
		/// </summary>
		void DetermineSupportedLoginTypes(Settings settings);

		void Login(Settings settings);

		void LoginAsGuest(string guestName, string guestDialString, Settings settings, bool voiceOnly);

		void CancelLogin();

		void Logout();

		UserProperties CurrentUser { get; }

		string GuestName { get; }

		bool IsTunneling { get; }
		bool ServerRequired { get; }
		string PasswordRecoveryUrl { get; }
		string AccountValidationUrl { get; }
		string HelpUrl { get; }
	}
}
