namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// An interface representing a chat message
	/// </summary>
	public interface IChatMessage
	{
		/// <summary>
		/// The text of the chat message
		/// </summary>
		string Text { get; }
	}
}
