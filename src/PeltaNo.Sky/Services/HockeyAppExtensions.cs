/*
 * Reaches the HockeyApp client's internal interface to set the app identifier and the WPF platform
 * helper, and to forward exceptions. ConfigureClient returns the same client as its configurable
 * interface so calls can be chained. Each cast throws InvalidCastException if the client does not
 * implement IHockeyClientInternal.
 */
namespace PeltaNo.Sky.Services
{
    using HockeyApp;
    using HockeyApp.Internal;
    using System;

    public static class HockeyAppExtensions
    {
        public static IHockeyClientConfigurable ConfigureClient(this IHockeyClient client, string identifier)
        {
            client.AsInternal().AppIdentifier = identifier;
            client.AsInternal().PlatformHelper = new HockeyPlatformHelperWPF();

            return client;
        }

        private static IHockeyClientInternal AsInternal(this IHockeyClient @this)
        {
            return (IHockeyClientInternal)@this;
        }

        public static void HandleException(this IHockeyClient client, Exception e)
        {
            client.AsInternal().HandleException(e);
        }
    }
}
