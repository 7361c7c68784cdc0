using System;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Payload of the MeetingChanged event: what happened to which meeting.
	/// </summary>
	public class MeetingChangedEventArgs : EventArgs
	{
		public MeetingChangedEventArgs(ChangeType changeType, Meeting meeting)
		{
			ChangeType = changeType;
			Meeting = meeting;
		}

		public ChangeType ChangeType { get; private set; }

		public Meeting Meeting { get; private set; }
	}
}
