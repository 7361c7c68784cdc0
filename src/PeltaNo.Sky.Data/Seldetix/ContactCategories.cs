/*
 * Internal string constants for the two contact categories, both upper case.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    internal static class ContactCategories
    {
        public const string Group = "GROUP";
        public const string Personal = "PERSONAL";
    }
}
