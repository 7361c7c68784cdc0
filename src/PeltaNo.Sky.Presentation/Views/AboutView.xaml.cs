using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Product name and version (DataContext AboutViewModel).
	/// </summary>
	public partial class AboutView : Window
	{
		public AboutView()
		{
			InitializeComponent();
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
