/*
 * Binds ChatCommand to GetConversationResult, so Result holds the conversation outcome.
 */
namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public class GetConversationResponse : ChatCommand<GetConversationResult>
    {
    }
}
