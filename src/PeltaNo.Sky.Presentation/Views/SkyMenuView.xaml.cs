/*
 * The shell drives this view through its public methods, and the MvvmLight messenger drives it
 * through four registrations made in the constructor. Clicks go either to SkyMenuViewModel
 * commands or to the call popup menu. Tab changes always go through
 * SkyMenuViewModel.SelectedMenuItem, looked up by SkyMenuType in MenuItems. The
 * CallPopupMenuManager holds the one open item menu and its data context, so a callable replaced
 * or deleted elsewhere is mirrored both there and in the four list selections. SetOffline closes
 * the popups and disables the content area; SetOnline only enables it again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Presentation.Messaging;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// The side menu (DataContext SkyMenuViewModel): the tab strip, the four callable lists, chats,
	/// recordings and invitations, plus the popups the shell opens and closes through the methods
	/// below.
	/// </summary>
	public partial class SkyMenuView : UserControl
	{
		/// <summary>
		/// PopupDataContext is the item whose menu was opened; the Hide*PopupMenu methods and the
		/// replace and delete handlers compare against it.
		/// </summary>
		private readonly CallPopupMenuManager _callPopupMenuManager = new CallPopupMenuManager();

		public SkyMenuView()
		{
			InitializeComponent();

			// These registrations carry no token, so this view receives every message of these
			// types, and each handler filters by its notification text.
			Messenger.Default.Register<string>(this, ProcessNotificationMessage);
			Messenger.Default.Register<NotificationMessage<object>>(this, ScrollNewChatContactIntoView);
			Messenger.Default.Register<NotificationMessage<ViewModelReplaced>>(this, CallableReplaced);
			Messenger.Default.Register<NotificationMessage<ViewModelRemoved>>(this, CallableDeleted);
		}

		public CallPopupMenuManager CallPopupMenuManager
		{
			get { return _callPopupMenuManager; }
		}

		public bool IsAnyAdornerPopupOpen
		{
			// The item menu counts as an adorner popup too, so this is true whenever
			// IsDetailsPopupMenuVisible is.
			get { return addToFavoritesPopup.IsOpen || chatSelectPopup.IsOpen || _callPopupMenuManager.IsOpen; }
		}

		public bool IsDetailsPopupMenuVisible
		{
			get { return _callPopupMenuManager.IsOpen; }
		}

		private SkyMenuViewModel ViewModel
		{
			get { return DataContext as SkyMenuViewModel; }
		}

		public void FocusSearchBox()
		{
			var viewModel = ViewModel;
			// Without a selected tab, no box gets focus.
			if (viewModel == null || viewModel.SelectedMenuItem == null)
			{
				return;
			}
			switch (viewModel.SelectedMenuItem.Type)
			{
			case SkyMenuType.Favorites:
				favoritesFilter.Focus();
				break;
			case SkyMenuType.Meetings:
				meetingsFilter.Focus();
				break;
			case SkyMenuType.Recents:
				recentsFilter.Focus();
				break;
			case SkyMenuType.Chats:
				chatsFilter.Focus();
				break;
			default:
				// Any other tab, including recordings and invitations, first switches to the
				// directory and then focuses its filter.
				SelectDirectory();
				directoryFilter.Focus();
				break;
			}
		}

		public void ClearAll()
		{
			// Resets the transient state: popups close, and all five filters and the new-message
			// text are emptied.
			HidePopupMenus();
			favoritesFilter.Clear();
			meetingsFilter.Clear();
			directoryFilter.Clear();
			recentsFilter.Clear();
			chatsFilter.Clear();
			newMessageTextBox.Clear();
		}

		public void HidePopupMenus()
		{
			_callPopupMenuManager.ClosePopupMenu();
			addToFavoritesPopup.IsOpen = false;
			chatSelectPopup.IsOpen = false;
		}

		public void HideMeetingPopupMenu()
		{
			// Only a menu opened for a meeting closes here; HideContactsPopupMenu covers the other
			// callables. A data context that is not a CallableViewModel is closed by neither.
			var callable = _callPopupMenuManager.PopupDataContext as CallableViewModel;
			if (callable != null && callable.IsMeeting)
			{
				_callPopupMenuManager.ClosePopupMenu();
			}
		}

		public void HideContactsPopupMenu()
		{
			var callable = _callPopupMenuManager.PopupDataContext as CallableViewModel;
			if (callable != null && !callable.IsMeeting)
			{
				_callPopupMenuManager.ClosePopupMenu();
			}
		}

		public void ShowChatSelectList()
		{
			chatSelectPopup.IsOpen = true;
		}

		public void HideChatSelectList()
		{
			chatSelectPopup.IsOpen = false;
		}

		public void ScrollMeetingIntoView(object dataContext)
		{
			// Selecting before ScrollIntoView makes the item both highlighted and visible.
			meetingsList.SelectedItem = dataContext;
			meetingsList.ScrollIntoView(dataContext);
		}

		public void ScrollContactIntoView(object dataContext)
		{
			contactsList.SelectedItem = dataContext;
			contactsList.ScrollIntoView(dataContext);
		}

		public void SelectFavorites()
		{
			Select(SkyMenuType.Favorites);
		}

		public void SelectMeeting()
		{
			Select(SkyMenuType.Meetings);
		}

		public void SelectDirectory()
		{
			Select(SkyMenuType.Directory);
		}

		public void SelectRecents()
		{
			Select(SkyMenuType.Recents);
		}

		public void SelectChat()
		{
			Select(SkyMenuType.Chats);
		}

		public void SelectViewRecordings()
		{
			Select(SkyMenuType.ViewRecordings);
		}

		public void SelectInvite()
		{
			Select(SkyMenuType.Invite);
		}

		public void SetOnline()
		{
			offlineText.Visibility = Visibility.Collapsed;
			contentArea.IsEnabled = true;
		}

		public void SetOffline()
		{
			HidePopupMenus();
			offlineText.Visibility = Visibility.Visible;
			contentArea.IsEnabled = false;
		}

		private void Select(SkyMenuType type)
		{
			var viewModel = ViewModel;
			if (viewModel != null)
			{
				// First throws when MenuItems has no entry of the requested type, so every
				// SkyMenuType selected here must be present in the view model's list.
				viewModel.SelectedMenuItem = viewModel.MenuItems.First(x => x.Type == type);
			}
		}

		private void ProcessNotificationMessage(string msg)
		{
			if (msg == "SetNewChatMessageCaretToEnd")
			{
				// Puts the caret after the text the view model placed in the box, so typing
				// continues at the end.
				newMessageTextBox.CaretIndex = newMessageTextBox.Text.Length;
			}
		}

		private void ScrollNewChatContactIntoView(NotificationMessage<object> msg)
		{
			if (msg.Notification == "ScrollNewChatContactIntoView" && msg.Content != null)
			{
				chatsList.ScrollIntoView(msg.Content);
			}
		}

		private void CallableReplaced(NotificationMessage<ViewModelReplaced> msg)
		{
			if (msg.Notification != "CallableReplaced")
			{
				return;
			}
			// The menu manager swaps its data context first, so an open menu now refers to the new
			// view model.
			_callPopupMenuManager.ReplaceDataContext(msg.Content.OldViewModel, msg.Content.NewViewModel);
			foreach (var list in new[] { favoritesList, meetingsList, contactsList, recentsList })
			{
				// A list's selection moves only when that list shows the changed container and had
				// the old item selected; both tests compare references.
				if (ReferenceEquals(list.ItemsSource, msg.Content.Container) && ReferenceEquals(list.SelectedItem, msg.Content.OldViewModel))
				{
					list.SelectedItem = msg.Content.NewViewModel;
				}
			}
		}

		private void CallableDeleted(NotificationMessage<ViewModelRemoved> msg)
		{
			// The menu closes only when its data context is the removed view model; a menu open
			// for another item stays.
			if (msg.Notification == "CallableDeleted" && ReferenceEquals(_callPopupMenuManager.PopupDataContext, msg.Content.ViewModel))
			{
				_callPopupMenuManager.ClosePopupMenu();
			}
		}

		private void CallableMenuClick(object sender, RoutedEventArgs e)
		{
			// A menu opened from the favorites list closes on "Remove from favorites", since its item
			// leaves that list.
			var button = (FrameworkElement)sender;
			// The menu anchors to the whole ListBoxItem row when one is found, and to the button
			// itself otherwise.
			var container = FindContainer(button) as FrameworkElement;
			var list = container != null ? ItemsControl.ItemsControlFromItemContainer(container) : null;
			_callPopupMenuManager.ShowPopupMenu(container ?? button, button.DataContext, !ReferenceEquals(list, favoritesList));
		}

		private static DependencyObject FindContainer(DependencyObject element)
		{
			// Walks up the visual parents and returns null when the element is not inside a
			// ListBoxItem.
			while (element != null && !(element is ListBoxItem))
			{
				element = VisualTreeHelper.GetParent(element);
			}
			return element;
		}

		private void AddFavoriteClick(object sender, RoutedEventArgs e)
		{
			addToFavoritesPopup.IsOpen = true;
		}

		private void AdornerPopupButtonClick(object sender, RoutedEventArgs e)
		{
			// Any button inside either adorner popup closes both popups.
			addToFavoritesPopup.IsOpen = false;
			chatSelectPopup.IsOpen = false;
		}

		private void ChatSearchListMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var viewModel = ViewModel;
			// Only a view-model selection starts a chat; no selection, or a selection of another
			// type, does nothing.
			if (viewModel != null && chatSearchList.SelectedItem is GalaSoft.MvvmLight.ViewModelBase)
			{
				viewModel.StartChatCommand.Execute((GalaSoft.MvvmLight.ViewModelBase)chatSearchList.SelectedItem);
			}
		}

		// Enter starts a chat only while a search shows results; with nothing searched it does nothing.
		private void ChatsFilterKeyDown(object sender, KeyEventArgs e)
		{
			var viewModel = ViewModel;
			if (e.Key == Key.Enter && viewModel != null && viewModel.ChatSearchVisible)
			{
				viewModel.StartChatCommand.Execute(null);
			}
		}
	}
}
