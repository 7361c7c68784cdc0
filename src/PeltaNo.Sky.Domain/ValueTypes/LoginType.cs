/*
 * Sign-in methods a server offers: password, single sign-on, or both.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum LoginType
	{
	    PasswordOnly,
	    SsoAndPassword,
	    SsoOnly
	}
}
