using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Presentation.Localization;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// Hands the data layer's text look-ups on to the static TextResolver.
    /// </summary>
    public class ProxyTextResolverService : ITextResolverService
    {
        public string Get(string key, params object[] args)
        {
            return TextResolver.Get(key, args);
        }

        public string AppName
        {
            get { return TextResolver.AppName; }
        }
    }
}
