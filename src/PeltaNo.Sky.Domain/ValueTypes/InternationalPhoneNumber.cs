/*
 * A read-only number for one country with an id, a country code and a phone number, all fixed by
 * the constructor.
 */
namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// A dial-in number for one country.
	/// </summary>
	public class InternationalPhoneNumber
	{
		public InternationalPhoneNumber(int id, string countryCode, string phoneNumber)
		{
			Id = id;
			CountryCode = countryCode;
			PhoneNumber = phoneNumber;
		}

		public int Id { get; private set; }

		public string CountryCode { get; private set; }

		public string PhoneNumber { get; private set; }
	}
}
