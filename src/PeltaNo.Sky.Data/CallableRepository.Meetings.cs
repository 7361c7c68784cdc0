/*
 * Sends meeting changes to the cloud service as named commands, and reports whether the current
 * user may edit meetings. Saving copies the entity's fields, plus the name, description, passcode
 * and role ids it is given, into a dynamic object. It then sends that object with the meeting id.
 * Deleting sends only an id. All three members go through the same cloudService field.
 */
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.Entities;
using System;
using PeltaNo.Sky.Data.Seldetix;
using Command = PeltaNo.Sky.Data.Seldetix.Command;

namespace PeltaNo.Sky.Data
{
	public partial class CallableRepository : ICallableRepository, IDisposable
	{
		public void SaveMeeting(Meeting meeting, string name, string description, string passcode, string lecturerId, string moderatorId)
		{
			// The member names set here become the expando's keys, so renaming one changes what
			// the meeting parameter carries.
			dynamic cloudMeeting = new System.Dynamic.ExpandoObject();
			cloudMeeting.id = meeting.CallableId;
			cloudMeeting.name = name;
			cloudMeeting.category = meeting.Category;
			cloudMeeting.sip_id = meeting.SipId;
			cloudMeeting.presenceStatus = meeting.PresenceStatus;
			cloudMeeting.description = description;
			cloudMeeting.group = meeting.Group;
			cloudMeeting.isExternalEndpoint = meeting.IsExternalEndpoint;
			cloudMeeting.completeSipUri = meeting.CompleteSipUri;
			cloudMeeting.extension = meeting.Extension;
			cloudMeeting.domain = meeting.Domain;
			cloudMeeting.participantsCount = meeting.ParticipantsCount;
			cloudMeeting.maxParticipants = meeting.MaxParticipants;
			cloudMeeting.usageType = meeting.UsageType;
			cloudMeeting.groupPstnInboundNumber = meeting.GroupPstnInboundNumber;
			// The passcode argument travels under the key pin.
			cloudMeeting.pin = passcode;
			cloudMeeting.activationPolicy = meeting.ActivationPolicy;
			cloudMeeting.ownerID = meeting.OwnerId;
			cloudMeeting.lecturerID = lecturerId;
			cloudMeeting.moderatorID = moderatorId;

			Command command = new Command("saveMeeting");
			// The id is sent twice: once as its own parameter and once inside the meeting object.
			command.AddParameter("id", meeting.CallableId);
			command.AddParameter("meeting", cloudMeeting);

			cloudService.SendCommand(command);
		}

		public void DeleteMeeting(string meetingId)
		{
			Command command = new Command("deleteMeeting");
			command.AddParameter("id", meetingId);
			cloudService.SendCommand(command);
		}

		public bool CanEditMeetings
		{
			get
			{
				// Read from the current user on every access rather than cached.
				return cloudService.CurrentUser.CanEditMeetings;
			}
		}
	}
}
