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
	}
}
