namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// One party of a conference as the core reports it; Status is "CONNECTED", "SEARCHING" and so on,
	/// and DialString is "contact:self" or "contact:&lt;id&gt;" for known parties.
	/// </summary>
	public class Participant
	{
		public string ParticipantId { get; set; }

		public string ConferenceId { get; set; }

		public string InvitedByParticipantId { get; set; }

		public string DisplayName { get; set; }

		public string DialString { get; set; }

		public string Status { get; set; }

		public bool IsSelf { get; set; }

		public bool IsGuest { get; set; }

		public bool IsRecording { get; set; }

		/// <summary>
		/// The participant's mute-all state (muted by mute all).
		/// </summary>
		public bool IsMuteActive { get; set; }

		/// <summary>
		/// Whether the participant may toggle its own mute-all state.
		/// </summary>
		public bool IsMuteEnabled { get; set; }
	}
}
