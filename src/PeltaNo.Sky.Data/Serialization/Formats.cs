/*
 * Compact timestamp pattern with no separators, down to milliseconds: 17 digits.
 */
namespace PeltaNo.Sky.Data.Serialization
{
    public static class Formats
    {
        public static string DateTimeFormat = "yyyyMMddHHmmssfff";
    }
}
