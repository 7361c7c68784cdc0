using Newtonsoft.Json;

namespace PeltaNo.Sky.Data.JsonObjects.Chat
{
    /// <summary>
    /// Represents a message that is generated from both local client and its participants.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The message content
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Content { get; set; }

        /// <summary>
        /// Timestamp when the message was sent
        /// </summary>
        public long Timestamp
        {
            get
            {
                // The value is parsed once, on first read. A missing or non-numeric value becomes
                // 0 and is kept, so the parse is not repeated. A failed TryParse already sets the
                // field to 0.
                if (_timestamp == -1 &&
                    (string.IsNullOrEmpty(_timestampValue) || !long.TryParse(_timestampValue, out _timestamp)))
                {
                    _timestamp = 0;
                }

                return _timestamp;
            }
        }

        /// <summary>
        /// The JSON carries the time as a string, so it is stored raw here and parsed lazily by
        /// Timestamp. This private field is filled only because of its JsonProperty attribute.
        /// </summary>
        [JsonProperty(PropertyName = "timestamp")]
        private string _timestampValue;

        /// <summary>
        /// -1 marks the value as not parsed yet. A parsed -1 reads as that marker again and is
        /// parsed again on each read, which gives the same result.
        /// </summary>
        private long _timestamp = -1;

        /// <summary>
        /// Each message has unique message id
        /// </summary>
        public string MessageId { get; set; }

        public ConversationType ConversationType { get; set; }

        /// <summary>
        /// Conversation id which the message belongs to
        /// </summary>
        public string ConversationId { get; set; }

        /// <summary>
        /// URI of the sender
        /// </summary>
        public string SourceUri { get; set; }

        /// <summary>
        /// Sender display name
        /// </summary>
        public string SourceDisplayName { get; set; }

        /// <summary>
        /// URI of the message recipient
        /// </summary>
        public string DestinationUri { get; set; }

        /// <summary>
        /// Message recipient display name
        /// </summary>
        public string DestinationDisplayName { get; set; }
    }
}
