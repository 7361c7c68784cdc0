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
    [JsonObject(Title = "History")]
    public class HistoryDto
    {
        public string id { get; set; }

        public string start_date { get; set; }

        public string end_date { get; set; }

        public ContactDto contact { get; set; }

        public string remote_party { get; set; }

        public string remote_display_string { get; set; }

        public string call_type { get; set; }

        /// <summary>
        /// The timestamps are kept as the raw strings from the service and are not parsed here.
        /// </summary>
        public string start_timestamp { get; set; }

        public string end_timestamp { get; set; }

        public bool is_guest { get; set; }
    }

    [JsonObject(Title = "Result")]
    public class HistoryResultDto
    {
        public List<HistoryDto> history { get; set; }
    }

    [JsonObject(Title = "RootObject")]
    public class HistoryRootDto
    {
        public HistoryResultDto result { get; set; }
    }
}
