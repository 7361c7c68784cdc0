/*
 * Runs the side menu of a WPF client built on MVVM Light. It keeps observable lists of favorites,
 * meetings, directory contacts, recents and chats, and shows each list through a
 * ListCollectionView whose Filter predicate is rebuilt whenever a filter toggle or search text
 * changes. Domain events and other view models reach it through the default Messenger. The
 * DomainEvent switch turns repository, login, conference and chat events into list rebuilds,
 * in-place item swaps, badge counts and menu visibility changes. Child view models come from
 * IViewModelFactory and go back to it through Release when they are replaced or removed, and
 * Cleanup unregisters and releases everything.
 */
namespace PeltaNo.Sky.Presentation.ViewModels {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Media;
	using System.Text;
	using System.Windows;
	using System.Windows.Data;
	using System.Windows.Media;
	using System.Windows.Threading;
	using GalaSoft.MvvmLight;
	using GalaSoft.MvvmLight.CommandWpf;
	using GalaSoft.MvvmLight.Messaging;
	using PeltaNo.Sky.Domain.Entities;
	using PeltaNo.Sky.Domain.Foundation;
	using PeltaNo.Sky.Domain.Services;
	using PeltaNo.Sky.Domain.ValueTypes;
	using PeltaNo.Sky.Presentation.Localization;
	using PeltaNo.Sky.Presentation.Factories;
	using PeltaNo.Sky.Presentation.Messaging;
	using PeltaNo.Sky.Presentation.Services;
	using PeltaNo.Sky.Presentation.Utility;
	using NLog;
	public class SkyMenuViewModel : ViewModelBase {
		/// <summary>
		/// Shared logger, written to when a participant change cannot be applied and when an
		/// incoming chat message has no resolvable target.
		/// </summary>
		private static readonly Logger _logger = LogManager.GetLogger("SkyMenuViewModel");

		private readonly ILogin _login;
		private readonly IViewModelFactory _viewModelFactory;
		private readonly ICallableRepository _callableRepository;
		private readonly ICallManager _callManager;
		private readonly IViewService _viewService;
		private readonly IShell _shell;
		private readonly IChatService _chatService;
		/// <summary>
		/// Id of a meeting whose save succeeded before a view model for it existed. MeetingChanged
		/// scrolls to the matching item when its Added or Updated event arrives, then clears this
		/// id.
		/// </summary>
		private string _cachedMeetingId;
		/// <summary>
		/// Contact counterpart of the cached meeting id. It is consumed only while the directory
		/// menu is visible, so a contact saved from another menu stays pending until a later
		/// matching change arrives with the directory showing.
		/// </summary>
		private string _cachedContactId;
		private bool _loadingIndicatorsVisible;
		private bool _chatLoadingIndicatorVisible;
		/// <summary>
		/// Counts MissedCall events since Recents was last opened. It is mirrored into the Recents
		/// menu badge, and selecting Recents resets it to zero.
		/// </summary>
		private int _missedCallCount;
		private bool _isChatEnabled;

		/// <summary>
		/// Content view model of the selected menu. Only the Invite menu sets it to a non-null
		/// value. Each value it replaces is cleaned up and released.
		/// </summary>
		private ViewModelBase _selectedMenuViewModel;
		/// <summary>
		/// Created lazily by the MenuItems getter. It is never rebuilt once it exists, even after
		/// Cleanup empties it.
		/// </summary>
		private List<SkyMenuItemViewModel> _menuItems;
		private SkyMenuItemViewModel _selectedMenuItem;
		/// <summary>
		/// Each list is paired with its default collection view. Filter toggles and search text set
		/// the Filter on the view, never on the collection. Favorites holds the same instances as
		/// the contact and meeting lists, so it is only cleared, never released on its own.
		/// </summary>
		private readonly ObservableCollection<CallableViewModel> _favoriteViewModels;
		private readonly ListCollectionView _favoriteCollectionView;
		private bool _favoritesMenuVisible;
		private AddToFavoritesViewModel _addToFavoritesViewModel;
		private readonly ObservableCollection<CallableViewModel> _meetingViewModels;
		private readonly ListCollectionView _meetingCollectionView;
		private bool _meetingMenuVisible;
		private readonly ObservableCollection<CallableViewModel> _contactViewModels;
		private readonly ListCollectionView _contactsCollectionView;
		private bool _directoryMenuVisible;
		private readonly ObservableCollection<CallableViewModel> _recentViewModels;
		private readonly ListCollectionView _recentsCollectionView;
		private bool _recentMenuVisible;
		private ChatViewModel _selectedChat;
		private ViewModelBase _selectedSearchChat;
		/// <summary>
		/// Mixed search results made of header rows, chats and callables. UpdateChatsFilter
		/// replaces it with a new list on every run.
		/// </summary>
		private List<ViewModelBase> _chatResults;
		private bool _chatSearchVisible;
		/// <summary>
		/// Single-element arrays, so each header can be concatenated directly ahead of its group of
		/// search results.
		/// </summary>
		private readonly ListboxHeaderViewModel[] _recentChatsHeader;
		private readonly ListboxHeaderViewModel[] _callablesHeader;
		private readonly ObservableCollection<ChatViewModel> _chats = new ObservableCollection<ChatViewModel>();
		/// <summary>
		/// Chat created at another view model's request. ClearAllChatMessages keeps this one chat
		/// in Chats while releasing every other chat.
		/// </summary>
		private ChatViewModel _sharedChat;
		private ChatSelectContactViewModel _chatSelectContactViewModel;
		/// <summary>
		/// Actual visibility of the participants list. The requested flag below is the user's
		/// preference, which is restored whenever a meeting chat is selected.
		/// </summary>
		private bool _participantsListVisible = true;
		private bool _participantsListRequested = true;
		private ListCollectionView _chatsView;
		private bool _chatsMenuVisible;
		private string _newMessageText;
		private string _toggleParticipantsVisibleTooltipText;
		private bool _toggleParticipantsButtonVisible;
		private bool _inviteMenuVisible;
		private bool _viewRecordingsVisible;
		private bool _viewRecordingsEnabled;
		private MeetingDetailsViewModel _meetingDetailsViewModel;
		private ContactDetailsViewModel _contactDetailsViewModel;

		private string _favoritesFilterText;
		private string _meetingsFilterText;
		private string _directoryFilterText;
		private string _recentsFilterText;
		private string _chatsFilterText;

		/// <summary>
		/// Favorite filter toggles. All is exclusive with the other three, which may be combined
		/// with each other. The matching Visible flags report whether any favorite of that kind
		/// exists.
		/// </summary>
		private bool _allFavorites;
		private bool _availableFavorites;
		private bool _activeFavorites;
		private bool _myFavorites;
		private bool _allFavoritesVisible;
		private bool _availableFavoritesVisible;
		private bool _activeFavoritesVisible;
		private bool _myFavoritesVisible;
		private bool _allMeetings;
		private bool _activeMeetings;
		private bool _myMeetings;
		private bool _myMeetingsFilterButtonVisible;
		private bool _allContacts;
		private bool _availableContacts;
		private bool _myContacts;
		private bool _myContactsFilterButtonVisible;
		private bool _allRecents;
		private bool _missedRecents;
		/// <summary>
		/// Set by PlaceCall, then read and reset by the CalledFromChat handler, so it answers true
		/// only once per call placed from the chat panel.
		/// </summary>
		private bool _calledFromChat;
		/// <summary>
		/// Set by ChatNoMoreMessages and reset on every authentication state change. Incoming
		/// messages copy it onto the chat they land in.
		/// </summary>
		private bool _endOfMessagesSignalReceived;

        /// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="login"> The login service. This object must not be null.</param>
        /// <param name="viewModelFactory">Contains methods for creating and reusing view models.</param>
		/// <param name="callableRepository"> The callable repository service. This object must not be null.</param>
		/// <param name="callManager">The active call controller.</param>
		/// <param name="viewService">View service.  This object must not be null.</param>
		/// <param name="shell">Shell service.  This object must not be null.</param>
		/// <param name="chatService">Chat service.  This object must not be null.</param>
		/// <exception cref="ArgumentNullException">Any of the parameters is null.</exception>
		public SkyMenuViewModel(ILogin login, IViewModelFactory viewModelFactory, ICallableRepository callableRepository, ICallManager callManager, IViewService viewService, IShell shell, IChatService chatService) {
			if (login == null) {
				throw new ArgumentNullException("login");
			}
			if (viewModelFactory == null) {
				throw new ArgumentNullException("viewModelFactory");
			}
			if (callableRepository == null) {
				throw new ArgumentNullException("callableRepository");
			}
			if (callManager == null) {
				throw new ArgumentNullException("callManager");
			}
			if (viewService == null) {
				throw new ArgumentNullException("viewService");
			}
			if (shell == null) {
				throw new ArgumentNullException("shell");
			}
			if (chatService == null) {
				throw new ArgumentNullException("chatService");
			}

			_login = login;
            _viewModelFactory = viewModelFactory;
            _callableRepository = callableRepository;
            _callManager = callManager;
            _viewService = viewService;
            _shell = shell;
			_chatService = chatService;
			// The initial tooltip matches the participants preference, which starts as true
			// (shown).
			_toggleParticipantsVisibleTooltipText = TextResolver.Get("HideParticipants");

			_favoriteViewModels = new ObservableCollection<CallableViewModel>();
			_meetingViewModels = new ObservableCollection<CallableViewModel>();
			_contactViewModels = new ObservableCollection<CallableViewModel>();
			_recentViewModels = new ObservableCollection<CallableViewModel>();
			// GetDefaultView returns the same view that WPF bindings to these collections use, so
			// Filter values set here apply to the bound lists. For a list-backed collection that
			// view is a ListCollectionView.
			_favoriteCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(_favoriteViewModels);
			_meetingCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(_meetingViewModels);
			_contactsCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(_contactViewModels);
			_recentsCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(_recentViewModels);

			// With every All toggle on and no filter set, each list starts unfiltered.
			_allFavorites = true;
			_allMeetings = true;
			_allContacts = true;
			_allRecents = true;

			_recentChatsHeader = new [] { new ListboxHeaderViewModel(TextResolver.Get("RecentChats"))};
			_callablesHeader = new [] { new ListboxHeaderViewModel(TextResolver.Get("DirectoryAndMeetings"))};
			
			// Recomputes the chat badge totals whenever chats are removed, replaced or reset.
			// Additions do not trigger a recount.
			_chats.CollectionChanged += OnChatsChanged;

			// Cleanup's Unregister(this) removes every one of these registrations in a single
			// call.
			Messenger.Default.Register<DomainEventArgs>(this, DomainEvent);
			Messenger.Default.Register<string>(this, ProcessNotificationMessage);
			Messenger.Default.Register<NotificationMessage<Callable>>(this, StartChatRequested);
			Messenger.Default.Register<NotificationMessage<InboundChatMessage>>(this, ChatMessageNotification);
			Messenger.Default.Register<NotificationMessageAction<SkyMenuType>>(this, AnswerSkyMenuTypeQuery);
			Messenger.Default.Register<RequestChatViewModelMessage>(this, OnRequestChatViewModelMessage);
			Messenger.Default.Register<AlreadyJoinedConversation>(this, OnAlreadyJoinedConversationMessage);
			Messenger.Default.Register<CalledFromChat>(this, OnCalledFromChatMessage);

			// The commands must exist before any domain event arrives, because several DomainEvent
			// cases call RaiseCanExecuteChanged on PlaceCallCommand.
			InitCommands();
		}

		/// <summary>
		/// Runs the view model's own Cleanup and then returns it to the factory. Null is ignored,
		/// so an empty selection can be passed.
		/// </summary>
		private void Cleanup(ViewModelBase vm) {
			if (vm == null) {
				return;
			}
			vm.Cleanup();
			_viewModelFactory.Release(vm);
		}
		
		/// <summary>
		/// Stops incoming notifications first, so no handler can repopulate the lists while they
		/// are being released. Detail and picker view models are only released, without a Cleanup
		/// call. Menu items are released and the list emptied, but the field stays non-null, so
		/// MenuItems will not recreate them.
		/// </summary>
		public override void Cleanup() {
			base.Cleanup();

			_chats.CollectionChanged -= OnChatsChanged;
			Messenger.Default.Unregister(this);

			Cleanup(_selectedMenuViewModel);
			_selectedMenuViewModel = null;

			if (_meetingDetailsViewModel != null) {
				_viewModelFactory.Release(_meetingDetailsViewModel);
				_meetingDetailsViewModel = null;
			}
			if (_contactDetailsViewModel != null) {
				_viewModelFactory.Release(_contactDetailsViewModel);
				_contactDetailsViewModel = null;
			}
			if (_chatSelectContactViewModel != null) {
				_viewModelFactory.Release(_chatSelectContactViewModel);
				_chatSelectContactViewModel = null;
			}
			if (_addToFavoritesViewModel != null) {
				_viewModelFactory.Release(_addToFavoritesViewModel);
				_addToFavoritesViewModel = null;
			}
			CleanupViewModels();

			if (_menuItems != null) {
				foreach (var item in _menuItems) {
					_viewModelFactory.Release(item);
				}
				_menuItems.Clear();
			}
		}

