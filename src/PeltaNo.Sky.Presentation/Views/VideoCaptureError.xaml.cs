/*
 * Dialog that shows the system warning icon and reports the user's choice through DialogResult:
 * true for try again, false for continue.
 */
using System.Drawing;
using System.Windows;
using Image=System.Windows.Controls.Image;

namespace PeltaNo.Sky.Presentation.Views
{
	public partial class VideoCaptureError : Window 
	{
		public VideoCaptureError()
		{
			InitializeComponent();
			// Converts the Win32 warning icon handle into a WPF bitmap; Int32Rect.Empty keeps the
			// whole icon.
			warning.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Warning.Handle,
			                                                                             Int32Rect.Empty,
			                                                                             System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
		}

		private void TryAgainClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void ContinueClick(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
