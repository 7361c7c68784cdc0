/*
 * Call media kinds with explicit numbers, so the values stay fixed if members are reordered.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum CallType
	{
		Video = 0,
		Voice = 1,
		VoicePlus = 2
	}
}
