using System;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// A chat message between the user and a contact or meeting room.
	/// </summary>
	public abstract class ChatMessage : IChatMessage
	{
		protected ChatMessage(int id, string text, DateTime timeStamp)
		{
			Id = id;
			Text = text;
			TimeStamp = timeStamp;
		}

		/// <summary>
		/// The core's timestamps are milliseconds since 1970-01-01 UTC; the result is local time.
		/// </summary>
		protected static DateTime FromCoreTimestamp(long timestamp)
		{
			return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
		}

		public int Id { get; private set; }

		public string Text { get; private set; }

		public DateTime TimeStamp { get; private set; }

		/// <summary>
		/// Loaded from the conversation history rather than sent or received now.
		/// </summary>
		public bool IsHistory { get; set; }

		public Callable Sender { get; set; }

		public Callable Recipient { get; set; }

		/// <summary>
		/// The text, which is what copying a message puts on the clipboard.
		/// </summary>
		public override string ToString()
		{
			return Text;
		}
	}
}
