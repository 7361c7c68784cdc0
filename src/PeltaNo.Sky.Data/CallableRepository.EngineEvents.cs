/*
 * Turns pushed Seldetix events and command replies into changes to the repository's contacts and
 * recents, and into domain events. Pushed events are parsed twice: loosely to reach the "details"
 * node, then into DTOs that go to the shared contact processing and the add, update and delete
 * helpers for recents. Sync replies fill the lists and set two loaded flags, and CallablesLoaded
 * is published once both are set. When authentication is in the Initializing state, the lists and
 * flags are cleared so that a later sync can rebuild them.
 */
using System;
using System.Collections.Generic;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeltaNo.Sky.Data
{
    public partial class CallableRepository : ICallableRepository, IDisposable
    {
        /// <summary>
        /// Dispatches on the event name, and names matching none of the three branches are ignored.
        /// Only the "details" subtree becomes DTOs, but the whole raw object is also passed to
        /// ProcessContactNotification.
        /// </summary>
        private void SeldetixEventReceived(object sender, SeldetixEventArgs e)
        {
            if (e.Name == Seldetix.Events.ContactNotification)
            {
                dynamic rawObject = JsonConvert.DeserializeObject(e.Data);
                ContactDto contactDto = JsonConvert.DeserializeObject<ContactDto>(rawObject["details"]["contact"].ToString());
                ProcessContactNotification(contactDto, rawObject);
            }
            else if (e.Name == Seldetix.Events.ContactsNotification)
            {
                dynamic rawObject = JsonConvert.DeserializeObject(e.Data);
                // A notification carrying N contacts calls ProcessContactNotification N times with
                // the same raw object, so anything outside each contact's own data is shared by
                // all of them.
                IEnumerable<ContactDto> contactsDto = JsonConvert.DeserializeObject<IEnumerable<ContactDto>>(rawObject["details"]["contacts"].ToString());
                foreach (var contactDto in contactsDto)
                {
                    ProcessContactNotification(contactDto, rawObject);
                }
            }
            else if (e.Name == Seldetix.Events.HistoryEntryNotification)
            {
                dynamic rawObject = JsonConvert.DeserializeObject(e.Data);
                HistoryDto historyDto = JsonConvert.DeserializeObject<HistoryDto>(rawObject["details"]["historyEntry"].ToString());

                // PresenceOnlyOnFavorites is read from the current user at the moment each event
                // arrives, so a change to that setting only affects entries processed afterwards.
                var recentSerializer = new RecentSerializer(cloudService.CurrentUser.PresenceOnlyOnFavorites);
                Recent recent = recentSerializer.DeserializeToRecent(historyDto);

                // Runs before the type is checked, so even a "deleted" entry gets its callable set
                // first.
                SetCallableIfNone(recent);

                // Any type other than "created", "updated" or "deleted" leaves the recents
                // untouched.
                string type = rawObject["details"]["type"].Value;
                if (type == "created")
                {
                    AddRecent(recent);
                }
                else if (type == "updated")
                {
                    UpdateRecent(recent);
                }
                else if (type == "deleted")
                {
                    DeleteRecent(recent);
                }
            }
        }

        /// <summary>
        /// Reads the lists the sync commands answer with and the outcome of the contact, meeting and
        /// favorite commands; the repository counts as loaded once contacts and history have arrived.
        /// </summary>
        private void SeldetixResponseReceived(object sender, SeldetixResponseArgs e)
        {
            if (e.Name == "syncContacts" || e.Name == "getContacts")
            {
                ContactsRootDto contactsRootDto = JsonConvert.DeserializeObject<ContactsRootDto>(e.Data);
                // A reply that has no result or no contacts still sets the loaded flag, so an
                // empty sync does not hold back CallablesLoaded. Contacts the serializer returns
                // as null are skipped.
                if (contactsRootDto.result != null && contactsRootDto.result.contacts != null)
                {
                    var serializer = new ContactSerializer(cloudService.CurrentUser.PresenceOnlyOnFavorites);
                    foreach (var contactDto in contactsRootDto.result.contacts)
                    {
                        Callable callable = serializer.DeserializeToCallable(contactDto);
                        if (callable != null)
                        {
                            AddCallable(callable);
                        }
                    }
                }
                this.callablesLoaded = true;
                PublishIfLoaded();
            }
            else if (e.Name == "syncHistory" || e.Name == "getHistory")
            {
                HistoryRootDto historyRootDto = JsonConvert.DeserializeObject<HistoryRootDto>(e.Data);
                if (historyRootDto.result != null && historyRootDto.result.history != null)
                {
                    var recentSerializer = new RecentSerializer(cloudService.CurrentUser.PresenceOnlyOnFavorites);
                    foreach (var historyDto in historyRootDto.result.history)
                    {
                        Recent recent = recentSerializer.DeserializeToRecent(historyDto);
                        SetCallableIfNone(recent);
                        // Each synced entry goes through UpdateRecent, the same path as an
                        // "updated" notification, not AddRecent.
                        UpdateRecent(recent);
                    }
                }
                this.recentsLoaded = true;
                PublishIfLoaded();
            }
            else if (e.Name == "saveContact" || e.Name == "deleteContact")
            {
                if (CloudService.CheckForCommandFailure(e.Data))
                {
                    this.domainEventManager.Publish(DomainEventType.SaveContactFailed, this._textResolver.Get("SaveContactFailed"));
                }
                else
                {
                    // The success payload is result.id as a string. If "result" or "id" is
                    // missing, the null-conditional and the cast yield null instead of throwing.
                    this.domainEventManager.Publish(DomainEventType.SaveContactSucceeded, (string)JObject.Parse(e.Data)["result"]?["id"]);
                }
            }
            else if (e.Name == "saveMeeting" || e.Name == "deleteMeeting")
            {
                if (CloudService.CheckForCommandFailure(e.Data))
                {
                    this.domainEventManager.Publish(DomainEventType.SaveMeetingFailed, this._textResolver.Get("SaveMeetingFailed"));
                }
                else
                {
                    this.domainEventManager.Publish(DomainEventType.SaveMeetingSucceeded, (string)JObject.Parse(e.Data)["result"]?["id"]);
                }
            }
            else if (e.Name == "setFavorite")
            {
                // Unlike the contact and meeting commands, setFavorite publishes no text or id
                // with either outcome.
                this.domainEventManager.Publish(CloudService.CheckForCommandFailure(e.Data) ? DomainEventType.SetFavoriteFailed : DomainEventType.SetFavoriteSucceeded);
            }
        }

        /// <summary>
        /// Publishes on every call made while both flags are set, so a further sync reply after
        /// loading publishes CallablesLoaded again.
        /// </summary>
        private void PublishIfLoaded()
        {
            if (this.callablesLoaded && this.recentsLoaded)
            {
                this.domainEventManager.Publish(DomainEventType.CallablesLoaded);
            }
        }

        /// <summary>
        /// On sign-out the lists, the loaded flags and Self are dropped; the next sign-in syncs them again.
        /// </summary>
        private void AuthenticationStateChanged(object sender, EventArgs e)
        {
            // The reset happens only in the Initializing state, and every other state returns
            // without changes.
            if (cloudService.CurrentState != AuthenticationState.Initializing)
            {
                return;
            }

            // Lists, flags and Self are reset inside one lock, so code that takes lockObject sees
            // them change together.
            lock (this.lockObject)
            {
                this.contacts.Clear();
                this.meetings.Clear();
                this.recents.Clear();
                this.callablesLoaded = false;
                this.recentsLoaded = false;
                this.self = null;
            }
        }
    }
}
