using System;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Presentation.Messaging
{
    /// <summary>
    /// Offers an inbound chat message to the in-call chat; the receiver answers through Callback
    /// (true when it took the message).
    /// </summary>
    public class ChatHandledInCallMessage
    {
        public InboundChatMessage Message { get; set; }

        public Action<bool> Callback { get; set; }
    }
}
