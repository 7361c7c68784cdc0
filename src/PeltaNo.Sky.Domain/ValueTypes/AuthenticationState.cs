namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// The state of the login process
	/// </summary>
	public enum AuthenticationState
	{
        // Time from core starting up to core connecting to cloud
        Initializing,

        // Core won't start up so product cannot function at all
        LicenseError,

        // User not logged in, Core started and connected to cloud
        NotAuthenticated,

        // User manually canceled login
        LoginCancelled,

        // User is logged in
        Authenticated,

        // User is logged in but core has lost connection to cloud
        Offline,

        // Software intentionally closed by user, so shutdown gracefully
        ShutDown,

        // Credentials sent, waiting for the core's answer
        LoggingIn,

        // Credentials accepted, waiting for registration to complete
        PendingProvisioning,

        // Last login attempt failed; a new one may start
        LoginFailed
	}
}
