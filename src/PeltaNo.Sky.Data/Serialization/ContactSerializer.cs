/*
 * Turns an engine contact DTO into either a Meeting or a Contact, depending on its contact type.
 * Fields that both share, the dial string and the availability are filled in afterwards on the
 * common Callable. Availability depends on the presence status, the idle flag, and the
 * presenceOnlyOnFavorites switch fixed at construction. A null DTO or one without an id yields
 * null, so callers must skip null results.
 */
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Data.Serialization
{
    /// <summary>
    /// Maps an engine contact to a Contact, or to a Meeting when its contact type is MEETING.
    /// </summary>
    public class ContactSerializer
    {
        /// <summary>
        /// Fixed for the lifetime of the serializer. A change to this setting needs a new instance.
        /// </summary>
        private readonly bool presenceOnlyOnFavorites;

        public ContactSerializer(bool presenceOnlyOnFavorites)
        {
            this.presenceOnlyOnFavorites = presenceOnlyOnFavorites;
        }

        /// <summary>
        /// Returns null for an entry without an id, which cannot be tracked.
        /// </summary>
        public Callable DeserializeToCallable(ContactDto dto)
        {
            if (dto == null || string.IsNullOrEmpty(dto.id))
            {
                return null;
            }

            Callable callable;
            // Only the exact Meeting contact type yields a Meeting. Every other value, including
            // null, yields a Contact.
            if (dto.contactType == ContactTypes.Meeting)
            {
                callable = new Meeting(dto.id)
                {
                    Category = dto.category,
                    PresenceStatus = dto.presenceStatus,
                    Group = dto.group,
                    IsExternalEndpoint = dto.isExternalEndpoint,
                    CompleteSipUri = dto.completeSipUri,
                    ParticipantsCount = dto.participantsCount,
                    MaxParticipants = dto.maxParticipants,
                    UsageType = dto.usageType,
                    GroupPstnInboundNumber = dto.groupPstnInboundNumber,
                    ActivationPolicy = dto.activationPolicy,
                    OwnerId = dto.ownerID,
                    LecturerId = dto.lecturerID,
                    ModeratorId = dto.moderatorID,
                    InviteUrl = dto.inviteURL,
                    IsPasscodeProtected = !string.IsNullOrEmpty(dto.pin)
                };
            }
            else
            {
                callable = new Contact(dto.id)
                {
                    Email = dto.email,
                    CompleteSipUri = dto.completeSipUri,
                    InviteUrl = dto.inviteURL,
                    IsGroupContact = dto.category == ContactCategories.Group,
                    IsPersonalContact = dto.category == ContactCategories.Personal,
                    InGroup = dto.category == ContactCategories.Group,
                    SupportsInstantMsg = dto.supportsInstantMsg
                };
            }

            callable.Name = dto.name;
            callable.SipId = dto.sip_id;
            callable.Description = dto.description;
            callable.Extension = dto.extension;
            callable.Favorite = dto.favorite;
            // Invitation is offered only when the engine supplied a non-empty invite URL.
            callable.CanInvite = !string.IsNullOrEmpty(dto.inviteURL);
            // Calls go through the contact id, not the SIP id. For example, id "42" gives
            // "contact:42".
            callable.DialString = "contact:" + dto.id;
            callable.Availability = GetAvailability(dto);

            return callable;
        }

        /// <summary>
        /// With presence shown only on favorites, every other entry's availability is unknown.
        /// </summary>
        private Availability GetAvailability(ContactDto dto)
        {
            // For example, with presenceOnlyOnFavorites true, a non-favorite marked Available
            // still gets Unknown. A favorite goes on to the presence checks below.
            if (this.presenceOnlyOnFavorites && !dto.favorite)
            {
                return Availability.Unknown;
            }

            if (dto.presenceStatus == PresenceStatus.Available)
            {
                // Available splits further into Idle or Available by the idle flag.
                return dto.isIdle ? Availability.Idle : Availability.Available;
            }

            // NotAvailable maps to Offline. Any other status, including null, maps to Unknown.
            return dto.presenceStatus == PresenceStatus.NotAvailable ? Availability.Offline : Availability.Unknown;
        }
    }
}
