namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// The event to publish for an error and the text resource key of its message.
	/// </summary>
	public class ErrorEvent
	{
		public ErrorEvent(DomainEventType type, string key)
		{
			Type = type;
			Key = key;
		}

		public DomainEventType Type { get; private set; }

		public string Key { get; private set; }
	}
}
