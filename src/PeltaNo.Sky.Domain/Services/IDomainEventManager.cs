/*
 * Publish takes a DomainEventType and optional data, null by default; EventPublished is the
 * subscription point.
 */
using System;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Domain.Services
{
    public interface IDomainEventManager
    {
        void Publish(DomainEventType type, object data = null);
        event EventHandler<DomainEventArgs> EventPublished;
    }
}
