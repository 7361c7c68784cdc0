/*
 * The compact in-call menu. It shows a chat badge with the count sent through the MVVM Light
 * messenger, and its clicks open the matching tab of the full side menu on the hosting Shell
 * window. When it is not hosted in a Shell, clicks do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Presentation.Views;
using PeltaNo.Sky.Presentation.Utility;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Controls
{
	/// <summary>
	/// The narrow menu shown during a call. Its buttons (the side menu's items, DataContext
	/// SkyMenuViewModel) open the full side menu on that tab through the shell.
	/// </summary>
	public partial class InCallSkyMenu : UserControl
	{
		public InCallSkyMenu()
		{
			InitializeComponent();
			// Every NotificationMessage<int> is received here. SetChatBadgeCount then filters them
			// by notification text.
			Messenger.Default.Register<NotificationMessage<int>>(this, SetChatBadgeCount);
		}

		public FrameworkElement SecondaryButtons
		{
			get { return secondaryButtons; }
		}

		/// <summary>
		/// For example, a count of 3 shows "3", while 0 or a negative count hides the badge.
		/// </summary>
		private void SetChatBadgeCount(NotificationMessage<int> msg)
		{
			if (msg.Notification != "SetInCallChatBadgeCount")
			{
				return;
			}
			chatBadge.Text = msg.Content.ToString();
			chatBadge.Visibility = msg.Content > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		private void MenuClick(object sender, RoutedEventArgs e)
		{
			var viewModel = DataContext as SkyMenuViewModel;
			// Without a view model or a selected item, the click opens the Directory tab.
			ShowSkyMenu(viewModel != null && viewModel.SelectedMenuItem != null ? viewModel.SelectedMenuItem.Type : SkyMenuType.Directory);
		}

		private void MenuItemClick(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext must be a SkyMenuItemViewModel. Anything else is
			// ignored.
			var item = ((FrameworkElement)sender).DataContext as SkyMenuItemViewModel;
			if (item != null)
			{
				ShowSkyMenu(item.Type);
			}
		}

		private void ShowSkyMenu(SkyMenuType type)
		{
			// Nothing happens unless the control sits inside a Shell window.
			var shell = Window.GetWindow(this) as Shell;
			if (shell == null)
			{
				return;
			}
			// A type not listed here leaves the menu unchanged.
			switch (type)
			{
			case SkyMenuType.Favorites:
				shell.ShowSkyMenuFavorites();
				break;
			case SkyMenuType.Meetings:
				shell.ShowSkyMenuMeeting();
				break;
			case SkyMenuType.Directory:
				shell.ShowSkyMenuDirectory();
				break;
			case SkyMenuType.Recents:
				shell.ShowSkyMenuRecents();
				break;
			case SkyMenuType.Chats:
				shell.ShowSkyMenuChat();
				break;
			case SkyMenuType.ViewRecordings:
				shell.ShowSkyMenuViewRecordings();
				break;
			case SkyMenuType.Invite:
				shell.ShowSkyMenuInvite();
				break;
			}
		}
	}
}
