/*
 * Internal upper-case constants for two presence states; underscores separate words.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    internal static class PresenceStatus
    {
        public const string Available = "AVAILABLE";
        public const string NotAvailable = "NOT_AVAILABLE";
    }
}
