/*
 * Presence states; Recent copies this value from its inner callable.
 */
namespace PeltaNo.Sky.Domain.ValueTypes 
{
	public enum Availability
	{
		Available,
		Idle,
		Offline,
		Unknown
	}
}
