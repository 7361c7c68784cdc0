/*
 * Resolves text by key with format arguments and supplies the application name.
 */
namespace PeltaNo.Sky.Domain.Services
{
    public interface ITextResolverService
    {
        string Get(string key, params object[] args);

        string AppName { get; }
    }
}
