/*
 * Internal notification value strings held in static fields that are not const, so they are read
 * at run time and cannot be switch case labels.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    internal static class Notifications
    {
        public static string AuthenticationSuccessful = "authenticationSuccessful";
        public static string Available = "available";
        public static string CredentialNotValid = "credentialNotValid";
        public static string InitCompleted = "initCompleted";
        public static string LoadSuccessful = "loadSuccessful";
        /// <summary>
        /// Written in snake_case, unlike the other camelCase values.
        /// </summary>
        public static string MissingMandatoryConfiguration = "missing_mandatory_configuration";
        public static string RequestUserSettings = "requestUserSettings";
        public static string ServerConnectionFailure = "serverConnectionFailure";
        public static string VideoComposerAvailable = "videoComposerAvailable";
    }
}
