using System.Windows.Controls;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// The menu bar (DataContext MainMenuViewModel); the shell also gets its key bindings.
	/// </summary>
	public partial class MainMenuView : UserControl
	{
		public MainMenuView()
		{
			InitializeComponent();
		}
	}
}
