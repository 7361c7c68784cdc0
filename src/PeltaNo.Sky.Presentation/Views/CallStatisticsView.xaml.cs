using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Modeless table of the latest call statistics report (DataContext CallStatisticsViewModel).
	/// </summary>
	public partial class CallStatisticsView : Window
	{
		public CallStatisticsView()
		{
			InitializeComponent();
		}
	}
}
