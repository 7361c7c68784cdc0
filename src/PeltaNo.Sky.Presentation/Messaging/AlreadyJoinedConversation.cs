using System;

namespace PeltaNo.Sky.Presentation.Messaging
{
    /// <summary>
    /// Asks whether a conversation with the callable is already open; answered through Callback.
    /// </summary>
    public class AlreadyJoinedConversation
    {
        public string CallableId { get; set; }

        public Action<bool> Callback { get; set; }
    }
}
