/*
 * Internal upper-case constants for the two contact types, Standard and Meeting.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    internal static class ContactTypes
    {
        public const string Standard = "STANDARD";
        public const string Meeting = "MEETING";
    }
}
