/*
 * These handlers keep three in-memory lists, contacts, meetings and recents, in step with incoming
 * changes, and publish a domain event after each change. AddCallable and UpdateCallable hand off
 * to each other by CallableId, so either one works for an item whether or not it is already known.
 * Each change to a contact or meeting is pushed into the recents with a matching SipId. Recents
 * are grouped per party: AddRecent folds an earlier entry for the same contact into the new one
 * and puts the new one first. List writes happen under lockObject, while the lookups before them
 * and the event publishing run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;

namespace PeltaNo.Sky.Data
{
    public partial class CallableRepository : ICallableRepository, IDisposable
    {
		#region Handlers

        /// <summary>
        /// A callable already known by id is updated instead, so a repeated sync adds no duplicate.
        /// </summary>
        private void AddCallable(Callable callable)
        {
            // Anything that is not a Contact is cast to Meeting below, so any other Callable
            // subtype would throw InvalidCastException there.
            var contact = callable as Contact;
            if (contact != null)
            {
                // A known CallableId is routed to UpdateCallable, which replaces the entry and
                // refreshes recents; the early return skips the Added event and the recent-linking
                // loop.
                if (this.contacts.Any(x => x.CallableId == contact.CallableId))
                {
                    UpdateCallable(callable);
                    return;
                }
				lock (this.lockObject)
				{
					this.contacts.Add(contact);
				}
				this.domainEventManager.Publish(DomainEventType.ContactChanged, new ContactChangedEventArgs(ChangeType.Added, contact));
            }
            else
            {
                var meeting = (Meeting)callable;
                if (this.meetings.Any(x => x.CallableId == meeting.CallableId))
                {
                    UpdateCallable(callable);
                    return;
                }
				lock (this.lockObject)
				{
					this.meetings.Add(meeting);
				}
				this.domainEventManager.Publish(DomainEventType.MeetingChanged, new MeetingChangedEventArgs(ChangeType.Added, meeting));
            }

            // Recents of this party that had no callable get the new one.
            foreach (var recent in this.recents.Where(x => x.InnerCallable == null && x.SipId != null && x.SipId == callable.SipId))
            {
                // Recents that already hold a callable are left alone here, and a recent with a
                // null SipId never matches.
                recent.ReplaceCallable(callable);
                this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Updated, recent));
            }
        }

        /// <summary>
        /// Attaches the known contact or meeting with the recent's SIP id, when the entry brought none.
        /// </summary>
        private void SetCallableIfNone(Recent recent)
        {
            // Nothing to do when the recent already carries a callable or has no SIP id to look up
            // by.
            if (recent.InnerCallable != null || recent.SipId == null)
            {
                return;
            }

            // Contacts are searched first, so a contact wins over a meeting with the same SIP id;
            // when neither matches, the recent stays without a callable.
            Callable callable = this.contacts.FirstOrDefault(x => x.SipId == recent.SipId)
                                ?? (Callable)this.meetings.FirstOrDefault(x => x.SipId == recent.SipId);
            if (callable != null)
            {
                recent.ReplaceCallable(callable);
            }
        }

        private void UpdateCallable(Callable callable)
        {
            var contact = callable as Contact;
            if (contact != null)
            {
                // SingleOrDefault throws if more than one contact has this CallableId.
                var existingContact = this.contacts.SingleOrDefault(x => x.CallableId == contact.CallableId);
                if (existingContact != null)
                {
                    // The index lets the new object take the old one's position, so list order is
                    // kept.
                    var index = this.contacts.IndexOf(existingContact);
					lock (this.lockObject)
					{
						this.contacts[index] = contact;
					}
					this.domainEventManager.Publish(DomainEventType.ContactChanged, new ContactChangedEventArgs(ChangeType.Updated, contact));
                    // Unlike the loop in AddCallable, UpdateRecents relinks every recent with this
                    // SipId, including ones already holding a callable.
                    UpdateRecents(contact);
                }
                else
                {
                    // An unknown id becomes an add; AddCallable's own check then finds nothing, so
                    // the two methods do not bounce back and forth.
                    AddCallable(callable);
                }
            }
            else
            {
                var meeting = (Meeting)callable;
                var existingMeeting = this.meetings.SingleOrDefault(x => x.CallableId == meeting.CallableId);
                if (existingMeeting != null)
                {
                    int index = this.meetings.IndexOf(existingMeeting);
					lock (this.lockObject)
					{
						this.meetings[index] = meeting;
					}
					this.domainEventManager.Publish(DomainEventType.MeetingChanged, new MeetingChangedEventArgs(ChangeType.Updated, meeting));
                    UpdateRecents(meeting);
                }
                else
                {
                    AddCallable(callable);
                }
            }
        }

        private void DeleteCallable(Callable callable)
        {
            var contact = callable as Contact;
            if (contact != null)
            {
                // Lookup is by CallableId only, and the stored contact, not the passed one, is
                // removed and sent with the event.
                var existingContact = this.contacts.SingleOrDefault(x => x.CallableId == callable.CallableId);
                if (existingContact != null)
                {
					lock (this.lockObject)
					{
						this.contacts.Remove(existingContact);
					}
					this.domainEventManager.Publish(DomainEventType.ContactChanged, new ContactChangedEventArgs(ChangeType.Deleted, existingContact));
                    // Recents linked to a callable with this contact's SipId are unlinked but stay
                    // in the list.
                    var recentsToRemove = this.recents.Where(x => x.InnerCallable != null && x.SipId == contact.SipId);
                    foreach (var item in recentsToRemove)
                    {
                        item.RemoveCallable();

                        this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Updated, item));
                    }
                }
            }
            else
            {
                var meeting = (Meeting)callable;
                var existingMeeting = this.meetings.SingleOrDefault(x => x.CallableId == meeting.CallableId);
                // In this branch no recent is unlinked or changed.
                if (existingMeeting != null)
                {
					lock (this.lockObject)
					{
						this.meetings.Remove(existingMeeting);
					}
					this.domainEventManager.Publish(DomainEventType.MeetingChanged, new MeetingChangedEventArgs(ChangeType.Deleted, existingMeeting));
                }
            }
        }

        private void AddRecent(Recent recent)
        {
            // IsSameContact decides the grouping; since new entries go to the front, the first
            // match is the most recently inserted.
            var prevRecent = this.recents.FirstOrDefault(x => recent.IsSameContact(x));
            if (prevRecent != null)
            {
                // Example: if A holds [B] and C arrives for the same party, C ends with [A, B],
                // A's list is cleared and A is removed, leaving one entry per party.
                recent.OlderRecents.Add(prevRecent);
                recent.OlderRecents.AddRange(prevRecent.OlderRecents);
                prevRecent.OlderRecents.Clear();
				lock (this.lockObject)
				{
					this.recents.Remove(prevRecent);
				}
				this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Deleted, prevRecent));
            }
			lock (this.lockObject)
			{
				this.recents.Insert(0, recent);
			}
			this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Added, recent));
			// A plain string comparison with "missed"; other call types raise only the Added
			// event.
			if (recent.CallType == "missed")
			{
				this.domainEventManager.Publish(DomainEventType.MissedCall, recent);
			}
		}

        internal void UpdateRecent(Recent recent)
        {
            var existingRecent = this.recents.SingleOrDefault(x => x.RecentId == recent.RecentId);
            if (existingRecent != null)
            {
                var index = this.recents.IndexOf(existingRecent);
                // The old entry's history is appended after whatever the new one already holds and
                // then cleared, so only the new entry keeps it.
                recent.OlderRecents.AddRange(existingRecent.OlderRecents);
                existingRecent.OlderRecents.Clear();
				lock (this.lockObject)
				{
					this.recents[index] = recent;
				}
				this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Updated, recent));
            }
            else
            {
                // An unknown RecentId falls back to AddRecent, which may still merge with an entry
                // for the same contact.
                AddRecent(recent);
            }
        }

        private void DeleteRecent(Recent recent)
        {
            var existingRecent = this.recents.SingleOrDefault(x => x.RecentId == recent.RecentId);
            if (existingRecent != null)
            {
				lock (this.lockObject)
				{
					this.recents.Remove(existingRecent);
				}
				this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Deleted, existingRecent));
                // The deleted entry's folded history goes away with it and is not passed on to
                // another recent.
                existingRecent.OlderRecents.Clear();
            }
        }

        private void UpdateRecents(Callable callable)
        {
            // Matches on SipId alone, whether or not the recent already had a callable.
            foreach (var recent in this.recents.Where(x => x.SipId == callable.SipId))
            {
                recent.ReplaceCallable(callable);
                this.domainEventManager.Publish(DomainEventType.RecentChanged, new RecentChangedEventArgs(ChangeType.Updated, recent));
            }
        }

		#endregion
    }
}
