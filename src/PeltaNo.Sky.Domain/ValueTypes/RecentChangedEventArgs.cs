using System;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Payload of the RecentChanged event: what happened to which recent.
	/// </summary>
	public class RecentChangedEventArgs : EventArgs
	{
		public RecentChangedEventArgs(ChangeType changeType, Recent recent)
		{
			ChangeType = changeType;
			Recent = recent;
		}

		public ChangeType ChangeType { get; private set; }

		public Recent Recent { get; private set; }
	}
}
