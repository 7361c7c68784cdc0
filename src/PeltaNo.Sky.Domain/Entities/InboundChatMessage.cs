using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// A message received from another party.
	/// </summary>
	public class InboundChatMessage : ChatMessage
	{
		public InboundChatMessage(int id, string text, string sourceUri, long timestamp) : base(id, text, FromCoreTimestamp(timestamp))
		{
			SourceDialString = sourceUri;
		}

		public string SourceDialString { get; private set; }

		/// <summary>
		/// A message addressed to a meeting room belongs to that room's conversation.
		/// </summary>
		public ChatMessageType ChatMessageType
		{
			get { return Recipient is Meeting ? ChatMessageType.VMR : ChatMessageType.P2P; }
		}
	}
}
