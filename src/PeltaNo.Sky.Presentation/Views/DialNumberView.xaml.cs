using System.Windows;

namespace PeltaNo.Sky.Presentation.Views
{
	/// <summary>
	/// Dial a number (DataContext DialNumberViewModel); the view model closes it through IRequestClose.
	/// </summary>
	public partial class DialNumberView : Window
	{
		public DialNumberView()
		{
			InitializeComponent();
		}
	}
}
