namespace PeltaNo.Sky.Data.Serialization.Dto
{
    using System.Collections.Generic;

    using Newtonsoft.Json;

    // http://json2csharp.com/ -> convert from JSON to C# to get class from JSON

    /// <remarks>
    /// property names have to be fixed in this file respective the property names
    /// coming from the API, so we activated naming conventions warnings in VS for 
    /// these few lines in order to keep ongoing warnings at a minimal level.
    /// <c>StyleCop-Light Rules(clsm)</c> Depends=Core Sev=warning Desc=warns on all identifier names not following standard naming conventions.
    /// </remarks>
    [JsonObject(Title = "Contact")]
    public class ContactDto
    {
        public string id { get; set; }

        public string name { get; set; }

        public bool favorite { get; set; }

        public string email { get; set; }

        public string category { get; set; }

        public string position { get; set; }

        public string h323_id { get; set; }

        public string sip_id { get; set; }

        public string presenceStatus { get; set; }
        
        public bool readOnly { get; set; }

        public string description { get; set; }

        public string group { get; set; }

        public string contactType { get; set; }

        public bool supportsInstantMsg { get; set; }

        public bool isIdle { get; set; }

        public bool isExternalEndpoint { get; set; }

        public string completeSipUri { get; set; }

        public bool testCall { get; set; }

        public string extension { get; set; }

        /// <summary>
        /// A missing key leaves the default of 0, which looks the same as an explicit zero.
        /// </summary>
        public int participantsCount { get; set; }

        public int maxParticipants { get; set; }

        public string usageType { get; set; }

        public string groupPstnInboundNumber { get; set; }

        public string pin { get; set; }

        public string activationPolicy { get; set; }
        
        public string ownerID { get; set; }

        public string lecturerID { get; set; }
        
        public string moderatorID { get; set; }

        public string inviteURL { get; set; }

        public string videoPlaybackURL { get; set; }
    }

    [JsonObject(Title = "Result")]
    public class ContactsResultDto
    {
        public List<ContactDto> contacts { get; set; }
    }

    /// <summary>
    /// The response is wrapped as {"result":{"contacts":[...]}}.
    /// </summary>
    [JsonObject(Title = "RootObject")]
    public class ContactsRootDto
    {
        public ContactsResultDto result { get; set; }
    }
}
