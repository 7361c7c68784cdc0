using System;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.ValueTypes
{
	/// <summary>
	/// Payload of the ContactChanged event: what happened to which contact.
	/// </summary>
	public class ContactChangedEventArgs : EventArgs
	{
		public ContactChangedEventArgs(ChangeType changeType, Contact contact)
		{
			ChangeType = changeType;
			Contact = contact;
		}

		public ChangeType ChangeType { get; private set; }

		public Contact Contact { get; private set; }
	}
}
