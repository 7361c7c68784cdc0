/*
 * Wraps one Callable for display and binds the side menu's actions on it. Read-only properties
 * pass straight through to the callable. For a Recent, Target resolves to the contact or meeting
 * the call was made with, and the chat, invite, edit and ownership checks go through Target rather
 * than the recent. Commands forward to the call manager, the repository, the invitation controller
 * or the messenger, and their CanExecute rules read the same properties. Detail forms are created
 * through the view model factory and must be released through it; ShowDetails, CloseDetails and
 * Cleanup do this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Domain.Entities;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Controllers;
using PeltaNo.Sky.Presentation.Factories;
using PeltaNo.Sky.Presentation.Localization;
using PeltaNo.Sky.Presentation.Services;

namespace PeltaNo.Sky.Presentation.ViewModels
{
    /// <summary>
    /// One contact, meeting or recent in the side menu lists; the popup call menu binds its actions.
    /// SkyMenuViewModel replaces the instance when the callable changes, so it only reads the callable.
    /// </summary>
    public class CallableViewModel : ViewModelBase
    {
        private readonly Callable callable;
        private readonly ICallManager callManager;
        private readonly ICallableRepository callableRepository;
        private readonly ILogin login;
        private readonly IViewModelFactory viewModelFactory;
        private readonly IViewService viewService;
        private readonly InvitationController invitationController;
        /// <summary>
        /// This field is changed only through InConference, and it gates CallCommand.
        /// </summary>
        private bool inConference;
        private ContactDetailsViewModel contactDetailsViewModel;
        private MeetingDetailsViewModel meetingDetailsViewModel;
        /// <summary>
        /// Built on the first read of Recents and then kept, since this instance's callable never
        /// changes.
        /// </summary>
        private List<RecentViewModel> recents;

        public CallableViewModel(Callable callable, ICallManager callManager, ICallableRepository callableRepository, ILogin login, IViewModelFactory viewModelFactory, IViewService viewService, InvitationController invitationController)
        {
            if (callable == null)
            {
                throw new ArgumentNullException("callable");
            }
            if (callManager == null)
            {
                throw new ArgumentNullException("callManager");
            }
            if (callableRepository == null)
            {
                throw new ArgumentNullException("callableRepository");
            }
            if (login == null)
            {
                throw new ArgumentNullException("login");
            }
            if (viewModelFactory == null)
            {
                throw new ArgumentNullException("viewModelFactory");
            }
            if (viewService == null)
            {
                throw new ArgumentNullException("viewService");
            }
            if (invitationController == null)
            {
                throw new ArgumentNullException("invitationController");
            }

            this.callable = callable;
            this.callManager = callManager;
            this.callableRepository = callableRepository;
            this.login = login;
            this.viewModelFactory = viewModelFactory;
            this.viewService = viewService;
            this.invitationController = invitationController;

            // InitCommands runs after every field is set, because the command delegates read these
            // fields whenever CanExecute is queried.
            InitCommands();
        }

        public RelayCommand CallCommand { get; private set; }
        public RelayCommand ChatCommand { get; private set; }
        public RelayCommand AddToFavoritesCommand { get; private set; }
        public RelayCommand RemoveFromFavoritesCommand { get; private set; }
        public RelayCommand CopyCommand { get; private set; }
        public RelayCommand InviteClipboardCommand { get; private set; }
        public RelayCommand InviteEmailCommand { get; private set; }
        public RelayCommand InviteCalendarCommand { get; private set; }
        public RelayCommand EditCommand { get; private set; }
        public RelayCommand AddContactCommand { get; private set; }
        public RelayCommand DeleteCommand { get; private set; }
        public RelayCommand CancelEditCommand { get; private set; }

        private void InitCommands()
        {
            // Only CallCommand is re-queried explicitly, from the InConference setter. The other
            // commands are re-evaluated when WPF requeries commands.
            CallCommand = new RelayCommand(Call, () => !inConference);
            ChatCommand = new RelayCommand(Chat, () => CanChat);
            // A callable with a null CallableId can be neither added to nor removed from
            // favorites, whatever its Favorite flag says.
            AddToFavoritesCommand = new RelayCommand(() => callableRepository.AddToFavorites(CallableId), () => CallableId != null && !callable.Favorite);
            RemoveFromFavoritesCommand = new RelayCommand(() => callableRepository.RemoveFromFavorites(CallableId), () => CallableId != null && callable.Favorite);
            CopyCommand = new RelayCommand(Copy);
            // All three invitations go to Target. For a recent that has no contact or meeting
            // behind it, CanInvite is false and all three commands are disabled.
            InviteClipboardCommand = new RelayCommand(() => invitationController.InviteClipboard(Target, true), CanInvite);
            InviteEmailCommand = new RelayCommand(() => invitationController.InviteEmail(Target), CanInvite);
            InviteCalendarCommand = new RelayCommand(() => invitationController.InviteCalendar(Target), CanInvite);
            EditCommand = new RelayCommand(Edit, () => CanEdit);
            AddContactCommand = new RelayCommand(AddContact, CanAddContact);
            DeleteCommand = new RelayCommand(Delete, () => CanDelete);
            // Cancelling only releases the forms that are held; nothing is saved here.
            CancelEditCommand = new RelayCommand(CloseDetails);
        }

        /// <summary>
        /// Releases a details form that is still held; SkyMenuViewModel sets the property to null
        /// first when it hands the form on to a replacing instance.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            CloseDetails();
        }

        public Callable Callable
        {
            get { return callable; }
        }

        /// <summary>
        /// For a recent the callable it was made with (null for a caller that is no contact);
        /// otherwise the callable itself.
        /// </summary>
        private Callable Target
        {
            get
            {
                // Target can be null for a recent. The members below either check for null or are
                // enabled only when Target is set.
                var recent = callable as Recent;
                return recent != null ? recent.InnerCallable : callable;
            }
        }

        public string CallableId
        {
            get { return callable.CallableId; }
        }

        public string Name
        {
            get { return callable.Name; }
        }

        public string Description
        {
            get { return callable.Description; }
        }

        public string Extension
        {
            get { return callable.Extension; }
        }

        public string SipId
        {
            get { return callable.SipId; }
        }

        public CallableType Type
        {
            get { return callable.Type; }
        }

        public Availability Availability
        {
            get { return callable.Availability; }
        }

        public bool IsFavorite
        {
            get { return callable.Favorite; }
        }

        public bool IsMeeting
        {
            get { return callable.Type == CallableType.Meeting; }
        }

        public bool IsRecent
        {
            get { return callable is Recent; }
        }

        public bool IsPersonalContact
        {
            get
            {
                var contact = Target as Contact;
                return contact != null && contact.IsPersonalContact;
            }
        }

        public bool IsMeetingAndOwnedByMe
        {
            get
            {
                var meeting = Target as Meeting;
                // Ownership needs a non-empty OwnerId and a signed-in user whose ContactId equals
                // it. With no current user the result is false.
                return meeting != null && !string.IsNullOrEmpty(meeting.OwnerId) && login.CurrentUser != null && meeting.OwnerId == login.CurrentUser.ContactId;
            }
        }

        public bool IsPasscodeProtected
        {
            get
            {
                var meeting = Target as Meeting;
                return meeting != null && meeting.IsPasscodeProtected;
            }
        }

        /// <summary>
        /// Set by SkyMenuViewModel from the current conference's participants.
        /// </summary>
        public bool InConference
        {
            get { return inConference; }
            set
            {
                // Returning early on an equal value means CallCommand is re-queried only on a real
                // change.
                if (inConference == value)
                {
                    return;
                }
                inConference = value;
                RaisePropertyChanged(() => InConference);
                CallCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Same rule as the chat search: contacts that support instant messages and meetings
        /// without a passcode.
        /// </summary>
        public bool CanChat
        {
            get
            {
                var contact = Target as Contact;
                if (contact != null)
                {
                    // A contact answers by its own flag alone. Any target that is neither a
                    // contact nor a meeting, including null, cannot chat.
                    return contact.SupportsInstantMsg;
                }
                return Target is Meeting && !IsPasscodeProtected;
            }
        }

        /// <summary>
        /// Personal contacts, and meetings the user owns when meetings may be edited; recents are
        /// not edited.
        /// </summary>
        public bool CanEdit
        {
            // Example: a recent of a personal contact has IsRecent true, so CanEdit is false even
            // though IsPersonalContact is true. An owned meeting also needs CanEditMeetings from
            // the repository.
            get { return !IsRecent && (IsPersonalContact || (IsMeetingAndOwnedByMe && callableRepository.CanEditMeetings)); }
        }

        public bool CanDelete
        {
            // Every recent can be deleted, because Delete removes the recent entry by its RecentId
            // and not the contact or meeting behind it.
            get { return IsRecent || CanEdit; }
        }

        /// <summary>
        /// For a recent: this call and the older calls grouped under it.
        /// </summary>
        public IEnumerable<RecentViewModel> Recents
        {
            get
            {
                var recent = callable as Recent;
                if (recent == null)
                {
                    return Enumerable.Empty<RecentViewModel>();
                }
                // This recent comes first, followed by its OlderRecents in their given order.
                // Example: a recent with two older calls gives three RecentViewModels.
                return recents ?? (recents = new[] { recent }.Concat(recent.OlderRecents).Select(x => new RecentViewModel(x)).ToList());
            }
        }

        /// <summary>
        /// Not released on assignment: SkyMenuViewModel moves the form between instances and
        /// releases the old one itself.
        /// </summary>
        public ContactDetailsViewModel ContactDetailsViewModel
        {
            get { return contactDetailsViewModel; }
            set
            {
                if (contactDetailsViewModel == value)
                {
                    return;
                }
                contactDetailsViewModel = value;
                RaisePropertyChanged(() => ContactDetailsViewModel);
            }
        }

        public MeetingDetailsViewModel MeetingDetailsViewModel
        {
            get { return meetingDetailsViewModel; }
            set
            {
                if (meetingDetailsViewModel == value)
                {
                    return;
                }
                // Like ContactDetailsViewModel, assigning here does not release the previous form.
                meetingDetailsViewModel = value;
                RaisePropertyChanged(() => MeetingDetailsViewModel);
            }
        }

        private void Call()
        {
            // A recent is dialled as its contact or meeting; a caller who is no contact has no dial
            // string, and its SipId is the remote party.
            var target = Target ?? callable;
            // The name shown is always the wrapped callable's DisplayName, and every call started
            // here is a video call. Example: when Target has a null DialString, the callable's
            // SipId is dialled.
            callManager.MakeCall(CallType.Video, callable.DisplayName, target.DialString ?? callable.SipId);
        }

        private void Chat()
        {
            // SkyMenuViewModel joins the conversation and selects the chat.
            Messenger.Default.Send(new NotificationMessage<Callable>(Target, "StartChatRequested"));
        }

        private bool CanInvite()
        {
            return Target != null && Target.CanInvite;
        }

        private void Copy()
        {
            try
            {
                // The first non-null of SipId, Extension and DisplayName is copied. Any exception,
                // for example when another process holds the clipboard, is shown as an error
                // instead of escaping.
                Clipboard.SetData(DataFormats.UnicodeText, callable.SipId ?? callable.Extension ?? callable.DisplayName);
            }
            catch (Exception)
            {
                viewService.Error(this, TextResolver.Get("ClipboardError"));
            }
        }

        private void Edit()
        {
            if (IsMeeting)
            {
                // CanEdit excludes recents, so Target here is the callable itself, and IsMeeting
                // chooses which form and cast apply.
                ShowDetails(() => MeetingDetailsViewModel = viewModelFactory.Create<MeetingDetailsViewModel>(new { meeting = (Meeting)Target, CurrentUser = login.CurrentUser }));
            }
            else
            {
                ShowDetails(() => ContactDetailsViewModel = viewModelFactory.Create<ContactDetailsViewModel>(new { contact = (Contact)Target }));
            }
        }

        /// <summary>
        /// Sets a new form, then releases any form still held: setting null first would close the
        /// popup that this click opens.
        /// </summary>
        private void ShowDetails(Action setDetails)
        {
            // The form held before the click is captured, the new form is set, and then the old
            // one is released. Example: pressing Edit on a contact twice binds the second
            // ContactDetailsViewModel before the first is released.
            var oldDetails = (ViewModelBase)contactDetailsViewModel ?? meetingDetailsViewModel;
            setDetails();
            if (oldDetails != null)
            {
                viewModelFactory.Release(oldDetails);
            }
        }

        private bool CanAddContact()
        {
            // Only a recent whose caller is not a contact yet.
            return IsRecent && Target == null;
        }

        private void AddContact()
        {
            // The new form is filled in from the recent, with its name and with its SipId as the
            // dial string.
            var details = viewModelFactory.Create<ContactDetailsViewModel>();
            details.Name = callable.Name;
            details.DialString = callable.SipId;
            ShowDetails(() => ContactDetailsViewModel = details);
        }

        private void Delete()
        {
            // What gets deleted depends on the callable: a recent goes by its RecentId, and a
            // meeting or a contact goes by its CallableId.
            var recent = callable as Recent;
            if (recent != null)
            {
                callableRepository.DeleteRecent(recent.RecentId);
            }
            else if (IsMeeting)
            {
                callableRepository.DeleteMeeting(CallableId);
            }
            else
            {
                callableRepository.DeleteContact(CallableId);
            }
        }

        private void CloseDetails()
        {
            // Each form is released through the factory and then the property is cleared, which
            // raises a change so the view drops it. Both forms are checked because either one may
            // be held.
            if (contactDetailsViewModel != null)
            {
                viewModelFactory.Release(contactDetailsViewModel);
                ContactDetailsViewModel = null;
            }
            if (meetingDetailsViewModel != null)
            {
                viewModelFactory.Release(meetingDetailsViewModel);
                MeetingDetailsViewModel = null;
            }
        }
    }
}
