using System.Collections.Generic;

namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    /// <summary>
    /// Represents an incoming message.
    /// </summary>
    public class OnInstantMsgReceived : ChatEvent<OnInstantMsgReceived.OnInstantMsgReceivedDetails>
    {
        /// <summary>
        /// Payload of an incoming message event. One event can carry several messages.
        /// </summary>
        public class OnInstantMsgReceivedDetails
        {
            /// <summary>
            /// List of instant messages
            /// </summary>
            public List<Message> Messages { get; set; }
        }
    }
}
