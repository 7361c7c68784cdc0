/*
 * Tones ISoundPlayer.Play can produce, once or looped.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum Sound
	{
		Dialtone,
		Ringing,
		Busy
	}
}
