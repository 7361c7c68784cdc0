/*
 * A meeting room entry with its capacity, usage, activation and owner, lecturer and moderator ids.
 * The type is fixed to Meeting on construction, so code that holds a Callable can tell meetings
 * apart by Type. ContactSerializer fills it from the engine's contact data.
 */
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// A meeting room; SaveMeeting sends its fields back to the cloud service as they are.
	/// </summary>
	public class Meeting : Callable
	{
		public Meeting(string id) : base(id)
		{
			// Type is set here and nowhere else in this class, so every Meeting reports
			// CallableType.Meeting.
			Type = CallableType.Meeting;
		}

		public string Category { get; set; }

		public string PresenceStatus { get; set; }

		public string Group { get; set; }

		public bool IsExternalEndpoint { get; set; }

		public string CompleteSipUri { get; set; }

		public string Domain { get; set; }

		public int ParticipantsCount { get; set; }

		public int MaxParticipants { get; set; }

		public string UsageType { get; set; }

		public string GroupPstnInboundNumber { get; set; }

		public string ActivationPolicy { get; set; }

		public string OwnerId { get; set; }

		public string LecturerId { get; set; }

		public string ModeratorId { get; set; }

		public string InviteUrl { get; set; }

		/// <summary>
		/// ContactSerializer sets this true when the engine sent a non-empty pin.
		/// </summary>
		public bool IsPasscodeProtected { get; set; }
	}
}
