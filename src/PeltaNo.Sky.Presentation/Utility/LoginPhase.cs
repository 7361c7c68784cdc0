namespace PeltaNo.Sky.Presentation.Utility
{
    /// <summary>
    /// Sign-in runs in two steps: the user name first (which finds the login type), then the
    /// password.
    /// </summary>
    public enum LoginPhase
    {
        Phase1,
        Phase2
    }
}
