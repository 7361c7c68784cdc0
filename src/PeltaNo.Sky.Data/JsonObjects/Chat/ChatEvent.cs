/*
 * Event message base: sequence number, event name and a Details object typed by T.
 */
namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public abstract class ChatEvent<T> where T : class
    {
        public int SeqN { get; set; }

        public string Event { get; set; }

        public T Details { get; set; }
    }
}