		/// <summary>
		/// Lazily creates all seven menu items, hides Favorites until the user settings say
		/// otherwise, and selects Directory, which runs the full SelectedMenuItem setter.
		/// GetMenuItemViewModel reads this getter, so any handler needing a menu item triggers
		/// creation. The field is assigned before those two calls, so the nested MenuItems reads
		/// return the new list instead of recursing.
		/// </summary>
		public List<SkyMenuItemViewModel> MenuItems {
			get {
				if (_menuItems == null) {
					_menuItems = CreateMenuItems();
					GetMenuItemViewModel(SkyMenuType.Favorites).IsVisible = false;
					SelectedMenuItem = GetMenuItemViewModel(SkyMenuType.Directory);
				}

				return _menuItems;
			}
		}

		public ObservableCollection<CallableViewModel> Favorites {
			get { return _favoriteViewModels; }
		}

		public ObservableCollection<CallableViewModel> Meetings {
			get { return _meetingViewModels; }
		}

		public ObservableCollection<CallableViewModel> Contacts {
			get { return _contactViewModels; }
		}

		public ObservableCollection<CallableViewModel> Recents {
			get { return _recentViewModels; }
		}

		public ObservableCollection<ChatViewModel> Chats {
			get { return _chats; }
		}

		public List<ViewModelBase> ChatResults {
			get { return _chatResults; }
			private set {
				// Compares list references. UpdateChatsFilter always passes a fresh list, so every
				// run raises the change.
				if (Equals(_chatResults, value)) {
					return;
				}
				_chatResults = value;
				RaisePropertyChanged(() => ChatResults);
			}
		}

		public RelayCommand DialFavoritesSearchStringCommand {
			get; private set;
		}

		public RelayCommand DialMeetingSearchStringCommand {
			get; private set;
		}

		public RelayCommand DialDirectorySearchStringCommand
		{
			get; private set;
		}

		public RelayCommand DialRecentSearchStringCommand {
			get; private set;
		}

		public RelayCommand LaunchInternationalUrlCommand {
			get; private set;
		}

		public RelayCommand ClearRecentsCommand {
			get; private set;
		}

		public RelayCommand CreateMeetingCommand {
			get; private set;
		}

		public RelayCommand CreateContactCommand {
			get; private set;
		}

		public RelayCommand CancelMeetingChangesCommand {
			get; private set;
		}

		public RelayCommand CancelContactChangesCommand {
			get; private set;
		}

		public RelayCommand SelectFavoriteToAddCommand {
			get; private set;
		}

		public RelayCommand SelectChatContactCommand {
			get; private set;
		}

		public RelayCommand<ViewModelBase> StartChatCommand {
			get; private set;
		}
		
		public RelayCommand SendChatMessageCommand {
			get; private set;
		}

		public RelayCommand PlaceCallCommand {
			get; private set;
		}

		public RelayCommand ConvertToGroupContactCommand {
			get; private set;
		}

		public RelayCommand<object> CopyChatMessageCommand {
			get; private set;
		}

		public RelayCommand CopyChatConversationCommand {
			get; private set;
		}

		public RelayCommand ViewRecordingsCommand {
			get; private set;
		}

		/// <summary>
		/// SendChatMessage and PlaceCall depend on the selected chat and on call state. The
		/// SelectedChat setter and several DomainEvent cases requery them explicitly.
		/// </summary>
		private void InitCommands() {
			DialFavoritesSearchStringCommand = new RelayCommand(DialFavoritesSearchString);
			DialMeetingSearchStringCommand = new RelayCommand(DialMeetingSearchString);
			DialDirectorySearchStringCommand = new RelayCommand(DialDirectorySearchString);
			DialRecentSearchStringCommand = new RelayCommand(DialRecentSearchString);
			LaunchInternationalUrlCommand = new RelayCommand(LaunchInternationalUrl);
			ClearRecentsCommand = new RelayCommand(ClearRecents);
			CreateMeetingCommand = new RelayCommand(CreateMeeting, CanCreateMeeting);
			CreateContactCommand = new RelayCommand(CreateContact);
			CancelMeetingChangesCommand = new RelayCommand(CancelCreateMeeting);
			CancelContactChangesCommand = new RelayCommand(CancelCreateContact);
			SelectFavoriteToAddCommand = new RelayCommand(SelectFavoriteToAdd);
			SelectChatContactCommand = new RelayCommand(SelectChatContact);
			StartChatCommand = new RelayCommand<ViewModelBase>(StartChat);
			SendChatMessageCommand = new RelayCommand(SendChatMessage, CanSendChatMessage);
			PlaceCallCommand = new RelayCommand(PlaceCall, CanPlaceCall);
			ConvertToGroupContactCommand = new RelayCommand(ConvertToGroupContact);
			CopyChatMessageCommand = new RelayCommand<object>(CopyChatMessage, CanCopyChatMessage);
			CopyChatConversationCommand = new RelayCommand(CopyChatConversation);
			ViewRecordingsCommand = new RelayCommand(ViewRecordings, CanViewRecordings);
		}

		private void CreateMeeting() {
			// Assigning through the property releases any details view model that was already
			// open.
			MeetingDetailsViewModel = _viewModelFactory.Create<MeetingDetailsViewModel>(new { _login.CurrentUser });
		}

		private bool CanCreateMeeting() {
			return _callableRepository.CanEditMeetings;
		}

		private void CancelCreateMeeting() {
			MeetingDetailsViewModel = null;
		}

		private void CreateContact() {
			ContactDetailsViewModel = _viewModelFactory.Create<ContactDetailsViewModel>();
		}

		private void CancelCreateContact() {
			ContactDetailsViewModel = null;
		}

		/// <summary>
		/// The four dial commands share DialSearchText, each passing its own list's view and filter
		/// text.
		/// </summary>
		private void DialFavoritesSearchString() {
			DialSearchText(_favoriteCollectionView, _favoritesFilterText);
		}

		private void DialMeetingSearchString() {
			DialSearchText(_meetingCollectionView, _meetingsFilterText);
		}

		private void DialDirectorySearchString() {
			DialSearchText(_contactsCollectionView, _directoryFilterText);
		}

		private void DialRecentSearchString() {
			DialSearchText(_recentsCollectionView, _recentsFilterText);
		}

		/// <summary>
		/// Dials from a menu's search box. Null or empty text does nothing, and whitespace-only
		/// text beeps. With no visible items, the repository is searched by extension or SIP id,
		/// then by an outsider caller's voice-only dial string. With exactly one visible item, that
		/// item is dialed. With more items, the text itself is dialed. Example: " 1234 " is trimmed
		/// to "1234"; if the filtered view shows only an item named "Lab" with extension "1234",
		/// the call is MakeCall(Video, "Lab", "1234").
		/// </summary>
		private void DialSearchText(ICollectionView view, string text) {
			if (string.IsNullOrEmpty(text)) {
				return;
			}
			text = text.Trim();
			if (text.Length == 0) {
				SystemSounds.Beep.Play();
				return;
			}

			// Enumerating the collection view yields only the items passing its current Filter, so
			// this is exactly what the user sees.
			List<CallableViewModel> callables = view.Cast<CallableViewModel>().ToList();
			string dialString = null;
			string displayName = null;

			// Is the search string the name of a contact (extension or URI) that is not in the filtered list? If so, then use the name and
			// dial string for that contact. This would happen if the search text contained something not in the directory,
			// like a room system, that the user entered directly.
			if (callables.Count == 0) {
				// The list is empty, so look through list of contacts, including outsider callers (which has already been filtered out of the list).
				lock (_callableRepository.SyncRoot) {
					// First just check if the requested string is an extension or a URI.
					var contact = _callableRepository.GetContacts().FirstOrDefault(x => x.Extension == text || x.SipId == text);
					if (contact == null) {
						// The extension or SIP ID matches nothing, so check if it matches an outsider caller's VOIP extension number.
						contact = _callableRepository.GetContacts().FirstOrDefault(x => x.IsOutsiderCaller && x.VoiceOnlyDialString == text);
					}
					if (contact != null) {
						// A nameless contact is shown by its extension, while its DialString is
						// what gets dialed.
						if(contact.Name != null) {
							displayName = contact.Name;
						}
						else {
							displayName = contact.Extension;
						}

						dialString = contact.DialString;
					}
				}
			} else if (callables.Count == 1) {
				// If only one callable in directory, list, then dial that person/room.
				CallableViewModel callable = callables[0];
				if (callable.Name != null) {
					displayName = callable.Name;
				}
				else {
					displayName = callable.Extension;
				}

				// A single visible item is dialed by extension when it has one, otherwise by its
				// SIP id.
				if (callable.Extension != null) {
					dialString = callable.Extension;
				}
				else {
					dialString = callable.SipId;
				}
			}

			// Fall back to the search text itself.
			displayName = displayName ?? text;
			dialString = dialString ?? text;

			// Couldn't determine what to dial.
			if (dialString == null) {
				SystemSounds.Beep.Play();
				return;
			}
			// Calls placed from a search box are always video calls.
			_callManager.MakeCall(CallType.Video, displayName, dialString);
		}

		private SkyMenuItemViewModel CreateMenuItem(SkyMenuType type, string name, ImageSource imageSource, ImageSource selectedImageSource) {
			return _viewModelFactory.CreateSkyMenuItemViewModel(type, name, imageSource, selectedImageSource);
		}

		/// <summary>
		/// The setter of this flag also turns the My Meetings filter off once no owned meeting
		/// remains.
		/// </summary>
		private void UpdateMyMeetingsFilterButtonVisible() {
			MyMeetingsFilterButtonVisible = _meetingViewModels.Any(x => x.IsMeetingAndOwnedByMe);
		}

		private void UpdateMyContactsFilterButtonVisible() {
			MyContactsFilterButtonVisible = _contactViewModels.Any(x => x.IsPersonalContact);
		}

