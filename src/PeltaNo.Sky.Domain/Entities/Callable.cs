using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Entities
{
	/// <summary>
	/// Something that can be called: a contact, a meeting room, or a call-history entry wrapping one.
	/// </summary>
	public abstract class Callable
	{
		#region Fields

		private readonly string callableId;

		#endregion

		#region Constructor

		protected Callable(string id)
		{
			this.callableId = id;
		}

		#endregion

		#region Properties

		public virtual string CallableId
		{
			get { return this.callableId; }
		}

		public virtual string Name { get; set; }

		/// <summary>
		/// The name shown to the user; falls back to the extension when there is no name.
		/// </summary>
		public virtual string DisplayName
		{
			get { return !string.IsNullOrEmpty(Name) ? Name : Extension; }
		}

		public virtual string SipId { get; set; }

		public virtual string Description { get; set; }

		public virtual bool CanInvite { get; set; }

		public virtual bool Favorite { get; set; }

		public CallableType Type { get; set; }

		public Availability Availability { get; set; }

		public string Extension { get; set; }

		public string DialString { get; set; }

		/// <summary>
		/// A contact outside the directory, dialed by its voice-only string.
		/// </summary>
		public bool IsOutsiderCaller { get; set; }

		public string VoiceOnlyDialString { get; set; }

		#endregion
	}
}
