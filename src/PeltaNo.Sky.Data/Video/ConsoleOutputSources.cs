using System;

namespace PeltaNo.Sky.Data.Video
{
    /// <summary>
    /// These are bit flags, so sources can be combined. Local | Presentation is 5, and All is 7.
    /// </summary>
    [Flags]
    public enum ConsoleOutputSources
    {
        /// <summary>
        /// Local source
        /// </summary>
        Local = 1 << 0,

        /// <summary>
        /// Remote source
        /// </summary>
        Remote = 1 << 1,

        /// <summary>
        /// Presentation source
        /// </summary>
        Presentation = 1 << 2,

        /// <summary>
        /// All sources
        /// </summary>
        All = Local | Remote | Presentation
    }
}
