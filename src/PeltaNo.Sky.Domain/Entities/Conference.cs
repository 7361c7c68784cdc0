using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// A conference on the core: a call with its participants, or a meeting room the user is in.
	/// </summary>
	public class Conference
	{
		#region Fields

		private readonly List<Participant> participants = new List<Participant>();

		#endregion

		#region Properties

		public string ConferenceId { get; set; }

		public string DisplayName { get; set; }

		public string Extension { get; set; }

		/// <summary>
		/// Never null.
		/// </summary>
		public List<Participant> Participants
		{
			get { return this.participants; }
		}

		public Participant Self
		{
			get { return this.participants.FirstOrDefault(x => x.IsSelf); }
		}

		public bool IsActive { get; set; }

		public bool IsPublicRoom { get; set; }

		public bool CallEscalationEnabled { get; set; }

		public bool CurrentlyJoining { get; set; }

		public bool RecordingEnabled { get; set; }

		public bool IsRecording { get; set; }

		public bool IsMuteAllEnabled { get; set; }

		public bool IsMuteAllActive { get; set; }

		public string MeetingId { get; set; }

		public string MeetingOwnerId { get; set; }

		public string MeetingModeratorId { get; set; }

		public string MeetingLecturerId { get; set; }

		public bool IsMeeting
		{
			get { return !string.IsNullOrEmpty(MeetingId); }
		}

		/// <summary>
		/// Set by whoever knows the user: owner, moderator or lecturer of the meeting.
		/// </summary>
		public bool IsSelfModerator { get; set; }

		/// <summary>
		/// A moderator sees the state of the room; any other participant sees whether it may toggle
		/// its own mute-all state.
		/// </summary>
		public MuteAllState MyMuteAllState
		{
			get
			{
				if (IsSelfModerator)
				{
					if (!IsMuteAllActive)
						return MuteAllState.Moderator_NoneMuted;

					return this.participants.Any(x => !x.IsSelf && x.Status == "CONNECTED" && !x.IsMuteActive)
						? MuteAllState.Moderator_SomeMuted
						: MuteAllState.Moderator_AllMuted;
				}

				var self = Self;
				if (self == null || !self.IsMuteEnabled)
					return MuteAllState.Participant_CannotToggle;

				return self.IsMuteActive ? MuteAllState.Participant_CanToggleOff : MuteAllState.Participant_CanToggleOn;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Gives participants the names the user knows them by: self is shown as yourCall, a known
		/// contact by its contact name, and a guest gets the guest marker once, e.g. "Ann (Guest)".
		/// </summary>
		public void AdjustParticipantNames(ReadOnlyCollection<Contact> contacts, string yourCall, string guest)
		{
			foreach (var participant in this.participants)
			{
				if (participant.IsSelf)
				{
					participant.DisplayName = yourCall;
					continue;
				}

				var contact = participant.DialString == null
					? null
					: contacts.FirstOrDefault(x => "contact:" + x.CallableId == participant.DialString);
				if (contact != null)
				{
					participant.DisplayName = contact.Name;
				}
				else if (participant.IsGuest)
				{
					string marker = " (" + guest + ")";
					if (string.IsNullOrEmpty(participant.DisplayName))
						participant.DisplayName = guest;
					else if (participant.DisplayName != guest && !participant.DisplayName.EndsWith(marker))
						participant.DisplayName += marker;
				}
			}
		}

		#endregion
	}
}
