namespace PeltaNo.Sky.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Timers;

    using PeltaNo.Sky.Data.JsonObjects.Chat;
    using PeltaNo.Sky.Data.Seldetix;
    using PeltaNo.Sky.Data.Serialization.Dto;
    using PeltaNo.Sky.Domain.Entities;
    using PeltaNo.Sky.Domain.Services;
    using PeltaNo.Sky.Domain.ValueTypes;

    using Newtonsoft.Json;
    using NLog;

    /// <summary>
    /// Chat layer between the cloud service and the domain event bus. It turns outgoing chat calls
    /// into cloud commands, and turns cloud events into domain events. It keeps two caches: senders
    /// matched as contacts (_groupContacts) and unknown senders held as temporary contacts
    /// (_nonGroupContacts). Both caches are emptied on a sync reset and on logout.
    /// </summary>
    public class ChatService : IChatService, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetLogger("ChatService");

        private readonly ICallableRepository _callableRepository;
        private readonly IDomainEventManager _domainEventManager;
        private readonly ITextResolverService _textResolver;
        private readonly List<Contact> _groupContacts = new List<Contact>();
        private readonly List<Contact> _nonGroupContacts = new List<Contact>();
        private CloudService _cloudService;

        private int _nextMessageId;
        private bool _chatEnabled;

        public ChatService(CloudService cloudService, ICallableRepository callableRepository, IDomainEventManager domainEventManager, ITextResolverService textResolver)
        {
            if (cloudService == null)
            {
                throw new ArgumentNullException("cloudService");
            }

            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }

            if (domainEventManager == null)
            {
                throw new ArgumentNullException("domainEventManager");
            }

            if (textResolver == null)
            {
                throw new ArgumentNullException("textResolver");
            }

            _cloudService = cloudService;
            _callableRepository = callableRepository;
            _domainEventManager = domainEventManager;
            _textResolver = textResolver;

            domainEventManager.EventPublished += DomainEventReceived;

            cloudService.EventReceived += OnSeldetixEventReceived;
            cloudService.ResponseReceived += OnResponseReceived;
        }

        public void Dispose()
        {
            _domainEventManager.EventPublished -= DomainEventReceived;

            // A second Dispose returns here, because _cloudService is already null. Removing the
            // domain handler again has no effect.
            if (_cloudService == null)
            {
                return;
            }

            _cloudService.EventReceived -= OnSeldetixEventReceived;
            _cloudService.ResponseReceived -= OnResponseReceived;
            _cloudService = null;
        }

        public OutboundChatMessage Send(Callable receiver, string text)
        {
            var chatMessage = new OutboundChatMessage(GetNextId(), text);

            var uri = GetUriFromCallable(receiver);
            // Messages to oneself are sent as "contact:self" and get no Recipient.
            if (uri != "contact:self")
            {
                chatMessage.Recipient = receiver;
            }

            // Encryption happens after chatMessage is built, so the published message keeps the
            // plain text and only the wire copy is encrypted.
            text = Encrypt(text);
            var command = new Command("sendInstantMsg");
            command.AddParameter("destinationUri", uri);
            command.AddParameter("message", text);
            _cloudService.SendCommand(command);
            // The event is published right after SendCommand, without waiting for any server
            // acknowledgement.
            _domainEventManager.Publish(DomainEventType.ChatMessageSent, chatMessage);

            return chatMessage;
        }
        
        public void JoinConversation(Callable callable)
        {
            var id = GetUriFromCallable(callable);

            var command = new Command("joinConversation");
            command.AddParameter("id", id);
            _cloudService.SendCommand(command);
        }

        public void LeaveConversation(Callable callable)
        {
            var id = GetUriFromCallable(callable);

            var command = new Command("leaveConversation");
            command.AddParameter("id", id);
            _cloudService.SendCommand(command);
        }

        public void RetrieveHistoryMessages(Callable callable, int limit)
        {
            // Always uses the "contact:" form with CallableId, unlike GetUriFromCallable. A
            // callable with an empty CallableId yields "contact:".
            var id = string.Format("contact:{0}", callable.CallableId);

            RetrieveHistoryMessages(id, limit);
        }

        public void GetConversationParticipants(Callable callable)
        {
            var id = GetUriFromCallable(callable);

            var command = new Command("getConversationParticipants");
            command.AddParameter("id", id);
            _cloudService.SendCommand(command);
        }

        private void OnResponseReceived(object sender, SeldetixResponseArgs e)
        {
            switch (e.Name)
            {
                case "getConversation":
                    OnGetConversationResponse(e.Data);
                    break;
            }
        }

        public void OnGetConversationResponse(string json)
        {
            var response = JsonConvert.DeserializeObject<GetConversationResponse>(json);

            // Only NoMoreMessages produces an event. The listed errors are ignored, and any other
            // value throws.
            switch (response.Result.Error)
            {
                case GetConversationError.NoMoreMessages:
                    PublishChatNoMoreMessages(response.Result.Id);
                    break;

                case GetConversationError.LoginInProgress:
                case GetConversationError.SyncInProgress:
                case GetConversationError.CommandInProgress:
                case GetConversationError.MissingParameter:
                case GetConversationError.WrongParameter:
                case GetConversationError.JoinFirst:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        /// <summary>
        /// Retrieve the latest history messages.
        /// This function will get the message and pass it on to the onGetConversation function.
        /// </summary>
        /// <param name="id">The destination identification.</param>
        /// <param name="limit">The maximum number of messages to retrieve. 0 means no limit.</param>
        private void RetrieveHistoryMessages(string id, int limit)
        {
            var command = new Command("getConversation");
            command.AddParameter("id", id);
            command.AddParameter("limit", limit);
            _cloudService.SendCommand(command);
        }

        /// <summary>
        /// Returns an uri for a callable
        /// </summary>
        /// <param name="receiver">A Callable</param>
        /// <returns>The callable uri </returns>
        private static string GetUriFromCallable(Callable receiver)
        {
            string uri;

            // A null receiver means the local user.
            if (receiver != null)
            {
                // IS GROUP CONTACT
                if (receiver is Contact && (receiver as Contact).IsGroupContact)
                {
                    uri = string.Format("contact:{0}", receiver.CallableId);
                }

                // CONTACT TERMINAL OR MEETING
                else if (!string.IsNullOrWhiteSpace(receiver.CallableId))
                {
                    uri = string.Format("contact:{0}", receiver.CallableId);
                }

                // NON CONTACT TERMINAL
                else
                {
                    // Used when there is no CallableId, so the dial string is the only address
                    // left.
                    uri = string.Format("sip:{0}", receiver.DialString);
                }
            }
            else
            {
                // LOCAL USER
                uri = "contact:self";
            }

            return uri;
        }

        public void OnSeldetixEventReceived(object sender, SeldetixEventArgs e)
        {
            // chat is disabled, should not be possible to get chat messages
            if (!_cloudService.CurrentUser.EnableInstantMessaging)
            {
                return;
            }

            if (e.Name == Events.SyncConversationsNotification)
            {
                ProcessOnSyncConversationNotification(e);
                return;
            }

            if (e.Name == Events.OnInstantMessageReceived)
            {
                ProcessOnInstantMessageReceived(e);
                return;
            }

            if (e.Name == Events.GetConversationNotification)
            {
                ProcessConversationNotificationReceived(e);
                return;
            }

            // this is a response to "joinConversation"
            if (e.Name == Events.GetConversationParticipantsNotification)
            {
                // ParseConversationNotification can return a null Conversation and null entries in
                // Participants. Subscribers must allow for both.
                var conversationParticipants = ParseConversationNotification(e.Data);
                _domainEventManager.Publish(DomainEventType.ConversationParticipants, conversationParticipants);
                return;
            }

            if (e.Name == Events.MeetingConversationNotification)
            {
                // Participants have joined (authenticated) or left
                var result = ParseConversationNotification(e.Data);

                dynamic eventData = JsonConvert.DeserializeObject<dynamic>(e.Data);
                // Any type other than "joined" is treated as a removal.
                string type = eventData.details.type; //// ["joined" "left"]
                var change = new ConversationParticipantChange
                {
                    Conversation = result.Conversation,
                    AffectedContacts = result.Participants,
                    ChangeType = type == "joined" 
                                    ? ChangeType.Added 
                                    : ChangeType.Deleted
                };

                _domainEventManager.Publish(DomainEventType.ConversationParticipantsChanged, change);
                return;
            }

            if (e.Name == Events.LeaveConversationNotification)
            {
                dynamic eventData = JsonConvert.DeserializeObject<dynamic>(e.Data);
                string id = eventData.details.id.Value;

                var callable = GetCallable(id);
                _domainEventManager.Publish(DomainEventType.LeaveConversation, callable);
            }
        }

        public void ProcessOnSyncConversationNotification(SeldetixEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (e.Name != Events.SyncConversationsNotification)
            {
                throw new InvalidOperationException();
            }

            var data = JsonConvert.DeserializeObject<SyncConversationsNotification>(e.Data);
            switch (data.Details.Type)
            {
                // Clears both caches and announces the reset before asking for a full resync.
                // Subscribers therefore drop old state before new conversations arrive.
                case SyncConversationsNotification.SyncConversationsNotificationType.Reset:
                {
                    _groupContacts.Clear();
                    _nonGroupContacts.Clear();
                    _domainEventManager.Publish(DomainEventType.ClearAllChatMessages);

                    var command = new Command("syncConversations");
                    _cloudService.SendCommand(command);
                    break;
                }

                case SyncConversationsNotification.SyncConversationsNotificationType.Created:
                {
                    // Chat is turned on by the first Created sync. EnableChat publishes
                    // ChatEnabled only on the false-to-true change.
                    EnableChat();

                    foreach (var conversation in data.Details.Conversations)
                    {
                        // request chat history
                        RetrieveHistoryMessages(conversation.Id, 10);
                    }

                    break;
                }

                case SyncConversationsNotification.SyncConversationsNotificationType.Init:
                {
                    break;
                }

                case SyncConversationsNotification.SyncConversationsNotificationType.Deleted:
                {
                    foreach (var conversation in data.Details.Conversations)
                    {
                        var callable = GetCallable(conversation.Id);
                        if (callable == null)
                        {
                            _logger.Warn(string.Format("Could not match incoming SyncConversationsNotification.deleted with a callable, id='{0}'", conversation.Id));
                            continue;
                        }

                        _domainEventManager.Publish(DomainEventType.LeaveConversation, callable);
                    }

                    break;
                }

                // Any unknown sync type throws, and the throw reaches the cloud service's event
                // dispatch.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ProcessConversationNotificationReceived(SeldetixEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (e.Name != Events.GetConversationNotification)
            {
                throw new InvalidOperationException();
            }

            var json = JsonConvert.DeserializeObject<dynamic>(e.Data);
            MessagesDto messages = JsonConvert.DeserializeObject<MessagesDto>(json.details.ToString());
            if (messages.messages != null)
            {
                // Sorted by timestamp so subscribers get history oldest first, whatever order the
                // server used.
                var orderedMessages = messages.messages.OrderBy(m => m.Timestamp);
                foreach (var message in orderedMessages)
                {
                    PublishInstantMessage(message, true);
                }
            }

            // Checked even when messages were delivered, so a final page can both show messages
            // and mark the end of history.
            if (messages.error == "NoMoreMessages")
            {
                PublishChatNoMoreMessages(messages.id);
            }
        }

        private void PublishChatNoMoreMessages(string id)
        {
            // The domain event carries the bare id. "contact:42" becomes "42".
            var conversationId = id.Replace("contact:", string.Empty);
            _domainEventManager.Publish(DomainEventType.ChatNoMoreMessages, conversationId);
        }

        public void ProcessOnInstantMessageReceived(SeldetixEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (e.Name != Events.OnInstantMessageReceived)
            {
                throw new InvalidOperationException();
            }

            var data = JsonConvert.DeserializeObject<OnInstantMsgReceived>(e.Data);
            if (data.Details.Messages != null)
            {
                // Same ordering rule as for history: live batches are published oldest first.
                var orderedMessages = data.Details.Messages.OrderBy(m => m.Timestamp);
                foreach (var message in orderedMessages)
                {
                    // publish a message
                    PublishInstantMessage(message);
                }
            }
        }

        /// <summary>
        /// Routing rules. A "contact:self" source means a message this user sent, so the recipient
        /// comes from the destination URI. Another "contact:" source that resolves becomes an
        /// inbound message. A non-contact source carrying the server's not-available text becomes a
        /// failed message when its sender resolves. Anything still unresolved is shown as coming
        /// from a temporary contact.
        /// </summary>
        private void PublishInstantMessage(Message message, bool isHistory = false)
        {
            var decryptedMessage = Decrypt(message.Content);

            Callable callable = null;

            var uri = message.SourceUri;
            if (uri.StartsWith("contact:"))
            {
                if (uri == "contact:self")
                {
                    // outbound chat message (Sent)
                    var outboundMessage = new OutboundChatMessage(GetNextId(), decryptedMessage, message.Timestamp)
                    {
                        IsHistory = isHistory
                    };

                    var destinationUri = message.DestinationUri;
                    callable = GetCallable(destinationUri);
                    if (callable == null)
                    {
                        // Sent messages whose destination no longer resolves are logged and
                        // dropped. They never fall through to the temporary-contact path.
                        _logger.Warn("Could not match incoming 'sent' chat message with a callable, destinationUri='{0}'", destinationUri);
                        return;
                    }

                    outboundMessage.Recipient = callable;
                    _domainEventManager.Publish(DomainEventType.ChatMessageSent, outboundMessage);
                    return;
                }

                callable = GetCallable(uri);
                if (callable != null)
                {
                    // inbound chat message (Received)
                    var inboundMessage = new InboundChatMessage(GetNextId(), decryptedMessage, uri, message.Timestamp)
                    {
                        IsHistory = isHistory,
                        Sender = callable,
                        Recipient = GetRecipient(message)
                    };

                    // A message is dropped without an event if its destination URI cannot be
                    // resolved. GetRecipient logs a warning in that case.
                    if (inboundMessage.Recipient != null
                        && inboundMessage.Sender != null)
                    {
                        _domainEventManager.Publish(DomainEventType.ChatMessageReceived, inboundMessage);
                    }

                    // NOTE: This is a temporary fix. 
                    // When we have logged in as another user it is possible that we have joined a groupcontact in that environment, but we don't unsubscribe from these presences, therefor we get that users chat history.
                    // This means that someone who we have never seen before in the buddy list will send us a chat message. We have previously received a presence event for that group contact and therefor that group contact will be in our buddy list even though we are in another environment.
                    // This exception disappears by itself if we log out again or join the buddy list when we are logged into the first used environment again
                    if (callable is Contact && !_groupContacts.Contains(callable))
                    {
                        _groupContacts.Add(callable as Contact);
                    }
                }
            }
            else if (decryptedMessage == "-x-serverMessage-messageNotSent-userNotAvailableForChat")
            {
                callable = GetCallable(uri);
                if (callable != null)
                {
                    var failedMessage = new FailedChatMessage(GetNextId(), _textResolver.Get("ChatMessageNotSent"), uri)
                    {
                        Sender = callable,
                        Recipient = GetRecipient(message)
                    };

                    _domainEventManager.Publish(DomainEventType.ChatMessageNotSent, failedMessage);
                }
            }

            // Covers an unresolved "contact:" source as well as an unresolved "sip:" source. For
            // "contact:7" the "sip:" replace changes nothing, so the temporary contact's SIP id is
            // "contact:7".
            if (callable == null)
            {
                var sipId = uri.Replace("sip:", string.Empty);
                var inboundMessage = new InboundChatMessage(GetNextId(), decryptedMessage, uri, message.Timestamp)
                {
                    IsHistory = isHistory
                };

                // Reuses a temporary contact already made for this SIP id, so repeated messages
                // from one unknown sender share one contact.
                var contact = _nonGroupContacts.FirstOrDefault(x => x.SipId == sipId);
                if (contact == null)
                {
                    // NOTE: we use the source URI to create the nickname because e.SourceDisplayName might be null and that would cause the displayed text in the chat to be empty
                    string nickName = null;
                    if (message.SourceDisplayName != null)
                    {
                        nickName = message.SourceDisplayName;
                    }
                    else
                    {
                        nickName = sipId;
                    }

                    // Adds the new contact to _nonGroupContacts. A later ContactChanged Added
                    // event for the same SIP id converts it into a group contact.
                    contact = CreateNonGroupContact(nickName, sipId);
                }

                inboundMessage.Sender = contact;
                inboundMessage.Recipient = GetRecipient(message);

                if (inboundMessage.Recipient != null
                    && inboundMessage.Sender != null)
                {
                    _domainEventManager.Publish(DomainEventType.ChatMessageReceived, inboundMessage);
                }
            }

            if (callable == null)
            {
                _logger.Warn("Could not match incoming chat message with a callable, sourceUri='{0}'", uri);
            }
        }

        private PeltaNo.Sky.Domain.ValueTypes.ConversationParticipants ParseConversationNotification(string jsonData)
        {
            dynamic eventData = JsonConvert.DeserializeObject<dynamic>(jsonData);

            string id = eventData.details.id;
            // Null when the id resolves to a contact instead of a meeting.
            var conversation = GetCallable(id) as Meeting;

            var participants = eventData.details.participants;
            var contacts = new List<Contact>();
            foreach (var uri in participants)
            {
                string sUri = (string)uri;
                var contact = GetCallable(sUri) as Contact;
                // Unresolved participants and non-contact callables are added as null, so the list
                // length matches the server's participant count.
                contacts.Add(contact);
            }

            return new PeltaNo.Sky.Domain.ValueTypes.ConversationParticipants
            {
                Conversation = conversation,
                Participants = contacts
            };
        }

        private Callable GetRecipient(Message message)
        {
            var destinationUri = message.DestinationUri;
            var recipient = GetCallable(destinationUri);

            if (recipient == null)
            {
                _logger.Warn(string.Format("Could not find a valid recipient in chat message, destinationUri={0}", destinationUri));
            }

            return recipient;
        }

        private void DisableChat()
        {
            if (_chatEnabled)
            {
                _chatEnabled = false;
                _domainEventManager.Publish(DomainEventType.ChatDisabled);
            }
        }

        private void EnableChat()
        {
            if (!_chatEnabled)
            {
                _chatEnabled = true;
                _domainEventManager.Publish(DomainEventType.ChatEnabled);
            }
        }

        private void DomainEventReceived(object sender, DomainEventArgs e)
        {
            if (e.Type == DomainEventType.AuthenticationStateChanged)
            {
                // Any state other than Authenticated turns chat off. ChatDisabled is published
                // only on the true-to-false change.
                var state = (AuthenticationState)e.Data;
                if (state != AuthenticationState.Authenticated)
                {
                    DisableChat();
                }

                switch (state)
                {
                    // Only Offline clears the caches. Other non-authenticated states keep them.
                    case AuthenticationState.Offline:
                        _groupContacts.Clear();
                        _nonGroupContacts.Clear();
                        _domainEventManager.Publish(DomainEventType.ClearAllChatMessages);
                        break;
                }
            }
            else if (e.Type == DomainEventType.ContactChanged)
            {
                // no need to do any check in case we don't already have any contacts in our lists
                if (_groupContacts.Count == 0 && _nonGroupContacts.Count == 0)
                {
                    return;
                }

                var args = (ContactChangedEventArgs)e.Data;
                var groupContact = args.Contact;

                if (args.ChangeType == ChangeType.Added)
                {
                    // Check if the added contact is in our list of nonGroupContacts, in that case remove it and add it to the list of groupContacts
                    var nonGroupContact = _nonGroupContacts.FirstOrDefault(x => x.SipId == groupContact.SipId);
                    if (nonGroupContact != null)
                    {
                        _nonGroupContacts.Remove(nonGroupContact);
                        _groupContacts.Add(groupContact);

                        var conversion = new NonGroupContactConversion
                        {
                            NonGroupContact = nonGroupContact,
                            GroupContact = groupContact
                        };

                        _domainEventManager.Publish(DomainEventType.NonGroupContactConverted, conversion);
                    }
                }
                else if (args.ChangeType == ChangeType.Updated)
                {
                    // Check if the updated contact is in our list of groupContacts, in that case replace it with the updated one
                    // We have to get the item from the list to remove it because the item in the list is not the same object as the updated contact
                    var contactInList = _groupContacts.FirstOrDefault(x => x.CallableId == groupContact.CallableId);
                    if (contactInList != null)
                    {
                        _groupContacts.Remove(contactInList);
                        _groupContacts.Add(groupContact);
                    }
                }
                else if (args.ChangeType == ChangeType.Deleted)
                {
                    // Check if the removed contact is in our list of groupContacts, in that case remove it and add it to the list of nonGroupContacts
                    if (_groupContacts.Contains(groupContact))
                    {
                        _groupContacts.Remove(groupContact);
                        // The SIP id is used as both name and SIP id, because the removed
                        // contact's display name is not carried over.
                        var nonGroupContact = CreateNonGroupContact(groupContact.SipId, groupContact.SipId);

                        var conversion = new NonGroupContactConversion
                        {
                            NonGroupContact = nonGroupContact,
                            GroupContact = groupContact
                        };

                        _domainEventManager.Publish(DomainEventType.NonGroupContactUnConverted, conversion);
                    }
                }
            }
        }

        private Contact CreateNonGroupContact(string name, string sipId)
        {
            // A fresh GUID as id keeps temporary contacts from matching any repository CallableId.
            var contact = new Contact(Guid.NewGuid().ToString(), name, sipId);
            contact.InGroup = false;
            contact.DialString = sipId;
            contact.SupportsInstantMsg = true;
            contact.Availability = Availability.Unknown;

            _nonGroupContacts.Add(contact);

            return contact;
        }

        private int GetNextId()
        {
            // Thread-safe. The first id handed out is 1, and ids are unique only within this
            // instance.
            return Interlocked.Increment(ref _nextMessageId);
        }

        private string Encrypt(string text)
        {
            // Reads the user's encryption setting on each call, so a change takes effect on the
            // next message.
            return _cloudService.CurrentUser.UseInstantMessageEncryption ? _cloudService.Encrypt(text) : text;
        }

        private string Decrypt(string text)
        {
            // History is decrypted with the current setting, not with the setting in force when
            // each message was sent.
            return _cloudService.CurrentUser.UseInstantMessageEncryption ? _cloudService.Decrypt(text) : text;
        }

        /// <summary>
        /// Returns the contact or meeting that matches the given URI.
        /// </summary>
        /// <param name="uri">The URI. This can be in many forms. For example: contact:1, sip:+47fd7a89as87dsa or contact:self for self</param>
        /// <example>@"ins://contact:1/meetingChat/contact:1@127.0.0.1"</example>
        /// <returns>The callable with the contact ID</returns>
        private Callable GetCallable(string uri)
        {
            string sipId = string.Empty;

            if (uri == null)
            {
                return null;
            }

            if (uri.StartsWith("contact:"))
            {
                if (uri == "contact:self")
                {
                    return _callableRepository.Self;
                }

                // Replace with null removes every "contact:" occurrence. "contact:12" becomes
                // "12".
                var callableId = uri.Replace("contact:", null);

                // The repository lock is held across both searches, so contacts and meetings are
                // read as one consistent view.
                lock (_callableRepository.SyncRoot)
                {
                    // NOTE: We use FirstOrDefault(x => x.Id) instead of First(x => x.Id) because in the rare case that a user is
                    // currently being removed and a message is received from that user nothing bad will happen, we will just handle it like
                    // a message received from a unknown callable.
                    var contact = _callableRepository.GetContacts().FirstOrDefault(x => x.CallableId == callableId);
                    return contact ?? (Callable)_callableRepository.GetMeetings().FirstOrDefault(x => x.CallableId == callableId);
                }
            }

            if (uri.StartsWith("sip:"))
            {
                // The full URI is compared against Self before the prefix is stripped. Contacts
                // are searched only after that.
                if (uri == _callableRepository.Self.CompleteSipUri)
                {
                    return _callableRepository.Self;
                }

                sipId = uri.Replace("sip:", string.Empty);

                lock (_callableRepository.SyncRoot)
                {
                    // NOTE: We use FirstOrDefault(x => x.Id) instead of First(x => x.Id) because in the rare case that a user is
                    // currently being removed and a message is received from that user nothing bad will happen, we will just handle it like
                    // a message received from a unknown callable.
                    var contact = _callableRepository.GetContacts().FirstOrDefault(x => x.SipId == sipId);
                    return contact ?? (Callable)_callableRepository.GetMeetings().FirstOrDefault(x => x.SipId == sipId);
                }
            }

            // example of an uri that should get here instead of the first if:
            // @"ins://contact:1/meetingChat/contact:1@127.0.0.1"
            var uriIndex = uri.IndexOf("sip:", StringComparison.Ordinal);
            if (uriIndex != -1)
            {
                // example: "ins://contact:1/meetingChat/sip:1@127.0.0.1";
                var justSip = uri.Substring(uriIndex, uri.Length - uriIndex);

                sipId = justSip.Replace("sip:", string.Empty);
            }

            // Reached for URIs that start with neither "contact:" nor "sip:". Contacts are
            // searched before meetings, so a contact wins when both share the SIP id.
            lock (_callableRepository.SyncRoot)
            {
                // NOTE: We use FirstOrDefault(x => x.Id) instead of First(x => x.Id) because in the rare case that a user is
                // currently being removed and a message is received from that user nothing bad will happen, we will just handle it like
                // a message received from a unknown callable.
                var contact = _callableRepository.GetContacts().FirstOrDefault(x => x.SipId == sipId);
                return contact ?? (Callable)_callableRepository.GetMeetings().FirstOrDefault(x => x.SipId == sipId);
            }
        }
    }
}
