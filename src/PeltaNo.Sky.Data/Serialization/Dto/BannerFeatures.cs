/*
 * Declares four plain data shapes for Newtonsoft.Json, whose properties serialize under their
 * lower-case names as written, since no attribute renames them. The banner and mobile banner
 * shapes carry identical fields, and so do the ring and failed ring notification shapes, yet each
 * stays a separate type.
 */
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data.Serialization.Dto
{
    /// <summary>
    /// The Title only labels the generated JSON schema; it does not change the serialized property
    /// names.
    /// </summary>
    [JsonObject(Title = "BannerConfiguration")]
    public class BannerConfigurationDto
    {
        public int height { get; set; }
        public int width { get; set; }
        public string alignment { get; set; }
        public string backgroundColor { get; set; }
        public string link { get; set; }
        public long id { get; set; }
        public int v { get; set; }
    }

    [JsonObject(Title = "FailedRingNotification")]
    public class FailedRingNotificationDto
    {
        public string device { get; set; }
        public string deviceClass { get; set; }
        public string resource { get; set; }
    }

    [JsonObject(Title = "MobileBannerConfiguration")]
    public class MobileBannerConfigurationDto
    {
        public int height { get; set; }
        public int width { get; set; }
        public string alignment { get; set; }
        public string backgroundColor { get; set; }
        public string link { get; set; }
        public long id { get; set; }
        public int v { get; set; }
    }

    [JsonObject(Title = "RingNotification")]
    public class RingNotificationDto
    {
        public string device { get; set; }
        public string deviceClass { get; set; }
        public string resource { get; set; }
    }
}
