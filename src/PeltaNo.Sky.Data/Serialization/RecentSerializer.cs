using System;
using System.Globalization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Data.Serialization
{
    /// <summary>
    /// Maps an engine history entry to a Recent; the contact it carries, if any, becomes its callable.
    /// </summary>
    public class RecentSerializer
    {
        private readonly ContactSerializer contactSerializer;

        public RecentSerializer(bool presenceOnlyOnFavorites)
        {
            this.contactSerializer = new ContactSerializer(presenceOnlyOnFavorites);
        }

        public Recent DeserializeToRecent(HistoryDto dto)
        {
            var recent = new Recent(dto.id, this.contactSerializer.DeserializeToCallable(dto.contact));
            recent.RemoteParty = dto.remote_party;
            recent.RemoteDisplayString = dto.remote_display_string;
            recent.CallType = dto.call_type;
            recent.IsGuest = dto.is_guest;
            recent.LastCallStart = ParseTimestamp(dto.start_timestamp);
            recent.LastCallEnd = ParseTimestamp(dto.end_timestamp);
            return recent;
        }

        /// <summary>
        /// A missing or malformed timestamp gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseTimestamp(string timestamp)
        {
            DateTime value;
            DateTime.TryParseExact(timestamp, Formats.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
            return value;
        }
    }
}
