namespace PeltaNo.Sky.Data.Video
{
    /// <summary>
    /// How often statistics are refreshed.
    /// </summary>
    public enum ConsoleOutputSpeed
    {
        /// <summary>
        /// Slow statistics refreshing speed
        /// </summary>
        Slow,

        /// <summary>
        /// Fast statistics refreshing speed
        /// </summary>
        Fast
    }
}
