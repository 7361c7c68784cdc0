/*
 * Distinguishes peer-to-peer chat from VMR conversation chat.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum ChatMessageType
	{
		P2P,
		VMR
	}
}
