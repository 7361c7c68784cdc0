using System.Collections.Generic;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// The contacts taking part in a meeting room's chat conversation.
	/// </summary>
	public class ConversationParticipants
	{
		public Meeting Conversation { get; set; }

		public List<Contact> Participants { get; set; }
	}
}
