/*
 * Kind of callable; a Recent built without an inner callable is Unknown.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	public enum CallableType
	{
		Contact,
		Meeting,
		Unknown
	};
}
