using System;
using System.Collections.Generic;
using PeltaNo.Sky.Data.Seldetix;
using PeltaNo.Sky.Data.Serialization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{
    public partial class CallableRepository : ICallableRepository, IDisposable
    {
        /// <summary>
        /// Routes calling-engine events by name; events with any other name are ignored.
        /// </summary>
        private void SeldetixEventReceived(object sender, SeldetixEventArgs e)
        {
            if (e.Name == Seldetix.Events.ContactNotification)
            {
                dynamic rawObject = JsonConvert.DeserializeObject(e.Data);
                ContactDto contactDto = JsonConvert.DeserializeObject<ContactDto>(rawObject["details"]["contact"].ToString());
                ProcessContactNotification(this, contactDto, rawObject);
            }
            else if (e.Name == Seldetix.Events.ContactsNotification)
            {
                dynamic rawObject = JsonConvert.DeserializeObject(e.Data);
                // A batch notification carries an array under details.contacts, and each contact
                // is applied separately against the same raw payload.
                IEnumerable<ContactDto> contactsDto = JsonConvert.DeserializeObject<IEnumerable<ContactDto>>(rawObject["details"]["contacts"].ToString());
                foreach (var contactDto in contactsDto)
                {
                    ProcessContactNotification(this, contactDto, rawObject);
                }
            }
            else if (e.Name == Seldetix.Events.HistoryEntryNotification)
            {
                dynamic rawObject = JsonConvert.DeserializeObject(e.Data);
                HistoryDto historyDto = JsonConvert.DeserializeObject<HistoryDto>(rawObject["details"]["historyEntry"].ToString());

                // The serializer reads the current user's PresenceOnlyOnFavorites setting on each
                // event, so a change to that setting affects later history entries.
                var recentSerializer = new RecentSerializer(cloudService.CurrentUser.PresenceOnlyOnFavorites);
                Recent recent = recentSerializer.DeserializeToRecent(historyDto);

                // This runs before the type check, so deleted entries also get a callable
                // attached.
                SetCallableIfNone(recent);

                // Only "created", "updated" and "deleted" are handled; any other type converts the
                // entry but leaves the recents unchanged.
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
    }
}
