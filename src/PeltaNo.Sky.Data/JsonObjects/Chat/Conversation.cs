/*
 * A conversation's id, name and type; an unset ConversationType reads as Meeting.
 */
namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public class Conversation
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public ConversationType ConversationType { get; set; }
    }
}
