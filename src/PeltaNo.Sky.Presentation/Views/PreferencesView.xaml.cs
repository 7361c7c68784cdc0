using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Data;
using System.Windows.Media.Animation;

using PeltaNo.Sky.Domain.ValueTypes;
using PeltaNo.Sky.Presentation.Controls.Camera;
using PeltaNo.Sky.Presentation.Utility;

namespace PeltaNo.Sky.Presentation.Views
{
	public partial class PreferencesView
	{
		/// <summary>
		/// Mirrors the PasswordBox text so it can be bound to the view model's WebProxyPassword.
		/// </summary>
		private static readonly DependencyProperty ClearTextPasswordProperty =
		DependencyProperty.Register("ClearTextPassword",
		                            typeof(string), typeof(PreferencesView),
		                            new FrameworkPropertyMetadata(null,
		                                                          FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
		                                                          ClearTextPasswordChanged));

		public PreferencesView()
		{
			InitializeComponent();
			localCamera.MakeLeftOriented();

			DataContextChanged += PreferencesDataContextChanged;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			if (e.Key == Key.Escape && localCamera.Visibility == Visibility.Visible)
			{
				// Clearing the animation drops the storyboard's Visible value, so the camera falls
				// back to its Collapsed local value.
				localCamera.BeginAnimation(VisibilityProperty, null);
				e.Handled = true;	
			}

		}

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			if (localCamera.Visibility==Visibility.Visible)
			{
				var originalObject = e.Source as DependencyObject;
				// While the camera is sending, or the click is on the camera itself, it stays
				// open.
				if (originalObject != localCamera && !localCamera.IsActivelySending)
				{
					var parent = originalObject.FindParent<Button>();
					// clicking the local camera button should toggle the menu, not close it
					if (parent == null || parent != localCameraButton)
					{
						localCamera.BeginAnimation(VisibilityProperty, null);
					}
				}
			}
		}

		private void OkClick(object sender, RoutedEventArgs e)
		{
			var okCancel = DataContext as IOkCancel;
			if (okCancel != null) okCancel.Ok();

			Close();
		}

		private void CancelClick(object sender, RoutedEventArgs e)
		{
			var okCancel = DataContext as IOkCancel;
			if (okCancel != null) okCancel.Cancel();

			Close();
		}

		private void LocalCameraCommandClick(object sender, CameraCommandClickEventArgs e)
		{
			var command = localCameraButton.Tag as ICommand;
			if (command != null) command.Execute(new CameraCommand {Action = e.Action, Active = e.Active});
		}

		private void MoveLocalCameraClick(object sender, RoutedEventArgs e)
		{
			if (localCamera.Visibility == Visibility.Visible)
			{
				localCamera.BeginAnimation(VisibilityProperty, null);
			}
			else
			{
				// The storyboard is retargeted to localCamera on each open; its Completed handler
				// is removed before it is added again, so focus is set once per opening.
				var explode = (Storyboard) this.FindResource("ShowAndExplode");
				foreach (Timeline t in explode.Children)
				{
					Storyboard.SetTargetName(t, "localCamera");
				}
				explode.Completed -= LocalCameraStoryboardCompleted;
				explode.Completed += LocalCameraStoryboardCompleted;
				BeginStoryboard(explode);
			}
		}

		private void LocalCameraStoryboardCompleted(object sender, System.EventArgs e)
		{
			// give the local camera focus for key input
			localCamera.Focus();
		}

		private void TabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// hide the local camera if the tab changes
			if (localCamera.Visibility==Visibility.Visible)
			{
				localCamera.BeginAnimation(VisibilityProperty, null);
				e.Handled = true;
			}
		}

		private void PreferencesDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (DataContext != null)
			{
				// Password is a read-only property and can't use two-way binding, so set up
				// a one-way binding from the ViewModel's Password into the temporary property
				BindingOperations.ClearBinding(this, ClearTextPasswordProperty);
				var b = new Binding
				        	{
				        		Source = DataContext,
				        		Path = new PropertyPath("WebProxyPassword")
				        	};
				BindingOperations.SetBinding(this, ClearTextPasswordProperty, b);
			}

		}

		private static void ClearTextPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var theView = d as PreferencesView;
			if (theView != null)
			{
				theView.OnClearTextPasswordChanged((string)e.OldValue, (string)e.NewValue);
			}
		}

		protected virtual void OnClearTextPasswordChanged(string oldValue, string newValue)
		{
			// Just in case something else is trying to modify our clear text properties,
			// make sure it matches the UI before attempting to synchronize back...
			if (pwd.Password != newValue)
				pwd.Password = newValue;
		}

		// Since PasswordBox isn't bindable, synchronize to the clear text property
		private void PasswordChanged(object sender, RoutedEventArgs e)
		{
			// clear the watermark when the password box contains something, 
			// set it watermark if the password box contains nothing
			pwdWaterMark.Visibility = (pwd.Password.Length==0) ? Visibility.Visible : Visibility.Hidden;

			// Writing through the two-way binding pushes the typed password to the view model.
			SetValue(ClearTextPasswordProperty, pwd.Password);
		}
	}
}
