using System;

namespace PeltaNo.Sky.Data
{
    /// <summary>
    /// Thrown by SettingsRepository when the settings file cannot be read or written; the cause is
    /// the inner exception.
    /// </summary>
    public class SettingsException : Exception
    {
        public SettingsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
