/*
 * Converts the engine's conference DTO, with its optional meeting block and participant list, into
 * a Conference entity whose participants carry the conference id. A null DTO becomes null. A
 * missing meeting block or participant list leaves the related fields at their defaults, and no
 * participants are added.
 */
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Data.Serialization
{
    /// <summary>
    /// Maps the engine's conference and participant objects to the domain entities.
    /// </summary>
    public static class ConferenceSerializer
    {
        public static Conference Deserialize(ConferenceDto dto)
        {
            if (dto == null)
            {
                return null;
            }

            var conference = new Conference
            {
                ConferenceId = dto.id,
                DisplayName = dto.displayName,
                Extension = dto.extension,
                IsActive = dto.isActive,
                IsPublicRoom = dto.isPublicRoom,
                CallEscalationEnabled = dto.callEscalationEnabled,
                RecordingEnabled = dto.recordingEnabled,
                IsRecording = dto.isRecording,
                IsMuteAllEnabled = dto.muteAllEnabled,
                IsMuteAllActive = dto.muteAll
            };

            // The meeting ids are copied only when a meeting block is present. Otherwise they keep
            // the defaults set by Conference.
            if (dto.meeting != null)
            {
                conference.MeetingId = dto.meeting.id;
                conference.MeetingOwnerId = dto.meeting.ownerID;
                conference.MeetingModeratorId = dto.meeting.moderatorID;
                conference.MeetingLecturerId = dto.meeting.lecturerID;
            }

            if (dto.participants != null)
            {
                foreach (var participantDto in dto.participants)
                {
                    // Each participant is stamped with the conference's id, because the
                    // participant DTO has none of its own.
                    conference.Participants.Add(DeserializeToParticipant(participantDto, dto.id));
                }
            }

            return conference;
        }

        /// <summary>
        /// Unlike Deserialize, this has no null check, so a null dto throws. The conference id is
        /// taken as given and not checked.
        /// </summary>
        public static Participant DeserializeToParticipant(ParticipantDto dto, string conferenceId)
        {
            return new Participant
            {
                ParticipantId = dto.id,
                ConferenceId = conferenceId,
                InvitedByParticipantId = dto.invitedByParticipantId,
                DisplayName = dto.displayName,
                DialString = dto.dialstring,
                Status = dto.status,
                IsSelf = dto.isSelf,
                IsGuest = dto.isGuest,
                IsRecording = dto.isRecording,
                IsMuteActive = dto.mute,
                IsMuteEnabled = dto.muteEnabled
            };
        }
    }
}
