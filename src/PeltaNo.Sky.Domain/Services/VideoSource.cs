/*
 * Two enums naming where a video comes from and which remote stream is meant.
 */
namespace PeltaNo.Sky.Domain.Services
{
	public enum VideoSource
	{
		Local,
		Remote,
		Presentation
	}

	public enum RemoteStream
	{
		People,
		Presentation
	}
}
