namespace PeltaNo.Sky.Presentation.Utility
{
    /// <summary>
    /// What the local video area shows.
    /// </summary>
    public enum LocalCameraState
    {
        Undefined,
        UserNotLoggedin,
        TurnedOffByUser,
        NoCameraAvailable,
        On,
        Off,
        OffVoiceCall
    }
}
