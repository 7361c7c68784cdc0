using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Modeless console (DataContext DiagnosticConsoleViewModel) for the engine's diagnostic commands and free text commands.
	/// </summary>
	public partial class DiagnosticConsoleView : Window
	{
		public DiagnosticConsoleView()
		{
			InitializeComponent();
		}

		private void CommandLogTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			commandLog.ScrollToEnd();
		}
	}
}
