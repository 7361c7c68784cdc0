using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// One conversation (a contact or a meeting): its messages in time order, its unread badge and,
    /// for a meeting, its participants. SkyMenuViewModel feeds it from the chat domain events.
    /// </summary>
    public class ChatViewModel : ViewModelBase
    {
        /// <summary>
        /// Messages asked for per history request, as many as the chat service asks for a
        /// conversation when it first syncs.
        /// </summary>
        private const int HistoryPageSize = 10;

        private readonly IChatService chatService;
        private readonly ObservableCollection<ChatMessage> messages = new ObservableCollection<ChatMessage>();
        private readonly ObservableCollection<Callable> participants = new ObservableCollection<Callable>();
        private Callable callable;
        private int badgeCount;
        private DateTime? mostRecentMessageTimeStamp;
        private bool endOfMessagesSignalDetected;
        private bool startOfConversationReached;

        public ChatViewModel(Callable callable, IChatService chatService)
        {
            if (callable == null)
            {
                throw new ArgumentNullException("callable");
            }
            if (chatService == null)
            {
                throw new ArgumentNullException("chatService");
            }

            this.callable = callable;
            this.chatService = chatService;

            RetrieveHistoryCommand = new RelayCommand(RetrieveHistory, () => !endOfMessagesSignalDetected && !startOfConversationReached);
        }

        /// <summary>
        /// Asks for older messages, e.g. when the message list is scrolled to the top.
        /// </summary>
        public RelayCommand RetrieveHistoryCommand { get; private set; }

        /// <summary>
        /// Replaced when the contact changes or is converted to or from a group contact.
        /// </summary>
        public Callable Callable
        {
            get { return callable; }
            set
            {
                if (callable == value)
                {
                    return;
                }
                callable = value;
                RaisePropertyChanged(() => Callable);
                RaisePropertyChanged(() => CanChat);
            }
        }

        public int BadgeCount
        {
            get { return badgeCount; }
            set
            {
                if (badgeCount == value)
                {
                    return;
                }
                badgeCount = value;
                RaisePropertyChanged(() => BadgeCount);
            }
        }

        /// <summary>
        /// Text typed but not sent while another chat was selected.
        /// </summary>
        public string CachedOutboundText { get; set; }

        public ObservableCollection<ChatMessage> Messages
        {
            get { return messages; }
        }

        public ObservableCollection<Callable> Participants
        {
            get { return participants; }
        }

        /// <summary>
        /// Null until a message arrives; the chat list is sorted on it, newest first.
        /// </summary>
        public DateTime? MostRecentMessageTimeStamp
        {
            get { return mostRecentMessageTimeStamp; }
            private set
            {
                if (mostRecentMessageTimeStamp == value)
                {
                    return;
                }
                mostRecentMessageTimeStamp = value;
                RaisePropertyChanged(() => MostRecentMessageTimeStamp);
            }
        }

        /// <summary>
        /// Meetings always; contacts only when they support instant messages.
        /// </summary>
        public bool CanChat
        {
            get
            {
                var contact = callable as Contact;
                return callable is Meeting || (contact != null && contact.SupportsInstantMsg);
            }
        }

        /// <summary>
        /// Set once the service has reported the end of a history; from then on no older messages
        /// are asked for.
        /// </summary>
        public bool EndOfMessagesSignalDetected
        {
            get { return endOfMessagesSignalDetected; }
            set
            {
                if (endOfMessagesSignalDetected == value)
                {
                    return;
                }
                endOfMessagesSignalDetected = value;
                RaisePropertyChanged(() => EndOfMessagesSignalDetected);
                RetrieveHistoryCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Set when this conversation has no older messages left.
        /// </summary>
        public bool StartOfConversationReached
        {
            get { return startOfConversationReached; }
            set
            {
                if (startOfConversationReached == value)
                {
                    return;
                }
                startOfConversationReached = value;
                RaisePropertyChanged(() => StartOfConversationReached);
                RetrieveHistoryCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Inserts the message in time order. A history message already held is skipped, since
        /// every history request returns the newest messages again.
        /// </summary>
        public void AddMessage(ChatMessage message)
        {
            if (message.IsHistory && messages.Any(x => x.GetType() == message.GetType() && x.Id == message.Id && x.TimeStamp == message.TimeStamp && x.Text == message.Text))
            {
                return;
            }

            int index = messages.Count;
            while (index > 0 && messages[index - 1].TimeStamp > message.TimeStamp)
            {
                index--;
            }
            messages.Insert(index, message);

            if (!mostRecentMessageTimeStamp.HasValue || message.TimeStamp > mostRecentMessageTimeStamp.Value)
            {
                MostRecentMessageTimeStamp = message.TimeStamp;
            }
        }

        public void AddParticipant(Callable participant)
        {
            if (participant == null || participants.Any(x => x == participant || (x.CallableId != null && x.CallableId == participant.CallableId)))
            {
                return;
            }
            participants.Add(participant);
        }

        public void RemoveParticipant(Contact participant)
        {
            var existing = participants.FirstOrDefault(x => x == participant || (x.CallableId != null && x.CallableId == participant.CallableId));
            if (existing != null)
            {
                participants.Remove(existing);
            }
        }

        public void ClearParticipants()
        {
            participants.Clear();
        }

        private void RetrieveHistory()
        {
            // The service has no paging: asking for more than is held returns the older ones too.
            chatService.RetrieveHistoryMessages(callable, messages.Count + HistoryPageSize);
        }
    }
}
