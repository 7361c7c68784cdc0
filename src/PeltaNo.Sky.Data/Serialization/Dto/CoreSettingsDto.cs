/*
 * Declares the data shapes that Json.NET fills from the API's conference, core-settings and
 * presentation responses. CoreSettingsRootDto and PresentationEntryRootDto each hold a "result"
 * wrapper. ConferenceRootDto instead holds "details", which holds the conference with its
 * participants and meeting. No property carries a JsonProperty attribute, so each C# property name
 * has to stay spelled as its JSON key; the JsonObject titles rename nothing. JSON keys without a
 * matching property are skipped on read, and properties whose key is absent keep their default
 * value.
 */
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
    [JsonObject(Title = "ClusterInboundPSTNCfg")]
    public class ClusterInboundPSTNCfgDto
    {
        /// <summary>
        /// Read from the nested clusterInboundPSTNCfg object of the core settings; it is the only
        /// field that wrapper carries.
        /// </summary>
        public string primaryNumber { get; set; }
    }
    
    [JsonObject(Title = "Conference")]
    public class ConferenceDto
    {
        public string id { get; set; }

        public string dialstring { get; set; }

        public string name { get; set; }

        public string displayName { get; set; }

        public string extension { get; set; }

        /// <summary>
        /// Typed as long here, whereas HistoryDto keeps its timestamps as strings.
        /// </summary>
        public long start_timestamp { get; set; }

        public bool callEscalationEnabled { get; set; }

        public bool kickEnabled { get; set; }

        public bool isPublicRoom { get; set; }

        public bool isActive { get; set; }

        public bool recordingEnabled { get; set; }

        public bool isRecording { get; set; }

        public bool muteAllEnabled { get; set; }

        public bool muteAll { get; set; }

        /// <summary>
        /// Null when the response has no "participants" key, while an empty JSON array gives an
        /// empty list, so callers have to handle both cases.
        /// </summary>
        public List<ParticipantDto> participants { get; set; }

        /// <summary>
        /// Carries the owner, moderator and lecturer IDs of the meeting behind this conference;
        /// null if the key is missing.
        /// </summary>
        public MeetingDto meeting { get; set; }
    }

    [JsonObject(Title = "RootObject")]
    public class ConferenceRootDto
    {
        /// <summary>
        /// This root uses a "details" key rather than the "result" wrapper that the other root
        /// objects here expect.
        /// </summary>
        public DetailsDto details { get; set; }
    }

    [JsonObject(Title = "CoreSettings")]
    public class CoreSettingsDto
    {
        public bool enableInstantMsg { get; set; }

        public bool useInstantMsgEncryption { get; set; }

        public bool coronerUpload { get; set; }

        public bool enableSendClientStats { get; set; }

        public bool enableCollectSurvey { get; set; }

        public bool favoritesEnabled { get; set; }

        public bool presenceOnlyOnFavorites { get; set; }

        public string vcRecordingURL { get; set; }

        public string guestInviteURL { get; set; }

        public string changePasswordURL { get; set; }

        public string tplURL { get; set; }
        
        public string onlineHelpURL { get; set; }

        public string manageAccountURL { get; set; }

        public string inviteUserURL { get; set; }

        public string clusterInboundPSTNNumberListURL { get; set; }

        public bool enableMeetingCreation { get; set; }

        public string extension { get; set; }

        public string contactID { get; set; }

        public string latestWhatsNewURL { get; set; }

        public ClusterInboundPSTNCfgDto clusterInboundPSTNCfg { get; set; }

        public string sip_alias { get; set; }

        public string sip_displayName { get; set; }

        public bool vcRecordingEnabled { get; set; }

        public bool enableLecturerModeUI { get; set; }

        public bool enableModeratorModeUI { get; set; }

        public string selfSignupDomainFilter { get; set; }

        public bool voicePlusCallingEnabled { get; set; }

        public string groupPstnInboundNumber { get; set; }
        
        public string pstnInboundPreferredNumbers { get; set; }
    }
    
    /// <summary>
    /// Unlike the other classes here it has no JsonObject attribute; Json.NET still maps its
    /// properties by name.
    /// </summary>
    public class PstnInboundPreferredNumberDto
    {
        public int id { get; set; }

        public string countryCode { get; set; }

        public string phoneNumber { get; set; }
    }

    [JsonObject(Title = "Result")]
    public class CoreSettingsResultDto
    {
        /// <summary>
        /// Null if the result object lacks a "coreSettings" key, so reading a setting goes through
        /// three levels that may each be null: root, result, coreSettings.
        /// </summary>
        public CoreSettingsDto coreSettings { get; set; }
    }

    [JsonObject(Title = "RootObject")]
    public class CoreSettingsRootDto
    {
        public CoreSettingsResultDto result { get; set; }
    }

    [JsonObject(Title = "Details")]
    public class DetailsDto
    {
        /// <summary>
        /// Null if the details object has no "conference" key.
        /// </summary>
        public ConferenceDto conference { get; set; }
    }

    [JsonObject(Title = "Meeting")]
    public class MeetingDto
    {
        public string id { get; set; }

        public string ownerID { get; set; }

        public string moderatorID { get; set; }

        public string lecturerID { get; set; }
    }

    [JsonObject(Title = "Participant")]
    public class ParticipantDto
    {
        public string id { get; set; }

        public string displayName { get; set; }

        public string dialstring { get; set; }

        public string status { get; set; }

        public bool isSelf { get; set; }

        public bool isGuest { get; set; }

        public bool isRecording { get; set; }

        public string invitedByParticipantId { get; set; }

        public bool mute { get; set; }

        public bool muteEnabled { get; set; }
    }

    [JsonObject(Title = "PresEntry")]
    public class PresentationEntryDto
    {
        public string id { get; set; }

        public string name { get; set; }
    }

    [JsonObject(Title = "Result")]
    public class PresentationEntryResultDto
    {
        /// <summary>
        /// Null, not empty, when "presEntries" is missing from the result.
        /// </summary>
        public List<PresentationEntryDto> presEntries { get; set; }
    }

    [JsonObject(Title = "RootObject")]
    public class PresentationEntryRootDto
    {
        public PresentationEntryResultDto result { get; set; }
    }

}
