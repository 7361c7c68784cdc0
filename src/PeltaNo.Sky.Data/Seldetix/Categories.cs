/*
 * Defines one internal string constant naming the PERSONAL category.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    static class Categories
    {
        public const string Personal = "PERSONAL";
    }
}
