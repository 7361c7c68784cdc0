using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Problem report (DataContext CoronerViewModel): issue type and description, progress, then the result. The issue list follows the DiagnosticIssueType order.
	/// </summary>
	public partial class CoronerView : Window
	{
		public CoronerView()
		{
			InitializeComponent();
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
