/*
 * Declares the store of dialable callables: contacts and meeting rooms with create, save and
 * delete, call history as recents, and favorite flags keyed by callable id. Reads return
 * ReadOnlyCollection snapshots. Edits go through ids, or an entity plus its new values, rather
 * than through the returned items.
 */
using System.Collections.ObjectModel;
using PeltaNo.Sky.Domain.Entities;

namespace PeltaNo.Sky.Domain.Services
{
	public interface ICallableRepository
	{
		#region Contacts


		ReadOnlyCollection<Contact> GetContacts();

		void CreateContact(string name, string dialString);

		void SaveContact(Contact contact, string name, string dialString);

		void DeleteContact(string contactId);

		#endregion

		#region Meeting Rooms

		ReadOnlyCollection<Meeting> GetMeetings();

		void CreateMeeting(string name, string description,
		                   string passcode,
		                   string lecturerId, string moderatorId);

		void SaveMeeting(Meeting meeting,
		                 string name, string description,
		                 string passcode,
		                 string lecturerId, string moderatorId);

		void DeleteMeeting(string meetingId);

		bool CanEditMeetings { get; }

		#endregion
		
		#region Recents

		ReadOnlyCollection<Recent> GetRecents();

		/// <summary>
		/// Lock object offered next to GetRecents, so callers can synchronize while they work with
		/// recents.
		/// </summary>
		object SyncRoot { get; }

		void DeleteRecent(string recentId);

		void DeleteHistory();
		#endregion

		#region Favorites

		void AddToFavorites(string callableId);

		void RemoveFromFavorites(string callableId);

		#endregion

		#region Other

		Contact FindContact(Participant participant);

		/// <summary>
		/// The contact probably corresponds to the user of this client.
		/// </summary>
		Contact Self { get; }
		#endregion
		
	}
}
