using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.Services
{
	/// <summary>
	/// Chat operations that go through the core; most results arrive later as chat domain events.
	/// </summary>
	public interface IChatService
	{
		/// <summary>
		/// Send a chat message to the specified chat receiver
		/// </summary>
		/// <param name="receiver">Receiver of the message</param>
		/// <param name="text">Text to send in the message</param>
		/// <returns>The outbound chat message that was sent</returns>
		OutboundChatMessage Send(Callable receiver, string text);

		/// <summary>
		/// Tell the core to join the specified chat conversation (VMR conversation)
		/// </summary>
		void JoinConversation(Callable receiver);

		/// <summary>
		/// Tell the core to leave the specified chat conversation (VMR conversation)
		/// </summary>
		void LeaveConversation(Callable receiver);

		/// <summary>
		/// Tell the core to retrieve history for the specified conversation
		/// </summary>
		void RetrieveHistoryMessages(Callable callable, int limit);

		/// <summary>
		/// Ask the core to query the list of participants in this conversation
		/// </summary>
		void GetConversationParticipants(Callable receiver);
	}
}
