/*
 * None is zero, so a default-initialized value means no proxy.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum ProxySettings
	{
		None = 0,
		System,
		Manual
	}
}