		/// <summary>
		/// Releases the old contact view models and clears favorites, then rebuilds both. The same
		/// instance goes into contacts and, when it is a favorite, into favorites. This must run
		/// before CreateMeetingViewModels, which adds meeting favorites without clearing the list
		/// first.
		/// </summary>
		private void CreateContactViewModels() {
			CleanupViewModels(_contactViewModels);
			ClearFavoriteViewModels();

			lock (_callableRepository.SyncRoot) {
				foreach (var contact in _callableRepository.GetContacts()) {
					var viewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = contact });

					_contactViewModels.Add(viewModel);
					
					if (contact.Favorite) {
						_favoriteViewModels.Add(viewModel);
					}
				}
			}
		}

		/// <summary>
		/// Does not clear favorites itself; it relies on the contact rebuild having just emptied
		/// that list.
		/// </summary>
		private void CreateMeetingViewModels() {
			CleanupViewModels(_meetingViewModels);

			lock (_callableRepository.SyncRoot) {
				foreach (var meeting in _callableRepository.GetMeetings()) {
					var viewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = meeting });
					_meetingViewModels.Add(viewModel);

					if (meeting.Favorite) {
						_favoriteViewModels.Add(viewModel);
					}
				}
			}
		}

		/// <summary>
		/// Recents are rebuilt in repository order with no favorites handling.
		/// </summary>
		private void CreateRecentViewModels() {
			CleanupViewModels(_recentViewModels);

			lock (_callableRepository.SyncRoot) {
				foreach (var recent in _callableRepository.GetRecents()) {
					var viewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = recent });
					_recentViewModels.Add(viewModel);
				}
			}
		}

		/// <summary>
		/// Shows the loading indicators, then queues the full rebuild at Background priority on the
		/// current dispatcher. The order inside the action matters: contacts clear favorites before
		/// meetings add theirs, and the filter-button flags are computed only once all lists are
		/// complete.
		/// </summary>
		private void CreateCallableViewModels() {
			LoadingIndicatorsVisible = true;

			// More efficient to create these all at once, but if on UI thread we will not return back to the
			// dispatcher until we're done, and the "Loading items..." won't have a chance to disappear until then.
			//
			// Instead process in background so dispatcher has chance to queue other tasks.
			//
			// Without this strategy, users of the real world callable repository might get "Please wait for
			// initial directory synchronization" errors when trying to refresh the directory. This is because there may be
			// too big of a lag between when the Repository.Missing event is raised and when the directory is refreshed,
			// allowing a second refresh to occur.
			Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => {
				CreateContactViewModels();
				CreateMeetingViewModels();
				CreateRecentViewModels();
				UpdateFavoriteFilterButtonsVisibility();
				UpdateMyContactsFilterButtonVisible();
				UpdateMyMeetingsFilterButtonVisible();

				LoadingIndicatorsVisible = false;
			}), DispatcherPriority.Background);
		}

		/// <summary>
		/// Only clears, because every favorite is owned by the contact or meeting list and is
		/// released from there.
		/// </summary>
		private void ClearFavoriteViewModels() {
			_favoriteViewModels.Clear();
		}

		/// <summary>
		/// Releases each item and then clears the list, which raises a single Reset instead of one
		/// Remove per item.
		/// </summary>
		private void CleanupViewModels(ObservableCollection<CallableViewModel> viewModels) {
			foreach (var viewModel in viewModels) {
				_viewModelFactory.Release(viewModel);
			}

			viewModels.Clear();
		}

		/// <summary>
		/// For Chats, the Reset raised by Clear makes OnChatsChanged recount the badges, which
		/// brings the totals to zero.
		/// </summary>
		private void CleanupViewModels(ObservableCollection<ChatViewModel> viewModels) {
			foreach (var viewModel in viewModels) {
				_viewModelFactory.Release(viewModel);
			}

			viewModels.Clear();
		}

		/// <summary>
		/// Empties every list and forgets the shared chat, so no view model from the previous
		/// session survives.
		/// </summary>
		private void CleanupViewModels() {
			CleanupViewModels(_meetingViewModels);
			CleanupViewModels(_contactViewModels);
			CleanupViewModels(_recentViewModels);
			CleanupViewModels(Chats);
			ClearFavoriteViewModels();
			_sharedChat = null;
		}

		/// <summary>
		/// The same message type may carry other notification names; only StartChatRequested starts
		/// a chat.
		/// </summary>
		private void StartChatRequested(NotificationMessage<Callable> msg) {
			if (msg.Notification == "StartChatRequested") {
				StartChat(msg.Content);
			}
		}

		/// <summary>
		/// Looks up an existing chat by CallableId. If there is none, it joins the conversation
		/// through the chat service and creates a chat view model. It then selects the chat and
		/// switches to the Chats menu. Meeting chats always show the participants list here,
		/// whatever the user last requested.
		/// </summary>
		private void StartChat(Callable callable) {
			var chat = Chats.FirstOrDefault(x => x.Callable.CallableId == callable.CallableId);
			if (chat == null) {
				_chatService.JoinConversation(callable);
				chat = CreateNewChatViewModel(callable);
			}
			SelectedChat = chat;
			SelectedMenuItem = GetMenuItemViewModel(SkyMenuType.Chats);
			if (callable is Meeting) {
				ParticipantsVisible = true;
			}
		}

		/// <summary>
		/// A click on a chat balloon opens that chat. The chat is matched by Callable reference,
		/// and the Chats menu is selected even when no chat matches.
		/// </summary>
		private void ChatMessageNotification(NotificationMessage<InboundChatMessage> msg) {
			if (msg.Notification == "ChatMessageBalloonClicked") {
				var message = msg.Content;
				var target = GetChatTarget(message);
				var chat = Chats.FirstOrDefault(x => x.Callable == target);
				var chatsMenuItem = GetMenuItemViewModel(SkyMenuType.Chats);
				if (chat != null && chat != SelectedChat) {
					SelectedChat = chat;
				}
				SelectedMenuItem = chatsMenuItem;
			}
		}

		/// <summary>
		/// Sent by the in-call chat view. It zeroes the selected chat's badge and rebroadcasts the
		/// totals, but only when that badge was positive.
		/// </summary>
		private void ProcessNotificationMessage(string msg) {
			if (msg == "RequestUpdateToInCallChatBadgeCount") {
				if (_selectedChat != null && _selectedChat.BadgeCount > 0) {
					_selectedChat.BadgeCount = 0;
					UpdateBothChatMenuBadgeCounts();
				}
			}
		}
			
		/// <summary>
		/// Sums the per-chat badges, writes the total to the Chats menu item and broadcasts it as
		/// SetInCallChatBadgeCount, so both displays show the same number.
		/// </summary>
		private void UpdateBothChatMenuBadgeCounts() {
			var totalBadgeCount = Chats.Sum(x => x.BadgeCount);
			GetMenuItemViewModel(SkyMenuType.Chats).BadgeCount = totalBadgeCount;
			Messenger.Default.Send(new NotificationMessage<int>(totalBadgeCount, "SetInCallChatBadgeCount"));
		}

		/// <summary>
		/// Answers through the message's callback. It reads the selected item's Type, which exists
		/// once MenuItems has been read at least once.
		/// </summary>
		private void AnswerSkyMenuTypeQuery(NotificationMessageAction<SkyMenuType> msg) {
			if (msg.Notification == "SkyMenuTypeQuery") {
				msg.Execute(_selectedMenuItem.Type);
			}
		}

		/// <summary>
		/// Other view models ask here for the chat view model of a callable. Meetings are joined
		/// first, contacts are not. A newly created chat is kept as the shared chat.
		/// </summary>
		private void OnRequestChatViewModelMessage(RequestChatViewModelMessage msg) {
			var callable = msg.Callable;
			var viewModel = Chats.FirstOrDefault(x => x.Callable.CallableId == callable.CallableId);
			if (viewModel == null) {
				if (callable is Meeting) {
					_chatService.JoinConversation(callable);
				}
				viewModel = CreateNewChatViewModel(callable);
				// Remembered so a later ClearAllChatMessages reset keeps this chat.
				_sharedChat = viewModel;
			}
			msg.Callback(viewModel);
		}

		/// <summary>
		/// Returns the flag and resets it, so a second query for the same call gets false.
		/// </summary>
		private void OnCalledFromChatMessage(CalledFromChat msg) {
			msg.Callback(_calledFromChat);
			_calledFromChat = false;
		}

		/// <summary>
		/// Answers whether Chats already holds a chat for the given CallableId.
		/// </summary>
		private void OnAlreadyJoinedConversationMessage(AlreadyJoinedConversation msg) {
			bool joined = _chats.Any(x => x.Callable.CallableId == msg.CallableId);
			msg.Callback(joined);
		}

		/// <summary>
		/// Single entry point for domain events. Each case casts e.Data to the type that event
		/// carries, and unlisted event types are ignored.
		/// </summary>
		public void DomainEvent(DomainEventArgs e) {
			switch (e.Type) {

				case DomainEventType.CallablesLoaded:
					CreateCallableViewModels();
					break;

				case DomainEventType.ChatEnabled:
					IsChatEnabled = true;
					break;

				case DomainEventType.ChatDisabled:
					IsChatEnabled = false;
					break;
				
				case DomainEventType.CurrentConferenceChanged: {
						// Favorites share instances with contacts and meetings, so these three
						// lists cover every callable row.
						var viewModels = _meetingViewModels.Concat(_contactViewModels).Concat(_recentViewModels);
						var conference = e.Data as Conference;
						// A null or non-conference payload means there is no current conference,
						// so every in-conference marker is cleared.
						if (conference != null) {
							SetCallableViewModelsInConference(conference, viewModels);
						}
						else {
							foreach (var viewModel in viewModels) {
								viewModel.InConference = false;
							}
						}
					}
					break;

				case DomainEventType.ChatFeatureNotAllowed:
					GetMenuItemViewModel(SkyMenuType.Chats).IsVisible = false;
					break;

				case DomainEventType.CurrentUserChanged:
					SetMenuVisibilityFromSettings();
					// CanViewRecordings reads this flag, and it stays false until the current user
					// has a non-blank recording URL.
					_viewRecordingsEnabled = !string.IsNullOrWhiteSpace(_login.CurrentUser.RecordingUrl);
					// These properties are computed from CurrentUser and have no change
					// notification of their own, so they are raised here to rebind.
					RaisePropertyChanged(() => ContactInfo);
					RaisePropertyChanged(() => InternationalUrlExists);
					RaisePropertyChanged(() => InternationalUrl);
					RaisePropertyChanged(() => CanInviteNewUser);
					RaisePropertyChanged(() => CanEditMeetings);
					RaisePropertyChanged(() => InviteLimitationText);
					RaisePropertyChanged(() => LoggedInUser);
					break;

				// When a call ends, in-conference markers are cleared and PlaceCall is requeried.
				// Invite and Recents are shown again, and the user's settings are reapplied to
				// recordings, chats and favorites.
				case DomainEventType.Terminated: {
						foreach (var viewModel in _meetingViewModels.Concat(_contactViewModels).Concat(_recentViewModels)) {
							viewModel.InConference = false;
						}
						
						PlaceCallCommand.RaiseCanExecuteChanged();
						GetMenuItemViewModel(SkyMenuType.Invite).IsVisible = true;
						GetMenuItemViewModel(SkyMenuType.Recents).IsVisible = true;
						SetMenuVisibilityFromSettings();
					}
					break;

				case DomainEventType.ContactChanged:
					ContactChanged((ContactChangedEventArgs) e.Data);
					break;

				case DomainEventType.MeetingChanged:
					MeetingChanged((MeetingChangedEventArgs) e.Data);
					break;

				case DomainEventType.RecentChanged:
					RecentChanged((RecentChangedEventArgs) e.Data);
					break;

				case DomainEventType.AuthenticationStateChanged:
					var state = (AuthenticationState) e.Data;
					// A new login state starts without the end-of-history signal, so the next
					// session's chats request older messages again.
					_endOfMessagesSignalReceived = false;
					// Starting login drops every list; NotAuthenticated additionally returns to the
					// Directory menu and clears filters and badges so nothing from the previous
					// user remains.
					if (state == AuthenticationState.LoggingIn) {
						CleanupViewModels();
						LoadingIndicatorsVisible = true;
						ChatLoadingIndicatorVisible = true;
					} else {
						LoadingIndicatorsVisible = false;
					}
					if (state == AuthenticationState.NotAuthenticated) {
						SelectedMenuItem = GetMenuItemViewModel(SkyMenuType.Directory);
						CleanupViewModels(Chats);
						ClearFilterTexts();
						ClearMenuItemBadges();
					} else if (state == AuthenticationState.Authenticated) {
						ClearMenuItemBadges();
					}
					break;

				case DomainEventType.RecentsCleared:
					CleanupViewModels(_recentViewModels);
					break;

				case DomainEventType.MissedCall:
					// The Recents badge shows the accumulated count, for example three missed
					// calls give a badge of 3, until Recents is opened.
					_missedCallCount++;
					GetMenuItemViewModel(SkyMenuType.Recents).BadgeCount = _missedCallCount;
					break;

				case DomainEventType.SetFavoriteSucceeded:
					UpdateFavoriteFilterButtonsVisibility();
					break;

				// Closes the meeting editor and its popup. If the saved meeting already has a row,
				// a filter hiding it is removed and the row is scrolled into view. Otherwise the
				// id is cached until MeetingChanged delivers the row.
				case DomainEventType.SaveMeetingSucceeded:
					this.MeetingDetailsViewModel = null;
					_shell.HideMeetingPopupMenu();
					var meetingId = e.Data as string;
					var meetingViewModel = _meetingViewModels.FirstOrDefault(x => x.CallableId == meetingId);
					if (meetingViewModel != null) {
						if (!_meetingCollectionView.PassesFilter(meetingViewModel)) {
							_meetingCollectionView.Filter = null;
						}
						_shell.ScrollMeetingIntoView(meetingViewModel);
					}
					else {
						_cachedMeetingId = meetingId;
					}
					break;

				case DomainEventType.SaveContactSucceeded:
					this.ContactDetailsViewModel = null;
					_shell.HideContactsPopupMenu();
					var contactId = e.Data as string;
					var contactItem = _contactViewModels.FirstOrDefault(x => x.CallableId == contactId);
					// Contacts are scrolled to only while the directory is visible. In any other
					// case the id is cached for ContactChanged.
					if (contactItem != null && _directoryMenuVisible) {
						if (!_contactsCollectionView.PassesFilter(contactItem)) {
							_contactsCollectionView.Filter = null;
						}
						_shell.ScrollContactIntoView(contactItem);
					}
					else {
						_cachedContactId = contactId;
					}
					break;

				case DomainEventType.ChatMessageSent:
					OnChatMessageSent(e);
					break;

				case DomainEventType.ChatMessageNotSent:
					// The failed message is added to the chat whose Callable is the very sender
					// object. When there is no such chat, the message is dropped.
					var message = (FailedChatMessage) e.Data;
					var chat = Chats.FirstOrDefault(x => x.Callable == message.Sender);
					if (chat == null) {
						break;
					}
					chat.AddMessage(message);
					break;

				case DomainEventType.ChatMessageReceived:
					OnChatMessageReceived(e.Data);
					break;

				// Marks every chat as having no more history. Only the matching chat, or the
				// selected chat when none matches, is flagged as having reached the start of its
				// conversation.
				case DomainEventType.ChatNoMoreMessages: {
					_endOfMessagesSignalReceived = true;
					Chats.ForEach(c => c.EndOfMessagesSignalDetected = true);
					var conversationId = (string)e.Data;
					var chatVm = Chats.FirstOrDefault(x => x.Callable.CallableId == conversationId);

					if (chatVm == null) {
						chatVm = SelectedChat;
					}
					if (chatVm == null) {
						break;
					}
					chatVm.StartOfConversationReached = true;
					break;
				}
				case DomainEventType.ClearAllChatMessages:
					// The shared chat is taken out first so CleanupViewModels does not release it,
					// then put back. Clear raises Reset, and the re-add raises Add, which does not
					// trigger a badge recount.
					ChatLoadingIndicatorVisible = false;
					if (_sharedChat != null) {
						Chats.Remove(_sharedChat);
					}

					CleanupViewModels(Chats);
					if (_sharedChat != null) {
						Chats.Add(_sharedChat);
					}
					break;
				
				case DomainEventType.ConversationParticipants: {
					var participantsData = (ConversationParticipants) e.Data;
					var viewModel = Chats.FirstOrDefault(x => x.Callable == participantsData.Conversation);
					if (viewModel == null) {
						break;
					}
					// The participant list is rebuilt from scratch, with self first and then the
					// server's list in its order.
					viewModel.ClearParticipants();
					viewModel.AddParticipant(_callableRepository.Self);
					participantsData.Participants.ForEach(participant => viewModel.AddParticipant(participant));
					break;
				}
				
				case DomainEventType.ConversationParticipantsChanged: {
					var change = (ConversationParticipantChange) e.Data;
					var viewModel = Chats.FirstOrDefault(x => x.Callable == change.Conversation);
					if (viewModel == null) {
						break;
					}
					// Each affected contact gets its own try block, so one bad entry is logged and
					// the remaining changes are still applied.
					change.AffectedContacts.ForEach(delegate(Contact contact) {
						try {
							if (change.ChangeType == ChangeType.Added) {
								viewModel.AddParticipant(contact);
							} else {
								viewModel.RemoveParticipant(contact);
							}
						} catch (Exception ex) {
							_logger.Error(ex, "Server sent an invalid participant list change");
						}
					});
					break;
				}
				case DomainEventType.LeaveConversation:
					OnLeaveConversation(e);
					break;

				case DomainEventType.ConferenceEntered:
					PlaceCallCommand.RaiseCanExecuteChanged();
					break;

				case DomainEventType.NonGroupContactConverted:
					// Point the existing chat at the converted contact, so the chat recent list displays the correct view.
					var conversionA = (NonGroupContactConversion)e.Data;
					var chatViewModel = Chats.FirstOrDefault(x => x.Callable == conversionA.NonGroupContact);
					if(chatViewModel != null) {
						chatViewModel.Callable = conversionA.GroupContact;
						// Refresh makes the sorted chat list display the new callable.
						ChatsView.Refresh();
					}
					break;

				case DomainEventType.NonGroupContactUnConverted:
					// Point the existing chat at the converted contact, so the chat recent list displays the correct view.
					var conversionB = (NonGroupContactConversion)e.Data;
					var chatViewModelB = Chats.FirstOrDefault(x => x.Callable == conversionB.GroupContact);
					if(chatViewModelB != null) {
						chatViewModelB.Callable = conversionB.NonGroupContact;
						ChatsView.Refresh();
					}
					break;

				default:
					break;

			}
		}
		
		/// <summary>
		/// Sent with this view model as the messenger token, so only recipients registered with
		/// that token receive the string.
		/// </summary>
		private void ScrollToLastChatMessage() {
			Messenger.Default.Send("ScrollLastChatMessageIntoView", this);
		}

		/// <summary>
		/// Removing the chat raises Remove, which recounts the badges. The search results are then
		/// rebuilt, and the chat is released last.
		/// </summary>
		private void OnLeaveConversation(DomainEventArgs e) {
			var callable = e.Data as Callable;
			if (callable == null) {
				return;
			}
			var chat = Chats.FirstOrDefault(x => x.Callable.CallableId == callable.CallableId);
			if (chat == null) {
				return;
			}
			Chats.Remove(chat);
			UpdateChatsFilter();
			_viewModelFactory.Release(chat);
		}

		/// <summary>
		/// These three menu items follow the current user's settings on every login change and
		/// after every call.
		/// </summary>
		private void SetMenuVisibilityFromSettings() {
			GetMenuItemViewModel(SkyMenuType.ViewRecordings).IsVisible = _login.CurrentUser.RecordingEnabled;
			GetMenuItemViewModel(SkyMenuType.Chats).IsVisible = _login.CurrentUser.EnableInstantMessaging;
			GetMenuItemViewModel(SkyMenuType.Favorites).IsVisible = _login.CurrentUser.FavoritesEnabled;
		}

		/// <summary>
		/// Sent messages are matched to chats by Recipient reference. A live message selects a
		/// newly created chat, or an existing chat that is not first in Chats. History messages
		/// select nothing and scroll only when they are the newest message in the chat.
		/// </summary>
		private void OnChatMessageSent(DomainEventArgs e) {
			var message = e.Data as OutboundChatMessage;
			if (message == null) {
				return;
			}
			var chat = Chats.FirstOrDefault(x => x.Callable == message.Recipient);
			if (chat == null) {
				chat = CreateNewChatViewModel(message.Recipient);
				if (!message.IsHistory) {
					SelectedChat = chat;
				}
			} else {
				if (!message.IsHistory && Chats.IndexOf(chat) != 0) {
					SelectedChat = chat;
				}
			}
			chat.AddMessage(message);
			if (message.IsHistory) {
				OnLastMessageInHistoryReached(chat, message);
			}
			else {
				ScrollToLastChatMessage();
			}
		}

		private void OnChatMessageReceived(object data) {
			var message = data as InboundChatMessage;
			if (message == null) {
				return;
			}
			// The conversation is identified from the message's sender and recipient.
			var target = GetChatTarget(message);
			if (target == null) {
				// Currently getting this when receiving chat messages that include contacts in the participant
				// list that have changed from non-group to group contacts. Makes it hard to correlate conversations.
				_logger.Warn(string.Format("Can't find target for incoming chat message, message sender = '{0}', message recipient = '{1}'", message.Sender, message.Recipient));
				return;
			}

			// Incoming messages are matched by CallableId, not by reference.
			var chat = Chats.FirstOrDefault(x => x.Callable.CallableId == target.CallableId);
			if (chat == null) {
				chat = CreateNewChatViewModel(target);
			} else {
				if (!message.IsHistory && Chats.IndexOf(chat) != 0) {
					SelectedChat = _selectedChat;
				}
			}

			// A chat created after the end-of-history signal inherits that flag.
			chat.EndOfMessagesSignalDetected = _endOfMessagesSignalReceived;
			chat.AddMessage(message);
			// If the chat is hidden by the current search, the search text is cleared so the chat
			// becomes visible.
			if (!ChatsView.PassesFilter(chat)) { // new chat from unknown sender/ no search text
				ChatsFilterText = null;
			}

			if (message.IsHistory) {
				OnLastMessageInHistoryReached(chat, message);
			} else {
				// The in-call chat view gets first claim on the message through the callback.
				// Messenger.Send delivers synchronously, so handled is set before the test below.
				bool handled = false;
				var e = new ChatHandledInCallMessage {
					Message = message,
					Callback = x => handled = x
				};
				Messenger.Default.Send(e);

				bool badge = false;
				Conference call = _callManager.GetCurrentConference();
				// An unhandled message is badged when another menu is open and in-call chat is
				// hidden, when Chats is open but shows a different chat or the menu is hidden, or
				// when the current call does not involve the message's conversation. Example: on
				// the Directory menu with in-call chat hidden, a message adds one to both the
				// chat's badge and the Chats menu badge.
				if (!handled && ((_selectedMenuItem.Type != SkyMenuType.Chats && !_shell.InCallChatMessagesAreVisible) || (_selectedMenuItem.Type == SkyMenuType.Chats && (!ReferenceEquals(SelectedChat, chat) || !_shell.IsSkyMenuVisible))
					|| (_callManager.InCall && ((call.IsMeeting && target == message.Sender) || (call.IsMeeting && target.DialString != call.Extension) || (_callManager.InCall && !call.IsMeeting && call.Participants.All(p => p.DialString != message.Sender.DialString)))))) {
					GetMenuItemViewModel(SkyMenuType.Chats).BadgeCount++;
					chat.BadgeCount++;
					badge = true;
				}

				// A balloon is shown for every badged message, and for an unbadged one when the
				// main window is inactive or minimized.
				bool toast = badge;
				if (!badge) {
					var window = Application.Current.MainWindow;
					if (!window.IsActive || (window.WindowState == WindowState.Minimized)) {
						toast = true;
					}
				}

				// Uses the same call test as the badge condition, so a message about another
				// conversation during a call is badged but shows no balloon.
				if ((_callManager.InCall && ((call.IsMeeting && target == message.Sender) || (call.IsMeeting && target.DialString != call.Extension) || (_callManager.InCall && !call.IsMeeting && call.Participants.All(p => p.DialString != message.Sender.DialString))))) {
					toast = false;
				}

				if (toast) {
					_shell.ShowChatMessageBalloon(message);
					// After a balloon, the current total is broadcast to the in-call badge.
					var totalBadgeCount = Chats.Sum(x => x.BadgeCount);
					Messenger.Default.Send(new NotificationMessage<int>(totalBadgeCount, "SetInCallChatBadgeCount"));
				}
			}
			ScrollToLastChatMessage();
		}

		/// <summary>
		/// Scrolls only when the history message carries the newest timestamp in the chat. Max over
		/// nullable values returns null when the chat has no ChatMessage items. The new chat is
		/// also scrolled into the chat list when it is the selected one.
		/// </summary>
		private void OnLastMessageInHistoryReached(ChatViewModel viewModel, ChatMessage message) {
			var mostRecentMessageTimestamp = viewModel.Messages.OfType<ChatMessage>().Max(m => (DateTime?)m.TimeStamp);
			var thisMessageTimestamp = message.TimeStamp;
			if (mostRecentMessageTimestamp == thisMessageTimestamp) {
				ScrollToLastChatMessage();
				if (ReferenceEquals(SelectedChat, viewModel)) {
					Messenger.Default.Send(new NotificationMessage<object>(viewModel, "ScrollNewChatContactIntoView"));
				}
			}
		}

		private Callable GetChatTarget(InboundChatMessage message) {
			Callable target;
			// When the message is addressed to the user's own callable (same reference), the
			// conversation is with the sender. Otherwise the recipient names it.
			if (message.Recipient == _callableRepository.Self) {
				target = message.Sender;
			} else {
				target = message.Recipient;
			}
			return target;
		}

		/// <summary>
		/// Adds the new chat to Chats. Meeting chats get the user as their first participant and
		/// ask the chat service for the rest, which arrives later as a ConversationParticipants
		/// event. Visible search results are rebuilt so the new chat appears in them.
		/// </summary>
		private ChatViewModel CreateNewChatViewModel(Callable callable) {
			var viewModel = _viewModelFactory.Create<ChatViewModel>(new { Callable = callable });
			Chats.Add(viewModel);
			if (callable is Meeting) {
				viewModel.AddParticipant(_callableRepository.Self);
				_chatService.GetConversationParticipants(callable);
			}
			if (_chatSearchVisible) {
				UpdateChatsFilter();
			}
			return viewModel;
		}

		/// <summary>
		/// Rebuilt on every toggle or text change. The text is fixed when the predicate is built,
		/// while the toggle fields are read each time an item is tested. Conditions combine with
		/// AND. Example: with Available and My both on, an offline personal contact is hidden,
		/// while an online one is shown if its text matches.
		/// </summary>
		private void UpdateFavoritesFilter() {
			var textPredicate = GetFilterPredicate(_favoritesFilterText);
			_favoriteCollectionView.Filter = x => {
				var viewModel = (CallableViewModel)x;
				if (_availableFavorites) {
					var contact = viewModel.Callable as Contact;
					if (contact != null && contact.Availability == Availability.Offline) {
						return false;
					}
				}
				if (_activeFavorites) {
					var meeting = viewModel.Callable as Meeting;
					if (meeting == null || meeting.ParticipantsCount == 0) {
						return false;
					}
				}
				if (_myFavorites) {
					if (!viewModel.IsPersonalContact && !viewModel.IsMeetingAndOwnedByMe) {
						return false;
					}
				}
				return textPredicate(viewModel.Callable);
			};
		}

		/// <summary>
		/// The cast assumes every item in the meetings list wraps a Meeting. Active hides meetings
		/// with no participants.
		/// </summary>
		private void UpdateMeetingsFilter() {
			var textPredicate = GetFilterPredicate(_meetingsFilterText);
			_meetingCollectionView.Filter = x => {
				var viewModel = (CallableViewModel)x;
				var meeting = (Meeting)viewModel.Callable;
				if (_activeMeetings && meeting.ParticipantsCount == 0) {
					return false;
				}
				if (_myMeetings && !viewModel.IsMeetingAndOwnedByMe) {
					return false;
				}
				return textPredicate(meeting);
			};
		}

		/// <summary>
		/// When presence is shown only on favorites, Unknown availability counts as offline for the
		/// Available filter.
		/// </summary>
		private void UpdateDirectoryFilter() {
			var textPredicate = GetFilterPredicate(_directoryFilterText);
			_contactsCollectionView.Filter = x => {
				var contact = ((CallableViewModel)x).Callable as Contact;
				if (_availableContacts) {
					if (!_login.CurrentUser.PresenceOnlyOnFavorites) {
						if (contact.Availability == Availability.Offline) {
							return false;
						}
					}
					else if (contact.Availability == Availability.Offline || contact.Availability == Availability.Unknown){
						return false;
					}
				}
				if (_myContacts && !contact.IsPersonalContact) {
					return false;
				}
				return textPredicate(contact);
			};
		}

		/// <summary>
		/// Only the Missed toggle narrows the list: non-missed recents are hidden, and other
		/// callables in the list are kept.
		/// </summary>
		private void UpdateRecentsFilter() {
			var textPredicate = GetFilterPredicate(_recentsFilterText);
			_recentsCollectionView.Filter = x => {
				var viewModel = (CallableViewModel)x;
				if (_missedRecents) {
					var recent = viewModel.Callable as Recent;
					if (recent != null && !recent.IsMissed) {
						return false;
					}
				}
				return textPredicate(viewModel.Callable);
			};
		}

		/// <summary>
		/// Matches case-insensitively on substrings of name, description, extension and the part of
		/// the SIP id before '@'. The full SIP id and the email match only exactly. Example: for a
		/// SIP id of the form a@b, text inside a matches, while text from b matches only when it is
		/// the whole id. An id starting with '@' splits into a single part, so the whole id is
		/// used.
		/// </summary>
		private static Predicate<Callable> GetFilterPredicate(string text) {
			return x => {
				if (string.IsNullOrEmpty(text)) {
					return true;
				}
				var filterString = text.ToLower();

				string name = x.Name == null ? string.Empty : x.Name.ToLower();
				string description = x.Description == null ? string.Empty : x.Description.ToLower();
				string extension = x.Extension == null ? string.Empty : x.Extension.ToLower();
				string sipId = x.SipId == null ? string.Empty : x.SipId.ToLower();
				var uriParts = sipId.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
				string uriName = uriParts.Length == 2 ? uriParts[0] : sipId;
				var contact = x as Contact;
				var email = contact == null || contact.Email == null ? string.Empty : contact.Email.ToLower();

				return name.Contains(filterString) || description.Contains(filterString) || extension.Contains(filterString) || uriName.Contains(filterString) || filterString == sipId || filterString == email;
			};
		}

		/// <summary>
		/// Collects the dial strings of connected participants other than the user, with any
		/// "contact:" text removed and lowercased, plus the meeting id. Each row is marked by
		/// CallableId, falling back to SipId. Example: participant "contact:ABC" becomes "abc", so
		/// a row whose CallableId is "Abc" is marked in conference.
		/// </summary>
		private static void SetCallableViewModelsInConference(Conference conference, IEnumerable<CallableViewModel> viewModels) {
            var dialStrings = conference.Participants.Where(x => !x.IsSelf && x.Status == "CONNECTED")
                .Select(x => x.DialString.Replace("contact:", null).ToLower()).ToList();
            if (conference.MeetingId != null) {
				dialStrings.Add(conference.MeetingId.ToLower());
			}
			foreach (var viewModel in viewModels) {
				var callableId = viewModel.CallableId == null ? null : viewModel.CallableId.ToLower();
				var sipId = viewModel.SipId == null ? null : viewModel.SipId.ToLower();
				if (callableId != null) {
					viewModel.InConference = dialStrings.Contains(callableId);
				}
				if (sipId != null && !viewModel.InConference) {
					viewModel.InConference = dialStrings.Contains(sipId);
				}
			}
		}

		/// <summary>
		/// Added contacts get a new row with its conference state and may consume the cached scroll
		/// id. Updated or deleted contacts are located among non-recent contact rows. An update
		/// swaps in a new view model at the same index, carrying over open details and the
		/// InConference flag. A delete announces the removal. The old row is released in both
		/// cases, and favorites and chats are brought in line.
		/// </summary>
		private void ContactChanged(ContactChangedEventArgs e) {
			var container = _contactViewModels;

			if (e.ChangeType == ChangeType.Added) {
				var addedViewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = e.Contact });

				container.Add(addedViewModel);
                
				var conference = _callManager.GetCurrentConference();
				if (conference != null) {
					var viewModels = new List<CallableViewModel> {addedViewModel};
					SetCallableViewModelsInConference(conference, viewModels);
				}

				if (_cachedContactId != null && _cachedContactId == e.Contact.CallableId) {
					if (_directoryMenuVisible) {
						if (!_contactsCollectionView.PassesFilter(addedViewModel)) {
							_contactsCollectionView.Filter = null;
						}
						_shell.ScrollContactIntoView(addedViewModel);
						_cachedContactId = null;
					}
				}
			}
			else {

				var changedContact = container.FirstOrDefault(x => x.Type == CallableType.Contact && x.CallableId == e.Contact.CallableId && !x.IsRecent);
				if (changedContact != null) {
					int i = container.IndexOf(changedContact);
					container.RemoveAt(i);
					CallableViewModel newViewModel = null;
					if (e.ChangeType == ChangeType.Updated) {
						newViewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = e.Contact });
						// The open details view model is moved to the new row and detached from
						// the old one before that row is released.
						if (changedContact.ContactDetailsViewModel != null) { // keep the ContactDetails open that was already open
							newViewModel.ContactDetailsViewModel = changedContact.ContactDetailsViewModel;
							changedContact.ContactDetailsViewModel = null;
						}
						newViewModel.InConference = changedContact.InConference;
						container.Insert(i, newViewModel);
						SendCallableReplacedMessage(container, changedContact, newViewModel, i);
						if (_cachedContactId != null && _cachedContactId == e.Contact.CallableId && _directoryMenuVisible) {
							_shell.ScrollContactIntoView(newViewModel);
							_cachedContactId = null;
						}
					} else {
						CallableRemoved(container, changedContact, i);
					}
					_viewModelFactory.Release(changedContact);
					// check if the details view is open for the item that changed, and update it too, if it was open
					var detailedContact = _contactViewModels.SingleOrDefault(x => x.ContactDetailsViewModel != null && x.ContactDetailsViewModel.Contact != null && x.ContactDetailsViewModel.CallableId == e.Contact.CallableId && !x.IsRecent);
					if (detailedContact != null) {
						var oldDetails = detailedContact.ContactDetailsViewModel;
						detailedContact.ContactDetailsViewModel = _viewModelFactory.Create<ContactDetailsViewModel>(new { contact = e.Contact });
						_viewModelFactory.Release(oldDetails);
					}

					// do the same as above for the favorites tab
					changedContact = _favoriteViewModels.FirstOrDefault(x => x.CallableId == e.Contact.CallableId);
					if (changedContact != null) {
						_favoriteViewModels.Remove(changedContact);
					}
					// Only updates create a replacement, and it joins favorites only when the
					// updated contact is still a favorite.
					if (e.ChangeType == ChangeType.Updated && newViewModel.Callable.Favorite) {
						_favoriteViewModels.Add(newViewModel);
					}
				}
				// Chat updates run even when no directory row matched, so a chat's callable stays
				// current.
				if (e.ChangeType == ChangeType.Updated) {
					var chat = Chats.FirstOrDefault(x => x.Callable.CallableId == e.Contact.CallableId);
					if (chat != null) {
						chat.Callable = e.Contact;
						// If the selected contact can no longer chat, the typed draft is
						// discarded.
						if (ReferenceEquals(_selectedChat, chat) && !chat.CanChat) {
							NewMessageText = null;
						}
						ChatsView.Refresh();
						PlaceCallCommand.RaiseCanExecuteChanged();
						ScrollToLastChatMessage();
					}
				}
				if (e.ChangeType == ChangeType.Deleted) {
					var chat = Chats.FirstOrDefault(x => x.Callable.CallableId == e.Contact.CallableId);
					if (chat != null) {
						Chats.Remove(chat);
						_viewModelFactory.Release(chat);
					}
				}
			}

			UpdateMyContactsFilterButtonVisible();
			UpdateFavoriteFilterButtonsVisibility();
		}

		/// <summary>
		/// Follows the same swap-at-index pattern as ContactChanged. Added meetings consume the
		/// cached id whatever menu is visible. An update for a meeting without a row returns early
		/// and skips the filter-button refresh.
		/// </summary>
		private void MeetingChanged(MeetingChangedEventArgs e) {
			var container = _meetingViewModels;

			if (e.ChangeType == ChangeType.Added) {
				var addedViewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = e.Meeting });

				container.Add(addedViewModel);

				if (_cachedMeetingId != null && _cachedMeetingId == e.Meeting.CallableId) {
						_shell.ScrollMeetingIntoView(addedViewModel);
						_cachedMeetingId = null;
				}
			}
			else {
				var changedMeeting = container.FirstOrDefault(x => x.IsMeeting && x.CallableId == e.Meeting.CallableId && !x.IsRecent);
				if (changedMeeting == null) {
					return;
				}
				int i = container.IndexOf(changedMeeting);
				container.RemoveAt(i);
				CallableViewModel newViewModel = null;
				if (e.ChangeType == ChangeType.Updated) {
					newViewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = e.Meeting });
					if (changedMeeting.MeetingDetailsViewModel != null) { // keep the MeetingDetails open that was already open
						newViewModel.MeetingDetailsViewModel = changedMeeting.MeetingDetailsViewModel;
						changedMeeting.MeetingDetailsViewModel = null;
					}
					newViewModel.InConference = changedMeeting.InConference;
					container.Insert(i, newViewModel);
					SendCallableReplacedMessage(container, changedMeeting, newViewModel, i);
					if (_cachedMeetingId != null && _cachedMeetingId == e.Meeting.CallableId) {
						_shell.ScrollMeetingIntoView(newViewModel);
						_cachedMeetingId = null;
					}
				}
				else {
					CallableRemoved(container, changedMeeting, i);
				}
				_viewModelFactory.Release(changedMeeting);

				// check if the details view is open for the item that changed, and update it too, if it was open
				var detailedMeeting = _meetingViewModels.SingleOrDefault(x => x.MeetingDetailsViewModel != null && x.MeetingDetailsViewModel.Meeting != null && x.MeetingDetailsViewModel.CallableId == e.Meeting.CallableId && !x.IsRecent);
				if (detailedMeeting != null) {
					var oldDetails = detailedMeeting.MeetingDetailsViewModel;
					// Open meeting details are rebuilt with both the new meeting and the current
					// user.
					detailedMeeting.MeetingDetailsViewModel = _viewModelFactory.Create<MeetingDetailsViewModel>(new { meeting = e.Meeting, CurrentUser = _login.CurrentUser });
					_viewModelFactory.Release(oldDetails);
				}

				// do the same as above for the favorites tab
				changedMeeting = _favoriteViewModels.FirstOrDefault(x => x.CallableId == e.Meeting.CallableId);
				if (changedMeeting != null) {
					_favoriteViewModels.Remove(changedMeeting);
				}
				if (e.ChangeType == ChangeType.Updated && newViewModel.Callable.Favorite) {
					_favoriteViewModels.Add(newViewModel);
				}
			}

			UpdateMyMeetingsFilterButtonVisible();
			UpdateFavoriteFilterButtonsVisibility();
		}

		/// <summary>
		/// New recents are inserted at the top. They are marked in conference when a participant's
		/// dial string equals the remote party exactly, with no prefix removal or lowercasing.
		/// </summary>
		private void RecentChanged(RecentChangedEventArgs e) {
			var container = _recentViewModels;

			if (e.ChangeType == ChangeType.Added) {
				var addedViewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = e.Recent });

				var conference = _callManager.GetCurrentConference();
				if (conference != null) {
					if (conference.Participants.Exists(x => x.DialString == e.Recent.RemoteParty)) {
						addedViewModel.InConference = true;
					}
				}
				container.Insert(0, addedViewModel);
			}
			else {

				// Recents are matched by RecentId and only among rows that wrap a Recent.
				var changedRecent = container.SingleOrDefault(x => x.IsRecent && ((Recent)x.Callable).RecentId == e.Recent.RecentId);
				if (changedRecent != null) {
					int i = container.IndexOf(changedRecent);
					container.RemoveAt(i);
					if (e.ChangeType == ChangeType.Updated) {
						var newViewModel = _viewModelFactory.Create<CallableViewModel>(new { Callable = e.Recent });
						if (changedRecent.ContactDetailsViewModel != null) { // keep the RecentDetails open that was already open
							newViewModel.ContactDetailsViewModel = changedRecent.ContactDetailsViewModel;
							changedRecent.ContactDetailsViewModel = null;
						}
						newViewModel.InConference = changedRecent.InConference;
						container.Insert(i, newViewModel);
						SendCallableReplacedMessage(container, changedRecent, newViewModel, i);
					} else {
						CallableRemoved(container, changedRecent, i);
					}
					_viewModelFactory.Release(changedRecent);
				}
			}
		}

		/// <summary>
		/// Announces that newViewModel replaced oldViewModel at the given index of the container.
		/// </summary>
		private static void SendCallableReplacedMessage(object container, object oldViewModel, object newViewModel, int index) {
			var msg = new ViewModelReplaced {
				Container = container,
				NewViewModel = newViewModel,
				OldViewModel = oldViewModel,
				Index = index
			};
			Messenger.Default.Send(new NotificationMessage<ViewModelReplaced>(msg, "CallableReplaced"));
		}

		/// <summary>
		/// Announces the removal and also drops the first recent row with the same CallableId.
		/// </summary>
		private void CallableRemoved(object container, object viewModel, int index) {
			var msg = new ViewModelRemoved {
				Container = container,
				ViewModel = viewModel,
				Index = index
			};
			Messenger.Default.Send(new NotificationMessage<ViewModelRemoved>(msg, "CallableDeleted"));
			if (viewModel is CallableViewModel) {
				var callable = (viewModel as CallableViewModel).Callable;
				var recentViewModel = _recentViewModels.FirstOrDefault(x => x.Callable.CallableId == callable.CallableId);
				if (recentViewModel != null) {
					_recentViewModels.Remove(recentViewModel);
				}
			}
		}

		/// <summary>
		/// Recomputed after every favorites change. A setter that turns a flag false also switches
		/// off the matching toggle.
		/// </summary>
		private void UpdateFavoriteFilterButtonsVisibility() {
			AllFavoritesVisible = _favoriteViewModels.Count > 0;
			AvailableFavoritesVisible = _favoriteViewModels.Select(x => x.Callable).OfType<Contact>().Any(x => x.Availability != Availability.Offline);
			ActiveFavoritesVisible = _favoriteViewModels.Select(x => x.Callable).OfType<Meeting>().Any();
			MyFavoritesVisible = _favoriteViewModels.Any(x => x.IsPersonalContact || x.IsMeetingAndOwnedByMe);
		}

		private void LaunchInternationalUrl() {
			try {
				// Opens the URL through the shell. Any failure shows a localized error followed by
				// the exception message.
				Process.Start(new ProcessStartInfo(_login.CurrentUser.InternationalUrl) { UseShellExecute = true });
			} catch (Exception exception) {
				var sb = new StringBuilder();
				sb.AppendLine(TextResolver.Get("UrlOpenError"));
				sb.AppendLine();
				sb.AppendLine();
				sb.Append(exception.Message);
				_viewService.Error(this, sb.ToString());
			}
		}

		private void ClearRecents() {
			// The recents list is emptied by the RecentsCleared case of DomainEvent, not here.
			_callableRepository.DeleteHistory();
		}

		private void SelectChatContact() {
			// The picker receives the live contact and meeting collections, not copies.
			ChatSelectContactViewModel = _viewModelFactory.Create<ChatSelectContactViewModel>(new { contacts = _contactViewModels, meetings = _meetingViewModels });
			_shell.ShowChatSelectList();
		}

		private void SelectFavoriteToAdd() {
			AddToFavoritesViewModel = _viewModelFactory.Create<AddToFavoritesViewModel>(new { contacts = _contactViewModels, meetings = _meetingViewModels });
		}

		/// <summary>
		/// With no explicit target and exactly two results, a header and one item, that item is
		/// used. For example, a search matching one chat yields [RecentChats header, chat]. The
		/// search text is cleared before the chat opens.
		/// </summary>
		private void StartChat(ViewModelBase target) {
			Callable callable = null;
			if (target == null && ChatResults.Count() == 2) { // has header, so check if only one real result
				target = ChatResults.Skip(1).First();
			}

			if (target != null) {
				if (target is CallableViewModel) {
					var viewModel = (CallableViewModel)target;
					callable = viewModel.Callable;
				}
				else if (target is ChatViewModel) {
					var viewModel = (ChatViewModel)target;
					callable = viewModel.Callable;
				}
				if (callable != null) {
					ChatsFilterText = null;
					StartChat(callable);
				}
			}
		}

		private void SendChatMessage() {
			// Sends the message, then clears both the chat's cached draft and the input box.
			_chatService.Send(_selectedChat.Callable, _newMessageText);
			_selectedChat.CachedOutboundText = null;
			NewMessageText = null;
		}

		private bool CanSendChatMessage() {
			return _selectedChat != null && !string.IsNullOrWhiteSpace(_newMessageText);
		}

		private void PlaceCall() {
			var contact = _selectedChat.Callable;
			_calledFromChat = true;
			_callManager.MakeCall(CallType.Video, contact.DisplayName, contact.DialString);
		}

		/// <summary>
		/// False when no chat is selected, when the chat's callable is already in the current
		/// conference (dial string without "contact:" equals CallableId), or when it is offline.
		/// </summary>
		private bool CanPlaceCall() {
			if (_selectedChat == null) {
				return false;
			}
			var contact = _selectedChat.Callable;
			var call = _callManager.GetCurrentConference();
			if (call != null) {
				if (call.Participants.Select(x => x.DialString.Replace("contact:", string.Empty)).Any(x => x == contact.CallableId)) {
					return false;
				}
			}
			return contact.Availability != Availability.Offline;
		}

		private void ConvertToGroupContact() {
			_callableRepository.CreateContact(_selectedChat.Callable.DisplayName, _selectedChat.Callable.DialString);
		}

		private void CopyChatMessage(object message) {
			try {
				// Copies the message's ToString text. A clipboard failure shows a localized error.
				Clipboard.SetData(DataFormats.UnicodeText, message.ToString());
			}
			catch (Exception) {
				_viewService.Error(this, TextResolver.Get("ClipboardError"));
			}
		}

		private bool CanCopyChatMessage(object arg) {
			return arg is ChatMessage;
		}

		/// <summary>
		/// Builds one line per message as "(timestamp) sender: text". Failed messages are skipped,
		/// and outbound ones are labelled with the current user's name.
		/// </summary>
		private void CopyChatConversation() {
			var sb = new StringBuilder();
			foreach (var message in _selectedChat.Messages.OfType<ChatMessage>()) {
				if (message is FailedChatMessage) {
					continue;
				}
				string sender;
				if (message is OutboundChatMessage) {
					sender = _login.CurrentUser.Name;
				}
				else {
					sender = ((InboundChatMessage)message).Sender.Name;
				}
				sb.AppendFormat("({0}) {1}: {2}", message.TimeStamp, sender, message.Text);
				sb.AppendLine();
			}
			try {
				Clipboard.SetData(DataFormats.UnicodeText, sb.ToString());
			}
			catch (Exception) {
				_viewService.Error(this, TextResolver.Get("ClipboardError"));
			}
		}

		private void ViewRecordings() {
			LaunchUrl(_login.CurrentUser.RecordingUrl);
		}

		private bool CanViewRecordings() {
			return _viewRecordingsEnabled;
		}

		/// <summary>
		/// Starts with the user's name, adds a video-number line when a SIP id exists, and adds a
		/// voice line only when both primary number and extension are set.
		/// </summary>
		public string ContactInfo {
			get {
				var builder = new StringBuilder();
				builder.Append(_login.CurrentUser.Name);
				string sipId = string.IsNullOrEmpty(_login.CurrentUser.SipId) ? null : TextResolver.Get("VideoNumber", _login.CurrentUser.SipId);
				if (sipId != null) {
					builder.AppendLine();
					builder.Append(sipId);
				}
				if (!string.IsNullOrEmpty(_login.CurrentUser.PrimaryNumber) && !string.IsNullOrEmpty(_login.CurrentUser.Extension)) {
					string dialInText = TextResolver.Get("Voice", _login.CurrentUser.PrimaryNumber, _login.CurrentUser.Extension);
					builder.AppendLine();
					builder.Append(dialInText);
				}
				return builder.ToString();
			}
		}

		public bool InternationalUrlExists {
			get {
				return !string.IsNullOrEmpty(_login.CurrentUser.InternationalUrl);
			}
		}

		public string InternationalUrl {
			get {
				return _login.CurrentUser.InternationalUrl;
			}
		}

		public bool CanInviteNewUser {
			get {
				return !string.IsNullOrEmpty(_login.CurrentUser.InviteUserUrl);
			}
		}

		public MeetingDetailsViewModel MeetingDetailsViewModel {
			get {
				return _meetingDetailsViewModel;
			}
			// Each assignment releases the previous view model to the factory before storing the
			// new one. Assigning null closes it. The three setters below follow the same rule.
			private set {
				if (_meetingDetailsViewModel != null) {
					_viewModelFactory.Release(_meetingDetailsViewModel);
				}
				_meetingDetailsViewModel = value;
				RaisePropertyChanged(() => MeetingDetailsViewModel);
			}
		}

		public bool CanEditMeetings {
			get {
				return _callableRepository.CanEditMeetings;
			}
		}
		
		public ContactDetailsViewModel ContactDetailsViewModel {
			get {
				return _contactDetailsViewModel;
			}
			private set {
				if (_contactDetailsViewModel != null) {
					_viewModelFactory.Release(_contactDetailsViewModel);
				}
				_contactDetailsViewModel = value;
				RaisePropertyChanged(() => ContactDetailsViewModel);
			}
		}

		public AddToFavoritesViewModel AddToFavoritesViewModel {
			get {
				return _addToFavoritesViewModel;
			}
			private set {
				if (_addToFavoritesViewModel != null) {
					_viewModelFactory.Release(_addToFavoritesViewModel);
				}
				_addToFavoritesViewModel = value;
				RaisePropertyChanged(() => AddToFavoritesViewModel);
			}
		}

		public ChatSelectContactViewModel ChatSelectContactViewModel {
			get {
				return _chatSelectContactViewModel;
			}
			private set {
				if (_chatSelectContactViewModel != null) {
					_viewModelFactory.Release(_chatSelectContactViewModel);
				}
				_chatSelectContactViewModel = value;
				RaisePropertyChanged(() => ChatSelectContactViewModel);
			}
		}

		public bool LoadingIndicatorsVisible {
			get {
				return _loadingIndicatorsVisible;
			}
			private set {
				if (_loadingIndicatorsVisible == value) {
					return;
				}
				_loadingIndicatorsVisible = value;
				RaisePropertyChanged(() => LoadingIndicatorsVisible);
			}
		}

		public bool ChatLoadingIndicatorVisible {
			get {
				return _chatLoadingIndicatorVisible;
			}
			private set {
				if (_chatLoadingIndicatorVisible == value) {
					return;
				}
				_chatLoadingIndicatorVisible = value;
				RaisePropertyChanged(() => ChatLoadingIndicatorVisible);
			}
		}

		private void ClearFilterTexts() {
			if (_chatSelectContactViewModel != null) {
				_chatSelectContactViewModel.FilterText = null;
			}
			if (_addToFavoritesViewModel != null) {
				_addToFavoritesViewModel.FilterText = null;
			}
			FavoritesFilterText = null;
			ChatsFilterText = null;
			DirectoryFilterText = null;
			MeetingsFilterText = null;
			RecentsFilterText = null;
		}

		private void ClearMenuItemBadges() {
			if (_menuItems == null) {
				return;
			}
			foreach (var item in _menuItems) {
				item.BadgeCount = 0;
			}
		}

		/// <summary>
		/// Only Remove, Replace and Reset trigger a recount. A chat added with a nonzero badge is
		/// not counted until a later change.
		/// </summary>
		private void OnChatsChanged(object sender, NotifyCollectionChangedEventArgs e) {
			switch (e.Action) {
				case NotifyCollectionChangedAction.Remove:
				case NotifyCollectionChangedAction.Replace:
				case NotifyCollectionChangedAction.Reset:
					UpdateBothChatMenuBadgeCounts();
					break;
			}
		}

		/// <summary>
		/// Turning All on clears the other three fields directly, not through their setters, so
		/// ToggleOffAllFavorites is not reentered. Turning All off leaves the others as they are.
		/// </summary>
		public bool AllFavorites {
			get {
				return _allFavorites;
			}
			set {
				if (_allFavorites == value) {
					return;
				}
				_allFavorites = value;
				if (_allFavorites) {
					if (_availableFavorites) {
						_availableFavorites = false;
						RaisePropertyChanged(() => AvailableFavorites);
					}
					if (_activeFavorites) {
						_activeFavorites = false;
						RaisePropertyChanged(() => ActiveFavorites);
					}
					if (_myFavorites) {
						_myFavorites = false;
						RaisePropertyChanged(() => MyFavorites);
					}
				}
				RaisePropertyChanged(() => AllFavorites);
				UpdateFavoritesFilter();
			}
		}

		public bool AvailableFavorites {
			get {
				return _availableFavorites;
			}
			set {
				if (_availableFavorites == value) {
					return;
				}
				_availableFavorites = value;
				RaisePropertyChanged(() => AvailableFavorites);
				// The filter is rebuilt before All is cleared, which does not matter because the
				// filter never reads All. The same applies to the two setters below.
				UpdateFavoritesFilter();
				ToggleOffAllFavorites(value);
			}
		}

		public bool ActiveFavorites {
			get {
				return _activeFavorites;
			}
			set {
				if (_activeFavorites == value) {
					return;
				}
				_activeFavorites = value;
				RaisePropertyChanged(() => ActiveFavorites);
				UpdateFavoritesFilter();
				ToggleOffAllFavorites(value);
			}
		}

		public bool MyFavorites {
			get {
				return _myFavorites;
			}
			set {
				if (_myFavorites == value) {
					return;
				}
				_myFavorites = value;
				RaisePropertyChanged(() => MyFavorites);
				UpdateFavoritesFilter();
				ToggleOffAllFavorites(value);
			}
		}

		public bool AllFavoritesVisible {
			get {
				return _allFavoritesVisible;
			}
			set {
				if (_allFavoritesVisible == value) {
					return;
				}
				_allFavoritesVisible = value;
				RaisePropertyChanged(() => AllFavoritesVisible);
				// Hiding a filter button also deselects its toggle, which rebuilds the filter.
				if (!_allFavoritesVisible && _allFavorites) {
					AllFavorites = false;
				}
			}
		}

		public bool AvailableFavoritesVisible {
			get {
				return _availableFavoritesVisible;
			}
			set {
				if (_availableFavoritesVisible == value) {
					return;
				}
				_availableFavoritesVisible = value;
				RaisePropertyChanged(() => AvailableFavoritesVisible);
				if (!_availableFavoritesVisible && _availableFavorites) {
					AvailableFavorites = false;
				}
			}
		}

		public bool ActiveFavoritesVisible {
			get {
				return _activeFavoritesVisible;
			}
			set {
				if (_activeFavoritesVisible == value) {
					return;
				}
				_activeFavoritesVisible = value;
				RaisePropertyChanged(() => ActiveFavoritesVisible);
				if (!_activeFavoritesVisible && _activeFavorites) {
					ActiveFavorites = false;
				}
			}
		}

		public bool MyFavoritesVisible {
			get {
				return _myFavoritesVisible;
			}
			set {
				if (_myFavoritesVisible == value) {
					return;
				}
				_myFavoritesVisible = value;
				RaisePropertyChanged(() => MyFavoritesVisible);
				if (!_myFavoritesVisible && _myFavorites) {
					MyFavorites = false;
				}
			}
		}

		/// <summary>
		/// All and My are mutually exclusive; Active combines with either.
		/// </summary>
		public bool AllMeetings {
			get {
				return _allMeetings;
			}
			set {
				if (_allMeetings == value) {
					return;
				}
				_allMeetings = value;
				if (_allMeetings && _myMeetings) {
					_myMeetings = false;
					RaisePropertyChanged(() => MyMeetings);
				}
				RaisePropertyChanged(() => AllMeetings);
				UpdateMeetingsFilter();
			}
		}

		public bool ActiveMeetings {
			get {
				return _activeMeetings;
			}
			set {
				if (_activeMeetings == value) {
					return;
				}
				_activeMeetings = value;
				RaisePropertyChanged(() => ActiveMeetings);
				UpdateMeetingsFilter();
			}
		}

		public bool MyMeetings {
			get {
				return _myMeetings;
			}
			set {
				if (_myMeetings == value) {
					return;
				}
				_myMeetings = value;
				if (_myMeetings && _allMeetings) {
					_allMeetings = false;
					RaisePropertyChanged(() => AllMeetings);
				}
				RaisePropertyChanged(() => MyMeetings);
				UpdateMeetingsFilter();
			}
		}

		/// <summary>
		/// All and My are mutually exclusive; Available combines with either.
		/// </summary>
		public bool AllContacts {
			get {
				return _allContacts;
			}
			set {
				if (_allContacts == value) {
					return;
				}
				_allContacts = value;
				if (_allContacts && _myContacts) {
					_myContacts = false;
					RaisePropertyChanged(() => MyContacts);
				}
				RaisePropertyChanged(() => AllContacts);
				UpdateDirectoryFilter();
			}
		}

		public bool AvailableContacts {
			get {
				return _availableContacts;
			}
			set {
				if (_availableContacts == value) {
					return;
				}
				_availableContacts = value;
				RaisePropertyChanged(() => AvailableContacts);
				UpdateDirectoryFilter();
			}
		}

		public bool MyContacts {
			get {
				return _myContacts;
			}
			set {
				if (_myContacts == value) {
					return;
				}
				_myContacts = value;
				if (_myContacts && _allContacts) {
					_allContacts = false;
					RaisePropertyChanged(() => AllContacts);
				}
				RaisePropertyChanged(() => MyContacts);
				UpdateDirectoryFilter();
			}
		}

		/// <summary>
		/// All does not affect the recents predicate; only Missed narrows it.
		/// </summary>
		public bool AllRecents {
			get {
				return _allRecents;
			}
			set {
				if (_allRecents == value) {
					return;
				}
				_allRecents = value;
				RaisePropertyChanged(() => AllRecents);
				UpdateRecentsFilter();
			}
		}

		public bool MissedRecents {
			get {
				return _missedRecents;
			}
			set {
				if (_missedRecents == value) {
					return;
				}
				_missedRecents = value;
				RaisePropertyChanged(() => MissedRecents);
				UpdateRecentsFilter();
			}
		}

		/// <summary>
		/// When no owned meeting remains, the My Meetings filter is turned off too.
		/// </summary>
		public bool MyMeetingsFilterButtonVisible {
			get {
				return _myMeetingsFilterButtonVisible;
			}
			set {
				if (_myMeetingsFilterButtonVisible == value) {
					return;
				}
				_myMeetingsFilterButtonVisible = value;
				RaisePropertyChanged(() => MyMeetingsFilterButtonVisible);
				if (!_myMeetingsFilterButtonVisible && _myMeetings) {
					MyMeetings = false;
				}
			}
		}

		public bool MyContactsFilterButtonVisible {
			get {
				return _myContactsFilterButtonVisible;
			}
			set {
				if (_myContactsFilterButtonVisible == value) {
					return;
				}
				_myContactsFilterButtonVisible = value;
				RaisePropertyChanged(() => MyContactsFilterButtonVisible);
				if (!_myContactsFilterButtonVisible && _myContacts) {
					MyContacts = false;
				}
			}
		}

		/// <summary>
		/// The new view model is published before the old one is cleaned up and released.
		/// </summary>
		public ViewModelBase SelectedMenuViewModel {
			get {
				return _selectedMenuViewModel;
			}
			set {
				if (_selectedMenuViewModel == value) {
					return;
				}
				var old = _selectedMenuViewModel;
				_selectedMenuViewModel = value;
				RaisePropertyChanged(() => SelectedMenuViewModel);
				Cleanup(old);
			}
		}

		/// <summary>
		/// Hides popups and every menu panel, then shows the one for the chosen type. Recents
		/// clears the missed-call count. Chats clears the selected chat's badge. Invite creates a
		/// fresh invitation view model. The chat select list closes whenever Chats is not shown,
		/// and the change is raised last, after the stretch mode is set.
		/// </summary>
		public SkyMenuItemViewModel SelectedMenuItem {
			get {
				return _selectedMenuItem;
			}
			
			set {
				if (_selectedMenuItem == value) {
					return;
				}
				
				_selectedMenuItem = value;

				_shell.HidePopupMenus();

				FavoritesMenuVisible = false;
				MeetingMenuVisible = false;
				DirectoryMenuVisible = false;
				RecentMenuVisible = false;
				ChatsMenuVisible = false;
				InviteMenuVisible = false;
				ViewRecordingsVisible = false;
				
				switch (_selectedMenuItem.Type) {
					case SkyMenuType.Favorites:
						FavoritesMenuVisible = true;
						SelectedMenuViewModel = null;
						break;

					case SkyMenuType.Meetings:
						MeetingMenuVisible = true;
						SelectedMenuViewModel = null;
						break;

					case SkyMenuType.Directory:
						DirectoryMenuVisible = true;
						SelectedMenuViewModel = null;
						break;

					case SkyMenuType.Recents:
						RecentMenuVisible = true;
						// Opening Recents resets the missed-call count that MissedCall
						// accumulates.
						_missedCallCount = 0;
						GetMenuItemViewModel(SkyMenuType.Recents).BadgeCount = 0;
						SelectedMenuViewModel = null;
						break;

					case SkyMenuType.Chats:
						ChatsMenuVisible = true;
						if (_selectedChat != null && _selectedChat.BadgeCount > 0) {
							_selectedChat.BadgeCount = 0;
							UpdateBothChatMenuBadgeCounts();
						}
						SelectedMenuViewModel = null;
						break;

					case SkyMenuType.ViewRecordings:
						ViewRecordingsVisible = true;
						SelectedMenuViewModel = null;
						break;

					case SkyMenuType.Invite:
						InviteMenuVisible = true;
						SelectedMenuViewModel = GetInvitationViewModel();
						break;
				}

				if (!ChatsMenuVisible) {
					_shell.HideChatSelectList();
				}

				UpdateStretchMode();

				RaisePropertyChanged(() => SelectedMenuItem);
			}
		}

		public string FavoritesFilterText {
			get {
				return _favoritesFilterText;
			}
			// Each text setter rebuilds its filter before raising the property change.
			set {
				if (_favoritesFilterText == value) {
					return;
				}
				_favoritesFilterText = value;
				UpdateFavoritesFilter();
				RaisePropertyChanged(() => FavoritesFilterText);
			}
		}

		public bool FavoritesMenuVisible {
			get {
				return _favoritesMenuVisible;
			}
			set {
				if (_favoritesMenuVisible == value) {
					return;
				}
				_favoritesMenuVisible = value;
				RaisePropertyChanged(() => FavoritesMenuVisible);
			}
		}

		public string MeetingsFilterText {
			get {
				return _meetingsFilterText;
			}
			set {
				if (_meetingsFilterText == value) {
					return;
				}
				_meetingsFilterText = value;
				UpdateMeetingsFilter();
				RaisePropertyChanged(() => MeetingsFilterText);
			}
		}

		public bool MeetingMenuVisible {
			get {
				return _meetingMenuVisible;
			}
			set {
				if (_meetingMenuVisible == value) {
					return;
				}
				_meetingMenuVisible = value;
				RaisePropertyChanged(() => MeetingMenuVisible);
			}
		}

		public string DirectoryFilterText {
			get {
				return _directoryFilterText;
			}
			set {
				if (_directoryFilterText == value) {
					return;
				}
				_directoryFilterText = value;	
				UpdateDirectoryFilter();
				RaisePropertyChanged(()=>DirectoryFilterText);
			}
		}

		public bool DirectoryMenuVisible {
			get {
				return _directoryMenuVisible;
			}
			set {
				if (_directoryMenuVisible == value) {
					return;
				}
				_directoryMenuVisible = value;
				RaisePropertyChanged(() => DirectoryMenuVisible);
			}
		}

		public string RecentsFilterText {
			get {
				return _recentsFilterText;
			}
			set {
				if (_recentsFilterText == value) {
					return;
				}
				_recentsFilterText = value;
				UpdateRecentsFilter();
				RaisePropertyChanged(()=>RecentsFilterText);
			}
		}

		public bool RecentMenuVisible {
			get {
				return _recentMenuVisible;
			}
			set {
				if (_recentMenuVisible == value) {
					return;
				}
				_recentMenuVisible = value;
				RaisePropertyChanged(() => RecentMenuVisible);
			}
		}

		public bool ChatsMenuVisible {
			get {
				return _chatsMenuVisible;
			}
			set {
				if (_chatsMenuVisible == value) {
					return;
				}
				_chatsMenuVisible = value;
				RaisePropertyChanged(() => ChatsMenuVisible);
			}
		}

		public bool InviteMenuVisible {
			get {
				return _inviteMenuVisible;
			}
			set {
				if (_inviteMenuVisible == value) {
					return;
				}
				_inviteMenuVisible = value;
				RaisePropertyChanged(() => InviteMenuVisible);
			}
		}

		public bool ViewRecordingsVisible {
			get {
				return _viewRecordingsVisible;
			}
			set {
				if (_viewRecordingsVisible == value) {
					return;
				}
				_viewRecordingsVisible = value;
				RaisePropertyChanged(() => ViewRecordingsVisible);
			}
		}

		public string NewMessageText {
			get {
				return _newMessageText;
			}
			set {
				if (_newMessageText == value) {
					return;
				}
				_newMessageText = value;
				RaisePropertyChanged(() => NewMessageText);
			}
		}

		public ChatViewModel SelectedChat {
			get {
				return _selectedChat;
			}

			// The draft text belongs to each chat. Example: typing "hi" in chat A and switching to
			// chat B stores "hi" on A and loads B's draft; whitespace-only drafts are stored as
			// null. A newly selected chat has its badge zeroed. Meeting chats show the
			// participants toggle and the user's last preference, other chats hide both.
			set {
				if (_selectedChat == value) {
					return;
				}
				if (_selectedChat != null) {
					_selectedChat.CachedOutboundText = !string.IsNullOrWhiteSpace(_newMessageText) ? _newMessageText : null;
					NewMessageText = null;
				}
				_selectedChat = value;
				if (_selectedChat != null) {
					NewMessageText = _selectedChat.CachedOutboundText;
					Messenger.Default.Send<string>("SetNewChatMessageCaretToEnd");
				}
				RaisePropertyChanged(()=>SelectedChat);

				UpdateStretchMode();

				SendChatMessageCommand.RaiseCanExecuteChanged();
				PlaceCallCommand.RaiseCanExecuteChanged();
				if (_selectedChat == null) {
					return;
				}
				
				_selectedChat.BadgeCount = 0;
				UpdateBothChatMenuBadgeCounts();
				ScrollToLastChatMessage();
				if (_selectedChat.Callable is Meeting) {
					ToggleParticipantsButtonVisible = true;
					ParticipantsVisible = _participantsListRequested;
				}
				else {
					ToggleParticipantsButtonVisible = false;
					ParticipantsVisible = false;
				}
			}
		}

		public bool ChatSearchVisible {
			get {
				return _chatSearchVisible;
			}
			set {
				if (_chatSearchVisible == value) {
					return;
				}
				_chatSearchVisible = value;
				RaisePropertyChanged(() => ChatSearchVisible);
			}
		}

		public ViewModelBase SelectedSearchChat {
			get {
				return _selectedSearchChat;
			}
			set {
				if (_selectedSearchChat == value) {
					return;
				}
				_selectedSearchChat = value;
				RaisePropertyChanged(() => SelectedSearchChat);
			}
		}

		public string ChatsFilterText {
			get {
				return _chatsFilterText;
			}
			set {
				if (_chatsFilterText == value) {
					return;
				}
				_chatsFilterText = value;
				UpdateChatsFilter();
				RaisePropertyChanged(() => ChatsFilterText);
			}
		}

		/// <summary>
		/// Splits the colon-separated domain list, dropping empty entries, and inserts the app name
		/// and the joined domains into the localized text. Example: "a:b" becomes "a" + delimiter +
		/// "b"; a value such as "::" yields null.
		/// </summary>
		public string InviteLimitationText {
			get {
				var domains = _login.CurrentUser.SelfSignupDomainFilter;
				if (string.IsNullOrWhiteSpace(domains)) {
					return null;
				}

				// Domains are separated by colons, so split list of domains to get each domain separately
				var splitDomains = domains.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

				if (splitDomains.Length == 0) {
					return null;
				}

				// Re-join resulting array so it contains a readable list
				return String.Format(TextResolver.Get("YouCanOnlyInviteDomains"), TextResolver.AppName, String.Join(TextResolver.Get("CommaDelimiter"), splitDomains));
			}
		}

		public string LoggedInUser {
			get {
				return _login.CurrentUser.Name;
			}
		}
		
		public bool ParticipantListRequested {
			get {
				return _participantsListRequested;
			}
			// The user's preference. It also sets the current visibility and swaps the tooltip
			// between hide and show.
			set {
				if (_participantsListRequested == value) {
					return;
				}
				_participantsListRequested = value;
				RaisePropertyChanged(() => ParticipantListRequested);
				ParticipantsVisible = value;
				string tooltip = _participantsListRequested ? "HideParticipants" : "ShowParticipants";
				ToggleParticipantsVisibleTooltipText = TextResolver.Get(tooltip);
			}
		}

		public bool ParticipantsVisible {
			get {
				return _participantsListVisible;
			}
			set {
				if (_participantsListVisible == value) {
					return;
				}
				_participantsListVisible = value;
				RaisePropertyChanged(() => ParticipantsVisible);
			}
		}

		public bool ToggleParticipantsButtonVisible {
			get {
				return _toggleParticipantsButtonVisible;
			}
			set {
				if (_toggleParticipantsButtonVisible == value) {
					return;
				}
				_toggleParticipantsButtonVisible = value;
				RaisePropertyChanged(() => ToggleParticipantsButtonVisible);
			}
		}

		public string ToggleParticipantsVisibleTooltipText {
			get {
				return _toggleParticipantsVisibleTooltipText;
			}
			set {
				if (_toggleParticipantsVisibleTooltipText == value) {
					return;
				}
				_toggleParticipantsVisibleTooltipText = value;
				RaisePropertyChanged(() => ToggleParticipantsVisibleTooltipText);
			}
		}

		/// <summary>
		/// Created on first use and sorted newest first by MostRecentMessageTimeStamp. Live sorting
		/// is turned on when the view supports it, so new messages reorder the list.
		/// </summary>
		public ListCollectionView ChatsView {
			get {
				if (_chatsView != null) {
					return _chatsView;
				}
				_chatsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Chats);
				_chatsView.SortDescriptions.Add(new SortDescription("MostRecentMessageTimeStamp", ListSortDirection.Descending));
				if (_chatsView.CanChangeLiveSorting) {
					_chatsView.LiveSortingProperties.Add("MostRecentMessageTimeStamp");
					_chatsView.IsLiveSorting = true;
				}
				return _chatsView;
			}
		}

		public bool IsChatEnabled {
			get {
				return _isChatEnabled;
			}
			set {
				if (_isChatEnabled == value) {
					return;
				}
				_isChatEnabled = value;
				RaisePropertyChanged(() => IsChatEnabled);
			}
		}

		/// <summary>
		/// Turning on any favorites toggle other than All switches All off without going through
		/// its setter.
		/// </summary>
		private void ToggleOffAllFavorites(bool other) {
			if (other) {
				if (_allFavorites) {
					_allFavorites = false;
					RaisePropertyChanged(() => AllFavorites);
				}
			}
		}

		/// <summary>
		/// Empty text hides the search results. Otherwise it lists chats that have at least one
		/// message, newest first, then IM-capable contacts and unprotected meetings sorted by name,
		/// each group under its own header. Directory rows that already have a chat are removed.
		/// Example: "ann" with a chat for Ann and a contact Anna gives [RecentChats, Ann,
		/// DirectoryAndMeetings, Anna]. With no match, the result is a single NoMatches header.
		/// </summary>
		private void UpdateChatsFilter() {
			if (string.IsNullOrEmpty(_chatsFilterText)) {
				ChatSearchVisible = false;
				return;
			}
			ChatSearchVisible = true;
			var filterCriteria = _chatsFilterText.ToLower();
			Func<CallableViewModel, bool> contactsPredicate = vm => {
				var contact = (Contact)vm.Callable;
				if (!contact.SupportsInstantMsg) {
					return false;
				}
				return filterCriteria == null || contact.Name.ToLower().Contains(filterCriteria);
			};
			Func<CallableViewModel, bool> meetingsPredicate = vm => {
				if (vm.IsPasscodeProtected) {
					return false;
				}
				var meeting = (Meeting)vm.Callable;
				var meetingDes = meeting.Description == null ? string.Empty : meeting.Description.ToLower();
				return (meeting.Name.ToLower().Contains(filterCriteria) || meetingDes.Contains(filterCriteria));
			};
			Func<ChatViewModel, bool> chatsPredicate = x => {
				if (!x.MostRecentMessageTimeStamp.HasValue) {
					return false;
				}
				var contact = x.Callable as Contact;
				if (contact != null) {
					if (!contact.SupportsInstantMsg) {
						return false;
					}
					return filterCriteria == null || contact.Name.ToLower().Contains(filterCriteria);
				}
				var meeting = x.Callable as Meeting;
				if (meeting != null) {
					var meetingDes = meeting.Description == null ? string.Empty : meeting.Description.ToLower();
					return filterCriteria == null || ((meeting.Name.ToLower().Contains(filterCriteria) || meetingDes.Contains(filterCriteria)));
				}
				return true;
			};

			var chatResults = Chats.Where(chatsPredicate).OrderByDescending(x => x.MostRecentMessageTimeStamp);
			var directory = _contactViewModels.Where(contactsPredicate).Concat(_meetingViewModels.Where(meetingsPredicate)).OrderBy(x => x.Name).ToList();

			// remove duplicate chats from the Directory results list
			chatResults.Select(chat => directory.SingleOrDefault(c => c.CallableId == chat.Callable.CallableId)).Where(match => match != null).ForEach(match => directory.Remove(match));

			var results = new List<ViewModelBase>();
			if (chatResults.Any()) {
				results.AddRange(_recentChatsHeader.Concat<ViewModelBase>(chatResults.AsEnumerable()));
			}
			if (directory.Any()) {
				results.AddRange(_callablesHeader.Concat<ViewModelBase>(directory.AsEnumerable()));
			}
			if (!results.Any()) {
				results.Add(new ListboxHeaderViewModel(TextResolver.Get("NoMatches", filterCriteria)));
			}
			ChatResults = results;
		}

		/// <summary>
		/// Failures show a localized error containing the URL, followed by the exception message.
		/// </summary>
		private void LaunchUrl(string url) {
			try {
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			} catch (Exception exception) {
				var sb = new StringBuilder();
				sb.Append(TextResolver.Get("UrlError", url));
				sb.AppendLine();
				sb.AppendLine();
				sb.Append(exception.Message);
				_viewService.Error(this, sb.ToString());
			}
		}

		private SkyMenuItemViewModel GetMenuItemViewModel(SkyMenuType type) {
			// CreateMenuItems builds one item per type, so Single finds exactly one.
			return MenuItems.Single(x => x.Type == type);
		}

		/// <summary>
		/// The menu stretches only while Chats is selected and a chat is open.
		/// </summary>
		private void UpdateStretchMode() {
			if (_selectedMenuItem.Type == SkyMenuType.Chats && SelectedChat != null) {
				_shell.StretchSkyMenu();
			}
			else {
				_shell.StopStretchingSkyMenu();
			}
		}

		/// <summary>
		/// One item per menu type, each with a gray unselected image and a selected image.
		/// </summary>
		private List<SkyMenuItemViewModel> CreateMenuItems() {
			return new List<SkyMenuItemViewModel> {
				CreateMenuItem(SkyMenuType.Favorites, TextResolver.Get("FavoritesMenu"), Images.FavoritesGray, Images.Favorites),
				CreateMenuItem(SkyMenuType.Meetings, TextResolver.Get("Meetings"), Images.MeetingGray, Images.Meeting),
				CreateMenuItem(SkyMenuType.Directory, TextResolver.Get("Directory"), Images.DirectoryGray, Images.Directory),
				CreateMenuItem(SkyMenuType.Recents, TextResolver.Get("RecentsMenu"), Images.RecentsGray, Images.Recents),
				CreateMenuItem(SkyMenuType.Chats, TextResolver.Get("Chat"), Images.ChatGray, Images.Chat),
				CreateMenuItem(SkyMenuType.ViewRecordings, TextResolver.Get("View"), Images.RecordingViewGray, Images.RecordingView),
				CreateMenuItem(SkyMenuType.Invite, TextResolver.Get("InviteMenu"), Images.InviteGray, Images.Invite)
			};
		}

		private InvitationViewModel GetInvitationViewModel() {
			// A new invitation view model is created on each Invite selection; the
			// SelectedMenuViewModel setter releases the previous one.
			return _viewModelFactory.Create<InvitationViewModel>(new { _login.CurrentUser });
		}
	}
}
