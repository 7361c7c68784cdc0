/*
 * Command message base with app id, sequence number, command name, broadcast flag and a Result
 * typed by T.
 */
namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public abstract class ChatCommand<T> where T : class
    {
        public int AppId { get; set; }

        public int SeqN { get; set; }

        public string Command { get; set; }

        public bool Broadcast { get; set; }

        public T Result { get; set; }
    }
}
