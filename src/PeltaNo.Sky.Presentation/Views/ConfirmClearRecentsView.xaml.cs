using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Asks before the recents are cleared; DialogResult is true on confirm.
	/// </summary>
	public partial class ConfirmClearRecentsView : Window
	{
		public ConfirmClearRecentsView()
		{
			InitializeComponent();
		}

		private void ClearClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
