namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Selects which list GetAvailableDevices returns.
	/// </summary>
	public enum DeviceType
	{
		/// <summary>
		/// Device that captures video input like a webcam
		/// </summary>
		VideoCapture,

		/// <summary>
		/// Device that captures audio input like a microphone
		/// </summary>
		AudioCapture,

		/// <summary>
		/// Device that plays audio output like a speaker
		/// </summary>
		AudioPlayback
	}
}
