using System;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// The server's notice that a message could not be delivered to uri.
	/// </summary>
	public class FailedChatMessage : ChatMessage
	{
		public FailedChatMessage(int id, string text, string uri) : base(id, text, DateTime.Now)
		{
			Uri = uri;
		}

		public string Uri { get; private set; }
	}
}
