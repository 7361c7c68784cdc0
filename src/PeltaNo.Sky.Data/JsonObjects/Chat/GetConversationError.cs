/*
 * Failure reasons numbered from 0; an unset Error reads as LoginInProgress, even on success.
 */
namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    public enum GetConversationError
    {
        LoginInProgress,
        SyncInProgress,
        CommandInProgress,
        NoMoreMessages,
        MissingParameter,
        WrongParameter,
        JoinFirst
    }
}
