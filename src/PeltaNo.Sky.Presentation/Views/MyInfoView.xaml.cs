using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// The signed-in user's addresses (DataContext MyInfoViewModel).
	/// </summary>
	public partial class MyInfoView : Window
	{
		public MyInfoView()
		{
			InitializeComponent();
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
