/*
 * Keeps the PasswordBox and LoginViewModel.Password equal in both directions and sets the first
 * focus. When the DataContext changes, the PropertyChanged subscription moves from the old view
 * model to the new one, and the new password is copied into the box. Changes to the view model's
 * Password are pushed into the box, and typing is pushed back. Each direction compares first, so
 * one side's update does not echo back as a second assignment.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PeltaNo.Sky.Presentation.ViewModels;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Sign-in screen with a registered-user tab and a guest tab. The PasswordBox is not bindable,
	/// so it is synced with LoginViewModel.Password by hand.
	/// </summary>
	public partial class LoginView : UserControl
	{
		private LoginViewModel _viewModel;

		public LoginView()
		{
			InitializeComponent();
			DataContextChanged += LoginDataContextChanged;
		}

		public void SetInitialFocus()
		{
			// Input priority runs after pending layout and loading work, so IsVisible and the
			// selected tab already describe the screen as shown.
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
			{
				if (guestTab.IsSelected)
				{
					guestName.Focus();
				}
				else if (string.IsNullOrEmpty(userName.Text) || !password.IsVisible)
				{
					userName.Focus();
				}
				else
				{
					password.Focus();
				}
			}));
		}

		private void LoginDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (_viewModel != null)
			{
				_viewModel.PropertyChanged -= ViewModelPropertyChanged;
			}
			_viewModel = DataContext as LoginViewModel;
			if (_viewModel != null)
			{
				_viewModel.PropertyChanged += ViewModelPropertyChanged;
				// Null maps to empty here and in the comparison below, so a null Password and an
				// empty box count as equal.
				password.Password = _viewModel.Password ?? string.Empty;
			}
		}

		private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Password" && password.Password != (_viewModel.Password ?? string.Empty))
			{
				password.Password = _viewModel.Password ?? string.Empty;
			}
		}

		private void PasswordChanged(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null && _viewModel.Password != password.Password)
			{
				_viewModel.Password = password.Password;
			}
		}
	}
}
