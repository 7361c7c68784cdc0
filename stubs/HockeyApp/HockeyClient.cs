// Stand-in for the retired HockeyApp crash-report SDK (not served). It keeps what the app
// configures and sends nothing: there is no crash-report service behind it.
using System;
using System.Threading.Tasks;
using HockeyApp.Internal;

namespace HockeyApp
{
    public interface IHockeyClientConfigurable
    {
        IHockeyClientConfigurable SetExceptionDescriptionLoader(Func<Exception, string> descriptionLoader);
    }

    public interface IHockeyClient : IHockeyClientConfigurable
    {
        Task<bool> SendCrashesAsync(bool sendAutomatically);
    }

    public class HockeyPlatformHelperWPF : IHockeyPlatformHelper
    {
    }

    public sealed class HockeyClient : IHockeyClient, IHockeyClientInternal
    {
        private static readonly HockeyClient current = new HockeyClient();

        public static IHockeyClient Current
        {
            get { return current; }
        }

        public string AppIdentifier { get; set; }

        public IHockeyPlatformHelper PlatformHelper { get; set; }

        public Func<Exception, string> DescriptionLoader { get; private set; }

        public string UserId { get; set; }

        public string ContactInformation { get; set; }

        public IHockeyClientConfigurable SetExceptionDescriptionLoader(Func<Exception, string> descriptionLoader)
        {
            DescriptionLoader = descriptionLoader;
            return this;
        }

        /// <summary>
        /// Nothing is stored for sending, so nothing is sent.
        /// </summary>
        public Task<bool> SendCrashesAsync(bool sendAutomatically)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The body is empty, so the exception is dropped here. In the HockeyApp SDK this call
        /// saves a crash report that a later SendCrashesAsync uploads.
        /// </summary>
        public void HandleException(Exception exception)
        {
        }
    }

    public static class HockeyClientConfigurationExtensions
    {
        public static IHockeyClient UpdateContactInfo(IHockeyClient client, string userId, string contactInformation)
        {
            var hockeyClient = (HockeyClient)client;
            hockeyClient.UserId = userId;
            hockeyClient.ContactInformation = contactInformation;
            return client;
        }
    }
}

namespace HockeyApp.Internal
{
    public interface IHockeyPlatformHelper
    {
    }

    public interface IHockeyClientInternal
    {
        string AppIdentifier { get; set; }

        IHockeyPlatformHelper PlatformHelper { get; set; }

        void HandleException(System.Exception exception);
    }
}
