using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Update dialog (DataContext SoftwareUpdateViewModel). Remind me later, Cancel and Cancel download close it; Install closes it once the installer has started.
	/// </summary>
	public partial class SoftwareUpdateView : Window
	{
		public SoftwareUpdateView()
		{
			InitializeComponent();
		}

		private void CloseClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void InstallClick(object sender, RoutedEventArgs e)
		{
			var viewModel = DataContext as ViewModels.SoftwareUpdateViewModel;
			if (viewModel == null)
			{
				return;
			}
			viewModel.InstallUpdateCommand.Execute(null);
			if (viewModel.InstallerStarted)
			{
				Close();
			}
		}
	}
}
