/*
 * Models one call-history entry as a Callable that wraps an optional inner contact or meeting.
 * Name, SipId, CallableId, Description, CanInvite and Favorite read through to the inner Callable
 * when one is attached, and otherwise fall back to the remote party strings, null or false. Type,
 * Availability and Extension are copied rather than forwarded, so they change only in the
 * constructor, ReplaceCallable and RemoveCallable. Earlier entries can be grouped under one Recent
 * through OlderRecents, and Count includes them.
 */
using System;
using System.Collections.Generic;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Entities
{
	public class Recent : Callable
	{
		#region Fields

		private Callable innerCallable;
		private readonly string recentId;
		/// <summary>
		/// Holds earlier entries grouped under this one; the list starts empty and is handed out
		/// mutable by OlderRecents.
		/// </summary>
		private readonly List<Recent> olderRecents;

		#endregion

		#region Constructor

		public Recent(string id, Callable callable) : base(id)
		{
			// The recent id stays fixed while the inner Callable can be swapped, so RecentId and
			// CallableId are different values.
			this.recentId = id;
			this.innerCallable = callable;

			if (this.innerCallable != null)
			{
				Type = this.innerCallable.Type;
				Availability = this.innerCallable.Availability;
				Extension = this.innerCallable.Extension;
			}
			else
			{
				Type = CallableType.Unknown;
			}

			this.olderRecents = new List<Recent>();
		}

		#endregion

		#region Recent-specific

		// Since Recent is primarily a glorified Callable,
		// a common comparison to make is between a Contact and a Recent
		// which have the same name and SipId, but have different RecentId
		public bool IsSameContact(Recent other)
		{
			if (other == null)
				return false;
			return Name == other.Name && SipId == other.SipId;
		}

		#endregion

		#region Object Overrides

		public override int GetHashCode()
		{
			// Hashing uses only the recent id, so two entries for the same contact with different
			// recent ids hash apart, as IsSameContact expects.
			return this.recentId.GetHashCode();
		}

		#endregion

		#region Callable wrapper

		public override bool CanInvite
		{
			get { return innerCallable != null ? innerCallable.CanInvite : false; }
		}

		public override bool Favorite
		{
			get { return innerCallable != null ? innerCallable.Favorite : false; }
		}

		public void ReplaceCallable(Callable callable)
		{
			if (innerCallable != null)
			{
				// A swap is accepted only for a callable with the same CallableId; when no inner
				// callable is attached, any callable is accepted.
				if (callable.CallableId != innerCallable.CallableId)
				{
					throw new ArgumentException("callable doesn't match");
				}
			}

			innerCallable = callable;

			// These base values are copied, not forwarded, so they must be read again from the new
			// callable here.
			Type = innerCallable.Type;
			Availability = innerCallable.Availability;
			Extension = innerCallable.Extension;
		}

		public void RemoveCallable()
		{
			if (innerCallable == null)
				throw new InvalidOperationException("no existing callable");

			innerCallable = null;
			// Detaching leaves a Contact shown as Available with no extension, unlike the Unknown
			// type a Recent built without a callable gets.
			Type = CallableType.Contact;
			Availability = Availability.Available;
			Extension = null;
		}

		#endregion

		#region Properties

		public override string CallableId
		{
			get { return innerCallable != null ? innerCallable.CallableId : null; }
		}

		public Callable InnerCallable
		{
			get
			{
				return this.innerCallable;
			}
		}
		
		public DateTime LastCallStart { get; set; }

		public DateTime LastCallEnd { get; set; }

		public TimeSpan LastCallDuration
		{
			get { return LastCallEnd - LastCallStart; }
		}

		public string RemoteParty { get; set; }

		public string RemoteDisplayString { get; set; }

		public string CallType { get; set; }

		public bool IsGuest { get; set; }

		public bool IsMissed
		{
			// Only "missed" or an empty string count as missed; a null CallType does not.
			get { return CallType == "missed" || CallType == string.Empty; }
		}

		public List<Recent> OlderRecents
		{
			get { return this.olderRecents; }
		}

		public string RecentId
		{
			get { return this.recentId; }
		}

		public override string Name
		{
			get
			{
				// Order is the inner callable's name, then a non-empty display string, then the
				// raw remote party: with display string "" and party "x", Name is "x".
				if (innerCallable != null)
					return innerCallable.Name;

				if (!string.IsNullOrEmpty(RemoteDisplayString))
					return RemoteDisplayString;
				
				return RemoteParty;
			}
		}

		public override string Description
		{
			get
			{
				if (innerCallable != null)
					return innerCallable.Description;
				else
					return null;
			}
			set { throw new NotImplementedException(); }
		}

		public override string SipId
		{
			get
			{
				if (innerCallable != null)
					return innerCallable.SipId;
				else
					return RemoteParty;
			}
		}

		#endregion

		#region Older Recents

		public int Count
		{
			// Counts this entry plus the grouped ones, so 2 older recents give 3.
			get { return 1 + olderRecents.Count; }
		}

		#endregion
	}
}
