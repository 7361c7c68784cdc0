/*
 * Keeps a local cache of the signed-in user's contacts, meetings and recent calls, and turns user
 * actions into commands sent through the cloud service. The constructor subscribes three handlers
 * to the cloud service's event, response and authentication notifications, and Dispose removes
 * them. Apart from DeleteHistory, the command methods only send a request and leave the cache
 * alone, so the lists change only when those handlers run. One lock object guards the three lists
 * and is also exposed as SyncRoot, so callers can hold the same lock while they read the read-only
 * views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Data.Seldetix;

namespace PeltaNo.Sky.Data
{
    public partial class CallableRepository : ICallableRepository, IDisposable
    {
        /// <summary>
        /// Not readonly because Dispose sets it to null; Self and the command methods dereference
        /// it, so they should not be called after Dispose.
        /// </summary>
        private CloudService cloudService;
        private readonly IDomainEventManager domainEventManager;
        private readonly ISettingsRepository settingsRepository;
        private readonly ILogin login;
       private readonly ITextResolverService _textResolver;

        /// <summary>
        /// Backing lists for the cache; change them only while holding lockObject.
        /// </summary>
        private readonly List<Contact> contacts;
        private readonly List<Meeting> meetings;
        private readonly List<Recent> recents;

        /// <summary>
        /// Each view wraps its list rather than copying it, so callers see later changes without
        /// asking again; enumerate them under SyncRoot so a handler cannot change the list
        /// mid-loop.
        /// </summary>
        private readonly ReadOnlyCollection<Contact> roContacts;
        private readonly ReadOnlyCollection<Meeting> roMeetings;
        private readonly ReadOnlyCollection<Recent> roRecents;

        private bool callablesLoaded;
        private bool recentsLoaded;
        /// <summary>
        /// Cached result of Self, rebuilt when the signed-in user's contact id changes.
        /// </summary>
        private Contact self;

        /// <summary>
        /// Guards all three lists and the rebuild of self; handed out as SyncRoot.
        /// </summary>
        private readonly Object lockObject;

        public CallableRepository(CloudService cloudService, IDomainEventManager domainEventManager, ISettingsRepository settingsRepository, ILogin login, ITextResolverService textResolver)
        {
            if (cloudService == null)
            {
                throw new ArgumentNullException("cloudService");
            }

            if (domainEventManager == null)
            {
                throw new ArgumentNullException("domainEventManager");
            }

            if (settingsRepository == null)
            {
                throw new ArgumentNullException("settingsRepository");
            }

            if (login == null)
            {
                throw new ArgumentNullException("login");
            }
            
            if (textResolver == null)
            {
                throw new ArgumentNullException("textResolver");
            }

            this.cloudService = cloudService;
            this.domainEventManager = domainEventManager;
            this.settingsRepository = settingsRepository;
            this.login = login;
            this._textResolver = textResolver;

            this.contacts = new List<Contact>();
            this.meetings = new List<Meeting>();
            this.recents = new List<Recent>();

            this.roContacts = new ReadOnlyCollection<Contact>(this.contacts);
            this.roMeetings = new ReadOnlyCollection<Meeting>(this.meetings);
            this.roRecents = new ReadOnlyCollection<Recent>(this.recents);

            this.lockObject = new Object();

            // Subscribing last means a handler that fires at once already finds every field and
            // list set up.
            cloudService.EventReceived += SeldetixEventReceived;
            cloudService.ResponseReceived += SeldetixResponseReceived;
            cloudService.AuthenticationStateChanged += AuthenticationStateChanged;
        }

        public void Dispose()
        {
            // The null check makes Dispose safe to call twice: the second call does nothing.
            if (this.cloudService != null)
            {
                this.cloudService.EventReceived -= SeldetixEventReceived;
                this.cloudService.ResponseReceived -= SeldetixResponseReceived;
                this.cloudService.AuthenticationStateChanged -= AuthenticationStateChanged;
                this.cloudService = null;
            }
        }

        #region ICallableRepository implementation

        /// <summary>
        /// Returns the same live view on every call, not a snapshot.
        /// </summary>
        public ReadOnlyCollection<Contact> GetContacts()
        {
            return this.roContacts;
        }
        public ReadOnlyCollection<Meeting> GetMeetings()
        {
            return this.roMeetings;
        }

        public ReadOnlyCollection<Recent> GetRecents()
        {
            return this.roRecents;
        }

        /// <summary>
        /// The signed-in user: their own entry among the contacts, or one made from their properties.
        /// </summary>
        public Contact Self
        {
            get
            {
                UserProperties user = this.cloudService.CurrentUser;
                // The cache is also rebuilt when the user changes: if self belongs to contact "7"
                // and the current user is now "9", the ids differ and the lookup runs again.
                if (this.self == null || this.self.CallableId != user.ContactId)
                {
                    lock (this.lockObject)
                    {
                        // If the user is not among the loaded contacts, a stand-alone contact is
                        // built from their properties with dial string "contact:self". FindContact
                        // treats that dial string as the user.
                        this.self = this.contacts.FirstOrDefault(x => x.CallableId == user.ContactId)
                                    ?? new Contact(user.ContactId, user.Name, user.SipId) { DialString = "contact:self" };
                    }
                }
                return this.self;
            }
        }

        /// <summary>
        /// Finds the contact a participant dialled in as ("contact:&lt;id&gt;", a SIP id, or "contact:self").
        /// </summary>
        public Contact FindContact(Participant participant)
        {
            // A participant with no dial string cannot be matched, so null is returned rather than
            // searching.
            if (participant == null || participant.DialString == null)
            {
                return null;
            }
            if (participant.IsSelf || participant.DialString == "contact:self")
            {
                return this.Self;
            }

            // Strips the prefixes so either id form can be compared: "contact:42" becomes "42",
            // and "sip:alice@host" becomes "alice@host". Replace removes every occurrence of the
            // text, not just a leading one.
            var id = participant.DialString.Replace("contact:", null).Replace("sip:", null);
            lock (this.lockObject)
            {
                // The stripped id may be a contact id or a SIP id, so both are tested; if several
                // contacts match, the first in list order wins.
                return this.contacts.FirstOrDefault(x => x.CallableId == id || x.SipId == id);
            }
        }
        #endregion

        #region IAsyncRepository Members
        /// <summary>
        /// The same object this class locks on, so outside code can block changes to the lists
        /// while it reads them.
        /// </summary>
        public Object SyncRoot
        {
            get
            {
                return this.lockObject;
            }
        }

        #endregion
        #region Seldetix Command Callers
        /// <summary>
        /// The dial string is the new contact's SIP id; the contact arrives with the engine's
        /// contact notification.
        /// </summary>
        public void CreateContact(string name, string dialString)
        {
            // No id is set, so the saveContact command describes a new contact; it gets the
            // personal category and standard type.
            dynamic contactData = new ExpandoObject();
            contactData.name = name;
            contactData.sip_id = dialString;
            contactData.category = Categories.Personal;
            contactData.contactType = ContactTypes.Standard;

            Command command = new Command("saveContact");
            command.AddParameter("contact", contactData);
            this.cloudService.SendCommand(command);
        }

        public void SaveContact(Contact contact, string name, string dialString)
        {
            // Name and SIP id come from the arguments and the other fields from the existing
            // contact, so a rename keeps its email, description, extension and favorite flag.
            dynamic contactData = new ExpandoObject();
            contactData.id = contact.CallableId;
            contactData.name = name;
            contactData.sip_id = dialString;
            contactData.email = contact.Email;
            contactData.description = contact.Description;
            contactData.extension = contact.Extension;
            contactData.favorite = contact.Favorite;

            Command command = new Command("saveContact");
            // The id is sent both as its own parameter and inside the contact data.
            command.AddParameter("id", contact.CallableId);
            command.AddParameter("contact", contactData);
            this.cloudService.SendCommand(command);
        }

        public void DeleteContact(string contactId)
        {
            Command command = new Command("deleteContact");
            command.AddParameter("id", contactId);
            this.cloudService.SendCommand(command);
        }

        public void AddToFavorites(string callableId)
        {
            SetFavorite(callableId, true);
        }

        public void RemoveFromFavorites(string callableId)
        {
            SetFavorite(callableId, false);
        }

        /// <summary>
        /// Shared by AddToFavorites and RemoveFromFavorites; only the favorite flag differs between
        /// them.
        /// </summary>
        private void SetFavorite(string callableId, bool favorite)
        {
            Command command = new Command("setFavorite");
            command.AddParameter("id", callableId);
            command.AddParameter("favorite", favorite);
            this.cloudService.SendCommand(command);
        }

        public void DeleteRecent(string recentId)
        {
            // Only the engine is told here; the entry stays in the local recents until the
            // engine's reply or event is handled.
            Command command = new Command("deleteHistoryEntry");
            command.AddParameter("id", recentId);

            this.cloudService.SendCommand(command);
        }

        public void DeleteHistory()
        {
            Command command = new Command("deleteHistory");
            this.cloudService.SendCommand(command);

            // Unlike the other commands, the cache is cleared at once instead of waiting for the
            // engine, and before publishing, so subscribers to RecentsCleared already see an empty
            // list.
            lock (this.lockObject)
            {
                this.recents.Clear();
            }
            this.domainEventManager.Publish(DomainEventType.RecentsCleared);
        }
        public void SaveMeeting(String meetingId, String name, String description, String passcode)
        {
            dynamic meetingData = new ExpandoObject();
            meetingData.name = name;
            meetingData.description = description;
            // A null passcode leaves the pin field out of the data entirely, so it is not sent as
            // null.
            if (passcode != null)
            {
                meetingData.pin = passcode;
            }
            Command command = new Command("saveMeeting");
            // With a null meetingId no id parameter is added and the command is the same shape as
            // one from CreateMeeting.
            if (meetingId != null)
            {
                command.AddParameter("id", meetingId);
            }
            command.AddParameter("meeting", meetingData);
            this.cloudService.SendCommand(command);
        }
        public void CreateMeeting(String name, String description, String passcode, String lecturerId, String moderatorId)
        {
            dynamic meetingData = new ExpandoObject();
            meetingData.name = name;
            meetingData.description = description;
            if (passcode != null)
            {
                meetingData.pin = passcode;
            }
            // Lecturer and moderator ids are always set, even when null, unlike the optional pin.
            meetingData.lecturerID = lecturerId;
            meetingData.moderatorID = moderatorId;

            Command command = new Command("saveMeeting");
            command.AddParameter("meeting", meetingData);
            this.cloudService.SendCommand(command);
        }
        #endregion
    }
}
