using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Invitation panel (DataContext InvitationViewModel): a target picker (yourself or a contact
	/// or meeting) and the copy, e-mail and calendar options. The picker closes on
	/// "CloseSelectInvitationTarget" and reports "SelectInvitationTargetViewClosed".
	/// </summary>
	public partial class InvitationView : UserControl
	{
		public InvitationView()
		{
			InitializeComponent();
			Unloaded += delegate { Messenger.Default.Unregister(this); };
			Loaded += delegate { Messenger.Default.Register<string>(this, ProcessNotificationMessage); };
		}

		private InvitationViewModel ViewModel
		{
			get { return DataContext as InvitationViewModel; }
		}

		private void ProcessNotificationMessage(string msg)
		{
			if (msg == "CloseSelectInvitationTarget")
			{
				targetPopup.IsOpen = false;
			}
		}

		private void TargetButtonClick(object sender, RoutedEventArgs e)
		{
			targetPopup.IsOpen = true;
			targetFilter.Focus();
		}

		private void TargetPopupClosed(object sender, System.EventArgs e)
		{
			Messenger.Default.Send("SelectInvitationTargetViewClosed");
		}

		/// <summary>
		/// Pre-selecting clears the previous choice (and the list's current item), so it runs
		/// before the click selects the new item.
		/// </summary>
		private void ContactsListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.PreSelectInvitationTargetCommand.Execute(null);
			}
		}

		private void ContactsListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var item = contactsList.SelectedItem as SimpleContactViewModel;
			if (item != null)
			{
				item.SelectCommand.Execute(null);
			}
		}

		private void SelectClick(object sender, RoutedEventArgs e)
		{
			var viewModel = ViewModel;
			if (viewModel == null)
			{
				return;
			}
			if (viewModel.SelfSelected)
			{
				viewModel.SelectSelfCommand.Execute(null);
			}
			else
			{
				viewModel.SelectInvitationTargetCommand.Execute(null);
			}
		}

		private void SelfDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (ViewModel != null)
			{
				ViewModel.SelectSelfCommand.Execute(null);
			}
		}

		private void ContactsListMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (ViewModel != null && contactsList.SelectedItem != null)
			{
				ViewModel.SelectInvitationTargetCommand.Execute(null);
			}
		}
	}
}
