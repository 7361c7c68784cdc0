/*
 * Event whose Details carry a change Type and a conversation list. Conversations starts as an
 * empty list rather than null; an unset Type reads as Init.
 */
using System.Collections.Generic;

namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public class SyncConversationsNotification : ChatEvent<SyncConversationsNotification.SyncConversationsNotificationDetails>
    {
        public class SyncConversationsNotificationDetails
        {
            public SyncConversationsNotificationType Type { get; set; }

            public List<Conversation> Conversations { get; set; } = new List<Conversation>();
        }

        public enum SyncConversationsNotificationType
        {
            Init,
            Reset,
            Created,
            Deleted
        }
    }
}
