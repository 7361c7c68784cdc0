using System.Collections.Generic;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Contacts that joined (Added) or left (Deleted) a meeting room's chat conversation.
	/// </summary>
	public class ConversationParticipantChange
	{
		public Meeting Conversation { get; set; }

		public List<Contact> AffectedContacts { get; set; }

		public ChangeType ChangeType { get; set; }
	}
}
