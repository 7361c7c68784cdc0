using System;

namespace PeltaNo.Sky.Presentation.Messaging
{
    /// <summary>
    /// Asks whether the last call was placed from a chat; answered through Callback.
    /// </summary>
    public class CalledFromChat
    {
        public Action<bool> Callback { get; set; }
    }
}
