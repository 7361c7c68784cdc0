/*
 * Applies a contact notification: the DTO becomes a callable, is stored as the test-call contact
 * when flagged, then is added, updated or deleted according to the notification's details type.
 */
using System;
using PeltaNo.Sky.Data.Serialization;
using PeltaNo.Sky.Data.Serialization.Dto;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Data
{
    public partial class CallableRepository : ICallableRepository, IDisposable
    {
        private void ProcessContactNotification(ContactDto dto, dynamic json)
        {
            // The current user's favorites-only presence setting is passed to the serializer, so
            // deserialization can differ per user.
            ContactSerializer serializer = new ContactSerializer(cloudService.CurrentUser.PresenceOnlyOnFavorites);
            Callable callable = serializer.DeserializeToCallable(dto);
            if (callable == null)
            {
                return;
            }
            // The engine flags the test-call entry; MakeTestCall dials it.
            if (dto.testCall)
            {
                // When the callable is not a Contact, this stores null, and the event is still
                // published.
                cloudService.TestCallContact = callable as Contact;
                this.domainEventManager.Publish(DomainEventType.TestCallEntryChanged);
            }

            // Any other type string changes nothing here, though the test-call entry above is
            // already set.
            switch ((string)json["details"]["type"].Value)
            {
                case "created":
                    AddCallable(callable);
                    break;
                case "updated":
                    UpdateCallable(callable);
                    break;
                case "deleted":
                    DeleteCallable(callable);
                    break;
            }
        }
    }
}
