namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    /// <summary>
    /// ReturnValue reports success. When it is false, Error says why the fetch failed.
    /// </summary>
    public class GetConversationResult
    {
        public bool ReturnValue { get; set; }

        public string Id { get; set; }

        /// <summary>
        /// Represents the reason retrieving conversation messages failed.
        /// </summary>
        public GetConversationError Error { get; set; }
    }
}
