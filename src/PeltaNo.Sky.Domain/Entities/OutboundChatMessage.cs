using System;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// A message the user sent; a message sent now is stamped with the current time.
	/// </summary>
	public class OutboundChatMessage : ChatMessage
	{
		public OutboundChatMessage(int id, string text) : base(id, text, DateTime.Now)
		{
		}

		public OutboundChatMessage(int id, string text, long timestamp) : base(id, text, FromCoreTimestamp(timestamp))
		{
		}
	}
}
