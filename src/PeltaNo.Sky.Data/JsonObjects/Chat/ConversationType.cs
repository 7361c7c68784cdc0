/*
 * Meeting is 0, so it is the value whenever nothing sets one.
 */
namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public enum ConversationType
    {
        Meeting,
        Standard
    }
}
