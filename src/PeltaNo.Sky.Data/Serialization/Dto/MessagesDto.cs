/*
 * Carries an id, an error string and a list of chat Message objects from a response.
 */
using System.Collections.Generic;
using PeltaNo.Sky.Data.JsonObjects.Chat;

namespace PeltaNo.Sky.Data.Serialization.Dto
{
    public class MessagesDto 
    {
        public string id { get; set; }
        
        public string error { get; set; }

        public List<Message> messages { get; set; }
    }
}
