namespace PeltaNo.Sky.Data.Video
{
    /// <summary>
    /// How much detail statistics logging writes.
    /// </summary>
    public enum ConsoleOutput
    {
        /// <summary>
        /// Normal logging
        /// </summary>
        Normal,

        /// <summary>
        /// Verbose logging
        /// </summary>
        Verbose
    }
}
