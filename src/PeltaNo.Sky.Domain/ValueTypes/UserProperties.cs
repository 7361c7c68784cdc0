/*
 * Account settings of the signed-in user, from the cloud service: identity, service links and
 * feature switches. Every property except the inbound number list can be set freely. The list is
 * created once in the constructor and can only be filled in place.
 */
using System.Collections.Generic;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// The signed-in user's account settings from the cloud service.
	/// </summary>
	public class UserProperties
	{
		public UserProperties()
		{
			// Created here so the list is never null, even for a user with no custom numbers.
			CustomInboundPhoneNumbers = new List<InternationalPhoneNumber>();
		}

		public string Name { get; set; }

		public string ContactId { get; set; }

		public string SipId { get; set; }

		public string PrimaryNumber { get; set; }

		public string Extension { get; set; }

		public string ManageAccountUrl { get; set; }

		public string ChangePasswordUrl { get; set; }

		public string InternationalUrl { get; set; }

		public string GuestInviteUrl { get; set; }

		public string InviteUserUrl { get; set; }

		public string ReleaseNotesUrl { get; set; }

		public string LegalNoticesUrl { get; set; }

		public string RecordingUrl { get; set; }

		public string SelfSignupDomainFilter { get; set; }

		public bool IsGuest { get; set; }

		public bool CanEditMeetings { get; set; }

		public bool UseInstantMessageEncryption { get; set; }

		public bool FavoritesEnabled { get; set; }

		public bool PresenceOnlyOnFavorites { get; set; }

		public bool RecordingEnabled { get; set; }

		public bool LecturerModeEnabled { get; set; }

		public bool ModeratorModeEnabled { get; set; }

		public bool EnableInstantMessaging { get; set; }

		public bool VoicePlusCallingEnabled { get; set; }

		public bool CanCheckForUpdates { get; set; }

		/// <summary>
		/// The private setter keeps the same list instance for the object's lifetime. Callers add
		/// numbers to it rather than replacing it.
		/// </summary>
		public List<InternationalPhoneNumber> CustomInboundPhoneNumbers { get; private set; }
	}
}
