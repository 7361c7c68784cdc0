using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// A temporary chat contact and the buddy-list (group) contact that replaces it, or the reverse.
	/// </summary>
	public class NonGroupContactConversion
	{
		public Contact NonGroupContact { get; set; }

		public Contact GroupContact { get; set; }
	}
}
