using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// A person or endpoint in the directory or the personal contact list.
	/// </summary>
	public class Contact : Callable
	{
		public Contact(string id) : base(id)
		{
			Type = CallableType.Contact;
		}

		public Contact(string id, string name, string sipId) : this(id)
		{
			Name = name;
			SipId = sipId;
		}

		public string Email { get; set; }

		public string CompleteSipUri { get; set; }

		public string InviteUrl { get; set; }

		/// <summary>
		/// Category "GROUP": a member of the buddy list that chat can join.
		/// </summary>
		public bool IsGroupContact { get; set; }

		/// <summary>
		/// Category "PERSONAL": created and editable by the user.
		/// </summary>
		public bool IsPersonalContact { get; set; }

		public bool IsConferenceRoom { get; set; }

		public bool InGroup { get; set; }

		public bool SupportsInstantMsg { get; set; }
	}
}
