namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Starting comes before Recording while the recording is being set up.
	/// </summary>
	public enum RecordingState
	{
		None,
		Starting,
		Recording,

		/// <summary>
		/// The recorder is not reachable, so recording cannot be toggled.
		/// </summary>
		Disconnected,
	}
}
