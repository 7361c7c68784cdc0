/*
 * Kind of change to an item: added, updated or deleted.
 */
namespace PeltaNo.Sky.Domain.ValueTypes 
{
	public enum ChangeType
	{
		Added,
		Updated,
		Deleted
	}
}
