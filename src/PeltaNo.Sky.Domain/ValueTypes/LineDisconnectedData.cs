namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Payload of the line-disconnected event.
	/// </summary>
	public class LineDisconnectedData
	{
		public bool InCallPriorToDisconnect { get; set; }

		public bool CallDropped { get; set; }

		public string RedialString { get; set; }

		public string Message { get; set; }
	}
}
